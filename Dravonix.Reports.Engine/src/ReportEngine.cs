/*
 * Renders a report by running a fresh RunState execution one or more times, feeding each pass's
 * output into the next. An on-demand subreport name first swaps in a prepared document and link
 * filter. A document with a table-of-contents control gets two extra passes so entry page numbers
 * can settle. A final pass, given each page's display total, runs when the serialized document
 * mentions total-page tokens.
 */
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

public static class ReportEngine
{
    public static RenderedReport Run(ReportDocument document, ReportData data,
        ReportRunOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(data);
        options ??= new ReportRunOptions();

        IReadOnlyList<(Dravonix.Reports.Expressions.Expr Field, object? Value)>? filter = null;
        if (!string.IsNullOrWhiteSpace(options.OnDemandSubreport))
        {
            (document, filter) = OnDemandLink.Prepare(document, options.OnDemandSubreport);
        }

        var hasToc = document.Bands.SelectMany(b => b.Controls)
            .Any(c => c is TableOfContentsControl);

        RenderedReport Render(IReadOnlyList<int>? totals, IReadOnlyList<TocEntry>? toc) =>
            new RunState(document, data, options, cancellationToken, totals,
                linkFilter: filter) { TocEntries = toc }.Execute();

        // The first pass never has totals, and with a ToC it gets an empty entry list instead of
        // null.
        var rendered = Render(null, hasToc ? Array.Empty<TocEntry>() : null);
        if (hasToc)
        {
            // ToC page numbers themselves can shift when the ToC grows a page, so iterate a
            // fixed number of passes.
            rendered = Render(null, TocOf(rendered));
            rendered = Render(null, TocOf(rendered));
        }

        if (!UsesTotalPageCount(document))
            return rendered;

        // The final pass reuses the ToC from the last pass and gets one display total per rendered
        // page.
        return Render(rendered.Pages.Select(p => p.DisplayTotal).ToList(),
                      hasToc ? TocOf(rendered) : null);
    }

    /// <summary>
    /// A group whose page index is past the last page falls back to index plus one, so index 5 in a
    /// four-page report gives 6.
    /// </summary>
    private static List<TocEntry> TocOf(RenderedReport rendered) =>
        rendered.Groups.Select(g => new TocEntry(g.Level, g.Name,
            g.PageIndex < rendered.Pages.Count ? rendered.Pages[g.PageIndex].DisplayNumber
                                               : g.PageIndex + 1)).ToList();

    private static bool UsesTotalPageCount(ReportDocument document)
    {
        // A case-insensitive text search over the whole serialized document means any occurrence
        // of either token, even in literal text, triggers the extra pass.
        var text = OrptSerializer.Serialize(document);
        return text.Contains("TotalPageCount", StringComparison.OrdinalIgnoreCase)
            || text.Contains("PageNofM", StringComparison.OrdinalIgnoreCase);
    }
}
