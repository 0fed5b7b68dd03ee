using System.Collections.Concurrent;
using SkiaSharp;

namespace Dravonix.Reports.Rendering;

/// <summary>Tipografía de Skia para una familia y estilo; nunca null.</summary>
internal static class FontResolver
{
    private static readonly ConcurrentDictionary<(string Family, bool Bold, bool Italic), SKTypeface> Cache = new();

    /// <summary>
    /// A blank family, or one the system cannot match, falls back to the default typeface. Faces
    /// are cached per family and style, so every paint shares them.
    /// </summary>
    public static SKTypeface Resolve(string? family, bool bold, bool italic)
        => Cache.GetOrAdd((family?.Trim() ?? string.Empty, bold, italic), key =>
        {
            var style = new SKFontStyle(key.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                key.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            return (key.Family.Length == 0 ? null : SKTypeface.FromFamilyName(key.Family, style))
                ?? SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
        });
}
