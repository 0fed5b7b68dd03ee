/*
 * Tests that draw report layout elements onto a white in-memory page and then check the pixels.
 * Each test builds a one-page document through Render, lays out its elements and paints them. It
 * then samples colours at millimetre positions with At and Pixels, or reads barcodes back with
 * ZXing through Decode. The EAN-13 and text-measurer tests call the encoder and measurer directly
 * instead of sampling pixels. All positions are given in millimetres and scaled by the same factor
 * that the renderer receives.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Rendering;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Dravonix.Reports.Tests.Rendering;

public class SkiaPageRendererTests
{
    /// <summary>
    /// Scale passed to the renderer and used by every sampling helper, so a 100 mm page width
    /// becomes 800 pixels.
    /// </summary>
    private const float U = 8; // px per mm

    /// <summary>
    /// Builds a 100 × 140 mm page that holds only the given elements, and renders it at scale U
    /// onto a fresh bitmap. The caller disposes the returned bitmap. The page watermark goes into
    /// PageSettings, while extra is handed straight to the renderer.
    /// </summary>
    private static SKBitmap Render(IEnumerable<LayoutElement> elements, string? pageWatermark = null, string? extra = null)
    {
        var document = new ReportDocument { Page = new PageSettings { WidthMm = 100, HeightMm = 140, Watermark = pageWatermark } };
        var page = new LayoutPage(1);
        page.Elements.AddRange(elements);
        // 100 × 8 by 140 × 8 gives an 800 × 1120 pixel RGBA bitmap.
        var bitmap = new SKBitmap(100 * (int)U, 140 * (int)U, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        // Anything the renderer leaves untouched stays exactly SKColors.White, which the watermark
        // test counts on.
        canvas.Clear(SKColors.White);
        SkiaPageRenderer.Render(canvas, new RenderedReport(document, [page]), page, U, extra);
        return bitmap;
    }

    /// <summary>
    /// Truncates to whole pixels, so At(bmp, 15, 10) reads pixel (120, 80).
    /// </summary>
    private static SKColor At(SKBitmap b, double xMm, double yMm) => b.GetPixel((int)(xMm * U), (int)(yMm * U));

    private static IEnumerable<(int X, int Y, SKColor C)> Pixels(SKBitmap b, double x, double y, double w, double h)
    {
        // Walks a half-open rectangle row by row. x = 5, w = 2.4 covers pixel columns 40 to 58,
        // and a zero-size area yields nothing.
        for (var py = (int)(y * U); py < (int)((y + h) * U); py++)
            for (var px = (int)(x * U); px < (int)((x + w) * U); px++)
                yield return (px, py, b.GetPixel(px, py));
    }

    /// <summary>
    /// Counts as ink only when all three channels are below 110, so pure red, blue or grey-on-white
    /// never qualifies.
    /// </summary>
    private static bool Dark(SKColor c) => c.Red < 110 && c.Green < 110 && c.Blue < 110;

    /// <summary>Reads a code back from the area (mm) with a white margin around it.</summary>
    private static string? Decode(SKBitmap b, double x, double y, double w, double h, Reader reader)
    {
        // Widens the area by 3 mm on every side to give the reader a quiet zone: 32 mm becomes (32
        // + 6) × 8 = 304 pixels. The widened area has to stay inside the 800 × 1120 bitmap.
        int x0 = (int)((x - 3) * U), y0 = (int)((y - 3) * U), width = (int)((w + 6) * U), height = (int)((h + 6) * U);
        var rgba = new byte[width * height * 4];
        for (var py = 0; py < height; py++)
            for (var px = 0; px < width; px++)
            {
                var c = b.GetPixel(x0 + px, y0 + py);
                // Four bytes per pixel in row-major order; alpha is forced to 255 so that
                // premultiplied values read as opaque.
                var i = (py * width + px) * 4;
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (c.Red, c.Green, c.Blue, 255);
            }
        // HybridBinarizer turns the luminance into black and white, and TRY_HARDER makes the
        // reader search longer. A null result means nothing was decoded.
        var source = new RGBLuminanceSource(rgba, width, height, RGBLuminanceSource.BitmapFormat.RGBA32);
        return reader.decode(new BinaryBitmap(new HybridBinarizer(source)), new Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true })?.Text;
    }

    [Fact]
    public void Render_DrawsEveryElementKind()
    {
        // A solid magenta PNG makes the stretched image easy to spot at any point inside its 20 mm
        // frame.
        using var magenta = new SKBitmap(4, 4);
        magenta.Erase(SKColors.Magenta);
        var png = SKImage.FromBitmap(magenta).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        using var bmp = Render(
        [
            new LayoutBox(5, 5, 20, 10, 0, 0, "#000000", "#FF0000"),
            new LayoutLine(5, 20, 20, 0, 1, "#0000FF"),
            // An unknown family still draws, through the default typeface.
            new LayoutText(30, 5, 30, 10, "Hola", new TextStyle { FontFamily = "NoExisteEstaFuente", FontSizePt = 14, Background = "#00FF00" }),
            new LayoutText(30, 18, 65, 10, "Rojo Azul", new TextStyle { FontSizePt = 16 })
            {
                Runs = [new TextRun("Rojo ", false, false, false, "#FF0000", null), new TextRun("Azul", true, false, true, "#0000FF", 20)],
            },
            new LayoutText(5, 30, 12, 40, "ABCDEF", new TextStyle { FontSizePt = 14, Rotation = 90 }),
            new LayoutImage(30, 35, 20, 20, png, ImageSizeMode.Stretch),
            new LayoutBarcode(60, 32, 32, 32, BarcodeSymbology.QrCode, "https://ejemplo.sv/ticket/42", false, "#000000", 8),
            new LayoutBarcode(25, 75, 60, 15, BarcodeSymbology.Code128, "ABC-123", true, "#000000", 8),
            new LayoutCheckBox(5, 95, 5, 6, true, "", new TextStyle()),
            new LayoutComb(30, 95, 30, 8, "AB", 5, "#000000", 0.3, new TextStyle { FontSizePt = 12 }),
            new LayoutShape(65, 95, 20, 15, ShapeKind.Triangle, 0, "#000000", "#FF8800"),
            new LayoutPolygon(5, 112, 20, 20, [(0, 0), (20, 0), (0, 20)], "#00AAAA", null, 0),
            new LayoutSignatureField(40, 115, 40, 15, "Firma1", "Firma del cliente"),
        ]);

        // (15, 10) is the centre of the box spanning 5–25 by 5–15 mm, so it shows the fill and not
        // the border.
        Assert.Equal(new SKColor(255, 0, 0), At(bmp, 15, 10));
        Assert.Equal(new SKColor(0, 0, 255), At(bmp, 15, 20));
        var hola = Pixels(bmp, 30, 5, 30, 10).Select(p => p.C).ToList();
        Assert.Contains(hola, c => c == new SKColor(0, 255, 0));
        Assert.Contains(hola, Dark);
        var rich = Pixels(bmp, 30, 18, 65, 10).Select(p => p.C).ToList();
        // One run is red and the other blue, so both colours must appear inside the text field.
        Assert.Contains(rich, c => c.Red > 200 && c.Green < 60 && c.Blue < 60);
        Assert.Contains(rich, c => c.Blue > 200 && c.Red < 60 && c.Green < 60);
        // Turned a quarter: the ink runs down the tall field instead of across it.
        var ink = Pixels(bmp, 5, 30, 12, 40).Where(p => Dark(p.C)).ToList();
        // The rotated text's dark pixels must span more than three times as much vertically as
        // horizontally.
        Assert.True(ink.Max(p => p.Y) - ink.Min(p => p.Y) > 3 * (ink.Max(p => p.X) - ink.Min(p => p.X)));
        Assert.Equal(SKColors.Magenta, At(bmp, 40, 45));
        Assert.Equal("https://ejemplo.sv/ticket/42", Decode(bmp, 60, 32, 32, 32, new ZXing.QrCode.QRCodeReader()));
        // Only the top 11 of the 15 mm are read, which leaves out the human-readable band that is
        // checked just below it.
        Assert.Equal("ABC-123", Decode(bmp, 25, 75, 60, 11, new ZXing.OneD.Code128Reader()));
        Assert.Contains(Pixels(bmp, 25, 86, 60, 4), p => Dark(p.C)); // human-readable text under the bars
        Assert.Contains(Pixels(bmp, 6, 97, 2.4, 2.4), p => Dark(p.C)); // tick inside the 4 mm box
        // Cells start at 30 mm and are 5 mm wide, so 35 and 40 fall on walls and 47.5 sits in the
        // middle of the 45–50 cell.
        Assert.True(Dark(At(bmp, 35, 96)) && Dark(At(bmp, 40, 96)) && !Dark(At(bmp, 47.5, 96))); // cell walls every 5 mm
        Assert.Contains(Pixels(bmp, 31, 96, 3, 6), p => Dark(p.C)); // "A" in the first cell
        // (75, 108) lies near the base of the triangle and shows the orange fill. (66, 96), just
        // below, is a top corner of the bounding box that lies outside the triangle.
        Assert.Equal(new SKColor(255, 136, 0), At(bmp, 75, 108));
        Assert.Equal(SKColors.White, At(bmp, 66, 96));
        // The polygon's points are relative to its origin (5, 112). Offset (3, 3) lies inside the
        // right triangle and (17, 17) lies beyond its hypotenuse.
        Assert.Equal(new SKColor(0, 170, 170), At(bmp, 8, 115));
        Assert.Equal(SKColors.White, At(bmp, 22, 129));
        // This pale blue-grey is the signature field's background, and the caption is expected in
        // its bottom band.
        Assert.Equal(new SKColor(243, 246, 251), At(bmp, 42, 117));
        Assert.Contains(Pixels(bmp, 42, 126, 36, 4), p => Dark(p.C)); // caption
    }

    [Fact]
    public void Render_InvalidLinearBarcode_DrawsRedPlaceholder()
    {
        // "12AB" is not all digits, so it cannot be EAN-13 encoded.
        using var bmp = Render([new LayoutBarcode(10, 10, 60, 15, BarcodeSymbology.Ean13, "12AB", true, "#000000", 8)]);
        Assert.Contains(Pixels(bmp, 10, 10, 60, 15), p => p.C.Red > 180 && p.C.Green < 100 && p.C.Blue < 100);
        // The placeholder must be red and must contain no bars or text dark enough to be mistaken
        // for a code.
        Assert.DoesNotContain(Pixels(bmp, 10, 10, 60, 15), p => Dark(p.C));
    }

    [Fact]
    public void Barcodes_Ean13_AddsCheckDigitAndRejectsABadOne()
    {
        // The check digit is worked out from the 12 digits: the odd positions 7+0+0+1+1+3 = 12,
        // plus 3 × (5+1+3+3+1+0) = 39, give 51, so the check digit is 9.
        Assert.Equal("7501031311309", Barcodes.EncodeLinear(BarcodeSymbology.Ean13, "750103131130")!.Text);
        Assert.Equal(95, Barcodes.EncodeLinear(BarcodeSymbology.Ean13, "7501031311309")!.Modules.Length);
        Assert.Null(Barcodes.EncodeLinear(BarcodeSymbology.Ean13, "7501031311300"));
    }

    [Fact]
    public void Render_Watermark_ExtraReplacesThePageOne()
    {
        // Counts every pixel that differs from the white background.
        static int Grey(SKBitmap b) => Pixels(b, 0, 0, 100, 140).Count(p => p.C != SKColors.White);
        using var page = Render([], "CONFIDENCIAL");
        using var extra = Render([], "CONFIDENCIAL", "X");
        using var none = Render([]);
        Assert.Equal(0, Grey(none));
        // The single-letter extra watermark draws far less than the page's word, which shows that
        // it is used instead of the page watermark and not added to it.
        Assert.True(Grey(page) > 3 * Grey(extra) && Grey(extra) > 0);
        var c = Pixels(page, 0, 0, 100, 140).First(p => p.C != SKColors.White).C;
        Assert.True(c.Red == c.Green && c.Green == c.Blue && c.Red > 150); // light grey, see-through
    }

    [Fact]
    public void FirstLineIndent_WithLeadingSpaces_DoesNotRepeatText()
    {
        // 12 mm holds one word; leading spaces must not shift the slice after the indented first line.
        var style = new TextStyle { FirstLineIndentMm = 1 };
        var measurer = new SkiaTextMeasurer();
        // Four leading spaces must not change the wrapped height at 12 mm.
        Assert.Equal(measurer.MeasureHeight("aaaa bbbb", style, 12), measurer.MeasureHeight("    aaaa bbbb", style, 12));
    }
}
