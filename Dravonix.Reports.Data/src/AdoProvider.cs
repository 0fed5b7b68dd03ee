using System.Collections;
using System.Data;
using System.Data.Common;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Base de los proveedores ADO.NET: cada motor solo dice cómo crear su conexión, cómo
/// entrecomillar nombres, qué marcador de parámetro usa y, si quiere, cómo listar sus tablas.
/// </summary>
public abstract class AdoProvider : IReportDataProvider
{
    public abstract DbEngine Engine { get; }

    /// <summary>Marcador de parámetros del motor; <c>@Nombre</c> salvo que se diga otro.</summary>
    protected virtual ParameterStyle Style => ParameterStyle.At;

    /// <summary>Conexión sin abrir con los datos guardados y la contraseña aparte.</summary>
    protected abstract DbConnection CreateConnection(ReportConnection c, string password);

    /// <summary>
    /// Consulta de tablas y vistas con tres columnas (esquema, nombre, tipo). Puede usar los
    /// valores de la conexión como parámetros (<c>@Schema</c>). Null: se leen del esquema de la
    /// conexión (GetSchema «Tables» y «Views»).
    /// </summary>
    protected virtual string? TablesSql(ReportConnection connection) => null;

    /// <summary>Nombre delimitado; una comilla dentro del nombre se duplica.</summary>
    protected virtual string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";

    /// <summary>Valor guardado de la conexión; cadena vacía si no está.</summary>
    protected static string Value(ReportConnection c, string key) =>
        c.Values.GetValueOrDefault(key) ?? string.Empty;

    public virtual string DefaultQuery(SchemaTable table) =>
        "SELECT * FROM " + (string.IsNullOrEmpty(table.Schema) ? Quote(table.Name) : Quote(table.Schema) + "." + Quote(table.Name));

    public async Task<string> TestAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(connection, password, cancellationToken).ConfigureAwait(false);
        return $"Conexión correcta · {DbEngineCatalog.Get(Engine).DisplayName} {db.ServerVersion}";
    }

    public async Task<IReadOnlyList<SchemaTable>> GetTablesAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default)
    {
        var sql = TablesSql(connection);
        var tables = new List<SchemaTable>();
        if (sql is not null)
        {
            var values = connection.Values.ToDictionary(v => v.Key, v => (object?)v.Value);
            foreach (DataRow row in (await QueryAsync(connection, password, sql, values, null, cancellationToken).ConfigureAwait(false)).Rows)
                tables.Add(new SchemaTable(Text(row[0]), Text(row[1]), Text(row[2])));
            return tables;
        }

        await using var db = await OpenAsync(connection, password, cancellationToken).ConfigureAwait(false);
        // Some drivers (ODBC) list views only under «Views», others (OleDb) under both, so a
        // name already seen is skipped. The Views collection may carry no TABLE_TYPE column.
        foreach (var collection in new[] { "Tables", "Views" })
        {
            var schema = await db.GetSchemaAsync(collection, cancellationToken).ConfigureAwait(false);
            foreach (DataRow row in schema.Rows)
            {
                var owner = schema.Columns.Contains("TABLE_SCHEM") ? Text(row["TABLE_SCHEM"])
                    : schema.Columns.Contains("TABLE_SCHEMA") ? Text(row["TABLE_SCHEMA"]) : string.Empty;
                var kind = schema.Columns.Contains("TABLE_TYPE") ? Text(row["TABLE_TYPE"]) : "VIEW";
                var table = new SchemaTable(owner, Text(row["TABLE_NAME"]), kind);
                // System tables (Access MSys*, SYSTEM TABLE) are left out.
                if (kind is "TABLE" or "VIEW" && !tables.Any(t => t.Schema == table.Schema && t.Name == table.Name))
                    tables.Add(table);
            }
        }
        return tables;
    }

    public async Task<DataTable> QueryAsync(ReportConnection connection, string password, string query, IReadOnlyDictionary<string, object?> parameters, int? maxRows = null, CancellationToken cancellationToken = default)
    {
        // Names are matched ignoring case whatever comparer the caller's dictionary has.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in parameters) values[name] = value;

        // A list (not text or bytes) becomes one parameter per item: @Ids → @Ids1, @Ids2…; an
        // empty list still binds one NULL so that «IN (@Ids)» stays valid SQL.
        var (sql, names) = SqlParameters.Rewrite(query, Style, name =>
        {
            if (!values.TryGetValue(name, out var value) || value is string or byte[] || value is not IEnumerable list) return null;
            var expanded = new List<string>();
            foreach (var item in list)
            {
                expanded.Add(name + (expanded.Count + 1));
                values[expanded[^1]] = item;
            }
            if (expanded.Count == 0)
            {
                expanded.Add(name + "1");
                values[expanded[0]] = null;
            }
            return expanded;
        });

        await using var db = await OpenAsync(connection, password, cancellationToken).ConfigureAwait(false);
        await using var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var name in names)
        {
            if (!values.TryGetValue(name, out var value))
                throw new ArgumentException($"La consulta usa el parámetro @{name}, que no tiene valor.", nameof(parameters));
            var parameter = command.CreateParameter();
            // Positional ? styles bind in the order of Names; the name is kept only for messages.
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var table = new DataTable();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // A repeated column name (a join of two «Id» columns) gets a numeric suffix.
            var column = reader.GetName(i);
            for (var n = 2; table.Columns.Contains(column); n++) column = reader.GetName(i) + n;
            table.Columns.Add(column, reader.GetFieldType(i));
        }
        var row = new object[reader.FieldCount];
        while ((maxRows is null || table.Rows.Count < maxRows) && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            reader.GetValues(row);
            table.Rows.Add(row);
        }
        return table;
    }

    private async Task<DbConnection> OpenAsync(ReportConnection connection, string password, CancellationToken cancellationToken)
    {
        var db = CreateConnection(connection, password);
        try
        {
            await db.OpenAsync(cancellationToken).ConfigureAwait(false);
            return db;
        }
        catch
        {
            await db.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static string Text(object value) => value is DBNull ? string.Empty : Convert.ToString(value) ?? string.Empty;
}
