using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;
using SkiaSharp;

namespace Dravonix.Reports.Export;

/// <summary>
/// The text-table model the spreadsheet exporters rebuild: content
/// elements line up in rows and columns and runs appear in reading order across the
/// whole document, with every page stacked below the previous one.
/// </summary>
internal sealed class ExportLine
{
    public double Top { get; set; }
    public double Bottom { get; set; }
    /// <summary>
    /// Lines that collapse to zero height still keep 0.5 mm.
    /// </summary>
    public double Height => Math.Max(0.5, Bottom - Top);
    public List<LayoutElement> Items { get; } = new();
}

/// <summary>One spreadsheet row's text in its column; pictures travel separately, anchored to the cell.</summary>
internal sealed record TableCell(int Column, LayoutElement Element, string? Text);

internal sealed class TableRow
{
    public double Top { get; set; }
    public double Height { get; set; }
    public List<TableCell> Cells { get; } = new();
}

/// <summary>A picture-kind element anchored to its grid row and column.</summary>
internal sealed record TablePicture(int Row, int Column, LayoutElement Element);

internal sealed class TableModel
{
    public List<double> Columns { get; } = new();
    public List<TableRow> Rows { get; } = new();
    public List<TablePicture> Pictures { get; } = new();
    public double RightEdge { get; set; }

    /// <summary>
    /// The last column reaches RightEdge, and no column is narrower than 2 mm. Anchors 10 and 50
    /// with RightEdge 90 give 40 and 40.
    /// </summary>
    public double ColumnWidth(int column) => Math.Max(2.0, (column + 1 < Columns.Count ? Columns[column + 1] : RightEdge) - Columns[column]);
}

/// <summary>Everything the spreadsheet and the CSV exporters share.</summary>
internal static class ExportLayout
{
    /// <summary>Slack that keeps materials on the same baseline group into one exported row.</summary>
    private const double LineTolerance = 1.2;

    /// <summary>Materials whose left edges sit within this many millimetres share one column.</summary>
    private const double ColumnTolerance = 2.0;

    /// <summary>
    /// Whether an element is picture-kind (image, barcode, shape, polygon) - placed as a
    /// picture in the spreadsheets instead of being forced into a text cell.
    /// </summary>
    public static bool IsPicture(LayoutElement e) => e is LayoutImage or LayoutBarcode or LayoutShape or LayoutPolygon;

    /// <summary>The text a content element contributes to a text-kind export.</summary>
    public static string? TextOf(LayoutElement e, bool forSpreadsheet = false) => e switch
    {
        LayoutText t => t.Text,
        // The widget's caption - the same text the preview paints beside the box.
        LayoutCheckBox c => (c.Checked ? forSpreadsheet ? "☑ " : "[X] " : forSpreadsheet ? "☐ " : "[ ] ") + c.Text,
        LayoutComb c => c.Text,
        // A barcode's value is text only outside the spreadsheets.
        LayoutBarcode b when !forSpreadsheet => b.Value,
        _ => null
    };

    /// <summary>
    /// The formatting a text element carries into the spreadsheets: it becomes a real
    /// SpreadsheetML style, so sizes, weights and colours survive export. Widget captions
    /// ride the control's style.
    /// </summary>
    public static TextStyle? StyleOf(LayoutElement e) => e switch
    {
        LayoutText t => t.Style,
        LayoutCheckBox c => c.Style,
        LayoutComb c => c.Style,
        _ => null
    };

    /// <summary>The content elements of one page; when data-only, page footers are dropped and page headers are kept only on the first page.</summary>
    public static IEnumerable<LayoutElement> Content(RenderedReport report, int pageIndex, bool dataOnly) =>
        report.Pages[pageIndex].Elements.Where(e => !dataOnly
            || (e.Band != BandKind.PageFooter
                && (pageIndex == 0 || e.Band != BandKind.PageHeader)));

