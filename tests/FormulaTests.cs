/*
 * Checks the formula functions and Fun operators by running their SQL against a real one-row table
 * on SQLite, PostgreSQL and MariaDB, and checks SQL Server text only as strings. Each theory gets
 * a fresh connection and temporary table through Row, selects the formula columns, and compares
 * the single result row with Expect, column by column in order.
 */
using System.Data.Common;
using System.Globalization;
using Ao.Stock.Mirror;
using CMS.DataPersistence.TranslationMethods;
using DatabaseSchemaReader.DataSchema;
using FastBIRe;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using Xunit;
using Methods = CMS.DataPersistence.TranslationMethods.TranslationMethods;

namespace CMS.DataPersistence.Tests;

/// <summary>
/// Runs formulas on SQLite, PostgreSQL and MariaDB over a one-row table t: a and b date-times,
/// x = 7, y = 2.5 and s = " Hello ".
/// </summary>
public class FormulaTests
{
    /// <summary>
    /// Between A and B lie 4 years, 50 months and 1526 days, plus 2 h 15 min 20 s. That gives the
    /// Dates test's 36626 hours, 2197575 minutes and 131854520 seconds.
    /// </summary>
    private static readonly DateTime A = new(2020, 1, 15, 8, 30, 0), B = new(2024, 3, 20, 10, 45, 20);

    public static TheoryData<SqlType> Dialects => new() { SqlType.SQLite, SqlType.PostgreSql, SqlType.MySql };

    private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>
    /// PostgreSQL and MariaDB connection strings come from CMS_POSTGRES and CMS_MARIADB when those
    /// are set, so those cases need a reachable server.
    /// </summary>
    private static DbConnection Connect(SqlType type) => type switch
    {
        SqlType.SQLite => new SqliteConnection("Data Source=:memory:"),
        SqlType.PostgreSql => new NpgsqlConnection(Setting("CMS_POSTGRES",
            "Host=localhost;Username=cms;Password=cms;Database=postgres")),
        _ => new MySqlConnection(Setting("CMS_MARIADB", "Server=localhost;User ID=cms;Password=cms;Database=cms"))
    };

    private static async Task<object[]> Row(SqlType type, Func<Methods, Func<string, Fun>, Fun[]> formulas)
    {
        using var executer = new TextQueryExecuter(Connect(type));
        await executer.DbConnection.OpenAsync();
        // Both statements go in one command. The table is temporary, so each call's new connection
        // starts with an empty t, and Single below sees exactly one row.
        using (var command = executer.DbConnection.CreateCommand())
        {
            // PostgreSQL has no DATETIME type, hence TIMESTAMP there.
            var time = type == SqlType.PostgreSql ? "TIMESTAMP" : "DATETIME";
            command.CommandText = $"CREATE TEMPORARY TABLE t (a {time}, b {time}, x INTEGER, y DOUBLE PRECISION, s VARCHAR(20));" +
                                  "INSERT INTO t VALUES (@a, @b, @x, @y, @s)";
            foreach (var (name, value) in new (string, object)[] { ("@a", A), ("@b", B), ("@x", 7), ("@y", 2.5), ("@s", " Hello ") })
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }

            await command.ExecuteNonQueryAsync();
        }

