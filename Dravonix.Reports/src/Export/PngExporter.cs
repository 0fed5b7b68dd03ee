/*
 * Renders one page of a rendered report to a PNG through the shared SkiaSharp page renderer, sized
 * from the page's effective millimetre dimensions at the requested DPI.
 */
using Dravonix.Reports.Engine;
using Dravonix.Reports.Rendering;
using SkiaSharp;

namespace Dravonix.Reports.Export;

/// <summary>Per-page PNG/image export.</summary>
public static class PngExporter
{
    public static void ExportPage(RenderedReport report, int pageIndex, Stream output, int dpi = 150, string? watermark = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, report.Pages.Count);
        ArgumentOutOfRangeException.ThrowIfLessThan(dpi, 36);
        // Pixels per millimetre; at 150 dpi that is about 5.906, so a 210 mm wide page becomes
        // ceil(1240.16) = 1241 pixels.
        float scale = dpi / 25.4f;
        int width = (int)Math.Ceiling(report.Page.EffectiveWidthMm * scale);
        int height = (int)Math.Ceiling(report.Page.EffectiveHeightMm * scale);
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)) ?? throw new InvalidOperationException("No se pudo crear la imagen.");
        // Fills with opaque white so areas the renderer leaves undrawn are not transparent in the
        // PNG.
        surface.Canvas.Clear(SKColors.White);
        SkiaPageRenderer.Render(surface.Canvas, report, report.Pages[pageIndex], scale, watermark);
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        encoded.SaveTo(output);
    }
}
