// Stand-in for Ao.Stock.Mirror's query-executer types (not served here): runs a translated query on
// an ADO.NET connection and hands the open reader to the subclass, which builds the result.
using System.Data;
using System.Data.Common;

namespace Ao.Stock.Mirror;

public interface IQueryResult
{
}

/// <summary>
/// SQL text and the values bound to its named parameters.
/// </summary>
public interface IQueryTranslateResult
{
    string QueryString { get; }

    IReadOnlyDictionary<string, object> Args { get; }
}

public interface IDataConverter<TIn, TOut>
{
    Task<TOut> ConvertAsync(TIn input);
}

public record ReaderWithTranslateResult(DbDataReader Reader, IQueryTranslateResult TranslateResult);

/// <summary>
/// Carries the converter that the caller hands in for the results.
/// </summary>
public class QueryExecuteContext
{
    private readonly object converter;

    public QueryExecuteContext(object converter = null)
    {
        this.converter = converter;
    }

    public bool HasConverter => converter != null;

    public IDataConverter<TIn, TOut> GetDataConverter<TIn, TOut>()
    {
        return converter as IDataConverter<TIn, TOut>;
    }
}

public abstract class AdoNetQueryExecuter<TQuery>
{
    protected abstract IQueryTranslateResult Translate(TQuery query, QueryExecuteContext context);

    protected abstract DbConnection GetDbConnection(TQuery query, QueryExecuteContext context);

    protected abstract Task<IQueryResult> QueryFromReaderAsync(TQuery query, QueryExecuteContext context,
        DbDataReader reader, IQueryTranslateResult queryInfo);

    public async Task<IQueryResult> ReadResultAsync(TQuery query, QueryExecuteContext context)
    {
        var queryInfo = Translate(query, context);
        var connection = GetDbConnection(query, context);
        if (connection.State == ConnectionState.Closed)
            await connection.OpenAsync();
        using var command = connection.CreateCommand();
        command.CommandText = queryInfo.QueryString;
        foreach (var arg in queryInfo.Args)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = arg.Key;
            parameter.Value = arg.Value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        using var reader = await command.ExecuteReaderAsync();
        return await QueryFromReaderAsync(query, context, reader, queryInfo);
    }
}
