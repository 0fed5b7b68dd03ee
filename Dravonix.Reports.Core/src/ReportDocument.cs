using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravonix.Reports.Core;

/// <summary>
/// Reporte completo: página, bandas con sus controles, conexiones, fuentes de datos,
/// parámetros, fórmulas y demás definiciones. Es la raíz de un archivo .orpt
/// (<see cref="OrptSerializer"/>). Un documento nuevo no tiene bandas.
/// </summary>
public sealed class ReportDocument
{
    private Dictionary<string, JsonElement>? _savedData;

    /// <summary>Nombre (título) del reporte.</summary>
    public string Name { get; set; } = "Reporte";

    /// <summary>Papel, orientación y márgenes.</summary>
    public PageSettings Page { get; set; } = new();

    /// <summary>Bandas en orden de impresión.</summary>
    public List<Band> Bands { get; set; } = [];

    /// <summary>Conexiones a bases de datos y archivos (sin contraseñas).</summary>
    public List<ReportConnection> Connections { get; set; } = [];

    /// <summary>Fuentes de datos (consultas) del reporte.</summary>
    public List<ReportDataSourceDef> DataSources { get; set; } = [];

    /// <summary>Fuente cuyos registros recorre la banda de detalle.</summary>
    public string? MainDataSource { get; set; }

    public List<ReportParameter> Parameters { get; set; } = [];

    public List<ReportFormula> Formulas { get; set; } = [];

    public List<RunningTotalDef> RunningTotals { get; set; } = [];

    public List<CustomFunction> CustomFunctions { get; set; } = [];

    /// <summary>Orden de los registros.</summary>
    public List<SortField> SortFields { get; set; } = [];

    public List<ReportAlert> Alerts { get; set; } = [];

    /// <summary>Estilos de texto con nombre.</summary>
    public List<NamedStyle> Styles { get; set; } = [];

    /// <summary>Fórmula que filtra los registros.</summary>
    public string? RecordSelectionFormula { get; set; }

    /// <summary>Fórmula que filtra los grupos.</summary>
    public string? GroupSelectionFormula { get; set; }

    /// <summary>Reserva solo el espacio de los pies de página que se imprimen en la página actual.</summary>
    public bool ReserveMinimumPageFooter { get; set; }

    /// <summary>
    /// Filas guardadas con el reporte, por nombre de fuente (sin distinguir mayúsculas);
    /// null cuando no hay.
    /// </summary>
    public Dictionary<string, JsonElement>? SavedData
    {
        get => _savedData;
        set => _savedData = CaseInsensitive.Wrap(value);
    }

    /// <summary>Guarda los datos con el reporte.</summary>
    public bool SaveDataWithReport { get; set; }

    /// <summary>Posiciones de las guías del diseñador, en milímetros.</summary>
    public List<double> DesignGuides { get; set; } = [];

    /// <summary>Reporte en blanco del papel dado con las bandas de siempre.</summary>
    public static ReportDocument CreateBlank(string name, PaperKind paper) => new()
    {
        Name = name,
        Page = PageSettings.For(paper),
        Bands =
        [
            new Band { Name = "EncabezadoReporte", Kind = BandKind.ReportHeader, HeightMm = 15 },
            new Band { Name = "EncabezadoPagina", Kind = BandKind.PageHeader, HeightMm = 10 },
            new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 6 },
            new Band { Name = "PieReporte", Kind = BandKind.ReportFooter, HeightMm = 10 },
            new Band { Name = "PiePagina", Kind = BandKind.PageFooter, HeightMm = 10 }
        ]
    };
}

/// <summary>Papel, orientación y márgenes. Ancho y alto son los del papel en vertical.</summary>
public sealed class PageSettings
{
    public PaperKind Paper { get; set; }

    public double WidthMm { get; set; } = 215.9;

    public double HeightMm { get; set; } = 279.4;

    public PageOrientation Orientation { get; set; }

    public PageMargins Margins { get; set; } = new(15, 15, 15, 15);

    /// <summary>Unidad que muestra el diseñador.</summary>
    public MeasureUnit Unit { get; set; }

    /// <summary>Texto de marca de agua (opcional).</summary>
    public string? Watermark { get; set; }

    /// <summary>Ancho según la orientación.</summary>
    [JsonIgnore]
    public double EffectiveWidthMm => Orientation == PageOrientation.Landscape ? HeightMm : WidthMm;

    /// <summary>Alto según la orientación.</summary>
    [JsonIgnore]
    public double EffectiveHeightMm => Orientation == PageOrientation.Landscape ? WidthMm : HeightMm;

    /// <summary>Configuración nueva para el papel dado.</summary>
    public static PageSettings For(PaperKind paper)
    {
        var (w, h, m) = paper switch
        {
            PaperKind.Legal => (215.9, 355.6, 15d),
            PaperKind.A4 => (210d, 297d, 15d),
            PaperKind.HalfLetter => (139.7, 215.9, 10d),
            PaperKind.Ticket80 => (80d, 297d, 3d),
            PaperKind.Ticket58 => (58d, 297d, 3d),
            _ => (215.9, 279.4, 15d)
        };
        return new PageSettings { Paper = paper, WidthMm = w, HeightMm = h, Margins = new PageMargins(m, m, m, m) };
    }
}

