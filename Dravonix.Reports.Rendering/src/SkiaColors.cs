/*
 * Turns a hex color string into an SKColor, returning the fallback when it is blank or unparsable.
 */
using SkiaSharp;

namespace Dravonix.Reports.Rendering;

internal static class SkiaColors
{
    public static SKColor Parse(string? hex, SKColor fallback)
        => string.IsNullOrWhiteSpace(hex) || !SKColor.TryParse(hex, out var color) ? fallback : color;
}
