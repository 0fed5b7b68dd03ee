using System.Data.Common;
using System.Data.Odbc;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor de carácter general por <b>ODBC</b> (DSN + usuario + clave). Cubre cualquier
/// origen para el que exista driver ODBC pero aún no tenga proveedor propio con ajustes
/// específicos: el cliente decide el motor eligiendo el DSN en Windows (administrador
/// nativo «Origen de datos ODBC») o en macOS/Linux (unixODBC).
/// </summary>
public sealed class OdbcProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.Odbc;
    protected override ParameterStyle Style => ParameterStyle.Question;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        OdbcConnectionStringBuilder b = new OdbcConnectionStringBuilder { Dsn = Value(c, "Dsn") };
        string user = Value(c, "User");
        if (user.Length > 0) // sin UID/PWD explícitos el DSN ya trae credenciales (o auth integrada)
        {
            b["UID"] = user;
            // A null password is written as an empty PWD, so PWD is always present whenever UID is
            // set.
            b["PWD"] = password ?? string.Empty;
        }
        string extra = Value(c, "Extra");
        string cs = b.ConnectionString;
        if (extra.Length > 0)
        {
            // Extra is appended verbatim after a single separator. For example, "Dsn=Sales" plus
            // "Timeout=5" becomes "Dsn=Sales;Timeout=5".
            cs = cs.TrimEnd(';') + ";" + extra;
        }
        return new OdbcConnection(cs);
    }

    /// <summary>
    /// Names are emitted unquoted and as given. The schema prefix is added only when the table has
    /// a schema.
    /// </summary>
    public override string DefaultQuery(SchemaTable table)
        => string.IsNullOrEmpty(table.Schema) ? $"SELECT * FROM {table.Name}" : $"SELECT * FROM {table.Schema}.{table.Name}";
}
