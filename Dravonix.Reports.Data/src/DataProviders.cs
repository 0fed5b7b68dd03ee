using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Registro de proveedores: resuelve el <see cref="IReportDataProvider"/> a partir de una
/// <see cref="ReportConnection"/>. Una sola instancia por motor (los proveedores son sin
/// estado hacia el exterior: toda la información sensible llega como parámetro).
/// </summary>
public static class DataProviders
{
    /// <summary>
    /// One shared instance per engine is reused by every connection. SqlServerProvider is built
    /// twice so that each instance reports its own engine. An engine missing from this map makes
    /// Get throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<DbEngine, IReportDataProvider> Providers = new()
    {
        // ODBC queda como proveedor de «último recurso» para cualquier origen adicional
        // que tenga driver ODBC.
        [DbEngine.SqlServer] = new SqlServerProvider(DbEngine.SqlServer),
        [DbEngine.AzureSql] = new SqlServerProvider(DbEngine.AzureSql),
        [DbEngine.MySql] = new MySqlProvider(),
        [DbEngine.PostgreSql] = new PostgreSqlProvider(),
        [DbEngine.Oracle] = new OracleProvider(),
        [DbEngine.SybaseAse] = new SybaseAseProvider(),
        [DbEngine.Db2ForI] = new Db2ForIProvider(),
        [DbEngine.Odbc] = new OdbcProvider(),
        [DbEngine.Sqlite] = new SqliteProvider(),
        [DbEngine.Access] = new AccessProvider(),
        [DbEngine.ExcelCsv] = new ExcelCsvProvider(),
        [DbEngine.DotNetObjects] = new JsonFileProvider(),
    };

    /// <summary>Proveedor de un motor o fuente concreta. Lanza si no existe.</summary>
    public static IReportDataProvider Get(DbEngine engine) => Providers[engine];

    /// <summary>Proveedor que corresponde a una conexión configurada (por su nombre de motor).</summary>
    public static IReportDataProvider For(ReportConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Matching ignores case, so "postgresql" resolves to PostgreSql. A numeric string also
        // parses, to any value. An undefined number therefore passes this check and throws in Get
        // instead.
        if (!Enum.TryParse(connection.Engine, ignoreCase: true, out DbEngine engine))
        {
            throw new NotSupportedException($"Motor desconocido en la conexión «{connection.Name}»: {connection.Engine}");
        }
        return Get(engine);
    }
}
