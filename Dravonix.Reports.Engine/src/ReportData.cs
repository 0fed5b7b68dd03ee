using System.Collections;
using System.Data;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Fuentes de datos y parámetros que se entregan al motor en tiempo de ejecución.
/// Las fuentes se nombran como en el origen (<c>Datos</c>, <c>Ventas</c>…).
/// </summary>
public sealed class ReportData
{
    /// <summary>
    /// Source and parameter names are case-insensitive.
    /// </summary>
    private readonly Dictionary<string, DataSourceValue> _sources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the first declaration records a position, so replacing a source keeps its place in
    /// SourceNames.
    /// </summary>
    private readonly List<string> _order = new();
    private readonly Dictionary<string, object?> _parameters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Añade o sustituye una fuente de datos. Acepta cualquiera de las formas del
    /// ecosistema: <c>List&lt;T&gt;</c>/<c>IEnumerable&lt;T&gt;</c>, <c>DataTable</c>,
    /// <c>DataView</c>, <c>JsonElement</c> (array) o un objeto suelto, que se trata como
    /// un conjunto de una fila.
    /// </summary>
    public void SetDataSource(string name, object? data)
    {
        // A null or blank name throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!_sources.ContainsKey(name))
        {
            _order.Add(name);
        }
        _sources[name] = DataSourceValue.From(data);
    }

    /// <summary>Valor de un parámetro de petición, por su nombre sin <c>@</c>.</summary>
    public void SetParameter(string name, object? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _parameters[name] = value;
    }

    /// <summary>Nombres de las fuentes en el orden en que se declararon.</summary>
    public IReadOnlyList<string> SourceNames => _order;

    /// <summary>Parámetros entregados, por su nombre sin <c>@</c> (sin distinguir mayúsculas).</summary>
    public IReadOnlyDictionary<string, object?> Parameters => _parameters;

    public bool HasSource(string name) => _sources.ContainsKey(name);

    internal bool TryGetSource(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataSourceValue? value)
        => _sources.TryGetValue(name, out value);

    internal bool TryGetParameter(string name, out object? value) => _parameters.TryGetValue(name, out value);
}

/// <summary>Fuente normalizada: una secuencia de filas que el motor recorre y filtra.</summary>
internal sealed class DataSourceValue
{
    private DataSourceValue(bool isList, IReadOnlyList<object?> rows)
    {
        IsList = isList;
        Rows = rows;
    }

    /// <summary>True para conjuntos (<c>List&lt;T&gt;</c>); false para una fila única.</summary>
    public bool IsList { get; }

    public IReadOnlyList<object?> Rows { get; }

    /// <summary>
    /// Null when the source has no rows.
    /// </summary>
    public object? Single => Rows.Count > 0 ? Rows[0] : null;

    /// <summary>
    /// Normaliza los datos entregados. Las cadenas no se enumeran como caracteres y un
    /// diccionario cuenta como una sola fila.
    /// </summary>
    public static DataSourceValue From(object? data) => data switch
    {
        null => new DataSourceValue(isList: false, Array.Empty<object?>()),
        string text => new DataSourceValue(isList: false, new[] { (object?)text }),
        DataTable table => new DataSourceValue(isList: true, table.Rows.Cast<DataRow>().Cast<object?>().ToList()),
        DataView view => new DataSourceValue(isList: true, view.Cast<DataRowView>().Select(v => (object?)v.Row).ToList()),
        System.Text.Json.JsonElement json when json.ValueKind == System.Text.Json.JsonValueKind.Array
            => new DataSourceValue(isList: true, json.EnumerateArray().Select(e => (object?)e).ToList()),
        System.Collections.IDictionary dictionary => new DataSourceValue(isList: false, new[] { (object?)dictionary }),
        IEnumerable enumerable => new DataSourceValue(isList: true, enumerable.Cast<object?>().ToList()),
        _ => new DataSourceValue(isList: false, new[] { data }),
    };
}
