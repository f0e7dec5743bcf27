/*
 * Copies the current row of an IDataReader into a FieldCount-sized array, holding either its
 * values by ordinal or its column names.
 */
using System.Data;

namespace CMS.DataPersistence;

public static class RowDataReaderExtensions
{
    public static object[] GetRowArray(this IDataReader reader)
    {
        var r = new object[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // Null columns arrive as DBNull.Value, not as null.
            r[i] = reader[i];
        }

        return r;
    }


    public static string[] GetNames(this IDataReader reader)
    {
        var r = new string[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            r[i] = reader.GetName(i);
        }

        return r;
    }
}
