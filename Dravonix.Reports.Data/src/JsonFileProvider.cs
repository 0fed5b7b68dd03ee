/*
 * Reads a JSON file, named by the connection's "File" value, as one flat table. QueryAsync ignores
 * the query text, password and parameters and builds the DataTable from the file alone. TestAsync
 * runs that read capped at one row and reports the column count. GetTablesAsync names the single
 * table after the file.
 */
using System.Data;
using System.Text.Json;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>Datos de prueba o pequeños directamente desde un JSON en el servidor.</summary>
public sealed class JsonFileProvider : IReportDataProvider
{
    public DbEngine Engine => DbEngine.DotNetObjects;

    public async Task<string> TestAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default)
    {
        var table = await QueryAsync(connection, password, string.Empty, new Dictionary<string, object?>(), 1, cancellationToken).ConfigureAwait(false);
        return $"JSON correcto · {table.Columns.Count} campo(s)";
    }

    public Task<IReadOnlyList<SchemaTable>> GetTablesAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default)
    {
        var file = connection.Values.GetValueOrDefault("File") ?? string.Empty;
        return Task.FromResult<IReadOnlyList<SchemaTable>>([new(string.Empty, Path.GetFileNameWithoutExtension(file), "FILE")]);
    }

    public string DefaultQuery(SchemaTable table) => string.Empty;

    public async Task<DataTable> QueryAsync(ReportConnection connection, string password, string query, IReadOnlyDictionary<string, object?> parameters, int? maxRows = null, CancellationToken cancellationToken = default)
    {
        var file = connection.Values.GetValueOrDefault("File") ?? string.Empty;
        if (!File.Exists(file)) throw new FileNotFoundException("No se encontró el archivo JSON.", file);
        await using var stream = File.OpenRead(file);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A root array gives its elements and any other root counts as one row. Non-object entries
        // are dropped, so an array of numbers yields an empty table with no columns.
        var rows = (document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToList()
            : [document.RootElement]).Where(i => i.ValueKind == JsonValueKind.Object).ToList();
        var result = new DataTable();
        // Columns are the union of scalar property names across all rows. A name holding an object
        // or array in one row is still added if another row holds a scalar there.
        foreach (var item in rows)
            foreach (var property in item.EnumerateObject())
                if (!result.Columns.Contains(property.Name)
                    && (property.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)))
                    result.Columns.Add(property.Name, typeof(object));
        // The cap limits only rows, because columns were already gathered from the whole file, so
        // TestAsync still counts every field.
        foreach (var item in rows.Where(i => i.ValueKind == JsonValueKind.Object).Take(maxRows ?? int.MaxValue))
        {
            var row = result.NewRow();
            // Missing properties, JSON nulls and nested objects or arrays all become DBNull.
            foreach (DataColumn column in result.Columns) row[column] = item.TryGetProperty(column.ColumnName, out var value) ? ToValue(value) ?? DBNull.Value : DBNull.Value;
            result.Rows.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Strings that parse as dates become DateTime. Numbers become decimal, falling back to double
    /// when they do not fit a decimal.
    /// </summary>
    private static object? ToValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.TryGetDateTime(out var d) ? d : e.GetString(),
        JsonValueKind.Number => e.TryGetDecimal(out var n) ? n : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
