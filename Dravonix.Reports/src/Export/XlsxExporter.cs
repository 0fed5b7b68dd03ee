/*
 * Writes a rendered report to an .xlsx workbook with ClosedXML, using the same ExportLayout grid
 * as the .xls export but without its row and column limits. Each grid cell becomes a typed sheet
 * cell with the number format its text parsed to, plus the font, colours and alignment of its
 * element. Pictures become PNG images placed at their start cell and sized from millimetres. The
 * workbook is saved to the caller's stream, and the image buffers are then disposed.
 */
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>
/// Excel «de verdad»: cada renglón del PDF va a su celda con tipo y formato — los números se
/// pueden sumar, las fechas son fechas — y el color/fuente/alineación y la imagen viajan con él.
/// </summary>
public static class XlsxExporter
{
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        options ??= new ExportOptions();
        var table = ExportLayout.Table(report, options, picturesAsCells: true);

        using var workbook = new XLWorkbook();
        IXLWorksheet sheet = workbook.Worksheets.Add(ExportLayout.SafeName(report.Document.Name, 31, "Reporte"));
        sheet.ShowGridLines = false;

        for (var c = 0; c < table.Columns.Count; c++)
        {
            // ClosedXML columns and rows are 1-based, so every grid index gets +1. Widths use the
            // same millimetre-to-character ratio as the .xls export, but without the 256-based
            // units.
            sheet.Column(c + 1).Width = Math.Max(2, table.ColumnWidth(c) / 1.95); // mm → ancho en caracteres
        }

        for (var r = 0; r < table.Rows.Count; r++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TableRow row = table.Rows[r];
            sheet.Row(r + 1).Height = Math.Max(12, row.Height * 72d / 25.4);
            foreach (TableCell cell in row.Cells)
            {
                IXLCell target = sheet.Cell(r + 1, cell.Column + 1);
                if (ExportLayout.TryValue(cell.Text, options.Culture, out var value, out var format))
                {
                    if (value is DateTime d)
                    {
                        target.SetValue(d);
                    }
                    else
                    {
                        target.SetValue((double)value!);
                    }

                    // The format is set only when the parse reported one, so a parsed value
                    // without a format keeps the default display.
                    if (format is not null)
                    {
                        target.Style.NumberFormat.Format = format;
                    }
                }
                else
                {
                    target.SetValue(cell.Text);
                }

                Apply(target.Style, ExportLayout.StyleOf(cell.Element));
            }
        }

        // Los streams de las imágenes deben vivir hasta SaveAs.
        var owned = new List<MemoryStream>();
        try
        {
            foreach (TablePicture picture in table.Pictures)
            {
                var stream = new MemoryStream(ExportLayout.ToPng(picture.Element, options.ImageDpi));
                owned.Add(stream);
                IXLPicture added = sheet.AddPicture(stream);
                added.MoveTo(sheet.Cell(picture.Row + 1, picture.Column + 1));
                added.WithSize(Px(picture.Element.Width), Px(picture.Element.Height));
            }

            workbook.SaveAs(output);
        }
        finally
        {
            // Disposal runs in finally, so the PNG buffers are released even if adding a picture
            // or SaveAs throws.
            foreach (MemoryStream stream in owned)
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Converts millimetres to pixels at 96 per inch, with a minimum of 1, so 50.8 mm gives 192 px.
    /// </summary>
    private static int Px(double mm) => Math.Max(1, (int)Math.Round(mm / 25.4 * 96));

    private static void Apply(IXLStyle style, TextStyle? text)
    {
        // An element with no text style keeps ClosedXML's default cell style.
        if (text is null)
        {
            return;
        }

        style.Font.FontName = text.FontFamily;
        // The point size is passed through unchanged, without the whole-point rounding the .xls
        // export applies.
        style.Font.FontSize = text.FontSizePt;
        style.Font.Bold = text.Bold;
        style.Font.Italic = text.Italic;
        if (text.Underline)
        {
            style.Font.Underline = XLFontUnderlineValues.Single;
        }

        // When Hex6 returns null, the font or fill colour stays at the workbook default.
        var color = ExportLayout.Hex6(text.Color);
        if (color is not null)
        {
            style.Font.FontColor = XLColor.FromHtml("#" + color);
        }

        var fill = ExportLayout.Hex6(text.Background);
        if (fill is not null)
        {
            style.Fill.BackgroundColor = XLColor.FromHtml("#" + fill);
        }

        style.Alignment.Horizontal = text.Align switch
        {
            Core.TextAlign.Center => XLAlignmentHorizontalValues.Center,
            Core.TextAlign.Right => XLAlignmentHorizontalValues.Right,
            Core.TextAlign.Justify => XLAlignmentHorizontalValues.Justify,
            _ => XLAlignmentHorizontalValues.Left,
        };
        style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
    }
}
