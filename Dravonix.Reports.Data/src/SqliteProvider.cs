using System.Data.Common;
using Microsoft.Data.Sqlite;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Proveedor <b>SQLite</b> sobre <c>Microsoft.Data.Sqlite</c>. Se conecta en solo lectura
/// (<c>Mode=ReadOnly</c>) y directo sobre el archivo de BD.
/// </summary>
public sealed class SqliteProvider : AdoProvider
{
    public override DbEngine Engine => DbEngine.Sqlite;

    protected override DbConnection CreateConnection(ReportConnection c, string password)
    {
        string file = Value(c, "File");
        // Checked first so that a missing path fails with the path in the exception, rather than
        // failing later when the connection opens.
        if (!File.Exists(file))
        {
            throw new FileNotFoundException("No se encontró el archivo SQLite.", file);
        }
        var b = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadOnly,
        };
        if (!string.IsNullOrEmpty(password))
        {
            b.Password = password; // cifrado opcional (SQLite3 Encryption Extension, p. ej. SQLCipher)
        }
        return new SqliteConnection(b.ConnectionString);
    }

    /// <summary>
    /// SQLite has no schemas, so the first column is always empty. Views are listed alongside
    /// tables, and names starting with sqlite_ are left out.
    /// </summary>
    protected override string TablesSql(ReportConnection connection) =>
        "SELECT '', name, type FROM sqlite_master WHERE type IN ('table', 'view') "
        + "AND name NOT LIKE 'sqlite_%' ORDER BY name";
}
