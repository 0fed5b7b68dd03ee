using System.Text;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>
/// Exportación de texto posicional: cada página se dibuja en una rejilla (columnas de ancho fijo) para
/// que los informes viejos que cuentan columnas lean lo mismo que en la pantalla.
/// </summary>
public static class TxtExporter
{
    /// <summary>Ancho de una celda: 2,54 mm (un carácter a 10 cpi).</summary>
    private const double CharWidthMm = 25.4 / 10;

    /// <summary>Alto de una línea: 4,2333 mm (6 lpi).</summary>
    private const double LineHeightMm = 25.4 / 6;

    /// <summary>Escribe cada página como una rejilla de texto; las páginas se separan con un salto de página.</summary>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);

        // The grid comes from the page size; a 210 x 297 mm page gives ceil(82.68) = 83 columns
        // and ceil(70.16) = 71 rows.
        var columns = (int)Math.Ceiling(report.Page.EffectiveWidthMm / CharWidthMm);
        var rows = (int)Math.Ceiling(report.Page.EffectiveHeightMm / LineHeightMm);

        using var writer = new StreamWriter(output, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), 65536, leaveOpen: true);
        for (var p = 0; p < report.Pages.Count; p++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var grid = CreateGrid(rows, columns);

            foreach (var element in report.Pages[p].Elements)
            {
                var text = ExportLayout.TextOf(element, false);
                if (text is null || text.Length == 0) { continue; }
                var align = ExportLayout.StyleOf(element)?.Align ?? TextAlign.Left;
                // Position rounds to the nearest cell. Width is floored but kept at least 1, so an
                // element narrower than a cell still shows one character.
                var col = (int)Math.Round(element.X / CharWidthMm);
                var maxWidth = Math.Max(1, (int)Math.Floor(element.Width / CharWidthMm));
                var row = (int)Math.Round(element.Y / LineHeightMm);

                // Un \n dentro del elemento (campo de nota, celda multilínea) sigue una línea abajo.
                var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    var clip = lines[i].Length > maxWidth ? lines[i][..maxWidth] : lines[i];
                    // Offsets use the clipped width. For centred text, integer division leaves any
                    // odd spare cell on the right.
                    var x = align switch { TextAlign.Center => col + (maxWidth - clip.Length) / 2, TextAlign.Right => col + maxWidth - clip.Length, _ => col };
                    var y = row + i;
                    // Lines or characters that fall outside the grid are dropped; the grid never
                    // grows.
                    if (y < 0 || y >= rows) { continue; }
                    for (var k = 0; k < clip.Length; k++)
                    {
                        var cell = x + k;
                        // A later element overwrites an earlier one in the same cell, so element
                        // order decides which text shows.
                        if (cell >= 0 && cell < columns) { grid[y, cell] = clip[k]; }
                    }
                }
            }

            WriteGrid(grid, rows, columns, writer);
            // A form feed plus CR LF goes only between pages, never after the last one.
            if (p + 1 < report.Pages.Count) { writer.Write('\f'); writer.Write("\r\n"); }
        }
    }

    private static char[,] CreateGrid(int rows, int columns)
    {
        var grid = new char[rows, columns];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
                grid[r, c] = ' ';
        return grid;
    }

    private static void WriteGrid(char[,] grid, int rows, int columns, TextWriter writer)
    {
        var lines = new List<string>(rows);
        for (var r = 0; r < rows; r++)
        {
            var builder = new StringBuilder(columns);
            for (var c = 0; c < columns; c++) { builder.Append(grid[r, c]); }
            lines.Add(builder.ToString().TrimEnd());
        }

        // Trailing blank lines are removed, so a short page is not padded to the full row count.
        while (lines.Count > 0 && lines[^1].Length == 0) { lines.RemoveAt(lines.Count - 1); }
        foreach (var line in lines)
        {
            writer.Write(line);
            writer.Write("\r\n");
        }
    }
}
