using System.Globalization;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>Opciones de una ejecución del motor.</summary>
public sealed class ReportRunOptions
{
    /// <summary>Cultura de formato y de interpretación de textos.</summary>
    public CultureInfo Culture { get; set; } = ValueFormatter.DefaultCulture;

    /// <summary>
    /// Instante que alimenta las funciones de fecha. Fijarlo hace la ejecución determinista.
    /// </summary>
    public DateTime? Now { get; set; }

    /// <summary>
    /// Medidor de texto de los objetos de texto que crecen o se acortan según su
    /// contenido; por omisión se estima.
    /// </summary>
    public ITextMeasurer TextMeasurer { get; set; } = ApproximateTextMeasurer.Instance;

    /// <summary>
    /// Drill-down: valores de los grupos por los que seguir profundizando, en orden
    /// de arriba abajo.
    /// </summary>
    public IReadOnlyList<string>? DrillDownPath { get; set; }

    /// <summary>Renderizador de páginas PDF.</summary>
    public IPdfPageRenderer? PdfRenderer { get; set; }

    /// <summary>Enlace de un subinforme en demanda (<see cref="OnDemandLink"/>).</summary>
    public string? OnDemandSubreport { get; set; }
}
