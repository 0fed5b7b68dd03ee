using System.Text.Json.Serialization;

namespace Dravonix.Reports.Core;

/// <summary>
/// Control de una banda. Posición y tamaño en milímetros, relativos a la banda. En el
/// .orpt cada control lleva su tipo en "$type".
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(TextControl), "Text")]
[JsonDerivedType(typeof(FieldControl), "Field")]
[JsonDerivedType(typeof(FormulaControl), "Formula")]
[JsonDerivedType(typeof(SpecialFieldControl), "Special")]
[JsonDerivedType(typeof(LineControl), "Line")]
[JsonDerivedType(typeof(BoxControl), "Box")]
[JsonDerivedType(typeof(ShapeControl), "Shape")]
[JsonDerivedType(typeof(ImageControl), "Image")]
[JsonDerivedType(typeof(BarcodeControl), "Barcode")]
[JsonDerivedType(typeof(CheckBoxControl), "CheckBox")]
[JsonDerivedType(typeof(CharacterCombControl), "CharacterComb")]
[JsonDerivedType(typeof(PageBreakControl), "PageBreak")]
[JsonDerivedType(typeof(ChartControl), "Chart")]
[JsonDerivedType(typeof(CrossTabControl), "CrossTab")]
[JsonDerivedType(typeof(MapControl), "Map")]
[JsonDerivedType(typeof(SubreportControl), "Subreport")]
[JsonDerivedType(typeof(GaugeControl), "Gauge")]
[JsonDerivedType(typeof(SparklineControl), "Sparkline")]
[JsonDerivedType(typeof(TableControl), "Table")]
[JsonDerivedType(typeof(PanelControl), "Panel")]
[JsonDerivedType(typeof(TableOfContentsControl), "TableOfContents")]
[JsonDerivedType(typeof(PdfSignatureControl), "PdfSignature")]
[JsonDerivedType(typeof(PdfContentControl), "PdfContent")]
public abstract class ReportControl
{
    public string Name { get; set; } = string.Empty;

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public bool CanGrow { get; set; }

    public bool CanShrink { get; set; }

    /// <summary>Fórmula que decide si se imprime (vacía = siempre).</summary>
    public string? VisibleFormula { get; set; }

    public string? HyperlinkFormula { get; set; }

    public string? TooltipFormula { get; set; }
}

/// <summary>Control que imprime texto con estilo.</summary>
public abstract class TextualControl : ReportControl
{
    private Dictionary<string, string>? _formatFormulas;

    public TextStyle Style { get; set; } = new();

    /// <summary>Nombre de un estilo de <see cref="ReportDocument.Styles"/>.</summary>
    public string? StyleName { get; set; }

    public TextFormat TextFormat { get; set; }

    public bool SuppressIfDuplicated { get; set; }

    /// <summary>Fórmulas por atributo (Color, Background, Bold…), sin distinguir mayúsculas; null si no hay.</summary>
    public Dictionary<string, string>? FormatFormulas
    {
        get => _formatFormulas;
        set => _formatFormulas = CaseInsensitive.Wrap(value);
    }

    /// <summary>Resaltados condicionales; null si no hay.</summary>
    public List<HighlightRule>? Highlights { get; set; }
}

/// <summary>Texto fijo, con {Fuente.Campo}, {?Parámetro}, {@Fórmula}… dentro.</summary>
public sealed class TextControl : TextualControl
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>Campo de la fuente ("Fuente.Campo") o total acumulado ("#Nombre").</summary>
public sealed class FieldControl : TextualControl
{
    public string Source { get; set; } = string.Empty;

    /// <summary>Resumen del campo (null = el valor del registro).</summary>
    public RunningSummary? Summary { get; set; }

    public SummaryScope SummaryScope { get; set; }
}

public sealed class FormulaControl : TextualControl
{
    /// <summary>Nombre de la fórmula, sin '@'.</summary>
    public string FormulaName { get; set; } = string.Empty;
}

public sealed class SpecialFieldControl : TextualControl
{
    public SpecialField Field { get; set; }
}

public sealed class LineControl : ReportControl
{
    public double StrokeWidthMm { get; set; } = 0.3;

    public string Color { get; set; } = "#000000";

    /// <summary>Banda posterior donde termina la línea (null o vacío = en la misma banda).</summary>
    public string? EndBand { get; set; }

    public double EndY { get; set; }
}

public sealed class BoxControl : ReportControl
{
    public double BorderWidthMm { get; set; } = 0.3;

    public string BorderColor { get; set; } = "#000000";

    public string? FillColor { get; set; }

    public double CornerRadiusMm { get; set; }

    /// <summary>Banda posterior donde termina el cuadro (null o vacío = en la misma banda).</summary>
    public string? EndBand { get; set; }

    public double EndY { get; set; }
}

public sealed class ShapeControl : ReportControl
{
    public ShapeKind Kind { get; set; }

    public double BorderWidthMm { get; set; } = 0.3;

    public string BorderColor { get; set; } = "#000000";

    public string? FillColor { get; set; }