/// <summary>Márgenes de la página en milímetros.</summary>
public sealed record PageMargins(double Left, double Top, double Right, double Bottom);

/// <summary>
/// Conexión a una base de datos o archivo. <see cref="Values"/> guarda los datos del motor
/// sin la contraseña, que se guarda aparte bajo <see cref="Id"/>.
/// </summary>
public sealed class ReportConnection
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre de un valor de DbEngine.</summary>
    public string Engine { get; set; } = string.Empty;

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Fuente de datos: una consulta sobre una conexión y sus campos.</summary>
public sealed class ReportDataSourceDef
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre de la conexión.</summary>
    public string? Connection { get; set; }

    /// <summary>Otro nombre de <see cref="Connection"/>.</summary>
    [JsonIgnore]
    public string? ConnectionName { get => Connection; set => Connection = value; }

    public string? Query { get; set; }

    public List<ReportFieldDef> Fields { get; set; } = [];

    /// <summary>Columnas calculadas por la base de datos.</summary>
    public List<SqlExpressionDef> SqlExpressions { get; set; } = [];

    /// <summary>La consulta que se envía: <see cref="Query"/> con las expresiones SQL como columnas más.</summary>
    public string EffectiveQuery()
    {
        var query = Query ?? string.Empty;
        if (SqlExpressions.Count == 0)
        {
            return query;
        }

        var columns = string.Concat(SqlExpressions.Select(e => $", ({e.Expression}) AS {e.Name}"));
        return $"SELECT q.*{columns} FROM ({query}) q";
    }
}

public sealed class ReportFieldDef
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre del tipo (String, Decimal, Int32, DateTime, Object…).</summary>
    public string Type { get; set; } = "String";
}

/// <summary>Columna calculada por la base de datos.</summary>
public sealed class SqlExpressionDef
{
    public string Name { get; set; } = string.Empty;

    public string Expression { get; set; } = string.Empty;
}

public sealed class ReportParameter
{
    public string Name { get; set; } = string.Empty;

    public ParameterType Type { get; set; }

    public string? Prompt { get; set; }

    /// <summary>Valor por omisión como texto ("a;b" para rangos y listas).</summary>
    public string? DefaultValue { get; set; }

    public bool AllowMultiple { get; set; }

    public bool IsRange { get; set; }

    public bool LimitToList { get; set; }

    public List<ParameterOption> Options { get; set; } = [];

    /// <summary>Conexión de la lista dinámica de valores.</summary>
    public string? OptionsConnection { get; set; }

    /// <summary>Consulta de la lista dinámica de valores.</summary>
    public string? OptionsQuery { get; set; }
}

public sealed class ParameterOption
{
    public string Value { get; set; } = string.Empty;

    public string? Description { get; set; }
}

public sealed class ReportFormula
{
    public string Name { get; set; } = string.Empty;

    public string Expression { get; set; } = string.Empty;
}

public sealed class RunningTotalDef
{
    public string Name { get; set; } = string.Empty;

    public string Field { get; set; } = string.Empty;

    public RunningSummary Summary { get; set; }

    public RunningEvaluate Evaluate { get; set; }

    public string? EvaluateField { get; set; }

    public string? EvaluateFormula { get; set; }

    public RunningReset Reset { get; set; }

    public int ResetGroupLevel { get; set; }

    public string? ResetField { get; set; }

    public string? ResetFormula { get; set; }
}

/// <summary>Función de usuario: nombre, parámetros separados por comas y cuerpo.</summary>
public sealed class CustomFunction
{
    public string Name { get; set; } = string.Empty;

    public string Parameters { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;
}

public sealed class SortField
{
    public string Field { get; set; } = string.Empty;

    public bool Descending { get; set; }
}

public sealed class ReportAlert
{
    public string Name { get; set; } = string.Empty;

    public string Condition { get; set; } = string.Empty;

    public string? Message { get; set; }

    public bool Enabled { get; set; } = true;
}

public sealed class NamedStyle
{
    public string Name { get; set; } = string.Empty;

    public TextStyle Style { get; set; } = new();
}

/// <summary>Entrada del catálogo de plantillas.</summary>
public sealed record ReportTemplateInfo(string Id, string Name, string Category, string Description);

internal static class CaseInsensitive
{
    /// <summary>El diccionario con comparación sin mayúsculas (el mismo si ya la tiene).</summary>
    public static Dictionary<string, T>? Wrap<T>(Dictionary<string, T>? value)
        => value is null || value.Comparer == StringComparer.OrdinalIgnoreCase ? value : new(value, StringComparer.OrdinalIgnoreCase);
}
