using Dravonix.Reports.Engine;
using PDFtoImage;

namespace Dravonix.Reports.Rendering;

/// <summary>Páginas de un PDF como PNG (PDFium, vía PDFtoImage) para el control de contenido PDF.</summary>
public sealed class PdfiumPageRenderer : IPdfPageRenderer
{
    public static PdfiumPageRenderer Instance { get; } = new();

    private PdfiumPageRenderer() { }

    /// <summary>
    /// Null when the bytes are not a readable PDF or the page does not exist; the engine then
    /// shows its placeholder.
    /// </summary>
    public byte[] RenderPage(byte[] pdf, int pageNumber, int dpi)
    {
        try
        {
            using var ms = new MemoryStream();
#pragma warning disable CA1416 // PDFtoImage declara Windows, Linux, macOS y Android.
            Conversion.SavePng(ms, pdf, pageNumber - 1, options: new RenderOptions(Dpi: dpi));
#pragma warning restore CA1416
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null!;
        }
    }
}
