/*
 * Runs ReportEngine end to end over reports assembled in code and asserts on what it lays out:
 * texts and their order, positions, styles, group lists, alerts and error messages. The helpers
 * keep layouts small and predictable. Doc makes a 100 x 100 mm page with 5 mm margins, B and Group
 * make 5 mm bands, and F and T make 5 mm tall field and text controls. Run binds the rows as
 * source Ventas with a fixed culture, clock and approximate text measurer, so results do not
 * depend on the machine. Texts and Text then read the LayoutText elements back in page order.
 */
using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Tests.Engine;

/// <summary>Runs of <see cref="ReportEngine"/> over reports built in code (100 x 100 mm pages, 5 mm margins).</summary>
public class ReportEngineTests
{
    /// <summary>
    /// Monto is decimal, so sums stay exact. Nota is set only in the growing-text test.
    /// </summary>
    private sealed record Venta(string Region, string Vendedor, decimal Monto, string? Nota = null);

    // i = 1..30: Region cycles Sur, Norte, Centro; Vendedor is Beto for i 1-3, Ana for 4-6, and so on.
    // Sums: Centro 165 (Ana 90, Beto 75), Norte 155 (Ana 85, Beto 70), Sur 145 (Ana 80, Beto 65); all 465.
    private static List<Venta> Ventas(int count = 30) => Enumerable.Range(1, count)
        .Select(i => new Venta(new[] { "Sur", "Norte", "Centro" }[(i - 1) % 3], (i - 1) / 3 % 2 == 0 ? "Beto" : "Ana", i))
        .ToList();

    /// <summary>
    /// The body is 90 x 90 mm. A 5 mm page header and a 5 mm page footer leave 80 mm of it.
    /// </summary>
    private static ReportDocument Doc(params Band[] bands) => new()
    {
        Name = "Prueba",
        Page = new PageSettings { WidthMm = 100, HeightMm = 100, Margins = new PageMargins(5, 5, 5, 5) },
        Bands = [.. bands],
    };

    private static Band B(BandKind kind, params ReportControl[] controls) =>
        new() { Name = kind.ToString(), Kind = kind, HeightMm = 5, Controls = [.. controls] };

    /// <summary>
    /// The level is appended to the name, so a level 1 header is named GroupHeader1. GroupBy is a
    /// field reference written without braces.
    /// </summary>
    private static Band Group(BandKind kind, int level, string by, params ReportControl[] controls)
    {
        var band = B(kind, controls);
        band.Name += level;
        band.GroupLevel = level;
        band.GroupBy = by;
        return band;
    }

    /// <summary>
    /// The name is "f" plus the source, which is how error messages refer to the control, as in
    /// 'fVentas.Monto'. Without a summary the field shows the row's value. With one, SummaryScope
    /// decides whether it summarizes the group or the whole report.
    /// </summary>
    private static FieldControl F(string source, double x = 0, RunningSummary? sum = null, SummaryScope scope = SummaryScope.Group) =>
        new() { Name = "f" + source, Source = source, Summary = sum, SummaryScope = scope, X = x, Width = 40, Height = 5 };

    private static TextControl T(string text, double x = 0, double width = 80) =>
        new() { Name = "t" + text, Text = text, X = x, Width = width, Height = 5 };

    /// <summary>
    /// Ventas is always bound, even when a test makes another source the main one. The data
    /// callback runs after that binding and the options callback after the defaults, so a test can
    /// add sources and parameters or replace any default.
    /// </summary>
    private static RenderedReport Run(ReportDocument doc, object? rows, Action<ReportData>? data = null, Action<ReportRunOptions>? options = null)
    {
        var d = new ReportData();
        d.SetDataSource("Ventas", rows);
        data?.Invoke(d);
        var o = new ReportRunOptions
        {
            Culture = CultureInfo.GetCultureInfo("es-SV"),
            Now = new DateTime(2024, 6, 1, 10, 0, 0),
            TextMeasurer = ApproximateTextMeasurer.Instance,
        };
        options?.Invoke(o);
        return ReportEngine.Run(doc, d, o);
    }

    /// <summary>
    /// Only LayoutText counts; boxes and polygons are skipped.
    /// </summary>
    private static List<string> Texts(LayoutPage page) => page.Elements.OfType<LayoutText>().Select(t => t.Text).ToList();

    private static List<string> Texts(RenderedReport report) => report.Pages.SelectMany(Texts).ToList();

