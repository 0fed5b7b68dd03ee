using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Ficha de un motor o fuente conectable, con la información que el resto de la aplicación
/// necesita para presentarlo y razonar sobre él sin repetir esta tabla en cada punto.
/// </summary>
public sealed record DbEngineInfo(
    DbEngine Engine,
    string DisplayName,
    string Badge,
    string SuggestedProvider,
    int? DefaultPort,
    bool IsFileOrObject,
    bool WindowsOnly = false)
{
    /// <summary>Si se puede usar en el sistema operativo en marcha.</summary>
    public bool IsAvailable => !WindowsOnly || OperatingSystem.IsWindows();
}

/// <summary>
/// Catálogo de los motores y fuentes soportados.
/// </summary>
public static class DbEngineCatalog
{
    /// <summary>Todo el catálogo, independientemente de lo que soporte el sistema operativo.</summary>
    public static IReadOnlyList<DbEngineInfo> All { get; } =
    [
        new(DbEngine.SqlServer, "SQL Server", "MSSQL", "Microsoft.Data.SqlClient", 1433, false),
        new(DbEngine.AzureSql, "Azure SQL", "AZURE", "Microsoft.Data.SqlClient", 1433, false),
        new(DbEngine.MySql, "MySQL / MariaDB", "MySQL", "MySqlConnector", 3306, false),
        new(DbEngine.PostgreSql, "PostgreSQL", "PG", "Npgsql", 5432, false),
        new(DbEngine.Oracle, "Oracle", "ORA", "Oracle.ManagedDataAccess.Core", 1521, false),
        new(DbEngine.SybaseAse, "Sybase ASE", "ASE", "AdoNetCore.AseClient", 5000, false),
        new(DbEngine.Db2ForI, "IBM DB2 for i (AS/400)", "DB2/i", "IBM i Access ODBC Driver", null, false),
        new(DbEngine.Odbc, "ODBC genérico", "ODBC", "System.Data.Odbc", null, false),
        new(DbEngine.Sqlite, "SQLite", "SQLITE", "Microsoft.Data.Sqlite", null, true),
        new(DbEngine.Access, "Access", "MDB", "System.Data.OleDb (ACE)", null, true, WindowsOnly: true),
        new(DbEngine.ExcelCsv, "Excel / CSV", "XLS/CSV", "ClosedXML / lector CSV", null, true),
        new(DbEngine.DotNetObjects, "Objetos .NET / JSON", ".NET", "Dravonix.Reports.Data", null, true),
    ];

    /// <summary>Solo los que se pueden usar en el sistema operativo en marcha (Access, en Windows).</summary>
    public static IEnumerable<DbEngineInfo> Available => All.Where(e => e.IsAvailable);

    /// <summary>Ficha de un motor concreto. Lanza si no está en el catálogo.</summary>
    public static DbEngineInfo Get(DbEngine engine) => All.First(e => e.Engine == engine);
}
