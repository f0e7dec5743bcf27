/*
 * Translates spreadsheet-style formula functions into SQL expression text for the dialect reported
 * by FunctionMapper.SqlType. Each method renders its arguments through FunOrWrap, which passes Fun
 * text through and turns other values into SQL literals. It then either delegates to the matching
 * FunctionMapper method or, for dialects with a special case, builds the SQL inline. Results come
 * back as Fun values tied to this instance, so they can be nested as arguments or combined with
 * Fun operators into larger expressions. Several functions have no translation and throw
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Linq;
using DatabaseSchemaReader.DataSchema;
using FastBIRe;

namespace CMS.DataPersistence.TranslationMethods;

public class TranslationMethods
{
    public TranslationMethods(FunctionMapper functionMapper)
    {
        FunctionMapper = functionMapper;
    }

    public FunctionMapper FunctionMapper { get; }

    public Fun BRACKET(object input)
    {
        return new Fun(FunctionMapper.Bracket(FunOrWrap(input)), this);
    }

    public Fun DATE(object year, object month, object day)
    {
        // On SQLite the arguments are inserted through ToString rather than FunOrWrap, so a Fun
        // contributes its Text and a number its digits; one-character parts are zero-padded, so
        // month 3 has LENGTH 1 and becomes '0'||3, giving '03' in the 'YYYY-MM-DD' string.
        if (FunctionMapper.SqlType == SqlType.SQLite)
        {
            return new Fun(
                $"DATE({year}|| '-'|| (CASE WHEN LENGTH({month})==1 THEN '0'|| {month} ELSE {month} END)|| '-'|| CASE WHEN LENGTH({day}) ==1 THEN '0'|| {day} ELSE {day} END)",
                this);
        }

        return new Fun(FunctionMapper.Date(FunOrWrap(year), FunOrWrap(month), FunOrWrap(day)), this);
    }

    /// <summary>
    /// Produces left minus right in the given unit (YEAR, MONTH, DAY, HOUR, MINUTE or SECOND);
    /// Oracle, Db2, unlisted dialects and unknown units get an empty string.
    /// </summary>
    private string DATEDIFCore(string left, string right, string unit)
    {
        switch (FunctionMapper.SqlType)
        {
            // DATEDIFF and TIMESTAMPDIFF subtract their second argument from their third, so right
            // goes first to keep the result as left minus right.
            case SqlType.SqlServer:
            case SqlType.SqlServerCe:
                return $"DATEDIFF({unit}, {right},{left})";
            case SqlType.MySql:
                return $"TIMESTAMPDIFF({unit}, {right},{left})";
            case SqlType.Oracle:
            case SqlType.Db2:
                return string.Empty;
            case SqlType.PostgreSql: //extract(EPOCH from time)/60/60/24 as day
                // YEAR and MONTH compare calendar fields only: from month 11 of one year to month
                // 2 of the next gives 1*12 + (2-11) = 3. DAY, HOUR and MINUTE divide the
                // epoch-second difference of the two timestamps.
                return unit switch
                {
                    "YEAR" => $"(extract(year from {left}::TIMESTAMP)::INTEGER-extract(year from {right}::TIMESTAMP)::INTEGER)",
                    "MONTH" =>
                        $"((extract(year from {left}::TIMESTAMP)::INTEGER-extract(year from {right}::TIMESTAMP)::INTEGER)*12 + (extract(month from {left}::TIMESTAMP)::INTEGER-extract(month from {right}::TIMESTAMP)))",
                    "DAY" => $"(extract(EPOCH from {left}::TIMESTAMP - {right}::TIMESTAMP)/60/60/24)::INTEGER",
                    "HOUR" => $"((extract(EPOCH from {left}::TIMESTAMP - {right}::TIMESTAMP))/60/60)::INTEGER",
                    "MINUTE" => $"((extract(EPOCH from {left}::TIMESTAMP - {right}::TIMESTAMP))/60)::INTEGER",
                    "SECOND" => $"extract(EPOCH from {left}::TIMESTAMP - {right}::TIMESTAMP)",
                    _ => string.Empty
                };
            case SqlType.SQLite:
                // strftime('%s') gives Unix seconds and the divisions are integer, so they
                // truncate: a 90000-second gap gives 90000/60/60/24 = 1 day.
                return unit switch
                {
                    "YEAR" => $"(strftime('%Y',{left})-strftime('%Y',{right}))",
                    "MONTH" => $"((strftime('%Y',{left})-strftime('%Y',{right}))*12 + (strftime('%m',{left})-strftime('%m',{right})))",
                    "DAY" => $"(strftime('%s', {left}) - strftime('%s', {right}))/60/60/24",
                    "HOUR" => $"(strftime('%s', {left}) - strftime('%s', {right}))/60/60",
                    "MINUTE" => $"(strftime('%s', {left}) - strftime('%s', {right}))/60",
                    "SECOND" => $"strftime('%s', {left}) - strftime('%s', {right})",
                    _ => string.Empty
                };
            default:
                return string.Empty;
        }
    }

    public Fun DATEDIF(object a, object b, object unit)
    {
        // Arguments are swapped so that the result is b minus a, matching DATEDIFCore's left minus
        // right.
        var left = FunOrWrap(b);
        var right = FunOrWrap(a);
        var unitText = FunOrWrap(unit);
        // Each unit code is compared after FunctionMapper.Ascii on both sides; 'M' selects months
        // and 'm' selects minutes. A unit matching none of the six codes leaves the CASE without
        // an ELSE, so SQL yields NULL.
        return new Fun($@"
CASE WHEN {FunctionMapper.Ascii(unitText)}={FunctionMapper.Ascii("'Y'")} THEN {DATEDIFCore(left, right, "YEAR")}
WHEN {FunctionMapper.Ascii(unitText)}={FunctionMapper.Ascii("'M'")} THEN {DATEDIFCore(left, right, "MONTH")}
WHEN {FunctionMapper.Ascii(unitText)}={FunctionMapper.Ascii("'D'")} THEN {DATEDIFCore(left, right, "DAY")}
WHEN {FunctionMapper.Ascii(unitText)}={FunctionMapper.Ascii("'h'")} THEN {DATEDIFCore(left, right, "HOUR")}
WHEN {FunctionMapper.Ascii(unitText)}={FunctionMapper.Ascii("'m'")} THEN {DATEDIFCore(left, right, "MINUTE")}
WHEN {FunctionMapper.Ascii(unitText)}={FunctionMapper.Ascii("'s'")} THEN {DATEDIFCore(left, right, "SECOND")}
END
",
            this);
    }

    public Fun DAY(object a)
    {
        // PostgreSQL uses extract(... from ...) inline instead of the mapper; YEAR, HOUR, MINUTE,
        // MONTH and SECOND below do the same.
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("extract(day from " + FunOrWrap(a) + ")", this);
        return new Fun(FunctionMapper.Day(FunOrWrap(a)), this);
    }

    public Fun DAYS(object a, object b)
    {
        // MySQL passes (a, b) to FunctionMapper.Days while the fallback passes (b, a); PostgreSQL
        // and SQLite compute a minus b inline, and SQLite's JULIANDAY difference can carry a
        // fractional day.
        if (FunctionMapper.SqlType == SqlType.MySql)
            return new Fun(FunctionMapper.Days(FunOrWrap(a), FunOrWrap(b)), this);
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun(@$"DATE_PART('day', {FunOrWrap(a)}::timestamp - {FunOrWrap(b)}::timestamp)", this);
        if (FunctionMapper.SqlType == SqlType.SQLite)
            return new Fun(@$"JULIANDAY({FunOrWrap(a)}) - JULIANDAY({FunOrWrap(b)})", this);
        return new Fun(FunctionMapper.Days(FunOrWrap(b), FunOrWrap(a)), this);
    }

    public Fun YEAR(object a)
    {
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("extract(year from " + FunOrWrap(a) + ")", this);
        return new Fun(FunctionMapper.Year(FunOrWrap(a)), this);
    }

    public Fun HOUR(object a)
    {
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("extract(hour from " + FunOrWrap(a) + ")", this);
        return new Fun(FunctionMapper.Hour(FunOrWrap(a)), this);
    }

    public Fun MINUTE(object a)
    {
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("extract(minute from " + FunOrWrap(a) + ")", this);
        return new Fun(FunctionMapper.Minute(FunOrWrap(a)), this);
    }

    public Fun MONTH(object a)
    {
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("extract(month from " + FunOrWrap(a) + ")", this);
        return new Fun(FunctionMapper.Month(FunOrWrap(a)), this);
    }

    public Fun SECOND(object a)
    {
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("extract(second from " + FunOrWrap(a) + ")", this);
        return new Fun(FunctionMapper.Second(FunOrWrap(a)), this);
    }

    public int NETWORKDAYS(object a, object b, IEnumerable jiejiari)
    {
        throw new NotSupportedException();
    }

    public Fun NOW()
    {
        return new Fun(FunctionMapper.Now(), this);
    }


    public Fun TODAY()
    {
        // Casting CURRENT_TIMESTAMP to DATE drops the time of day on SQL Server.
        if (FunctionMapper.SqlType == SqlType.SqlServer)
            return new Fun("cast(CURRENT_TIMESTAMP AS DATE)", this);
        return new Fun(FunctionMapper.ToDay(), this);
    }

    public int WEEKDAY(object a, object returnType)
    {
        throw new NotSupportedException();
    }

    public int WEEKNUM(object a, object offset)
    {
        throw new NotSupportedException();
    }

    public int WORKDAY(object a, object b, IEnumerable jiejiari)
    {
        throw new NotSupportedException();
    }

    public Fun IF(object value, object trueValue, object falseValue)
    {
        return new Fun(FunctionMapper.If(FunOrWrap(value), FunOrWrap(trueValue), FunOrWrap(falseValue)),
            this);
    }


    public Fun TRUE()
    {
        return new Fun(FunctionMapper.True(), this);
    }

    public Fun FALSE()
    {
        return new Fun(FunctionMapper.False(), this);
    }

    public Fun AND(params object[] values)
    {
        // Each value goes through FunOrWrap, so Fun expressions and plain literals can be mixed
        // among the operands; OR below works the same way.
        return new Fun(FunctionMapper.And(values.Select(x => FunOrWrap(x)).ToArray()), this);
    }


    public Fun OR(params object[] values)
    {
        return new Fun(FunctionMapper.Or(values.Select(x => FunOrWrap(x)).ToArray()), this);
    }

    public Fun NOT(object value)
    {
        // forceString only changes the output on SQL Server, so here the operand is the plain
        // rendered value after "NOT ".
        if (FunctionMapper.SqlType == SqlType.SQLite || FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun("NOT " + FunOrWrap(value, true), this);
        return new Fun(FunctionMapper.Not(FunOrWrap(value)), this);
    }

    /// <summary>
    /// A Fun input returns its Text before forceString is checked, so an already built expression
    /// is never wrapped in CONVERT. Only SQL Server with forceString wraps the rendered literal in
    /// CONVERT(VARCHAR, ...); this is how the string functions below request text operands.
    /// </summary>
    public string FunOrWrap(object input, bool forceString = false)
    {
        if (input is Fun fun) //如果是也没事
            return fun.Text;
        if (forceString && FunctionMapper.SqlType == SqlType.SqlServer) //对SqlServer 特殊处理
            return "CONVERT(VARCHAR," + FunctionMapper.Value<object>(input) + ")";
        return FunctionMapper.Value<object>(input);
    }

    #region ABS

    public Fun ABS(object value)
    {
        return new Fun(FunctionMapper.Abs(FunOrWrap(value)), this);
    }

    #endregion

    #region RAND

    public Fun RAND()
    {
        return new Fun(FunctionMapper.Rand(), this);
    }

    public Fun RANDBETWEEN(object min, object max)
    {
        return new Fun(FunctionMapper.RandBetween(FunOrWrap(min), FunOrWrap(max)), this);
    }

    #endregion

    #region ROUND

    public Fun ROUND(object value, object digits)
    {
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun($"ROUND({FunOrWrap(value)}::NUMERIC,{FunOrWrap(digits)}::INTEGER)", this);
        return new Fun(FunctionMapper.Round(FunOrWrap(value), FunOrWrap(digits)), this);
    }

    public Fun ROUNDUP(object value, object digits)
    {
        // PostgreSQL rounds up by taking the ceiling of the shifted absolute value, away from zero, so 1.21
        // to 1 digit becomes 1.3 and -1.21 becomes -1.3.
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun(
                $"ROUND(SIGN(({FunOrWrap(value)})::NUMERIC) * CEIL(ABS(({FunOrWrap(value)})::NUMERIC) * POWER(10::NUMERIC, {FunOrWrap(digits)}::INTEGER)) / POWER(10::NUMERIC, {FunOrWrap(digits)}::INTEGER), {FunOrWrap(digits)}::INTEGER)",
                this);
        return new Fun(FunctionMapper.Bracket(FunctionMapper.RoundUp(FunOrWrap(value), FunOrWrap(digits))), this);
    }

    public Fun ROUNDDOWN(object value, object digits)
    {
        // Truncates toward zero, so 1.29 to 1 digit becomes 1.2 and -1.29 becomes -1.2.
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun(
                $"TRUNC(({FunOrWrap(value)})::NUMERIC, {FunOrWrap(digits)}::INTEGER)",
                this);
        return new Fun(FunctionMapper.Bracket(FunctionMapper.RoundDown(FunOrWrap(value), FunOrWrap(digits))),
            this);
    }

    #endregion

    #region Sum

    public Fun SUM(params object[] values)
    {
        return new Fun(FunctionMapper.Sum(values.Select(x => FunOrWrap(x)).ToArray()), this);
    }

    #endregion


    #region COUNT

    public Fun COUNT(params object[] values)
    {
        return new Fun(FunctionMapper.Bracket(FunctionMapper.Count(values.Select(x => FunOrWrap(x)).ToArray())),
            this);
    }

    private string CountASqlite(params string[] inputs)
    {
        // Counts non-null inputs by adding one CASE per input, so inputs a and b give "(CASE WHEN
        // a IS NULL THEN 0 ELSE 1 END)+(CASE WHEN b IS NULL THEN 0 ELSE 1 END)".
        return string.Join("+", inputs.Select(x => $"(CASE WHEN {x} IS NULL THEN 0 ELSE 1 END)"));
    }

    public Fun COUNTA(params object[] values)
    {
        if (FunctionMapper.SqlType == SqlType.SQLite)
            return new Fun(FunctionMapper.Bracket(CountASqlite(values.Select(x => FunOrWrap(x)).ToArray())), this);
        return new Fun(FunctionMapper.Bracket(FunctionMapper.CountA(values.Select(x => FunOrWrap(x)).ToArray())), this);
    }

    #endregion

    #region 平均数 AVERAGE

    public Fun AVERAGE(params object[] values)
    {
        // A single argument is returned as it is, with no function call, so AVERAGE(x) is just x;
        // MAX, MIN and MEDIAN below do the same. An empty array falls through to the mapper.
        if (values.Length == 1)
            return new Fun(FunOrWrap(values[0]), this);
        return new Fun(
            FunctionMapper.Bracket(FunctionMapper.Average(values.Select(x => FunOrWrap(x)).ToArray())), this);
    }

    #endregion

    #region 求最大值 MAX

    public Fun MAX(params object[] values)
    {
        if (values.Length == 1)
            return new Fun(FunOrWrap(values[0]), this);
        return new Fun(FunctionMapper.Bracket(FunctionMapper.Max(values.Select(x =>FunOrWrap(x)).ToArray())),
            this);
    }

    #endregion

    #region 最小值 MIN

    public Fun MIN(params object[] values)
    {
        if (values.Length == 1)
            return new Fun(FunOrWrap(values[0]), this);
        return new Fun(FunctionMapper.Bracket(FunctionMapper.Min(values.Select(x =>FunOrWrap(x)).ToArray())),
            this);
    }

    #endregion

    #region 中位数

    public Fun MEDIAN(params object[] values)
    {
        if (values.Length == 1)
            return new Fun(FunOrWrap(values[0]), this);
        return new Fun(
            FunctionMapper.Bracket(FunctionMapper.Median(values.Select(x => FunOrWrap(x)).ToArray())), this);
    }

    #endregion

    #region CHAR

    public Fun CHAR(object input)
    {
        return new Fun(FunctionMapper.Char(FunOrWrap(input, true)), this);
    }

    #endregion

    #region 拼接字符串 CONCATENATE

    public Fun CONCATENATE(params object[] inputs)
    {
        // Every piece is rendered with forceString, which on SQL Server wraps each literal in
        // CONVERT(VARCHAR, ...).
        return new Fun(FunctionMapper.Concatenate(inputs.Select(x => FunOrWrap(x, true)).ToArray()), this);
    }

    #endregion

    #region 左子串 LEFT

    public Fun LEFT(object input, object length)
    {
        // SQLite positions are 1-based, so SUBSTR from 1 for length characters takes the leftmost
        // ones.
        if (FunctionMapper.SqlType == SqlType.SQLite)
            return new Fun($"SUBSTR({FunOrWrap(input, true)},1,{FunOrWrap(length, true)})", this);
        return new Fun(FunctionMapper.Left(FunOrWrap(input, true), FunOrWrap(length)), this);
    }

    #endregion

    #region 字符串长度 LEN

    public Fun LEN(object input)
    {
        return new Fun(FunctionMapper.Len(FunOrWrap(input, true)), this);
    }

    #endregion

    #region 小写 LOWER

    public Fun LOWER(object input)
    {
        return new Fun(FunctionMapper.Lower(FunOrWrap(input, true)), this);
    }

    #endregion

    #region 中间 MID

    public Fun MID(object input, object startIndex, object length)
    {
        return new Fun(FunctionMapper.Mid(FunOrWrap(input, true), FunOrWrap(startIndex), FunOrWrap(length)), this);
    }

    #endregion

    #region 替换 REPLACE

    public Fun REPLACE(object input, object startIndex, object length, object newText)
    {
        // Keeps the text before startIndex, inserts newText, then resumes after the replaced span:
        // 'abcdef' with start 2, length 3 and 'X' gives 'a' || 'X' || 'ef' = 'aXef'.
        if (FunctionMapper.SqlType == SqlType.SQLite)
            return new Fun(
                $"SUBSTR({FunOrWrap(input)},1,{FunOrWrap(startIndex)}-1) || {FunOrWrap(newText)} ||SUBSTR({FunOrWrap(input)},{FunOrWrap(startIndex)}+{FunOrWrap(length)},LENGTH({FunOrWrap(input)}))",
                this);
        return new Fun(
            FunctionMapper.Replace(FunOrWrap(input, true), FunOrWrap(startIndex), FunOrWrap(length),
                FunOrWrap(newText, true)), this);
    }

    #endregion

    #region 右子串 RIGHT

    public Fun RIGHT(object input, object length)
    {
        // A negative start in SQLite SUBSTR counts from the end, so SUBSTR(x,-3) yields the last
        // three characters.
        if (FunctionMapper.SqlType == SqlType.SQLite)
            return new Fun($"SUBSTR({FunOrWrap(input, true)},-{FunOrWrap(length, true)})", this);
        return new Fun(FunctionMapper.Right(FunOrWrap(input, true), FunOrWrap(length)), this);
    }

    #endregion

    #region 文本 TEXT

    public object TEXT(object input, object format)
    {
        throw new NotSupportedException();
    }


    #endregion

    #region 转为日期 Todate

    public Fun TODATE(object input)
    {
        // PostgreSQL casts with ::DATE instead of calling the mapper.
        if (FunctionMapper.SqlType == SqlType.PostgreSql)
            return new Fun(FunOrWrap(input, true) + "::DATE", this);
        return new Fun(FunctionMapper.ToDate(FunOrWrap(input, true)), this);
    }

    #endregion

    #region 去除两端空格 TRIM

    public Fun TRIM(object input)
    {
        return new Fun(FunctionMapper.Trim(FunOrWrap(input, true)), this);
    }

    #endregion

    #region 大写 UPPER

    public Fun UPPER(object input)
    {
        return new Fun(FunctionMapper.Upper(FunOrWrap(input, true)), this);
    }

    #endregion
}
