using System.Data.Common;
using System.Data.Odbc;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>IBM DB2 for i (AS/400)</b> por ODBC con el «IBM i Access ODBC Driver». Las
/// bibliotecas de la conexión entran en la lista de bibliotecas del trabajo y se muestran como
/// esquemas; los campos CCSID 65535 se convierten a texto salvo que se pida lo contrario.
/// </summary>
public sealed class Db2ForIProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.Db2ForI;
    protected override ParameterStyle Style => ParameterStyle.Question;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        // The driver named in the connection, else the IBM i one found here; without it the
        // message says what to install, as the connection dialog does.
        string? driver = Value(c, "Driver") is { Length: > 0 } named ? named : OdbcDrivers.FindIbmI();
        if (driver is null || !OdbcDrivers.Installed().Contains(driver, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(OdbcDrivers.MissingIbmIMessage());
        }
        var b = new OdbcConnectionStringBuilder { Driver = driver };
        b["SYSTEM"] = Value(c, "Server");
        // DBQ: comma-separated libraries added to the library list; the first is the default schema.
        b["DBQ"] = Value(c, "Library");
        b["TRANSLATE"] = Value(c, "Translate").Equals("No", StringComparison.OrdinalIgnoreCase) ? "0" : "1";
        string user = Value(c, "User");
        if (user.Length > 0)
        {
            b["UID"] = user;
            b["PWD"] = password ?? string.Empty;
        }
        return new OdbcConnection(b.ConnectionString);
    }

    /// <summary>Tables and views of the user libraries in the job's library list.</summary>
    protected override string TablesSql(ReportConnection connection) =>
        "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM QSYS2.SYSTABLES WHERE TABLE_SCHEMA IN "
        + "(SELECT SCHEMA_NAME FROM QSYS2.LIBRARY_LIST_INFO WHERE TYPE = 'USER') ORDER BY TABLE_SCHEMA, TABLE_NAME";
}
