/*
 * Checks the executer path with SQLite in memory: names and rows come back through RowsConverter,
 * and a context without a usable converter fails. It also checks that one connection serves
 * several queries until dispose closes it, and that the stopwatch measures only once started.
 */
using System.Data;
using Ao.Stock.Mirror;
using CMS.DataPersistence;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CMS.DataPersistence.Tests;

public class QueryTests
{
    /// <summary>
    /// Its string types don't match the reader-to-result converter the executer asks for, so
    /// GetDataConverter's as-cast yields null, just as with no converter.
    /// </summary>
    private class TextConverter : IDataConverter<string, string>
    {
        public Task<string> ConvertAsync(string input) => Task.FromResult(input);
    }

    [Fact]
    public async Task Query_returns_names_and_rows()
    {
        using var executer = new TextQueryExecuter(new SqliteConnection("Data Source=:memory:"));
        var result = (RowsResult)await executer.ReadResultAsync("SELECT 1 AS n, 'a' AS s UNION ALL SELECT 2, 'b'",
            new QueryExecuteContext(new RowsConverter()));
        Assert.Equal(["n", "s"], result.Names);
        // SQLite integers come back as long, hence 1L and 2L.
        Assert.Equal([[1L, "a"], [2L, "b"]], result.Rows);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Query_without_a_converter_for_its_result_fails(bool converterForOtherTypes)
    {
        using var executer = new TextQueryExecuter(new SqliteConnection("Data Source=:memory:"));
        var context = new QueryExecuteContext(converterForOtherTypes ? new TextConverter() : null);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => executer.ReadResultAsync("SELECT 1", context));
        Assert.Equal("Must has converter", error.Message);
    }

    [Fact]
    public async Task Executer_reuses_its_connection_and_closes_it_on_dispose()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        var executer = new TextQueryExecuter(connection);
        var context = new QueryExecuteContext(new RowsConverter());
        // The table is temporary and the database is in memory, so the count works only because
        // the executer keeps running on the same open connection.
        await executer.ReadResultAsync("CREATE TEMP TABLE t (n INTEGER)", context);
        var result = (RowsResult)await executer.ReadResultAsync("SELECT COUNT(*) FROM t", context);
        Assert.Equal(0L, result.Rows.Single()[0]);
        Assert.Equal(ConnectionState.Open, connection.State);
        executer.Dispose();
        Assert.Equal(ConnectionState.Closed, connection.State);
    }

    [Fact]
    public void Stopwatch_measures_once_started_and_refuses_when_default()
    {
        var watch = ValueStopwatch.StartNew();
        Thread.Sleep(50);
        Assert.InRange(watch.GetElapsedTime().TotalMilliseconds, 40, 10_000);
        // A default stopwatch was never started, so reading it throws.
        Assert.Throws<InvalidOperationException>(() => default(ValueStopwatch).GetElapsedTime());
    }
}
