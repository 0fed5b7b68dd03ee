using System.Data.Common;
using MySqlConnector;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>Proveedor <b>MySQL / MariaDB</b> sobre <c>MySqlConnector</c> (detecta el servidor solo).</summary>
public sealed class MySqlProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.MySql;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        var b = new MySqlConnectionStringBuilder
        {
            Server = Value(c, "Server"),
            Database = Value(c, "Database"),
            UserID = Value(c, "User"),
            Password = password ?? string.Empty,
        };
        // A blank port keeps the client's default, 3306.
        if (Value(c, "Port").Length > 0) b.Port = uint.Parse(Value(c, "Port"));
        return new MySqlConnection(b.ConnectionString);
    }

    protected override string Quote(string identifier) => $"`{identifier.Replace("`", "``")}`";

    /// <summary>Tables and views of the connection's database only.</summary>
    protected override string TablesSql(ReportConnection connection) =>
        "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME";
}
