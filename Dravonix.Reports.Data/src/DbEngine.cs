namespace Dravonix.Reports.Data;

/// <summary>Orígenes de datos que Dravonix Report Designer sabe consultar.</summary>
public enum DbEngine
{
    /// <summary>
    /// Members take implicit values 0 to 11 in declaration order.
    /// </summary>
    SqlServer,
    AzureSql,
    MySql,
    PostgreSql,
    Oracle,
    SybaseAse,
    Db2ForI,
    Odbc,
    Sqlite,
    Access,
    ExcelCsv,
    DotNetObjects
}