    /// <summary>
    /// First throws when no such text was laid out, so a missing text fails the test right here.
    /// </summary>
    private static LayoutText Text(RenderedReport report, string text) =>
        report.Pages.SelectMany(p => p.Elements).OfType<LayoutText>().First(t => t.Text == text);

    [Fact]
    public void TwoGroupLevelsOverThirtyRows_PrintHeadersTotalsRunningTotalAndPageNofM()
    {
        // Regions and vendors come out sorted even though the data cycles Sur, Norte, Centro, so
        // the groups here are in ascending order.
        var doc = Doc(
            B(BandKind.PageHeader, T("Ventas por región")),
            Group(BandKind.GroupHeader, 1, "Ventas.Region", F("Ventas.Region")),
            Group(BandKind.GroupHeader, 2, "Ventas.Vendedor", F("Ventas.Vendedor", 5)),
            B(BandKind.Detail, F("Ventas.Monto", 10), F("#Acum", 50)),
            Group(BandKind.GroupFooter, 2, "Ventas.Vendedor", F("Ventas.Monto", 10, RunningSummary.Sum)),
            Group(BandKind.GroupFooter, 1, "Ventas.Region", T("Total {Ventas.Region}"), F("Ventas.Monto", 50, RunningSummary.Sum)),
            B(BandKind.ReportFooter, F("Ventas.Monto", 50, RunningSummary.Sum, SummaryScope.Report)),
            B(BandKind.PageFooter, T("{PageNumber} de {TotalPageCount}")));
        // The total resets only when the level 1 group changes, so it runs on across the vendor
        // change inside a region. Centro's second vendor starts at 90 + 3 = 93.
        doc.RunningTotals.Add(new RunningTotalDef
        {
            Name = "Acum", Field = "{Ventas.Monto}", Summary = RunningSummary.Sum,
            Reset = RunningReset.OnGroupChange, ResetGroupLevel = 1,
        });

        var report = Run(doc, Ventas());

        // 80 mm of body per page holds 16 bands of 5 mm: one region (1 + 2 x 7 + 1 bands) per page.
        Assert.Equal(4, report.Pages.Count);
        // Each detail prints the sale and then the running total: 6 and 6, 12 and 18, up to 30 and
        // 90. Each vendor footer prints that vendor's sum, 90 and later 75.
        Assert.Equal(
            ["Ventas por región", "Centro", "Ana", "6", "6", "12", "18", "18", "36", "24", "60", "30", "90", "90",
             "Beto", "3", "93", "9", "102", "15", "117", "21", "138", "27", "165", "75", "Total Centro", "165", "1 de 4"],
            Texts(report.Pages[0]));
        // The running total starts again with the region; the second vendor's total is its own.
        Assert.Equal(["Ventas por región", "Norte", "Ana", "5", "5"], Texts(report.Pages[1])[..5]);
        Assert.Contains("70", Texts(report.Pages[1]));
        // The third page closes the third region in its sixteenth band, so the report footer
        // spills onto a fourth page.
        Assert.Equal(["Total Sur", "145", "3 de 4"], Texts(report.Pages[2])[^3..]);
        // The last page holds only the page header, the report total 465 and the page footer.
        Assert.Equal(["Ventas por región", "465", "4 de 4"], Texts(report.Pages[3]));
        Assert.Equal(4, report.Pages[3].DisplayTotal);
        Assert.Equal(30, report.MainSourceRowCount);
        Assert.Equal(["Centro", "Ana", "Beto", "Norte", "Ana", "Beto", "Sur", "Ana", "Beto"], report.Groups.Select(g => g.Name));
        // Band group level 1 appears as Level 0 in the group list. Each region starts its own
        // page, at indexes 0 to 2.
        Assert.Equal([0, 1, 2], report.Groups.Where(g => g.Level == 0).Select(g => g.PageIndex));
    }

    [Theory]
    [InlineData(GroupOrder.Ascending, "A M Z")]
    [InlineData(GroupOrder.Descending, "Z M A")]
    [InlineData(GroupOrder.Detail, "Z A M")]
    public void GroupOrder_SortsGroupsOrKeepsTheDataOrder(GroupOrder order, string expected)
    {
        var header = Group(BandKind.GroupHeader, 1, "Ventas.Region", F("Ventas.Region"));
        header.GroupOrder = order;
        // Two rows share A, so there are three groups. Detail keeps the order in which the groups
        // first appear, Z A M.
        var rows = new[] { "Z", "A", "M", "A" }.Select(r => new Venta(r, "x", 1)).ToList();

        // The detail band has no controls, so the only texts are the group headers.
        var report = Run(Doc(header, B(BandKind.Detail)), rows);

        Assert.Equal(expected, string.Join(' ', Texts(report)));
    }

