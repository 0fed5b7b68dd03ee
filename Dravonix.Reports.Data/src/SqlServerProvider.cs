using System.Data.Common;
using Microsoft.Data.SqlClient;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>SQL Server</b> y <b>Azure SQL</b> sobre <c>Microsoft.Data.SqlClient</c>. Una
/// instancia por motor: Azure SQL cifra siempre y entra con usuario y contraseña.
/// </summary>
public sealed class SqlServerProvider(DbEngine engine) : AdoProvider
{
    public override DbEngine Engine => engine;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        // «Servidor\instancia» and an optional port become «servidor\instancia,puerto».
        string port = Value(c, "Port");
        var b = new SqlConnectionStringBuilder
        {
            DataSource = port.Length > 0 ? $"{Value(c, "Server")},{port}" : Value(c, "Server"),
            InitialCatalog = Value(c, "Database"),
            // An on-premises server seldom has a trusted certificate, so only Azure requires encryption.
            Encrypt = engine == DbEngine.AzureSql ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
        };
        if (engine == DbEngine.SqlServer && Value(c, "Auth").Equals("Windows", StringComparison.OrdinalIgnoreCase))
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = Value(c, "User");
            b.Password = password ?? string.Empty;
        }
        return new SqlConnection(b.ConnectionString);
    }

    protected override string Quote(string identifier) => $"[{identifier.Replace("]", "]]")}]";

    protected override string TablesSql(ReportConnection connection) =>
        "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME";
}
