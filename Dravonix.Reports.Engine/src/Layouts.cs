/*
 * Concrete layout items built on the shared positioned box: styled text that can also carry
 * formatted runs, polygons with fill and stroke, and lines. Plain records for triggered alerts and
 * text runs sit alongside them.
 */
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

public sealed record TriggeredAlert(string Name, string Message, int Count);

public sealed record TextRun(string Text, bool Bold, bool Italic, bool Underline, string? Color, double? SizePt);

public sealed record LayoutText(
    double X, double Y, double Width, double Height,
    string Text, TextStyle Style
) : LayoutElement(X, Y, Width, Height)
{
    /// <summary>
    /// Optional list of separately formatted text pieces, held in addition to the whole Text and
    /// its Style.
    /// </summary>
    public IReadOnlyList<TextRun>? Runs { get; init; }
}

public sealed record LayoutPolygon(
    double X, double Y, double Width, double Height,
    IReadOnlyList<(double X, double Y)> Points,
    string? FillColor,
    string? StrokeColor,
    double StrokeWidthMm
) : LayoutElement(X, Y, Width, Height);

public sealed record LayoutLine(
    double X, double Y, double Width, double Height,
    double StrokeWidthMm,
    string? Color
) : LayoutElement(X, Y, Width, Height);