    [Fact]
    public void RecordSelection_WithSingleRangeAndMultipleParameters_ThenSortFields()
    {
        var doc = Doc(B(BandKind.Detail, F("Ventas.Monto")));
        doc.RecordSelectionFormula = "{Ventas.Monto} In {?Rango} And {Ventas.Region} In {?Regiones} And {Ventas.Vendedor} = {?Vendedor}";
        // Default values separate several values with semicolons; for a range they give the two
        // ends.
        doc.Parameters.Add(new ReportParameter { Name = "Rango", Type = ParameterType.Float, IsRange = true, DefaultValue = "5;20" });
        doc.Parameters.Add(new ReportParameter { Name = "Regiones", AllowMultiple = true, DefaultValue = "Norte;Sur" });
        doc.Parameters.Add(new ReportParameter { Name = "Vendedor", DefaultValue = "Beto" });
        doc.SortFields.Add(new SortField { Field = "Ventas.Monto", Descending = true });

        // The value handed in wins over the default: Ana's sales of Norte and Sur from 5 to 20.
        var report = Run(doc, Ventas(), d => d.SetParameter("Vendedor", "Ana"));

        // The chosen vendor's sales from 5 to 20 are 5, 6, 10, 11, 12, 16, 17 and 18. Dropping the
        // multiples of 3 (Centro) leaves 5, 10, 11, 16 and 17, printed in descending order.
        // Keeping 5 shows that the range includes its lower end.
        Assert.Equal(["17", "16", "11", "10", "5"], Texts(report));
        Assert.Equal(5, report.MainSourceRowCount);
    }

    [Fact]
    public void TopNGroupsLumpTheRestIntoOtros_AndGroupSelectionDropsGroups()
    {
        var header = Group(BandKind.GroupHeader, 1, "Ventas.Region", T("{GroupName}"));
        header.GroupSort = GroupSortMode.TopN;
        header.GroupSortFormula = "Sum({Ventas.Monto})";
        header.TopN = 1;
        header.IncludeOthers = true;
        var doc = Doc(header, Group(BandKind.GroupFooter, 1, "Ventas.Region", F("Ventas.Monto", 0, RunningSummary.Sum)));

        // The region sums are Centro 165, Norte 155 and Sur 145. The top one stays, and the other
        // two merge into Otros with 155 + 145 = 300.
        Assert.Equal(["Centro", "165", "Otros", "300"], Texts(Run(doc, Ventas())));

        // The same document is changed and run again, so TopN has to be switched off first.
        header.GroupSort = GroupSortMode.None;
        doc.GroupSelectionFormula = "Sum({Ventas.Monto}) < 160";
        // Only Centro reaches 160, so the group selection drops it.
        Assert.Equal(["Norte", "155", "Sur", "145"], Texts(Run(doc, Ventas())));
    }

    [Fact]
    public void PageBreaks_BeforeAfterEveryNRecordsAndPageNumberReset()
    {
        var cover = B(BandKind.ReportHeader, T("Portada"));
        cover.NewPageAfter = true;
        var header = Group(BandKind.GroupHeader, 1, "Ventas.Region", F("Ventas.Region"));
        header.NewPageBefore = true;
        var detail = B(BandKind.Detail, F("Ventas.Monto"));
        // Each region's ten records split as 3, 3, 3 and 1 per page.
        detail.NewPageAfterRecords = 3;
        var footer = Group(BandKind.GroupFooter, 1, "Ventas.Region", F("Ventas.Monto", 0, RunningSummary.Sum));
        footer.ResetPageNumberAfter = true;

        // The reset after each region footer makes TotalPageCount count only the pages of the
        // current numbering run. That gives 5 for the cover plus Centro and 4 for each later
        // region.
        var report = Run(Doc(cover, header, detail, footer, B(BandKind.PageFooter, T("{PageNumber} de {TotalPageCount}"))), Ventas());

        // Cover page, then each region on 4 pages (3 + 3 + 3 + 1 records), numbered from 1 again.
        Assert.Equal(13, report.Pages.Count);
        Assert.Equal(["Portada", "1 de 5"], Texts(report.Pages[0]));
        Assert.Equal(["Centro", "3", "6", "9", "2 de 5"], Texts(report.Pages[1]));
        // Page index 4 is Centro's last page: its tenth record, 30, and the region sum.
        Assert.Equal(["30", "165", "5 de 5"], Texts(report.Pages[4]));
        Assert.Equal(["Norte", "2", "5", "8", "1 de 4"], Texts(report.Pages[5]));
        Assert.Equal("4 de 4", Texts(report.Pages[12])[^1]);
    }

