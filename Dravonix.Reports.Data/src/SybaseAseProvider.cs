using System.Data.Common;
using AdoNetCore.AseClient;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>Sybase ASE</b> sobre <c>AdoNetCore.AseClient</c>; el juego de caracteres de la
/// conexión convierte el texto al leer.
/// </summary>
public sealed class SybaseAseProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.SybaseAse;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        var b = new DbConnectionStringBuilder
        {
            ["Data Source"] = Value(c, "Server"),
            ["Database"] = Value(c, "Database"),
            ["Uid"] = Value(c, "User"),
            ["Pwd"] = password ?? string.Empty,
        };
        // Blank port and charset keep the client's defaults.
        if (Value(c, "Port").Length > 0) b["Port"] = Value(c, "Port");
        if (Value(c, "Charset").Length > 0) b["Charset"] = Value(c, "Charset");
        return new AseConnection(b.ConnectionString);
    }

    protected override string Quote(string identifier) => $"[{identifier}]";

    protected override string TablesSql(ReportConnection connection) =>
        "SELECT USER_NAME(uid), name, CASE type WHEN 'V' THEN 'VIEW' ELSE 'TABLE' END FROM sysobjects "
        + "WHERE type IN ('U', 'V') ORDER BY name";
}
