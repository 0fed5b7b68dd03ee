using System.Globalization;
using System.Text;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>
/// Archivo web de un solo archivo (.mht / .mhtml, «Guardar como» de Internet Explorer): la página HTML y
/// todas sus imágenes van codificadas en base64 dentro del mismo archivo, separadas por la frontera MIME.
/// </summary>
public static class MhtExporter
{
    /// <summary>Escribe el archivo web de un solo archivo (formato MHT) con el paginado dado.</summary>
    /// <param name="report">Paginado.</param>
    /// <param name="output">Flujo destino.</param>
    /// <param name="options">Resolución de las imágenes incrustadas.</param>
    /// <exception cref="ArgumentNullException">Si <paramref name="report"/> o <paramref name="output"/> son null.</exception>
    /// <exception cref="OperationCanceledException">Si el token se cancela a mitad del paginado.</exception>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        var images = new List<byte[]>();
        var html = HtmlExporter.Build(report, options ?? new ExportOptions(),
            delegate(byte[] png) { images.Add(png); return "file:///img" + images.Count + ".png"; }, cancellationToken);

        // Frontera única por archivo.
        var boundary = "----=_DravonixReports_" + Guid.NewGuid().ToString("N");

        var sb = new StringBuilder(html.Length * 2);
        sb.Append("From: <Dravonix Reports>\r\n")
          .Append("Subject: ").Append(Encode(report.Document.Name)).Append("\r\n")
          .Append("Date: ").Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n")
          .Append("MIME-Version: 1.0\r\n")
          .Append("Content-Type: multipart/related; type=\"text/html\"; boundary=\"").Append(boundary).Append("\"\r\n\r\n")
          .Append("Este es un archivo web de un solo archivo (MHT) generado por Dravonix Reports.\r\n\r\n");

        Part(sb, boundary, "text/html; charset=\"utf-8\"", "file:///reporte.htm", Encoding.UTF8.GetBytes(html));
        for (var i = 0; i < images.Count; i++)
            Part(sb, boundary, "image/png", "file:///img" + (i + 1) + ".png", images[i]);
        sb.Append("--").Append(boundary).Append("--\r\n");

        // ASCII is enough because the headers, the preamble and every base64 body are pure ASCII.
        var bytes = Encoding.ASCII.GetBytes(sb.ToString());
        output.Write(bytes, 0, bytes.Length);
    }

    private static void Part(StringBuilder sb, string boundary, string contentType, string location, byte[] data)
    {
        sb.Append("--").Append(boundary).Append("\r\n")
          .Append("Content-Type: ").Append(contentType).Append("\r\n")
          .Append("Content-Transfer-Encoding: base64\r\n")
          .Append("Content-Location: ").Append(location).Append("\r\n\r\n");
        var b64 = Convert.ToBase64String(data);
        // Base64 is wrapped at 76 characters per line, the MIME limit for encoded lines.
        for (var i = 0; i < b64.Length; i += 76)
            sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
        sb.Append("\r\n");
    }

    private static string Encode(string text) => "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty)) + "?=";
}