    [Fact]
    public void KeepGroupTogether_MovesAGroupToTheNextPage_AndRepeatGroupHeaderReprintsIt()
    {
        var header = Group(BandKind.GroupHeader, 1, "Ventas.Region", F("Ventas.Region"));
        header.KeepGroupTogether = true;
        var doc = Doc(header, B(BandKind.Detail, F("Ventas.Monto")),
            Group(BandKind.GroupFooter, 1, "Ventas.Region", F("Ventas.Monto", 0, RunningSummary.Sum)));

        // 90 mm of body holds 18 bands; 12 a region: Norte would fit 6 of them under Centro, so it starts page 2.
        var kept = Run(doc, Ventas());
        // There are three pages because Centro fills 12 of the 18 slots on page 1, and each later
        // region starts a fresh page.
        Assert.Equal(3, kept.Pages.Count);
        Assert.Equal("Norte", Texts(kept.Pages[1])[0]);

        // By vendor (17 bands each) Beto's header is the last band of page 1 and opens page 2 again.
        header.GroupBy = "Ventas.Vendedor";
        header.Controls = [F("Ventas.Vendedor")];
        header.KeepGroupTogether = false;
        header.RepeatGroupHeader = true;
        // Each vendor takes 1 + 15 + 1 = 17 bands. Page 1 ends with the first vendor's footer,
        // 255, followed by the second vendor's header in the eighteenth slot.
        var repeated = Run(doc, Ventas());
        Assert.Equal(["255", "Beto"], Texts(repeated.Pages[0])[^2..]);
        // The repeated header opens page 2 ahead of the second vendor's first sales, 1 and 2.
        Assert.Equal(["Beto", "1", "2"], Texts(repeated.Pages[1])[..3]);
    }

    [Fact]
    public void MultiColumnDetail_FillsColumnsLeftToRight()
    {
        var detail = B(BandKind.Detail, F("Ventas.Monto"));
        detail.Columns = 3;
        detail.ColumnGapMm = 5;

        // Four rows in three columns, so the fourth row wraps to a second line of columns.
        var report = Run(Doc(detail), Ventas(4));

        // 90 mm of width, two 5 mm gaps: 26.67 mm a column.
        var cells = report.Pages[0].Elements.OfType<LayoutText>().ToList();
        // Each column starts at x = 5 + n x (26.67 + 5), giving 5, 36.67 and 68.33, and the fourth
        // cell returns to 5.
        Assert.Equal([5, 36.67, 68.33, 5], cells.Select(c => Math.Round(c.X, 2)));
        // The wrapped row sits one band height, 5 mm, lower.
        Assert.Equal([5, 5, 5, 10], cells.Select(c => c.Y));
    }

    [Fact]
    public void CanGrowText_PushesWhatIsBelow_AndSuppressIfDuplicatedOrEmptyHideRepeats()
    {
        var region = F("Ventas.Region");
        region.SuppressIfDuplicated = true;
        var nota = F("Ventas.Nota", 40);
        nota.Width = 20;
        nota.CanGrow = true;
        var detail = B(BandKind.Detail, region, nota, F("Ventas.Monto", 40));
        // Monto starts 1 mm below the note's bottom edge and keeps that gap when the note grows.
        detail.Controls[2].Y = 6;
        detail.HeightMm = 11;
        detail.CanGrow = true;
        var onlyNota = B(BandKind.Detail, F("Ventas.Nota"));
        onlyNota.SuppressIfEmpty = true;
        var rows = new List<Venta> { new("Sur", "x", 1, "una nota bastante larga aquí"), new("Sur", "x", 2), new("Norte", "x", 3) };

        var report = Run(Doc(detail, onlyNota), rows);

        // 10 pt over 20 mm holds 11 characters a line: 28 characters take 3 lines of 4.23 mm.
        var grown = Text(report, "una nota bastante larga aquí");
        Assert.Equal(12.7, Math.Round(grown.Height, 2));
        // The note starts at 5 mm and ends at 17.7 mm, so Monto moves to 17.7 + 1 = 18.7 mm.
        Assert.Equal(Math.Round(5 + 12.7 + 1, 2), Math.Round(Text(report, "1").Y, 2));
        // The band grew by 7.7 mm; the empty second band of rows 2 and 3 is suppressed.
        Assert.Equal(Math.Round(5 + 11 + 7.7 + 5, 2), Math.Round(Text(report, "2").Y - 6, 2));
        // The repeated Sur of row 2 is laid out as an empty text rather than left out.
        Assert.Equal(["Sur", "", "Norte"], report.Pages[0].Elements.OfType<LayoutText>()
            .Where(t => t.X == 5 && t.Height == 5 && t.Text is "Sur" or "Norte" or "").Select(t => t.Text));
    }

