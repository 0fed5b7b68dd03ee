/*
 * Immutable records describing placed elements of several kinds: boxes, images, barcodes, check
 * boxes, comb fields and signature fields. Each passes its position and size to the LayoutElement
 * base and adds the data its own kind needs.
 */
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

public sealed record LayoutBox(double X, double Y, double Width, double Height, double CornerRadiusMm, double BorderWidthMm, string BorderColor, string FillColor) : LayoutElement(X, Y, Width, Height);

/// <summary>
/// Record equality compares Data by array reference, so two images holding identical bytes in
/// separate arrays are not equal.
/// </summary>
public sealed record LayoutImage(double X, double Y, double Width, double Height, byte[] Data, ImageSizeMode SizeMode) : LayoutElement(X, Y, Width, Height);

public sealed record LayoutBarcode(double X, double Y, double Width, double Height, BarcodeSymbology Symbology, string Value, bool ShowText, string Color, double FontSizePt) : LayoutElement(X, Y, Width, Height);

public sealed record LayoutCheckBox(double X, double Y, double Width, double Height, bool Checked, string Text, TextStyle Style) : LayoutElement(X, Y, Width, Height);

public sealed record LayoutComb(double X, double Y, double Width, double Height, string Text, double CellWidthMm, string BorderColor, double BorderWidthMm, TextStyle Style) : LayoutElement(X, Y, Width, Height);

/// <summary>
/// Caption is nullable, while FieldName is not.
/// </summary>
public sealed record LayoutSignatureField(double X, double Y, double Width, double Height, string FieldName, string? Caption) : LayoutElement(X, Y, Width, Height);
