using Dravonix.Reports.Engine;
using Dravonix.Reports.Rendering;
using SkiaSharp;

namespace Dravonix.Reports.Export;

/// <summary>
/// Exportación a PNG: las páginas van <b>apiladas en una única imagen</b>, con el fondo gris del visor
/// y un hueco entre páginas para que no se confundan.
/// </summary>
public static class ImageExporter
{
    /// <summary>Tope del lienzo: 30.000 px de alto.</summary>
    private const int MaxPixels = 30_000;

    /// <summary>Separador entre páginas, en píxeles, sobre el gris de la imagen.</summary>
    private const int GapPx = 12;

    /// <param name="report">Paginado.</param>
    /// <param name="output">Destino.</param>
    /// <param name="options">Resolución DPI.</param>
    /// <param name="watermark">Texto a rayar diagonal; <c>null</c> = ninguno.</param>
    /// <exception cref="ArgumentNullException">Si <paramref name="report"/> o <paramref name="output"/> son null.</exception>
    /// <exception cref="NotSupportedException">Si el reporte no cabe en una imagen de 30.000 px.</exception>
    /// <exception cref="OperationCanceledException">Si el token se cancela a mitad del paginado.</exception>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, string? watermark = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        options ??= new ExportOptions();

        // At least one page, so the division below and the canvas height stay positive even for an
        // empty report.
        var pageCount = Math.Max(1, report.Pages.Count);
        var dpi = Math.Max(36, options.ImageDpi);

        // 30.000 px de alto entre todas las páginas: si la página es muy larga, baja el DPI en vez de inventarse píxeles.
        var heightIn = report.Page.EffectiveHeightMm / 25.4;
        // This is the largest DPI that fits. For ten 297 mm pages: (30000 - 120) / 116.93 in = 255
        // DPI.
        var fitZoom = (int)Math.Floor((MaxPixels - (GapPx * pageCount)) / (heightIn * pageCount));
        if (fitZoom < 36) { throw new NotSupportedException($"El reporte tiene {pageCount:N0} páginas: es demasiado largo para una sola imagen. Exporta a PDF o a una imagen por página."); }

        // zoom is pixels per mm; at 96 DPI it is 3.78 px/mm.
        var zoom = Math.Min(dpi, fitZoom) / 25.4f;
        var pageW = (int)Math.Ceiling(report.Page.EffectiveWidthMm * zoom);
        var pageH = (int)Math.Ceiling(report.Page.EffectiveHeightMm * zoom);
        var totalH = (pageH * pageCount) + (GapPx * (pageCount - 1));

        using var surface = SKSurface.Create(new SKImageInfo(pageW, totalH, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("No se pudo crear la imagen.");
        var canvas = surface.Canvas;
        // The same grey as the HTML body background.
        canvas.Clear(new SKColor(0xE4, 0xE8, 0xEF));

        using var paper = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
        for (var p = 0; p < report.Pages.Count; p++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Page p starts below p pages and p gaps.
            var top = p * (pageH + GapPx);

            // Save and Restore undo this page's translate and clip, so they do not accumulate
            // across pages.
            canvas.Save();
            canvas.Translate(0, top);
            canvas.DrawRect(0, 0, pageW, pageH, paper);
            canvas.ClipRect(SKRect.Create(0, 0, pageW, pageH));           // nada se sale hacia la página de al lado
            SkiaPageRenderer.Render(canvas, report, report.Pages[p], zoom, watermark);
            canvas.Restore();
        }

        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        encoded.SaveTo(output);
    }
}