    /// <summary>Groups elements into rows that share a baseline band and sorts each row left to right.</summary>
    public static List<ExportLine> Lines(IEnumerable<LayoutElement> elements)
    {
        var lines = new List<ExportLine>();
        foreach (var element in elements.OrderBy(e => e.Y).ThenBy(e => e.X))
        {
            // The tolerance is measured from the line's first Top, not from the previous element,
            // so a slow vertical drift still opens new lines.
            var line = lines.Count > 0 && element.Y - lines[^1].Top <= LineTolerance ? lines[^1] : null;
            if (line is null)
            {
                line = new ExportLine { Top = element.Y, Bottom = element.Y + element.Height };
                lines.Add(line);
            }
            line.Items.Add(element);
            line.Bottom = Math.Max(line.Bottom, element.Y + Math.Max(element.Height, 0.5));
        }
        // Ordering by Y first leaves items of one line out of X order, so each line is re-sorted.
        foreach (var line in lines) line.Items.Sort((a, b) => a.X.CompareTo(b.X));
        return lines;
    }

    /// <summary>
    /// Builds the spreadsheet table model: the materials of all pages, stacked page below page,
    /// fix the rows and columns, and runs sharing a cell join with a space.
    /// <paramref name="picturesAsCells"/> also takes picture-kind elements in, placing them
    /// as pictures anchored to their row and column.
    /// </summary>
    public static TableModel Table(RenderedReport report, ExportOptions options, bool picturesAsCells)
    {
        var materials = new List<(LayoutElement e, double docY)>();
        double offset = 0.0;
        for (int p = 0; p < report.Pages.Count; p++)
        {
            foreach (var e in Content(report, p, options.DataOnly))
                if (TextOf(e, picturesAsCells) is not null || (picturesAsCells && IsPicture(e)))
                    materials.Add((e, offset + e.Y));
            // Each page adds one full page height, so page index 1 with Y 20 on a 297 mm page gets
            // docY 317.
            offset += report.Page.EffectiveHeightMm;
        }

        var model = new TableModel();
        if (materials.Count == 0) return model;

        // A new column opens where a material's left edge sits further right than the
        // tolerance after the previous anchor (ascending X by construction).
        foreach (double x in materials.Select(p => p.e.X).Order())
            if (model.Columns.Count == 0 || x - model.Columns[^1] > ColumnTolerance) model.Columns.Add(x);
        model.RightEdge = materials.Max(p => p.e.X + p.e.Width);

        // Rows follow reading order; a material joins the last row when its top sits within
        // the tolerance of that row's top, otherwise it opens a new row.
        foreach (var (element, docY) in materials.OrderBy(p => p.docY).ThenBy(p => p.e.X))
        {
            // Like Lines, membership is measured from the row's first Top.
            var row = model.Rows.Count > 0 && docY - model.Rows[^1].Top <= LineTolerance ? model.Rows[^1] : null;
            if (row is null)
            {
                row = new TableRow { Top = docY, Height = element.Height };
                model.Rows.Add(row);
            }
            row.Height = Math.Max(row.Height, element.Height);
            int column = ColumnOf(model, element.X);
            string? text = TextOf(element, picturesAsCells);
            if (text is not null)
            {
                int existing = row.Cells.FindIndex(c => c.Column == column);
                // Runs in one cell join in arrival order: top first, then left.
                if (existing >= 0) row.Cells[existing] = row.Cells[existing] with { Text = row.Cells[existing].Text + " " + text };
                else row.Cells.Add(new TableCell(column, element, text));
            }
            else
            {
                // The current row is always the last one added.
                model.Pictures.Add(new TablePicture(model.Rows.Count - 1, column, element));
            }
        }
        // Cells were added in arrival order, so they are sorted into column order here.
        foreach (var row in model.Rows) row.Cells.Sort((a, b) => a.Column.CompareTo(b.Column));
        return model;
    }

    /// <summary>The column whose anchor the element's left edge sits under (within the tolerance).</summary>
    private static int ColumnOf(TableModel model, double x)
    {
        int index = 0;
        for (int i = 0; i < model.Columns.Count; i++)
            if (model.Columns[i] <= x) index = i;
        return index;
    }

