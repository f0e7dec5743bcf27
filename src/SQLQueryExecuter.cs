/*
 * Runs queries of TQuery on one DbConnection given at construction, handing that same connection
 * out for every query and disposing it with the executer. Rows are not read here: the reader and
 * translation result go to a converter taken from the execution context, which builds the
 * IQueryResult.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Ao.Stock.Mirror;

namespace CMS.DataPersistence;

public abstract class SQLQueryExecuter<TQuery> : AdoNetQueryExecuter<TQuery>, IDisposable
{
    protected SQLQueryExecuter(DbConnection dbConnection)
    {
        DbConnection = dbConnection;
    }

    public DbConnection DbConnection { get; }


    #region IDisposable Members

    public void Dispose()
    {
        DbConnection?.Dispose();
        GC.SuppressFinalize(this);
    }

    #endregion


    protected override DbConnection GetDbConnection(TQuery query, QueryExecuteContext context)
    {
        return DbConnection;
    }


    protected override async Task<IQueryResult> QueryFromReaderAsync(TQuery query, QueryExecuteContext context,
        DbDataReader reader, IQueryTranslateResult queryInfo)
    {
        // Without a registered converter, or when the lookup returns null, the method throws; a
        // converter that implements IDisposable is disposed once its conversion finishes.
        if (context.HasConverter)
        {
            var dataConverter = context.GetDataConverter<ReaderWithTranslateResult, IQueryResult>();
            if (dataConverter != null)
                using (dataConverter as IDisposable)
                {
                    return await dataConverter.ConvertAsync(new ReaderWithTranslateResult(reader, queryInfo));
                }
        }

        throw new InvalidOperationException("Must has converter");
    }
}
