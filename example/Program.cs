/*
 * Creates an orders table in an in-memory SQLite database, fills three rows, composes SQLite text
 * for a label, a rounded total, a size and the days to year end, and reads the query back as names
 * and rows, printing them with the elapsed time. TextQueryExecuter passes the text on unchanged,
 * and RowsConverter turns the open reader into a RowsResult.
 */
using System.Data.Common;
using Ao.Stock.Mirror;
using CMS.DataPersistence;
using CMS.DataPersistence.TranslationMethods;
using DatabaseSchemaReader.DataSchema;
using FastBIRe;
using Microsoft.Data.Sqlite;

// Composes a formula over a table's columns and runs it on an in-memory SQLite table.
var connection = new SqliteConnection("Data Source=:memory:");
// The in-memory database lives only while this connection stays open, so the table and rows must
// be made on the same connection the executer later uses.
connection.Open();
using (var create = connection.CreateCommand())
{
    create.CommandText = "CREATE TABLE orders (item TEXT, price REAL, qty INTEGER, ordered DATETIME)";
    create.ExecuteNonQuery();
}

foreach (var (item, price, qty, ordered) in new[]
         {
             ("pen", 1.25, 4, new DateTime(2024, 1, 15)),
             ("book", 12.5, 2, new DateTime(2024, 6, 1)),
             ("lamp", 30.0, 1, new DateTime(2024, 11, 20))
         })
{
    using var insert = connection.CreateCommand();
    insert.CommandText = "INSERT INTO orders VALUES (@item, @price, @qty, @ordered)";
    insert.Parameters.AddWithValue("@item", item);
    insert.Parameters.AddWithValue("@price", price);
    insert.Parameters.AddWithValue("@qty", qty);
    insert.Parameters.AddWithValue("@ordered", ordered);
    insert.ExecuteNonQuery();
}

var f = new TranslationMethods(new FunctionMapper(SqlType.SQLite));
Fun Column(string name) => new(name, f);
var total = f.BRACKET(Column("price") * Column("qty"));
var label = f.CONCATENATE(f.UPPER(Column("item")), " x", Column("qty"));
// 25 counts as large, so the book (12.5 * 2 = 25) is large and the pen (5) is small.
var size = f.IF(total >= 25, "large", "small");
var days = f.DATEDIF(Column("ordered"), new DateTime(2024, 12, 31), "D");
var sql = $"SELECT {label} AS label, {f.ROUND(total, 1)} AS total, {size} AS size, {days} AS days FROM orders";

using var executer = new TextQueryExecuter(connection);
var watch = ValueStopwatch.StartNew();
// The cast holds because RowsConverter always returns a RowsResult.
var result = (RowsResult)await executer.ReadResultAsync(sql, new QueryExecuteContext(new RowsConverter()));
var elapsed = watch.GetElapsedTime();
Console.WriteLine(string.Join(" | ", result.Names));
foreach (var row in result.Rows)
    Console.WriteLine(string.Join(" | ", row));
Console.WriteLine($"elapsed: {elapsed.TotalMilliseconds:F2} ms");

/// <summary>
/// Runs SQL text as it is, with no parameters.
/// </summary>
public class TextQueryExecuter(DbConnection connection) : SQLQueryExecuter<string>(connection)
{
    /// <summary>
    /// With no arguments, the query must carry its values as literals, as the formula text does.
    /// </summary>
    protected override IQueryTranslateResult Translate(string query, QueryExecuteContext context) =>
        new SqlText(query, new Dictionary<string, object>());
}

public record SqlText(string QueryString, IReadOnlyDictionary<string, object> Args) : IQueryTranslateResult;

public record RowsResult(string[] Names, List<object[]> Rows) : IQueryResult;

/// <summary>
/// Reads the column names and every row of the reader.
/// </summary>
public class RowsConverter : IDataConverter<ReaderWithTranslateResult, IQueryResult>
{
    public async Task<IQueryResult> ConvertAsync(ReaderWithTranslateResult input)
    {
        var rows = new List<object[]>();
        while (await input.Reader.ReadAsync())
            rows.Add(input.Reader.GetRowArray());
        return new RowsResult(input.Reader.GetNames(), rows);
    }
}