    /// <summary>Vértices de la forma como fracciones (0..1) del ancho y el alto; vacío para la elipse.</summary>
    public static IReadOnlyList<(double x, double y)> Outline(ShapeKind kind) => kind switch
    {
        ShapeKind.Triangle => [(0.5, 0), (1, 1), (0, 1)],
        ShapeKind.Diamond => [(0.5, 0), (1, 0.5), (0.5, 1), (0, 0.5)],
        ShapeKind.Star => Enumerable.Range(0, 10).Select(i =>
        {
            var r = i % 2 == 0 ? 0.5 : 0.2;
            var a = Math.PI * (i / 5.0 - 0.5);
            return (0.5 + r * Math.Cos(a), 0.5 + r * Math.Sin(a));
        }).ToList(),
        ShapeKind.Arrow => [(0, 0.3), (0.6, 0.3), (0.6, 0), (1, 0.5), (0.6, 1), (0.6, 0.7), (0, 0.7)],
        ShapeKind.Hexagon => [(0.25, 0), (0.75, 0), (1, 0.5), (0.75, 1), (0.25, 1), (0, 0.5)],
        _ => []
    };
}

public sealed class ImageControl : ReportControl
{
    /// <summary>Imagen incrustada en Base64 (puede ser un URI data:).</summary>
    public string? ImageBase64 { get; set; }

    /// <summary>Expresión que da los bytes o el Base64 de la imagen.</summary>
    public string? ImageExpression { get; set; }

    public ImageSizeMode SizeMode { get; set; }
}

public sealed class BarcodeControl : ReportControl
{
    public BarcodeSymbology Symbology { get; set; }

    /// <summary>Valor fijo, usado cuando no hay <see cref="ValueExpression"/>.</summary>
    public string Value { get; set; } = string.Empty;

    public string? ValueExpression { get; set; }

    public bool ShowText { get; set; } = true;

    public string Color { get; set; } = "#000000";

    public double FontSizePt { get; set; } = 8;
}

public sealed class CheckBoxControl : ReportControl
{
    public bool Checked { get; set; }

    /// <summary>Expresión que decide la marca (manda sobre <see cref="Checked"/>).</summary>
    public string? CheckedExpression { get; set; }

    public string Text { get; set; } = string.Empty;

    public TextStyle Style { get; set; } = new();
}

/// <summary>Texto en casillas, un carácter por casilla.</summary>
public sealed class CharacterCombControl : ReportControl
{
    public string Text { get; set; } = string.Empty;

    public string? ValueExpression { get; set; }

    public double CellWidthMm { get; set; } = 5;

    public string BorderColor { get; set; } = "#000000";

    public double BorderWidthMm { get; set; } = 0.2;

    public TextStyle Style { get; set; } = new();
}

/// <summary>Salto de página después de la banda.</summary>
public sealed class PageBreakControl : ReportControl;

public sealed class ChartControl : ReportControl
{
    public ChartType ChartType { get; set; }

    public string? Title { get; set; }

    public string CategoryField { get; set; } = string.Empty;

    public string ValueField { get; set; } = string.Empty;

    public string? SeriesField { get; set; }

    /// <summary>Tamaño de las burbujas.</summary>
    public string? SizeField { get; set; }

    public RunningSummary Summary { get; set; }

    public string? ValueFormat { get; set; }

    public bool ShowLegend { get; set; }

    public bool ShowValues { get; set; }

    public bool SortByValue { get; set; }

    /// <summary>Categorías mostradas (0 = todas; el resto va a "Otros").</summary>
    public int TopN { get; set; }

    /// <summary>Paleta propia (vacía = la de siempre).</summary>
    public List<string> Colors { get; set; } = [];
}

public sealed class CrossTabControl : ReportControl
{
    public string RowField { get; set; } = string.Empty;

    public string? ColumnField { get; set; }

    public string ValueField { get; set; } = string.Empty;

    public RunningSummary Summary { get; set; }

    public string? ValueFormat { get; set; }

    public bool ShowRowTotals { get; set; } = true;

    public bool ShowColumnTotals { get; set; } = true;

    public double CellWidthMm { get; set; } = 20;

    public double CellHeightMm { get; set; } = 5;

    public double RowHeaderWidthMm { get; set; } = 30;

    public double FontSizePt { get; set; } = 8;

    public string? HeaderBackground { get; set; }

    public string BorderColor { get; set; } = "#000000";

    public string TotalLabel { get; set; } = "Total";
}

/// <summary>Mapa coloreado por región (nombre de MapCatalog).</summary>
public sealed class MapControl : ReportControl
{
    public string MapName { get; set; } = string.Empty;

    public string? Title { get; set; }

    public string RegionField { get; set; } = string.Empty;

    public string ValueField { get; set; } = string.Empty;

    public RunningSummary Summary { get; set; }

    public string? ValueFormat { get; set; }

    public bool ShowLegend { get; set; } = true;

    public bool ShowLabels { get; set; }

    public string LowColor { get; set; } = "#DEEBF7";

    public string HighColor { get; set; } = "#08519C";

    public string EmptyColor { get; set; } = "#EEEEEE";
}

/// <summary>Reporte dentro del reporte, enlazado por campos.</summary>
public sealed class SubreportControl : ReportControl
{
    public ReportDocument Report { get; set; } = new();

    public List<SubreportLink> Links { get; set; } = [];

    /// <summary>Archivo .orpt del que se cargó.</summary>
    public string? SourcePath { get; set; }

    /// <summary>Se imprime un enlace en lugar del contenido.</summary>
    public bool OnDemand { get; set; }

    public string? OnDemandCaption { get; set; }

    public bool SuppressIfBlank { get; set; }
}

/// <summary>Enlace de un campo del reporte principal con uno del subreporte.</summary>
public sealed class SubreportLink
{
    public string MainField { get; set; } = string.Empty;

    public string SubreportField { get; set; } = string.Empty;
}
