// Stand-in for FastBIRe's FunctionMapper (not served here): writes the SQL text of each formula
// function for one dialect. Only the members that CMS.DataPersistence calls are here.
using System.Globalization;
using DatabaseSchemaReader.DataSchema;

namespace FastBIRe;

public class FunctionMapper
{
    public FunctionMapper(SqlType sqlType)
    {
        SqlType = sqlType;
    }

    public SqlType SqlType { get; }

    private bool IsSqlServer => SqlType is SqlType.SqlServer or SqlType.SqlServerCe;

    /// <summary>
    /// Literal text: quoted text, invariant numbers (negative ones bracketed), NULL, and booleans and
    /// date-times as the dialect reads them.
    /// </summary>
    public string Value<T>(T value)
    {
        switch (value)
        {
            case null:
                return "NULL";
            case bool b:
                return SqlType is SqlType.PostgreSql or SqlType.MySql ? (b ? "TRUE" : "FALSE") : (b ? "1" : "0");
            case DateTime d:
                var text = Quote(d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                if (SqlType == SqlType.SQLite)
                    return text;
                return $"CAST({text} AS {(SqlType == SqlType.PostgreSql ? "TIMESTAMP" : "DATETIME")})";
            case IFormattable number:
                var digits = number.ToString(null, CultureInfo.InvariantCulture);
                return digits.StartsWith('-') ? Bracket(digits) : digits;
            default:
                return Quote(value.ToString());
        }
    }

    private string Quote(string text)
    {
        if (SqlType == SqlType.MySql)
            text = text.Replace("\\", "\\\\");
        return "'" + text.Replace("'", "''") + "'";
    }

    public string Bracket(string input) => $"({input})";

    public string True() => Value(true);

    public string False() => Value(false);

    public string If(string condition, string trueValue, string falseValue) =>
        $"CASE WHEN {condition} THEN {trueValue} ELSE {falseValue} END";

    public string And(params string[] values) => Bracket(string.Join(" AND ", values));

    public string Or(params string[] values) => Bracket(string.Join(" OR ", values));

    public string Not(string input) => $"NOT {Bracket(input)}";

    #region Dates

    public string Date(string year, string month, string day) => SqlType switch
    {
        SqlType.PostgreSql => $"MAKE_DATE(CAST({year} AS INTEGER),CAST({month} AS INTEGER),CAST({day} AS INTEGER))",
        SqlType.MySql => $"STR_TO_DATE(CONCAT_WS('-',{year},{month},{day}),'%Y-%c-%e')",
        _ => $"DATEFROMPARTS({year},{month},{day})"
    };

    /// <summary>
    /// End minus start in days on SQL Server; MySQL's DATEDIFF gives start minus end.
    /// </summary>
    public string Days(string start, string end) =>
        SqlType == SqlType.MySql ? $"DATEDIFF({start},{end})" : $"DATEDIFF(day,{start},{end})";

    private string Part(string name, string sqliteFormat, string input)
    {
        if (SqlType == SqlType.SQLite)
            return $"CAST(strftime('{sqliteFormat}',{input}) AS INTEGER)";
        return IsSqlServer ? $"DATEPART({name},{input})" : $"{name}({input})";
    }

    public string Year(string input) => Part("YEAR", "%Y", input);

    public string Month(string input) => Part("MONTH", "%m", input);

    public string Day(string input) => Part("DAY", "%d", input);

    public string Hour(string input) => Part("HOUR", "%H", input);

    public string Minute(string input) => Part("MINUTE", "%M", input);

    public string Second(string input) => Part("SECOND", "%S", input);

    public string Now() => SqlType switch
    {
        SqlType.SQLite => "DATETIME('now','localtime')",
        SqlType.PostgreSql => "LOCALTIMESTAMP",
        _ => IsSqlServer ? "GETDATE()" : "NOW()"
    };

    public string ToDay() => SqlType == SqlType.SQLite ? "DATE('now','localtime')" : "CURRENT_DATE";

    public string ToDate(string input) => SqlType == SqlType.SQLite ? $"DATE({input})" : $"CAST({input} AS DATE)";

    #endregion

    #region Numbers

    public string Abs(string input) => $"ABS({input})";

    public string Rand() => SqlType switch
    {
        SqlType.SQLite => "(ABS(RANDOM() % 1000000) / 1000000.0)",
        SqlType.PostgreSql => "RANDOM()",
        _ => "RAND()"
    };

    public string RandBetween(string min, string max) => SqlType == SqlType.SQLite
        ? $"({min} + ABS(RANDOM() % (({max}) - ({min}) + 1)))"
        : $"(FLOOR({Rand()} * (({max}) - ({min}) + 1)) + {min})";

    public string Round(string input, string digits) => $"ROUND({input},{digits})";

    /// <summary>
    /// Away from zero to the given digits, so 1.21 to 1 digit is 1.3 and -1.21 is -1.3. The shifted value
    /// is rounded to 9 places first, so binary noise such as 0.29 * 100 = 28.999999999999996 is not cut.
    /// </summary>
    public string RoundUp(string input, string digits) =>
        $"SIGN({input})*CEILING(ROUND(ABS({input})*POWER(10,{digits}),9))/POWER(10,{digits})";

    /// <summary>
    /// Toward zero to the given digits, so 1.29 to 1 digit is 1.2 and -1.29 is -1.2.
    /// </summary>
    public string RoundDown(string input, string digits) =>
        $"SIGN({input})*FLOOR(ROUND(ABS({input})*POWER(10,{digits}),9))/POWER(10,{digits})";

    #endregion

    #region Multi-value, row-wise over the arguments

    public string Sum(params string[] values) => Bracket(string.Join("+", values.Select(x => $"COALESCE({x},0)")));

    private string IsNumber(string input) => SqlType switch
    {
        SqlType.SQLite => $"typeof({input}) IN ('integer','real')",
        SqlType.PostgreSql =>
            $"{input} IS NOT NULL AND pg_typeof({input})::text IN ('smallint','integer','bigint','numeric','real','double precision')",
        SqlType.MySql => $"JSON_TYPE(JSON_EXTRACT(JSON_ARRAY({input}),'$[0]')) IN ('INTEGER','DOUBLE','DECIMAL')",
        _ => $"ISNUMERIC({input})=1"
    };

    /// <summary>
    /// Counts the arguments that are numbers.
    /// </summary>
    public string Count(params string[] values) =>
        string.Join("+", values.Select(x => $"(CASE WHEN {IsNumber(x)} THEN 1 ELSE 0 END)"));

    /// <summary>
    /// Counts the arguments that are not NULL.
    /// </summary>
    public string CountA(params string[] values) =>
        string.Join("+", values.Select(x => $"(CASE WHEN {x} IS NULL THEN 0 ELSE 1 END)"));

    public string Average(params string[] values) => $"{Sum(values)}*1.0/NULLIF({Bracket(Count(values))},0)";

    public string Max(params string[] values) =>
        $"{(SqlType == SqlType.SQLite ? "MAX" : "GREATEST")}({string.Join(",", values)})";

    public string Min(params string[] values) =>
        $"{(SqlType == SqlType.SQLite ? "MIN" : "LEAST")}({string.Join(",", values)})";

    /// <summary>
    /// An argument's sorted position is the number of arguments before it, ties going by argument
    /// order; the median is the value at the middle position, or the mean of the two middle ones.
    /// </summary>
    public string Median(params string[] values)
    {
        var n = values.Length;
        var middle = values.Select((x, i) =>
        {
            var position = string.Join("+", values.Select((y, j) =>
                j == i ? "0" : $"(CASE WHEN {y}{(j < i ? "<=" : "<")}{x} THEN 1 ELSE 0 END)"));
            return $"(CASE WHEN {position} IN ({(n - 1) / 2},{n / 2}) THEN {x} ELSE 0 END)";
        });
        return $"{Bracket(string.Join("+", middle))}/{(n % 2 == 0 ? "2.0" : "1")}";
    }

    #endregion

    #region Text

    public string Ascii(string input) => SqlType == SqlType.SQLite ? $"UNICODE({input})" : $"ASCII({input})";

    public string Char(string input) => SqlType switch
    {
        SqlType.PostgreSql => $"CHR({input})",
        SqlType.MySql => $"CHAR({input} USING utf8mb4)",
        _ => $"CHAR({input})"
    };

    public string Concatenate(params string[] values) => $"CONCAT({string.Join(",", values)})";

    public string Left(string input, string length) => $"LEFT({input},{length})";

    public string Right(string input, string length) => $"RIGHT({input},{length})";

    public string Len(string input) => SqlType switch
    {
        SqlType.MySql => $"CHAR_LENGTH({input})",
        _ => IsSqlServer ? $"LEN({input})" : $"LENGTH({input})"
    };

    public string Lower(string input) => $"LOWER({input})";

    public string Upper(string input) => $"UPPER({input})";

    public string Trim(string input) => $"TRIM({input})";

    public string Mid(string input, string start, string length) =>
        $"{(IsSqlServer ? "SUBSTRING" : "SUBSTR")}({input},{start},{length})";

    /// <summary>
    /// Replaces length characters from start (counted from 1) with newText.
    /// </summary>
    public string Replace(string input, string start, string length, string newText) => SqlType switch
    {
        SqlType.PostgreSql => $"OVERLAY({input} PLACING {newText} FROM {start} FOR {length})",
        SqlType.MySql => $"INSERT({input},{start},{length},{newText})",
        _ => $"STUFF({input},{start},{length},{newText})"
    };

    #endregion
}
