// Stand-in for DatabaseSchemaReader.DataSchema's SqlType (not served here): the dialects that
// CMS.DataPersistence names.
namespace DatabaseSchemaReader.DataSchema;

public enum SqlType
{
    SqlServer,
    SqlServerCe,
    MySql,
    Oracle,
    Db2,
    PostgreSql,
    SQLite
}
