namespace Dravonix.Reports.Engine;

/// <summary>Forma geométrica.</summary>
public sealed record LayoutShape(
    double X, double Y, double Width, double Height,
    Core.ShapeKind Kind, double BorderWidthMm, string BorderColor,
    string FillColor) : LayoutElement(X, Y, Width, Height);
