using System.Globalization;
using System.Net;
using System.Text;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>
/// Exportación HTML (documento único con cada página en un div posicionado en milímetros). Las imágenes
/// y los gráficos se incrustan como PNG dentro del propio documento (data:), de modo que el archivo es
/// autocontenido y puede abrirse sin que la imagen quede rota. Los enlaces internos de Dravonix se omiten a propósito.
/// </summary>
public static class HtmlExporter
{
    // Texto con formato propio: cada tramo lleva su span.
    private static string RichHtml(IReadOnlyList<TextRun> runs)
    {
        var sb = new StringBuilder();
        foreach (var run in runs)
        {
            // A run that is exactly a newline becomes a bare br. Newlines inside other runs are
            // replaced after encoding, so the tag is not escaped.
            if (run.Text == "\n") { sb.Append("<br>"); continue; }
            var css = new List<string>();
            if (run.Bold) { css.Add("font-weight:bold"); }
            if (run.Italic) { css.Add("font-style:italic"); }
            if (run.Underline) { css.Add("text-decoration:underline"); }
            // The colour is encoded because it is placed as given inside a style attribute.
            if (run.Color is { } runColor) { css.Add($"color:{WebUtility.HtmlEncode(runColor)}"); }
            // Invariant culture keeps a decimal point in CSS whatever the thread culture: 10.5pt,
            // never 10,5pt.
            if (run.SizePt is { } runSize) { css.Add($"font-size:{runSize.ToString(CultureInfo.InvariantCulture)}pt"); }
            sb.Append("<span style=\"").Append(string.Join(';', css)).Append("\">").Append(WebUtility.HtmlEncode(run.Text).Replace("\n", "<br>", StringComparison.Ordinal)).Append("</span>");
        }
        return sb.ToString();
    }

