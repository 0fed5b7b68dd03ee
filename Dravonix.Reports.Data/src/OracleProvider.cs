using System.Data.Common;
using Oracle.ManagedDataAccess.Client;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>Oracle</b> sobre el cliente administrado (<c>Oracle.ManagedDataAccess.Core</c>):
/// sin cliente de Oracle instalado, por host:puerto/servicio (EZConnect).
/// </summary>
public sealed class OracleProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.Oracle;

    /// <summary>Oracle takes :Nombre parameters.</summary>
    protected override ParameterStyle Style => ParameterStyle.Colon;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        // Rewrite lists each :Nombre once, so commands must bind by name rather than by position.
        OracleConfiguration.BindByName = true;
        string port = Value(c, "Port");
        var b = new OracleConnectionStringBuilder
        {
            DataSource = port.Length > 0
                ? $"{Value(c, "Server")}:{port}/{Value(c, "Service")}"
                : $"{Value(c, "Server")}/{Value(c, "Service")}",
            UserID = Value(c, "User"),
            Password = password ?? string.Empty,
        };
        return new OracleConnection(b.ConnectionString);
    }

    /// <summary>
    /// Tables and views of the connection's schema, or of the user's own when it is blank (Oracle
    /// reads an empty text as NULL).
    /// </summary>
    protected override string TablesSql(ReportConnection connection) =>
        "SELECT OWNER, TABLE_NAME, 'TABLE' FROM ALL_TABLES WHERE OWNER = NVL(UPPER(@Schema), USER) "
        + "UNION ALL SELECT OWNER, VIEW_NAME, 'VIEW' FROM ALL_VIEWS WHERE OWNER = NVL(UPPER(@Schema), USER) ORDER BY 2";
}
