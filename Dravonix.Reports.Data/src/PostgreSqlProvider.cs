using System.Data.Common;
using Npgsql;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>PostgreSQL</b> sobre <c>Npgsql</c>. El esquema de la conexión es el
/// <c>search_path</c> de las consultas; la lista muestra las tablas y vistas de todos los esquemas.
/// </summary>
public sealed class PostgreSqlProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.PostgreSql;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = Value(c, "Server"),
            Database = Value(c, "Database"),
            Username = Value(c, "User"),
            Password = password,
        };
        // A blank port keeps the client's default, 5432; a blank schema keeps the server's search_path.
        if (Value(c, "Port").Length > 0) b.Port = int.Parse(Value(c, "Port"));
        if (Value(c, "Schema").Length > 0) b.SearchPath = Value(c, "Schema");
        return new NpgsqlConnection(b.ConnectionString);
    }

    protected override string TablesSql(ReportConnection connection) =>
        "SELECT table_schema, table_name, table_type FROM information_schema.tables "
        + "WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY table_schema, table_name";
}