    /// <summary>Escribe el documento HTML en <paramref name="output"/>.</summary>
    /// <param name="report">Paginado.</param>
    /// <param name="output">Flujo destino.</param>
    /// <param name="options">Resolución de las imágenes incrustadas.</param>
    /// <exception cref="ArgumentNullException">Si <paramref name="report"/> o <paramref name="output"/> son null.</exception>
    /// <exception cref="OperationCanceledException">Si el token se cancela a mitad del paginado.</exception>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Images become base64 data URIs here. The MHT export passes a different callback to the
        // same Build.
        var html = Build(report, options ?? new ExportOptions(), png => "data:image/png;base64," + Convert.ToBase64String(png), cancellationToken);
        // No BOM; the meta charset tag already declares UTF-8.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(html);
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Cuerpo compartido del HTML y del MHT: las imágenes las entrega <paramref name="imageSource"/>.</summary>
    internal static string Build(RenderedReport report, ExportOptions options, Func<byte[], string> imageSource, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        var inv = CultureInfo.InvariantCulture;
        // Up to three decimals, invariant: 12.34567 becomes "12.346mm".
        string Mm(double value) => value.ToString("0.###", inv) + "mm";

        var pageW = report.Page.EffectiveWidthMm;
        var pageH = report.Page.EffectiveHeightMm;

        var sb = new StringBuilder(64 * 1024);
        sb.Append("<!DOCTYPE html>\n<html lang=\"es\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"generator\" content=\"Dravonix Reports\">\n")
          .Append("<title>").Append(WebUtility.HtmlEncode(report.Document.Name)).Append("</title>\n")
          .Append("<style>\n")
          .Append("body{background:#e4e8ef;margin:0;padding:16px;font-family:Arial,'Liberation Sans',sans-serif}\n")
          .Append(".page{position:relative;background:#fff;margin:0 auto 16px;box-shadow:0 2px 10px rgba(0,0,0,.25);overflow:hidden}\n")
          .Append(".e{position:absolute;overflow:hidden;white-space:pre-wrap;line-height:1.15;box-sizing:border-box}\n")
          .Append("@page{size:").Append(Mm(pageW)).Append(' ').Append(Mm(pageH)).Append(";margin:0}\n")
          .Append("@media print{body{background:none;padding:0}.page{box-shadow:none;margin:0;break-after:page}}\n")
          .Append("</style>\n</head>\n<body>\n");

        foreach (var page in report.Pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            sb.Append("<div class=\"page\" style=\"width:").Append(Mm(pageW)).Append(";height:").Append(Mm(pageH)).Append("\">\n");

            // Líneas y recuadros, todos juntos en un único SVG (viewBox en milímetros) que queda por
            // debajo de los textos: así se dibujan sin necesidad de CSS por elemento y el conjunto se
            // ve nítido a cualquier escala.
            var shapes = page.Elements.Where(e => e is LayoutLine or LayoutBox).ToList();
            // The SVG is written before the text elements, so it paints underneath them. A page
            // with no shapes gets no SVG.
            if (shapes.Count > 0)
            {
                // The viewBox equals the page size in mm, so SVG user units are millimetres and
                // shape coordinates go in unconverted.
                sb.Append("<svg style=\"position:absolute;left:0;top:0\" width=\"").Append(Mm(pageW))
                  .Append("\" height=\"").Append(Mm(pageH))
                  .Append("\" viewBox=\"0 0 ").Append(pageW.ToString(inv)).Append(' ').Append(pageH.ToString(inv))
                  .Append("\">\n");
                foreach (var element in shapes)
                {
                    switch (element)
                    {
                        case LayoutLine line:
                            // Stroke width has a floor of 0.05 mm so hairlines still render; a
                            // missing colour becomes black.
                            sb.Append(FormattableString.Invariant($"<line x1=\"{line.X:0.###}\" y1=\"{line.Y:0.###}\" x2=\"{line.X + line.Width:0.###}\" y2=\"{line.Y + line.Height:0.###}\" stroke=\"#{ExportLayout.Hex6(line.Color) ?? "000000"}\" stroke-width=\"{Math.Max(0.05, line.StrokeWidthMm):0.###}\"/>\n"));
                            break;
                        case LayoutBox box:
                            var fill = ExportLayout.Hex6(box.FillColor); var fillOut = fill is null ? "none" : "#" + fill;
                            // A zero border width means no stroke at all; a missing fill becomes
                            // "none".
                            var strokeOut = box.BorderWidthMm > 0 ? "#" + (ExportLayout.Hex6(box.BorderColor) ?? "000000") : "none";
                            sb.Append(FormattableString.Invariant($"<rect x=\"{box.X:0.###}\" y=\"{box.Y:0.###}\" width=\"{box.Width:0.###}\" height=\"{box.Height:0.###}\" rx=\"{box.CornerRadiusMm:0.###}\" fill=\"{fillOut}\" stroke=\"{strokeOut}\" stroke-width=\"{box.BorderWidthMm:0.###}\"/>\n"));
                            break;
                    }
                }
                sb.Append("</svg>\n");
            }

            // Los hipervínculos externos se envuelven en <a target="_blank">; cada elemento es un div o una img absolutos.
            foreach (var element in page.Elements)
            {
                // Height has a floor of 0.5 mm so a zero-height element still gets a box.
                var box = $"left:{Mm(element.X)};top:{Mm(element.Y)};width:{Mm(element.Width)};height:{Mm(Math.Max(element.Height, 0.5))}";
                var tip = string.IsNullOrWhiteSpace(element.Tooltip) ? string.Empty : " title=\"" + WebUtility.HtmlEncode(element.Tooltip) + "\"";
                // A link is wrapped only if it is non-blank, lacks the internal "dravonix-"
                // prefix, has no script-like scheme, and is not on a shape.
                var links = !string.IsNullOrWhiteSpace(element.Link) && element.Link.StartsWith("dravonix-", StringComparison.Ordinal) is false && !IsScriptLink(element.Link) && element is not LayoutLine and not LayoutBox;
                if (links) { sb.Append("<a href=\"").Append(WebUtility.HtmlEncode(element.Link)).Append("\" target=\"_blank\">"); }

                switch (element)
                {
                    // Shapes were already drawn in the SVG; only the trailing newline is written
                    // for them.
                    case LayoutLine or LayoutBox:
                        break;
                    case LayoutText text:
                        sb.Append("<div class=\"e\"").Append(tip).Append(" style=\"").Append(box).Append(';').Append(Css(text.Style)).Append("\">");
                        // Plain text is only encoded. The pre-wrap in the .e class keeps its
                        // spaces and newlines.
                        sb.Append(text.Runs is { Count: > 0 } r ? RichHtml(r) : WebUtility.HtmlEncode(text.Text)).Append("</div>");
                        break;
                    default:
                        sb.Append("<img class=\"e\" alt=\"\"").Append(tip).Append(" style=\"").Append(box).Append("\" src=\"")
                          .Append(imageSource(ExportLayout.ToPng(element, Math.Max(options.ImageDpi, 192))))
                          .Append("\">");
                        break;
                }

                sb.Append(links ? "</a>\n" : "\n");
            }
            sb.Append("</div>\n");
        }

        sb.Append("</body>\n</html>\n");
        return sb.ToString();
    }

    // Los navegadores ignoran espacios y caracteres de control al leer el esquema de un href.
    private static bool IsScriptLink(string link)
    {
        // For example, " java\tscript:alert" compacts to "javascript:alert" and is caught. data:
        // URLs are refused too.
        var compact = new string(link.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase)
            || compact.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    private static string Css(TextStyle style)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Single quotes are stripped because the family name sits inside single quotes within a
        // double-quoted style attribute.
        sb.Append("font-family:'").Append(WebUtility.HtmlEncode(style.FontFamily.Replace("'", string.Empty, StringComparison.Ordinal))).Append("',Arial,'Liberation Sans',sans-serif;");
        sb.Append("font-size:").Append(style.FontSizePt.ToString("0.##", inv)).Append("pt;");
        if (style.Bold) { sb.Append("font-weight:bold;"); }
        if (style.Italic) { sb.Append("font-style:italic;"); }
        if (style.Underline) { sb.Append("text-decoration:underline;"); }
        sb.Append("color:#").Append(ExportLayout.Hex6(style.Color) ?? "000000").Append(';');
        var background = ExportLayout.Hex6(style.Background);
        if (background is not null) { sb.Append("background:#").Append(background).Append(';'); }
        // Any other alignment falls back to left.
        sb.Append("text-align:").Append(style.Align switch { TextAlign.Center => "center", TextAlign.Right => "right", TextAlign.Justified => "justify", _ => "left" });
        return sb.ToString();
    }
}