    [Fact]
    public void ConditionalFormattingAndHighlights_ColourTheValue()
    {
        var monto = F("Ventas.Monto");
        monto.FormatFormulas = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Color"] = "If CurrentFieldValue > 1 Then '#FF0000' Else DefaultAttribute",
        };
        monto.Highlights = [new HighlightRule { Condition = "CurrentFieldValue >= 3", Background = "#FFFF00", Bold = true }];

        var report = Run(Doc(B(BandKind.Detail, monto)), Ventas(3));

        // Row 1 falls through to DefaultAttribute and comes out #000000. Rows 2 and 3 pass the > 1
        // test and turn red.
        Assert.Equal(["#000000", "#FF0000", "#FF0000"], new[] { "1", "2", "3" }.Select(t => Text(report, t).Style.Color));
        // Only row 3 meets the highlight condition, which adds the background and bold.
        Assert.Equal([null, null, "#FFFF00"], new[] { "1", "2", "3" }.Select(t => Text(report, t).Style.Background));
        Assert.True(Text(report, "3").Style.Bold);
        // The highlight applies to the laid-out text and is not written back to the control's
        // style.
        Assert.Null(monto.Style.Background);
    }

    [Fact]
    public void HtmlAndRtfText_BecomeRuns()
    {
        var html = T("<b>Hola</b> &amp; <i>adiós</i>");
        html.TextFormat = TextFormat.Html;
        var rtf = T(@"{\rtf1\ansi {\b Negrita} y \'e9}");
        rtf.TextFormat = TextFormat.Rtf;
        // Placed 5 mm down so that both texts fit the 10 mm header.
        rtf.Y = 5;
        var header = B(BandKind.ReportHeader, html, rtf);
        header.HeightMm = 10;

        var report = Run(Doc(header), Ventas(1));

        var h = Text(report, "Hola & adiós");
        // There are three runs: a bold "Hola", a plain " & " with the entity decoded, and an
        // italic "adiós".
        Assert.Equal([(true, false), (false, false), (false, true)], h.Runs!.Select(r => (r.Bold, r.Italic)));
        // The bold RTF group gives the first run, and the hex escape becomes é in the text.
        var r = Text(report, "Negrita y é");
        Assert.True(r.Runs![0].Bold);
        Assert.False(r.Runs[^1].Bold);
    }

    [Fact]
    public void TableOfContents_ListsGroupsWithTheirPages()
    {
        var cover = B(BandKind.ReportHeader, new TableOfContentsControl { Name = "toc", Width = 80, Height = 20 });
        cover.HeightMm = 20;
        cover.NewPageAfter = true;
        var header = Group(BandKind.GroupHeader, 1, "Ventas.Region", F("Ventas.Region"));
        header.NewPageBefore = true;

        // Three regions, each after a page break, plus the cover make 4 pages.
        var report = Run(Doc(cover, header, B(BandKind.Detail, F("Ventas.Monto"))), Ventas());

        Assert.Equal(4, report.Pages.Count);
        // The contents count pages from 1, so the groups at page indexes 1 to 3 read 2 to 4.
        Assert.Equal(["Contenido", "Centro", "2", "Norte", "3", "Sur", "4"], Texts(report.Pages[0]));
        Assert.Equal([1, 2, 3], report.Groups.Select(g => g.PageIndex));
    }

    [Fact]
    public void SummaryControls_CrossTabChartGaugeSparklineAndTable()
    {
        var footer = B(BandKind.ReportFooter,
            new CrossTabControl
            {
                Name = "cruce", RowField = "Ventas.Region", ColumnField = "Ventas.Vendedor", ValueField = "Ventas.Monto",
                Summary = RunningSummary.Sum, Width = 90, Height = 25,
            },
            new ChartControl
            {
                Name = "barras", ChartType = ChartType.Bar, CategoryField = "Ventas.Region", ValueField = "Ventas.Monto",
                Summary = RunningSummary.Sum, TopN = 2, Y = 25, Width = 90, Height = 30,
            },
            new GaugeControl { Name = "medidor", ValueExpression = "Sum({Ventas.Monto})", Maximum = 1000, Y = 55, Width = 40, Height = 20 },
            new SparklineControl { Name = "mini", Kind = SparklineKind.Area, ValueField = "Ventas.Monto", X = 50, Y = 55, Width = 40, Height = 10 },
            new TableControl
            {
                Name = "tabla", HeaderRow = true, ColumnWidths = [30, 30], Y = 75, Width = 60, Height = 12,
                Rows = [new TableRowDef { Cells = ["Filas", ">Suma"] }, new TableRowDef { Cells = ["{Count({Ventas.Monto})}", ">{Sum({Ventas.Monto})}"] }],
            });
        footer.HeightMm = 90;
        var doc = Doc(footer);
        // The 90 mm footer needs a taller page: 120 mm minus 10 mm of margins leaves 110 mm.
        doc.Page.HeightMm = 120;

        var report = Run(doc, Ventas());
        var texts = Texts(report);

        // Cross-tab: Ana/Beto columns, Centro..Sur rows, totals both ways.
        Assert.Equal(["Centro", "90", "75", "165"], texts.SkipWhile(t => t != "Centro").Take(4));
        // The total row gives the first vendor 255, the second 210 and the grand total 465.
        Assert.Equal(["Total", "255", "210", "465"], texts.SkipWhile(t => t != "Sur").Skip(4).Take(4));
        // Chart: the two biggest regions, then "Otros".
        var otros = texts.IndexOf("Otros");
        // TopN 2 keeps Centro (165) and Norte (155) and puts Sur under Otros.
        Assert.Equal(["Centro", "Norte", "Otros"], texts[(otros - 2)..(otros + 1)]);
        // Gauge: two arcs and the value; sparkline: one area under its line.
        var polygons = report.Pages[0].Elements.OfType<LayoutPolygon>().ToList();
        Assert.Equal(3, polygons.Count);
        // The gauge's value, the sum of Monto, prints after the chart labels.
        Assert.Contains("465", texts.SkipWhile(t => t != "Otros"));
        // Table: bold header, right-aligned second column, formulas in cells.
        Assert.True(Text(report, "Filas").Style.Bold);
        Assert.Equal(TextAlign.Right, Text(report, "Suma").Style.Align);
        // The table is the last control, so its formula row comes last: Count gives 30 and Sum
        // gives 465. The leading > right-aligns a cell and is not printed.
        Assert.Equal(["30", "465"], texts[^2..]);
    }

    private sealed record Pais(string Nombre, decimal Valor);

    [Fact]
    public void Map_ColoursCountriesFoundByTheirSpanishNames()
    {
        var map = new MapControl
        {
            Name = "mapa", MapName = "mundo", RegionField = "Ventas.Nombre", ValueField = "Ventas.Valor",
            Summary = RunningSummary.Sum, ShowLabels = true, Width = 90, Height = 60,
        };
        var footer = B(BandKind.ReportFooter, map);
        footer.HeightMm = 60;

        // "costa rica" in lower case still matches, and Atlántida matches no region. Perú's two
        // rows add up to 30.
        var report = Run(Doc(footer), new[] { new Pais("Perú", 10), new Pais("costa rica", 20), new Pais("Perú", 20), new Pais("Atlántida", 5) });

        Assert.Contains("Centroamérica", MapCatalog.Names);
        var polygons = report.Pages[0].Elements.OfType<LayoutPolygon>().ToList();
        // The world map lays out many shapes; the count only has to pass 150.
        Assert.True(polygons.Count > 150);
        // Perú (30) gets the high colour, Costa Rica (20) the low one; the unknown region is skipped.
        Assert.Equal(["Perú\n30", "Costa Rica\n20"], Texts(report).Where(t => t.Contains('\n')).Order().Reverse());
        Assert.Contains(polygons, p => p.FillColor == map.HighColor);
        // With two regions, the larger value gets HighColor and the smaller gets LowColor.
        Assert.Contains(polygons, p => p.FillColor == map.LowColor);
    }

    private sealed record Region(string Nombre);

    [Fact]
    public void Subreports_InlineFilteredByLinks_AndOnDemandThroughItsLink()
    {
        ReportDocument Detalle() => new()
        {
            Name = "Detalle",
            Bands = [B(BandKind.Detail, F("Ventas.Monto")), B(BandKind.ReportFooter, F("Ventas.Monto", 20, RunningSummary.Sum, SummaryScope.Report))],
        };
        // Keeps only the Ventas rows whose Region equals the current row's Regiones.Nombre.
        var inline = new SubreportControl { Name = "sub", Report = Detalle(), Y = 5, Width = 60, Height = 5, Links = [new SubreportLink { MainField = "Regiones.Nombre", SubreportField = "{Ventas.Region}" }] };
        // Shares the inline control's links, so both filter the same way, but it prints a link
        // instead of its rows.
        var onDemand = new SubreportControl { Name = "bajo", Report = Detalle(), OnDemand = true, X = 60, Width = 30, Height = 5, Links = inline.Links };
        var detail = B(BandKind.Detail, F("Regiones.Nombre"), inline, onDemand);
        detail.HeightMm = 10;
        detail.CanGrow = true;
        var doc = Doc(detail);
        doc.MainDataSource = "Regiones";
        // A local function passed as the data callback, which adds the main source next to Ventas.
        void Data(ReportData d) => d.SetDataSource("Regiones", new[] { new Region("Norte"), new Region("Sur") });

        var report = Run(doc, Ventas(9), Data);

        // Ventas(9) gives Norte 2, 5 and 8 (sum 15) and Sur 1, 4 and 7 (sum 12). After each
        // region's rows, the on-demand control prints its link text.
        Assert.Equal(["Norte", "2", "5", "8", "15", "Ver Detalle…", "Sur", "1", "4", "7", "12", "Ver Detalle…"], Texts(report));
        var link = Text(report, "Ver Detalle…").Link;
        // The link carries the control's name and the linked value of its row.
        Assert.Equal(OnDemandLink.Format("bajo", ["Norte"]), link);

        var values = new object?[] { 12.5m, new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc), true, null, "a&b:c?d" };
        // A decimal, a UTC DateTime, a bool, a null and a string full of separators all come back
        // equal, and the DateTime keeps its kind.
        Assert.True(OnDemandLink.TryParse(OnDemandLink.Format("mi sub?", values), out var name, out var parsed));
        Assert.Equal("mi sub?", name);
        Assert.Equal(values, parsed);
        Assert.Equal(DateTimeKind.Utc, ((DateTime)parsed[1]!).Kind);
        // An ordinary URL is not an on-demand link.
        Assert.False(OnDemandLink.TryParse("https://x", out _, out _));

        // Passing the link back renders the subreport on its own, filtered to Norte.
        var sub = Run(doc, Ventas(9), Data, o => o.OnDemandSubreport = link);
        Assert.Equal("Detalle", sub.Document.Name);
        Assert.Equal(["2", "5", "8", "15"], Texts(sub));
    }

    [Fact]
    public void DrillDownPath_KeepsOneGroupAndShowsItsHiddenDetail()
    {
        var detail = B(BandKind.Detail, F("Ventas.Monto"));
        detail.HideForDrillDown = true;
        var doc = Doc(Group(BandKind.GroupHeader, 1, "Ventas.Region", F("Ventas.Region")), detail,
            Group(BandKind.GroupFooter, 1, "Ventas.Region", F("Ventas.Monto", 0, RunningSummary.Sum)));

        // Ventas(15) sums Centro 3 + 6 + 9 + 12 + 15 = 45, Norte 40 and Sur 35. The hidden detail
        // prints no sales.
        Assert.Equal(["Centro", "45", "Norte", "40", "Sur", "35"], Texts(Run(doc, Ventas(15))));
        var drilled = Run(doc, Ventas(15), options: o => o.DrillDownPath = ["Norte"]);
        // The path keeps only Norte and shows its hidden detail rows, 2 to 14.
        Assert.Equal(["Norte", "2", "5", "8", "11", "14", "40"], Texts(drilled));
        Assert.Equal(["Norte"], drilled.Groups.Select(g => g.Name));
    }

    [Fact]
    public void Alerts_CountEveryHitAndTakeTheMessageFromTheFirst()
    {
        var doc = Doc(B(BandKind.Detail, F("Ventas.Monto")));
        doc.Alerts.Add(new ReportAlert { Name = "Grande", Condition = "{Ventas.Monto} > 25", Message = "'Venta de ' & ToText({Ventas.Monto}, 0)" });
        // Disabled, so its always-true condition is never counted.
        doc.Alerts.Add(new ReportAlert { Name = "Apagada", Condition = "True", Enabled = false });

        var report = Run(doc, Ventas());

        var alert = Assert.Single(report.Alerts);
        // Sales 26 to 30 pass > 25, giving five hits. The message comes from the first hit, 26,
        // printed without decimals.
        Assert.Equal(("Grande", "Venta de 26", 5), (alert.Name, alert.Message, alert.Count));
    }

    [Fact]
    public void Errors_MissingMainSourceCircularFormulaAndUnknownMap()
    {
        var missing = Doc(B(BandKind.Detail, F("Ventas.Monto")));
        // Run binds only Ventas, so nothing is bound to a main source named Clientes.
        missing.MainDataSource = "Clientes";
        Assert.Equal("No se asignó la fuente de datos principal 'Clientes'.",
            Assert.Throws<ReportException>(() => Run(missing, Ventas(1))).Message);

        var circular = Doc(B(BandKind.Detail, new FormulaControl { Name = "fa", FormulaName = "A", Width = 20, Height = 5 }));
        // A uses B and B uses A.
        circular.Formulas.Add(new ReportFormula { Name = "A", Expression = "{@B} + 1" });
        circular.Formulas.Add(new ReportFormula { Name = "B", Expression = "{@A} * 2" });
        Assert.Equal("La fórmula @A se usa a sí misma (referencia circular).",
            Assert.Throws<ReportException>(() => Run(circular, Ventas(1))).Message);

        var map = Doc(B(BandKind.ReportFooter, new MapControl { Name = "mapa", MapName = "Luna", RegionField = "Ventas.Region", ValueField = "Ventas.Monto" }));
        // Lookup ignores case, since "mundo" works in the map test, but Luna matches no map.
        Assert.Equal("El mapa 'mapa' usa «Luna», que no existe. Mapas: Mundo, Centroamérica.",
            Assert.Throws<ReportException>(() => Run(map, Ventas(1))).Message);

        // A bad format: in a text it stays as written; on a field it names the control.
        Assert.Contains("{Ventas.Monto:Q}", Texts(Run(Doc(B(BandKind.Detail, T("{Ventas.Monto:Q}"))), Ventas(1))));
        var badField = F("Ventas.Monto");
        // The same bad format on a field's style throws, and the message names the control by the
        // name F gave it.
        badField.Style.Format = "Q";
        Assert.StartsWith("Error en el control 'fVentas.Monto'",
            Assert.Throws<ReportException>(() => Run(Doc(B(BandKind.Detail, badField)), Ventas(1))).Message);
    }

    [Fact]
    public void ColumnSparkline_OfNegativeValues_StaysInsideTheControl()
    {
        var footer = B(BandKind.ReportFooter, new SparklineControl { Name = "mini", Kind = SparklineKind.Column, ValueField = "Ventas.Monto", Width = 40, Height = 10 });
        footer.HeightMm = 10;
        // Negating each sale gives -1, -2 and -3.
        var report = Run(Doc(footer), Ventas(3).Select(v => v with { Monto = -v.Monto }).ToList());

        var boxes = report.Pages[0].Elements.OfType<LayoutBox>().ToList();
        // One column box per value.
        Assert.Equal(3, boxes.Count);
        // The footer is the page's only band, so the control spans 5..15 mm.
        Assert.All(boxes, b => Assert.InRange(b.Y, 5, 15 - b.Height));
    }

    [Theory]
    [InlineData("03/04/2024")]
    [InlineData("3/4/2024")]
    public void DateParameterDefault_ReadsDayFirst(string text)
    {
        var value = ParameterValues.Parse(ParameterType.Date, text);
        // Day comes first, so the month is the second number, 4, with or without leading zeros.
        Assert.Equal(4, Assert.IsType<DateTime>(value).Month);
    }
}
