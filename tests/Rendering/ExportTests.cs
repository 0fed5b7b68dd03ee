/*
 * Exports the sample report to every format and reads each result back with a library that
 * understands it. Page counts come from PDFtoImage, pixels from SkiaSharp, cells from ClosedXML
 * and NPOI, and paragraphs from the Open XML SDK; regular expressions cover the text formats. The
 * constructor creates a fresh database and report per test and fixes the export culture to
 * invariant, so numbers are formatted the same on every machine. Export runs the asynchronous
 * export to completion on the calling thread. The last test calls ExportLayout.Table directly on a
 * hand-built page to check how X positions become columns.
 */
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Rendering;
using DocumentFormat.OpenXml.Packaging;
using NPOI.HSSF.UserModel;
using SkiaSharp;

namespace Dravonix.Reports.Tests.Rendering;

/// <summary>The sample report (two pages: the groups, then the total and the chart) exported to
/// each format and read back.</summary>
public class ExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravonix-export").FullName;
    private readonly DravonixReport _report;

    public ExportTests()
    {
        _report = DravonixReport.FromDocument(SampleReport.Create(SampleReport.CreateDatabase(_dir)));
        _report.ExportOptions.Culture = System.Globalization.CultureInfo.InvariantCulture;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private byte[] Export(ExportFormat format) => _report.ExportAsync(format).GetAwaiter().GetResult();

    [Fact]
    public void Pdf_HasOnePagePerLayoutPage_AndSignatureFieldsOnlyWhenTheReportHasThem()
    {
        var plain = Export(ExportFormat.Pdf);
        Assert.Equal(2, PDFtoImage.Conversion.GetPageCount(plain));
        // Latin-1 maps each byte to one char, so PDF keywords can be searched for in the raw
        // bytes.
        Assert.DoesNotContain("/AcroForm", Encoding.Latin1.GetString(plain));

        // A signature field 15 mm high at Y 88 ends at 103 mm, so the footer band is raised from
        // 90 to 110 mm to hold it.
        _report.Document.Bands.Single(b => b.Kind == BandKind.ReportFooter).Controls
            .Add(new PdfSignatureControl { FieldName = "Gerente", Caption = "Firma", X = 10, Y = 88, Width = 50, Height = 15 });
        _report.Document.Bands.Single(b => b.Kind == BandKind.ReportFooter).HeightMm = 110;
        var signed = Export(ExportFormat.Pdf);
        var text = Encoding.Latin1.GetString(signed);
        Assert.Contains("/AcroForm", text);
        // Exactly one field of type /Sig, and it carries the field name.
        Assert.Single(Regex.Matches(text, @"/FT\s*/Sig"));
        Assert.Contains("Gerente", text);
        // The incremental update still opens, and its second page still draws.
        Assert.Equal(2, PDFtoImage.Conversion.GetPageCount(signed));
        Assert.NotNull(PdfiumPageRenderer.Instance.RenderPage(signed, 2, 72));
    }

    [Fact]
    public void Png_IsTheFirstPage_ImageStacksAllPages()
    {
        // At 72 dpi one millimetre is 72 / 25.4 pixels.
        _report.ExportOptions.ImageDpi = 72;
        using var png = SKBitmap.Decode(Export(ExportFormat.Png));
        using var all = SKBitmap.Decode(Export(ExportFormat.Image));
        // A 215.9 by 279.4 mm page, converted to pixels and rounded up.
        var pageW = (int)Math.Ceiling(215.9 * (72 / 25.4f));
        var pageH = (int)Math.Ceiling(279.4 * (72 / 25.4f));
        Assert.Equal((pageW, pageH), (png.Width, png.Height));
        // Image stacks the pages vertically with a 12 px gap, so its height is 2 * pageH + 12; row
        // pageH + 6 is the middle of that gap.
        Assert.Equal((pageW, 2 * pageH + 12), (all.Width, all.Height));
        Assert.Equal(new SKColor(0xE4, 0xE8, 0xEF), all.GetPixel(pageW / 2, pageH + 6)); // gap between pages
        // The chart's bars (first series colour) are on page 2 only.
        static bool Blue(SKColor c) => c.Blue > 150 && c.Red < 100;
        // Scans one column a third of the way across, through the whole first page; no pixel in it
        // has the bar colour.
        Assert.DoesNotContain(Enumerable.Range(0, png.Height), y => Blue(png.GetPixel(pageW / 3, y)));
        // Rows from pageH + 12 onward are the second page of the stacked image, and at least one
        // of its pixels has the bar colour.
        Assert.Contains(Enumerable.Range(pageH + 12, pageH), y => Enumerable.Range(0, pageW).Any(x => Blue(all.GetPixel(x, y))));
    }

    [Fact]
    public void Xlsx_HasTypedCellsForTheData()
    {
        using var workbook = new XLWorkbook(new MemoryStream(Export(ExportFormat.Xlsx)));
        var sheet = workbook.Worksheet(1);
        Assert.Equal("Ventas por región", sheet.Name);
        // Single also checks that the label occurs only once in the sheet.
        var total = sheet.CellsUsed().Single(c => c.GetString() == "Total general");
        // The total is the last used cell on the label's row, and it must be stored as a number,
        // not as text.
        var value = total.WorksheetRow().CellsUsed().Last();
        Assert.Equal(XLDataType.Number, value.DataType);
        Assert.Equal(525, value.GetDouble());
        Assert.Contains(sheet.CellsUsed(), c => c.GetString() == "Épsilon");
    }

    [Fact]
    public void Xls_HasTheDataRows()
    {
        var sheet = new HSSFWorkbook(new MemoryStream(Export(ExportFormat.Xls))).GetSheetAt(0);
        // GetRow returns null for rows with no cells, so those are skipped before every cell is
        // collected.
        var cells = Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(r => r is not null).SelectMany(r => r.Cells).ToList();
        // The total's row must hold 525 as a numeric cell.
        var total = cells.Single(c => c.CellType == NPOI.SS.UserModel.CellType.String && c.StringCellValue == "Total general");
        Assert.Contains(total.Row.Cells, c => c.CellType == NPOI.SS.UserModel.CellType.Numeric && c.NumericCellValue == 525);
        Assert.Contains(cells, c => c.CellType == NPOI.SS.UserModel.CellType.String && c.StringCellValue == "Épsilon");
    }

    [Fact]
    public void Docx_HasTheReportText()
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(Export(ExportFormat.Docx)), false);
        // InnerText joins the text of the whole body, so the checks do not depend on how
        // paragraphs are split.
        var text = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Informe de ventas", text);
        Assert.Contains("Épsilon", text);
        Assert.Contains("Total general", text);
        Assert.Contains("525", text);
    }

    /// <summary>Text formats: the data reads back, and the pages are where the format marks them.</summary>
    [Theory]
    [InlineData(ExportFormat.Csv, null, 0)]
    [InlineData(ExportFormat.Txt, "\f", 1)]
    [InlineData(ExportFormat.Html, "class=\"page\"", 2)]
    [InlineData(ExportFormat.Mht, "class=\"page\"", 2)]
    [InlineData(ExportFormat.Rtf, "\\pagebb", 1)]
    public void TextFormats_CarryTheData(ExportFormat format, string? pageMarker, int markers)
    {
        var text = Encoding.UTF8.GetString(Export(format));
        if (format == ExportFormat.Mht)
        {
            // The page is the first part, in base64 after its headers.
            var part = Regex.Match(text, "Content-Location: file:///reporte.htm\r\n\r\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value;
            // The regex captured the base64 body together with its line breaks; decoding it gives
            // the HTML page.
            text = Encoding.UTF8.GetString(Convert.FromBase64String(part));
        }
        // Entity decoding turns escaped characters such as é back into text.
        if (format is ExportFormat.Html or ExportFormat.Mht) text = System.Net.WebUtility.HtmlDecode(text);
        if (format == ExportFormat.Rtf) text = Regex.Replace(text, @"\\u(-?\d+)\?", m => ((char)short.Parse(m.Groups[1].Value)).ToString());
        Assert.Contains("Informe de ventas", text);
        Assert.Contains("Épsilon", text);
        // Singleline lets .* span line breaks, so the total may follow its label on a later line.
        Assert.Matches(new Regex("Total general.*525", RegexOptions.Singleline), text);
        // Txt separates its two pages with one form feed and RTF with one \pagebb. HTML and MHT
        // wrap each page in a page class, giving two markers, and CSV has no page marker.
        if (pageMarker is not null) Assert.Equal(markers, Regex.Matches(text, Regex.Escape(pageMarker)).Count);
    }

    /// <summary>DOCX and RTF write a zero top margin, so the first line's space before is its Y on the page.</summary>
    [Theory]
    [InlineData(ExportFormat.Docx)]
    [InlineData(ExportFormat.Rtf)]
    public void WordFormats_FirstLineKeepsItsDistanceFromThePageTop(ExportFormat format)
    {
        // The first item's distance from the page top in mm, ignoring lines and boxes.
        var top = _report.Run().Pages[0].Elements.Where(e => e is not LayoutLine and not LayoutBox).Min(e => e.Y);
        var bytes = Export(format);
        string? before;
        if (format == ExportFormat.Docx)
        {
            using var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false);
            // Space before the first paragraph, in twips, as text.
            before = doc.MainDocumentPart!.Document.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().ParagraphProperties!.SpacingBetweenLines!.Before!.Value;
        }
        else before = Regex.Match(Encoding.ASCII.GetString(bytes), @"\\sb(\d+)").Groups[1].Value;
        // The expected value goes through ExportLayout.Twips and is printed invariant, to match
        // the digits read from the file.
        Assert.Equal(Dravonix.Reports.Export.ExportLayout.Twips(top).ToString(System.Globalization.CultureInfo.InvariantCulture), before);
    }

    [Fact]
    public void Table_ElementsWithinTheColumnToleranceShareTheAnchorsColumn()
    {
        var page = new LayoutPage(1);
        // Three one-line texts at X 10, 11.5 and 12.5, each on its own row.
        page.Elements.AddRange([new LayoutText(10, 10, 20, 5, "A", new TextStyle()), new LayoutText(11.5, 20, 20, 5, "B", new TextStyle()), new LayoutText(12.5, 30, 20, 5, "C", new TextStyle())]);
        var model = Dravonix.Reports.Export.ExportLayout.Table(new RenderedReport(new ReportDocument(), [page]), new Dravonix.Reports.Export.ExportOptions(), picturesAsCells: false);
        // B is 1.5 from A and joins its column, while C is 2.5 from A and starts a new one,
        // although it is only 1 from B. Distance is measured from the column's first element, not
        // from the nearest one.
        Assert.Equal([0, 0, 1], model.Rows.Select(r => r.Cells.Single().Column));
    }

}
