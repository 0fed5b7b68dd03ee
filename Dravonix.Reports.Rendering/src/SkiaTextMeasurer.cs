/*
 * Measures text heights in millimetres by laying text out with TextLayout at ten units per
 * millimetre and dividing the result back. Both methods narrow the width by the left and right
 * indents before wrapping.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Rendering;

public sealed class SkiaTextMeasurer : ITextMeasurer
{
    private const float Scale = 10; // 0.1 mm por unidad

    public double MeasureHeight(string text, TextStyle style, double widthMm)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(style);
        using var paint = TextLayout.CreatePaint(style, Scale);
        // Clamped to at least one unit so that indents wider than the box never hand a zero or
        // negative width to the wrapper.
        float maxWidth = (float)Math.Max(1, (widthMm - style.IndentLeftMm - style.IndentRightMm) * Scale);
        var lines = TextLayout.WrapLines(paint, text, maxWidth, (float)(style.FirstLineIndentMm * Scale));
        // Empty text still counts as one line, and line spacing is floored at 0.5. For example, 3
        // lines with font spacing 50 and spacing 1.2 give 180 units, or 18 mm.
        return Math.Max(1, lines.Count) * paint.FontSpacing * Math.Max(0.5, style.LineSpacing) / Scale;
    }

    public double MeasureRichHeight(IReadOnlyList<TextRun> runs, TextStyle style, double widthMm)
    {
        ArgumentNullException.ThrowIfNull(runs); ArgumentNullException.ThrowIfNull(style);
        float maxWidth = (float)Math.Max(1, (widthMm - style.IndentLeftMm - style.IndentRightMm) * Scale);
        var layout = TextLayout.LayoutRich(runs, style, Scale, maxWidth);
        // LayoutRich hands its paints to the caller, and only the height is needed here.
        foreach (var p in layout.Paints) p.Dispose();
        return layout.Height / Scale;
    }
}
