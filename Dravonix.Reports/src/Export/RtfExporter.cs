using System.Text;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>
/// Exportación RTF escrita a mano: un único documento con el tamaño real de la página y un salto de página
/// entre páginas, cada línea con un <c>\sb</c> de colchón (así el texto cae donde cae en la página) y las
/// imágenes como <c>\pict\pngblip</c> con su tamaño en <c>twips</c>. Las fuentes se emiten tal cual; si el
/// lector no las tiene sustituye una.
/// </summary>
public static class RtfExporter
{
    /// <param name="report">Paginado (un reporte nunca trae paginado «en vivo»).</param>
    /// <param name="output">Flujo destino.</param>
    /// <exception cref="ArgumentNullException">Si <paramref name="report"/> o <paramref name="output"/> son null.</exception>
    /// <exception cref="OperationCanceledException">Si el token se cancela a mitad del paginado.</exception>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        options ??= new ExportOptions();
        var page = report.Page;

        var fonts = new List<string> { "Arial" };
        // The colour table starts with an empty auto entry, so the RTF \cf number is the list
        // index + 1.
        var colors = new List<string> { "000000" };   // color 0 = negro (auto)

        var body = new StringBuilder(64 * 1024);
        foreach (var (pageIndex, _) in report.Pages.Select((p, i) => (i, p)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each page measures from the top edge (the document top margin is zero); the first \sb
            // is the distance from it to the first line.
            double previous = 0;
            var lines = ExportLayout.Lines(report.Pages[pageIndex].Elements.Where(e => e is not LayoutLine and not LayoutBox));

            for (var l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                // Overlapping or out-of-order lines give a negative gap, clamped to 0 so the line
                // follows straight on.
                var gap = Math.Max(0, line.Top - previous);
                body.Append("\\pard\\plain")
                    .Append(pageIndex > 0 && l == 0 ? "\\pagebb" : string.Empty)             // salto de página antes del primer renglón
                    .Append("\\sb").Append(ExportLayout.Twips(gap))                         // colchón: baja el renglón hasta su posición
                    .Append("\\sa0\\sl-").Append(ExportLayout.Twips(line.Height))           // y el interlineado exacto de la línea
                    .Append("\\slmult0");

                // Tabuladores: a la izquierda, el borde izquierdo de cada elemento; a la derecha o al centro,
                // su borde derecho o su centro.
                foreach (var element in line.Items)
                {
                    var align = ExportLayout.StyleOf(element)?.Align ?? TextAlign.Left;
                    double anchor = align switch
                    {
                        TextAlign.Right => element.X + element.Width,
                        TextAlign.Center => element.X + element.Width / 2,
                        _ => element.X,
                    };
                    var tab = align switch { TextAlign.Right => "\\tqr", TextAlign.Center => "\\tqc", _ => string.Empty };
                    // Stops are measured from the left margin and clamped at 0, so an element
                    // inside the margin still gets a stop.
                    body.Append(tab).Append("\\tx").Append(Math.Max(0, ExportLayout.Twips(anchor - page.Margins.Left)));
                }
                body.Append(' ');

                foreach (var element in line.Items)
                {
                    // The n-th \tab jumps to the n-th stop set above, so items and stops must stay
                    // in the same order.
                    body.Append("\\tab ");
                    switch (element)
                    {
                        case LayoutText text:
                        {
                            var style = text.Style;
                            var f = Index(fonts, style.FontFamily);
                            var c = Index(colors, ExportLayout.Hex6(style.Color) ?? "000000");
                            // \fs is in half points, so 10.5 pt gives 21. \cf adds 1 for the empty
                            // first colour entry.
                            body.Append("{\\f").Append(f).Append("\\fs").Append((int)Math.Round(style.FontSizePt * 2)).Append("\\cf").Append(c + 1);
                            if (style.Bold) { body.Append("\\b"); }
                            if (style.Italic) { body.Append("\\i"); }
                            if (style.Underline) { body.Append("\\ul"); }
                            body.Append(' ').Append(Escape(text.Text)).Append('}');
                            break;
                        }
                        default:
                        {
                            // cada elemento gráfico va como una imagen PNG independiente
                            var png = ExportLayout.ToPng(element, options.ImageDpi);
                            body.Append("{\\pict\\pngblip\\picwgoal").Append(ExportLayout.Twips(element.Width))
                                .Append("\\pichgoal").Append(ExportLayout.Twips(Math.Max(element.Height, 0.3)))
                                .Append("\r\n").Append(Convert.ToHexString(png)).Append('}');
                            break;
                        }
                    }
                }
                body.Append("\\par\r\n");
                // The next gap is measured from this line's bottom.
                previous = line.Top + line.Height;
            }
        }

        var rtf = new StringBuilder(body.Length + 1024);
        rtf.Append("{\\rtf1\\ansi\\ansicpg1252\\deff0\\uc1\r\n{\\fonttbl");
        for (var index = 0; index < fonts.Count; index++)
            rtf.Append("{\\f").Append(index).Append("\\fnil ").Append(Escape(fonts[index])).Append(";}");
        rtf.Append("}\r\n{\\colortbl;");
        foreach (var color in colors)
            rtf.Append("\\red").Append(Convert.ToInt32(color[..2], 16))
               .Append("\\green").Append(Convert.ToInt32(color.Substring(2, 2), 16))
               .Append("\\blue").Append(Convert.ToInt32(color[4..], 16)).Append(';');
        rtf.Append("}\r\n{\\info{\\title ").Append(Escape(report.Document.Name)).Append("}{\\doccomm Dravonix Reports}}\r\n")
           .Append("\\paperw").Append(ExportLayout.Twips(page.EffectiveWidthMm))
           .Append("\\paperh").Append(ExportLayout.Twips(page.EffectiveHeightMm))
           .Append("\\margl").Append(ExportLayout.Twips(page.Margins.Left))
           .Append("\\margr").Append(ExportLayout.Twips(page.Margins.Right))
           .Append("\\margt0\\margb0");
        // The landscape flag is set only when the page is wider than it is tall.
        if (page.EffectiveWidthMm > page.EffectiveHeightMm) { rtf.Append("\\landscape"); }
        rtf.Append("\r\n").Append(body).Append('}');

        var bytes = Encoding.ASCII.GetBytes(rtf.ToString());
        output.Write(bytes, 0, bytes.Length);
    }

    private static int Index(List<string> list, string value)
    {
        // Matching ignores case, so "arial" reuses slot 0 instead of adding a second Arial.
        var index = list.FindIndex(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        if (index < 0) { list.Add(value); return list.Count - 1; }
        return index;
    }

    /// <summary>Escapa los tokens de control y deja los caracteres no ANSI como secuencias <c>\u</c>.</summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length + 16);
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        foreach (var ch in normalized)
        {
            if (ch < 128)
            {
                switch (ch)
                {
                    case '\\' or '{' or '}': sb.Append('\\').Append(ch); break;
                    case '\n': sb.Append("\\line "); break;
                    case '\t': sb.Append("\\tab "); break;
                    default: sb.Append(ch); break;
                }
            }
            else
            {
                // RTF quiere el entero con signo; el "?" es el punto de sustitución por si el lector no lo ve.
                sb.Append("\\u").Append(unchecked((short)ch)).Append('?');
            }
        }
        return sb.ToString();
    }
}
