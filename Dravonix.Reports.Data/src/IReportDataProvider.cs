/*
 * Contract for a report data source: test a connection, list its tables, suggest a default query
 * for a table, and run a query with named parameter values and an optional row cap.
 */
using System.Data;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>Proveedor de datos para el diseñador y la vista previa.</summary>
public interface IReportDataProvider
{
    DbEngine Engine { get; }
    Task<string> TestAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SchemaTable>> GetTablesAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default);
    string DefaultQuery(SchemaTable table);
    Task<DataTable> QueryAsync(ReportConnection connection, string password, string query, IReadOnlyDictionary<string, object?> parameters, int? maxRows = null, CancellationToken cancellationToken = default);
}