        var f = new Methods(new FunctionMapper(type));
        // Each Fun is joined in by its string form, so the columns come back in the order the
        // lambda lists them.
        var sql = "SELECT " + string.Join(", ", formulas(f, column => new Fun(column, f))) + " FROM t";
        var result = (RowsResult)await executer.ReadResultAsync(sql, new QueryExecuteContext(new RowsConverter()));
        return result.Rows.Single();
    }

    /// <summary>
    /// Text and dates (DateOnly too) are compared as such, everything else, booleans too, as numbers.
    /// </summary>
    private static void Expect(object[] row, params object[] expected)
    {
        // Only the first expected.Length columns are compared, which lets a caller leave out
        // trailing values such as NOW; numbers are compared to 6 decimal places.
        for (var i = 0; i < expected.Length; i++)
        {
            var actual = row[i] is DateOnly day ? day.ToDateTime(TimeOnly.MinValue) : row[i];
            if (expected[i] is string text)
                Assert.Equal(text, Convert.ToString(actual, CultureInfo.InvariantCulture));
            else if (expected[i] is DateTime date)
                Assert.Equal(date, Convert.ToDateTime(actual, CultureInfo.InvariantCulture));
            else
                Assert.Equal(Convert.ToDouble(expected[i]), Convert.ToDouble(actual, CultureInfo.InvariantCulture), 6);
        }
    }

    [Theory]
    [MemberData(nameof(Dialects))]
    public async Task Dates(SqlType type)
    {
        var row = await Row(type, (f, c) =>
        [
            f.DATE(2024, 3, 7), f.DATE(f.YEAR(c("b")), f.MONTH(c("b")), f.DAY(c("a"))),
            f.DATEDIF(c("a"), c("b"), "Y"), f.DATEDIF(c("a"), c("b"), "M"), f.DATEDIF(c("a"), c("b"), "D"),
            f.DATEDIF(c("a"), c("b"), "h"), f.DATEDIF(c("a"), c("b"), "m"), f.DATEDIF(c("a"), c("b"), "s"),
            f.DATEDIF(new DateTime(2024, 3, 1), c("b"), "D"),
            f.DAYS(new DateTime(2024, 3, 7), new DateTime(2024, 2, 28)),
            f.HOUR(c("b")), f.MINUTE(c("b")), f.SECOND(c("b")),
            f.TODAY(), f.TODATE("2024-03-07"), f.NOW()
        ]);
        // NOW, the sixteenth column, has no expected value here and is checked by range below.
        // DATE(YEAR(b), MONTH(b), DAY(a)) gives 2024-03-15, and DAYS(7 March, 28 February 2024)
        // gives 8 because 2024 has a 29 February.
        Expect(row, new DateTime(2024, 3, 7), new DateTime(2024, 3, 15), 4, 50, 1526, 36626, 2197575, 131854520,
            19, 8, 10, 45, 20, DateTime.Today, new DateTime(2024, 3, 7));
        Assert.InRange(Convert.ToDateTime(row[^1]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Theory]
    [MemberData(nameof(Dialects))]
    public async Task Logic(SqlType type)
    {
        var row = await Row(type, (f, c) =>
        [
            f.IF(c("x") > 5, "big", "small"), f.IF(f.AND(c("x") >= 7, c("y") < 3), 1, 0),
            f.AND(c("x") == 7, f.TRUE()), f.OR(c("x") != 7, f.FALSE()), f.NOT(c("y") <= 2),
            f.NOT(f.OR(f.FALSE(), c("x") < 0)), f.IF(f.NOT(f.TRUE()), "no", "yes")
        ]);
        // With x = 7 and y = 2.5, only OR(x != 7, FALSE) is false; true results read back as 1.
        Expect(row, "big", 1, 1, 0, 1, 1, "yes");
    }

    [Theory]
    [MemberData(nameof(Dialects))]
    public async Task Numbers(SqlType type)
    {
        var row = await Row(type, (f, c) =>
        [
            f.ABS(-3), f.ABS(c("y") - 10), f.ROUND(3.14159, 2), f.ROUND(f.BRACKET(c("y") / 3), 2),
            f.ROUNDUP(1.21, 1), f.ROUNDUP(c("y") / 3, 1), f.ROUNDDOWN(1.29, 1), f.ROUNDDOWN(c("y") / 3, 2),
            f.RAND(), f.RANDBETWEEN(3, c("x")), f.ROUNDUP(2, 0), f.ROUNDUP(1.1, 1), f.ROUNDUP(-1.21, 1),
            f.ROUNDDOWN(-1.29, 1), f.ROUNDDOWN(0.29, 2)
        ]);
        // RAND and RANDBETWEEN at columns 8 and 9 vary, so the exact checks skip them. This check
        // covers columns 0 to 7, where y / 3 = 0.8333 gives 0.83, 0.9 and 0.83.
        Expect(row, 3, 7.5, 3.14, 0.83, 1.3, 0.9, 1.2, 0.83);
        // ROUNDUP(1.1, 1) staying 1.1 and ROUNDDOWN(0.29, 2) staying 0.29 check that
        // floating-point error does not move a shifted value that is already whole.
        Expect(row[10..], 2, 1.1, -1.3, -1.2, 0.29);
        Assert.InRange(Convert.ToDouble(row[8]), 0, 0.999999999);
        var between = Convert.ToDouble(row[9]);
        Assert.True(between is >= 3 and <= 7 && between == Math.Floor(between), $"RANDBETWEEN gave {between}");
    }

    [Theory]
    [MemberData(nameof(Dialects))]
    public async Task Multi_value(SqlType type)
    {
        var row = await Row(type, (f, c) =>
        [
            f.SUM(c("x"), c("y"), 3), f.SUM(c("x"), null), f.COUNT(c("x"), c("y"), "a", null),
            f.COUNTA(c("x"), "a", null), f.AVERAGE(c("x"), 3), f.AVERAGE(c("x"), c("y"), null),
            f.MAX(c("x"), 9, c("y")), f.MIN(c("x"), c("y")), f.MEDIAN(c("x"), 1, 4), f.MEDIAN(1, 2, c("y"), c("x")),
            f.MAX(c("x"))
        ]);
        // NULL adds 0 to SUM but is not counted, so AVERAGE(x, y, NULL) is 9.5 / 2 = 4.75.
        // MEDIAN(1, 2, 2.5, 7) averages the middle pair to 2.25.
        Expect(row, 12.5, 7, 2, 2, 5, 4.75, 9, 2.5, 4, 2.25, 7);
    }

    [Theory]
    [MemberData(nameof(Dialects))]
    public async Task Text(SqlType type)
    {
        var row = await Row(type, (f, c) =>
        [
            f.CHAR(65), f.CONCATENATE(f.TRIM(c("s")), "'s \\", c("x")), f.LEFT(f.TRIM(c("s")), 2), f.LEN(c("s")),
            f.LOWER(c("s")), f.UPPER("abc"), f.MID("abcdef", 2, 3), f.REPLACE("abcdef", 2, 3, "X"),
            f.RIGHT(c("s"), 3), f.TRIM(c("s"))
        ]);
        // The literal 's \ keeps its quote and backslash after quoting. LEN counts the spaces of "
        // Hello " to reach 7, and MID and REPLACE count positions from 1.
        Expect(row, "A", "Hello's \\7", "He", 7, " hello ", "ABC", "bcd", "aXef", "lo ", "Hello");
    }

    [Theory]
    [MemberData(nameof(Dialects))]
    public async Task Fun_operators(SqlType type)
    {
        var row = await Row(type, (f, c) =>
        [
            c("x") + 1, 2 + c("x"), c("x") - c("y"), 10 - c("x"), c("x") * 2, c("y") / 2, c("x") % 4, c("x") & 6,
            f.BRACKET(c("x") + 2) * 3, (c("x") + 2) * 3, c("x") > 5, 5 < c("x"), c("x") >= c("x"), c("y") <= 2,
            c("x") == 7, c("x") != 7
        ]);
        // C# parentheses leave no trace in the SQL text, so (x + 2) * 3 runs as 7 + 2 * 3 = 13,
        // while BRACKET gives 27; 7 & 6 is 6.
        Expect(row, 8, 9, 4.5, 3, 14, 1.25, 3, 6, 27, 13, 1, 1, 1, 0, 1, 0);
    }

    [Fact]
    public void Dialect_text_that_is_not_run()
    {
        var sqlServer = new Methods(new FunctionMapper(SqlType.SqlServer));
        Fun a = new("a", sqlServer), b = new("b", sqlServer);
        // SQL Server is not among the Dialects, so its text is compared as strings only.
        Assert.Equal("cast(CURRENT_TIMESTAMP AS DATE)", sqlServer.TODAY().Text);
        Assert.Equal("CONVERT(VARCHAR,'x')", sqlServer.FunOrWrap("x", true));
        Assert.Contains("THEN DATEDIFF(MONTH, a,b)", sqlServer.DATEDIF(a, b, "M").Text);
        Assert.Equal("a^2", (a ^ 2).Text);
        Assert.Equal("!a", (!a).Text);

        var culture = CultureInfo.CurrentCulture;
        // German culture writes 1.5 as 1,5, so this checks that number literals use the invariant
        // form; finally restores the thread's culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("1.5", sqlServer.FunOrWrap(1.5));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
