/*
 * Writes a rendered report to a legacy binary Excel workbook with NPOI. ExportLayout turns the
 * pages into a grid of rows, cells and pictures, and each grid cell becomes a typed sheet cell.
 * Grids over 65,536 rows are rejected before any workbook is built, and cells or pictures in
 * column 256 or later are left out. Pictures are converted to PNG and anchored over the cells
 * their size covers, and the workbook is written last with the caller's stream left open.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>El mismo diseño para Excel 97-2003 (.xls, hasta 65 536 filas) vía NPOI.</summary>
public static class XlsExporter
{
    private const int MaxRows = 65_536;

    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        options ??= new ExportOptions();
        var table = ExportLayout.Table(report, options, picturesAsCells: true);
        // Exactly 65,536 rows still pass, but one more throws, so nothing is written to the
        // output.
        if (table.Rows.Count > MaxRows)
        {
            throw new NotSupportedException($"El reporte tiene {table.Rows.Count:N0} filas y el formato .xls admite {MaxRows:N0}. Exporta a .xlsx.");
        }

        var workbook = new HSSFWorkbook();
        ISheet sheet = workbook.CreateSheet(ExportLayout.SafeName(report.Document.Name, 31, "Reporte"));
        sheet.DisplayGridlines = false;
        var styles = new Dictionary<string, ICellStyle>(StringComparer.Ordinal);
        IDataFormat formats = workbook.CreateDataFormat();

        for (var c = 0; c < table.Columns.Count && c < 256; c++)
        {
            // The width in millimetres is divided by 1.95 to get characters, with a minimum of 2,
            // then multiplied by 256. For example, 39 mm gives 20 characters, or 5,120 units. The
            // cap of 65,280 equals 255 characters.
            sheet.SetColumnWidth(c, (int)Math.Min(65_280, Math.Max(2, table.ColumnWidth(c) / 1.95) * 256)); // unidades de 1/256 de carácter
        }

        for (var r = 0; r < table.Rows.Count; r++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TableRow row = table.Rows[r];
            IRow sheetRow = sheet.CreateRow(r);
            // Converts millimetres to points (72 points and 25.4 mm per inch), with a floor of 12
            // pt, so a 10 mm row becomes about 28.35 pt.
            sheetRow.HeightInPoints = (float)Math.Max(12, row.Height * 72d / 25.4);
            foreach (TableCell cell in row.Cells.Where(c => c.Column < 256))
            {
                ICell target = sheetRow.CreateCell(cell.Column);
                string? format = null;
                // Text that parses under the export culture becomes a real date or number and
                // carries the format the parse reported. Anything else stays as plain text.
                if (ExportLayout.TryValue(cell.Text, options.Culture, out var value, out format))
                {
                    if (value is DateTime d)
                    {
                        target.SetCellValue(d);
                    }
                    else
                    {
                        target.SetCellValue((double)value!);
                    }
                }
                else
                {
                    target.SetCellValue(cell.Text);
                }

                target.CellStyle = StyleFor(workbook, styles, formats, ExportLayout.StyleOf(cell.Element), format);
            }
        }

        if (table.Pictures.Count > 0)
        {
            IDrawing drawing = sheet.CreateDrawingPatriarch();
            foreach (TablePicture picture in table.Pictures.Where(p => p.Column < 256))
            {
                var index = workbook.AddPicture(ExportLayout.ToPng(picture.Element, options.ImageDpi), PictureType.PNG);
                (int Cols, int Rows) span = Span(table, picture);
                // The offsets are zero, so the picture runs from the top-left corner of its start
                // cell to the top-left corner of the end cell that Span returns, which is
                // exclusive.
                var anchor = new HSSFClientAnchor(0, 0, 0, 0, picture.Column, picture.Row, span.Cols, span.Rows);
                drawing.CreatePicture(anchor, index);
            }
        }

        workbook.Write(output, leaveOpen: true);
    }

    /// <summary>Columna y renglón donde termina la imagen según su tamaño.</summary>
    private static (int Cols, int Rows) Span(TableModel table, TablePicture picture)
    {
        // Adds whole column widths from the picture's column until they reach its width, allowing
        // 0.5 mm of slack. For a 30 mm picture over columns of 20 and 15 mm, it stops after two
        // columns.
        var cols = picture.Column;
        var width = 0d;
        while (cols < table.Columns.Count && width + 0.5 < picture.Element.Width)
        {
            width += table.ColumnWidth(cols);
            cols++;
        }

        var rows = picture.Row;
        var height = 0d;
        while (rows < table.Rows.Count && height + 0.5 < picture.Element.Height)
        {
            // Each row counts as at least 4.23 mm, which is about the 12 pt floor given to row
            // heights on the sheet.
            height += Math.Max(4.23, table.Rows[rows].Height);
            rows++;
        }

        // The end indices are always at least one past the start, so even a zero-size picture
        // covers one cell.
        return (Math.Max(picture.Column + 1, cols), Math.Max(picture.Row + 1, rows));
    }

    private static ICellStyle StyleFor(HSSFWorkbook workbook, Dictionary<string, ICellStyle> cache, IDataFormat formats, TextStyle? text, string? format)
    {
        // The key includes every property this method sets, so cells with the same font, alignment
        // and format share one workbook style.
        var key = text is null ? "none|" + format : $"{text.FontFamily}|{text.FontSizePt}|{text.Bold}|{text.Italic}|{text.Underline}|{text.Align}|{format}";
        if (cache.TryGetValue(key, out var existing))
        {
            return existing;
        }

        ICellStyle style = workbook.CreateCellStyle();
        style.VerticalAlignment = VerticalAlignment.Top;
        if (format is not null)
        {
            style.DataFormat = formats.GetFormat(format);
        }

        if (text is not null)
        {
            IFont font = workbook.CreateFont();
            font.FontName = text.FontFamily;
            // Sizes are rounded to whole points and kept at 4 or more, so 9.6 pt becomes 10.
            var pt = (short)Math.Max(4, Math.Round(text.FontSizePt));
            font.FontHeightInPoints = pt;
            font.IsBold = text.Bold;
            font.IsItalic = text.Italic;
            if (text.Underline)
            {
                font.Underline = FontUnderlineType.Single;
            }

            style.SetFont(font);
            style.Alignment = text.Align switch
            {
                Core.TextAlign.Center => HorizontalAlignment.Center,
                Core.TextAlign.Right => HorizontalAlignment.Right,
                Core.TextAlign.Justify => HorizontalAlignment.Justify,
                _ => HorizontalAlignment.Left,
            };
        }

        cache[key] = style;
        return style;
    }
}
