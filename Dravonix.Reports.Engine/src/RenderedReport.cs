using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

/// <summary>Resultado de emblazar un informe: páginas intermedias listas para render.</summary>
public sealed class RenderedReport
{
    /// <summary>
    /// Only the engine assembly can construct this; the properties below use internal init, so they
    /// are fixed after initialization and default to empty rather than null.
    /// </summary>
    internal RenderedReport(ReportDocument document, IReadOnlyList<LayoutPage> pages)
    {
        Document = document;
        Pages = pages;
    }

    public ReportDocument Document { get; }
    /// <summary>
    /// Reads Document.Page on every access instead of storing its own value.
    /// </summary>
    public PageSettings Page => Document.Page;
    public IReadOnlyList<LayoutPage> Pages { get; }
    public int MainSourceRowCount { get; internal init; }
    /// <summary>Columnas de la fuente principal.</summary>
    public IReadOnlyList<string> MainSourceColumns { get; internal init; } = Array.Empty<string>();

    /// <summary>Campos referenciados pero ausentes.</summary>
    public IReadOnlyCollection<string> MissingFields { get; internal init; } = Array.Empty<string>();
    /// <summary>Campos presentes pero vacíos.</summary>
    public IReadOnlyCollection<string> EmptyFields { get; internal init; } = Array.Empty<string>();
    /// <summary>Alertas disparadas.</summary>
    public IReadOnlyList<TriggeredAlert> Alerts { get; internal init; } = Array.Empty<TriggeredAlert>();
    /// <summary>Marcadores de los grupos del informe.</summary>
    public IReadOnlyList<GroupBookmark> Groups { get; internal init; } = Array.Empty<GroupBookmark>();
}
