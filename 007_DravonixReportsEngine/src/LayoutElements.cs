namespace Dravonix.Reports.Engine;

/// <summary>Elemento emblazado dentro de una página (valores en mm).</summary>
public abstract record LayoutElement(double X, double Y, double Width, double Height);

/// <summary>Forma geométrica.</summary>
public sealed record LayoutShape(
    double X, double Y, double Width, double Height,
    Core.ShapeKind Kind, double BorderWidthMm, string BorderColor,
    string FillColor) : LayoutElement(X, Y, Width, Height);
