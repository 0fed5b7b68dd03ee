/*
 * Base positioned box for layout items, with optional band, link and tooltip set through
 * initializers.
 */
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

public abstract record LayoutElement(double X, double Y, double Width, double Height)
{
    public BandKind? Band { get; init; }
    public string? Link { get; init; }
    public string? Tooltip { get; init; }
}
