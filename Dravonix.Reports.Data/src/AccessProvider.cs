using System.Data.Common;
using System.Data.OleDb;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>Microsoft Access</b> («Access Database Engine», ACE OLE DB)
/// contra archivos <c>.mdb</c> y <c>.accdb</c>.
/// </summary>
/// <remarks>
/// El proveedor OLEDB de ACE <b>solo existe en Windows</b> y debe estar instalado el
/// «Microsoft Access Database Engine Redistributable» de la <b>misma arquitectura (x64/x86)</b>
/// que el proceso.
/// </remarks>
public sealed class AccessProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.Access;

    /// <summary>
    /// The ACE OLE DB provider takes positional ? parameters.
    /// </summary>
    protected override ParameterStyle Style => ParameterStyle.Question;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        // Checked before any OleDb type is used, so other systems get a clear
        // PlatformNotSupportedException.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Access solo está disponible en Windows (requiere el motor Access Database Engine).");
        }
        var b = new OleDbConnectionStringBuilder
        {
            Provider = "Microsoft.ACE.OLEDB.12.0",
            DataSource = Value(c, "File"),
        };
        // The file is opened read-only.
        b["Mode"] = "Read";
        if (!string.IsNullOrEmpty(password))
        {
            // Only the database password property is set. No user name is passed.
            b["Jet OLEDB:Database Password"] = password;
        }
        return new OleDbConnection(b.ConnectionString);
    }
    /// <summary>
    /// Brackets let names with spaces or reserved words be used as identifiers.
    /// </summary>
    protected override string Quote(string identifier) => $"[{identifier}]";
}