    /// <summary>
    /// The SpreadsheetML reading of a content value: a date or a double plus the number
    /// format that keeps it one - dates run dd/MM/yyyy with 24-hour clocks, percentages and
    /// money keep their %, $ and thousands separators. Codes with leading zeros and anything
    /// that does not parse stay text, which is always the safe reading.
    /// </summary>
    public static bool TryValue(string text, System.Globalization.CultureInfo culture, out object value, out string? format)
    {
        value = text;
        format = null;
        var trimmed = text.Trim();
        // Empty text or text over 30 characters stays text.
        if (trimmed.Length == 0 || trimmed.Length > 30) return false;
        if (DateTime.TryParseExact(trimmed, new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss" },
                culture, System.Globalization.DateTimeStyles.None, out var date))
        {
            value = date;
            // In the SpreadsheetML codes, mm after hh means minutes. Seconds are parsed but not
            // displayed.
            format = date.TimeOfDay == TimeSpan.Zero ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
            return true;
        }

        bool percent = trimmed.EndsWith('%');
        bool currency = trimmed.StartsWith('$');
        string body = trimmed.TrimEnd('%').TrimStart('$').Trim();
        // codes keep their leading zeros as text
        if (body.Length > 1 && body[0] == '0' && char.IsDigit(body[1])) return false;
        if (body.Length == 0 || (!char.IsDigit(body[0]) && body[0] != '-' && body[0] != '(')) return false;
        // Accounting negatives: "(1,234.50)" becomes -1234.5. NumberStyles.Number does not accept
        // parentheses, so they are stripped first.
        bool negative = body.Length > 1 && body.StartsWith('(') && body.EndsWith(')');
        if (negative) body = body[1..^1];
        if (!decimal.TryParse(body, System.Globalization.NumberStyles.Number, culture, out var number)) return false;
        if (negative) number = -number;
        bool hasDecimals = body.Contains(culture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
        if (percent)
        {
            // "12.5%" becomes 0.125 with "0.00%". A trailing % takes precedence over a leading $.
            value = (double)(number / 100m);
            format = hasDecimals ? "0.00%" : "0%";
            return true;
        }
        value = (double)number;
        // "$1,200" gives 1200 with the currency code. A plain "42" gets no format, so the cell
        // keeps its default display.
        format = currency ? "\"$\"#,##0.00"
            : hasDecimals ? "#,##0.00"
            : body.Contains(culture.NumberFormat.NumberGroupSeparator, StringComparison.Ordinal) ? "#,##0" : null;
        return true;
    }

    /// <summary>
    /// Normalises a CSS colour ("#RGB", "#RRGGBB" or "#AARRGGBB") to the 6-digit hex
    /// SpreadsheetML expects, or null when it is not a colour at all or fully transparent.
    /// </summary>
    public static string? Hex6(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        string hex = color.Trim().TrimStart('#');
        if (hex.Length == 8)
        {
            // Alpha 00 means fully transparent. Any other alpha is dropped.
            if (hex[..2].Equals("00", StringComparison.Ordinal)) return null;
            hex = hex[2..];
        }
        // "#abc" becomes "AABBCC".
        if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit)) return null;
        return hex.ToUpperInvariant();
    }

    /// <summary>One element of the document as PNG.</summary>
    public static byte[] ToPng(LayoutElement element, int dpi)
    {
        float scale = Math.Max(36, dpi) / 25.4f;
        int width = Math.Max(1, (int)Math.Ceiling(element.Width * scale));
        // A floor of 0.3 mm keeps flat elements such as lines visible.
        int height = Math.Max(1, (int)Math.Ceiling(Math.Max(element.Height, 0.3) * scale));
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("No se pudo crear la imagen del elemento.");
        surface.Canvas.Clear(SKColors.Transparent);
        // Shifting the canvas puts the element's top-left corner at the bitmap origin.
        surface.Canvas.Translate((float)-element.X * scale, (float)-element.Y * scale);
        Rendering.SkiaPageRenderer.DrawElement(surface.Canvas, element, scale);
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>Millimetres to twips (1/20 pt).</summary>
    public static int Twips(double mm) => (int)Math.Round(mm * 1440.0 / 25.4);

    /// <summary>Invalid worksheet-name characters are stripped; an empty/oversized name falls back.</summary>
    public static string SafeName(string? name, int maxLength, string fallback)
    {
        // These characters are not allowed in worksheet names.
        var invalid = new HashSet<char>("[]:*?/\\");
        string cleaned = new((name ?? string.Empty).Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray());
        cleaned = cleaned.Trim();
        if (cleaned.Length == 0) cleaned = fallback;
        // The fallback is truncated too when it exceeds maxLength.
        return cleaned.Length <= maxLength ? cleaned : cleaned[..maxLength];
    }
}
