using Dravonix.Reports.Core;
using ZXing;
using ZXing.OneD;
using ZXing.QrCode.Internal;

namespace Dravonix.Reports.Rendering;

/// <summary>Barras de un código lineal y el texto legible que va debajo (con el dígito de control).</summary>
internal sealed record LinearBarcode(bool[] Modules, string Text);

/// <summary>Codificación de los códigos de barras y QR (ZXing.Net); el dibujo es del renderizador.</summary>
internal static class Barcodes
{
    /// <summary>
    /// Square module matrix indexed [x, y], without quiet zone; error correction M, UTF-8 text.
    /// </summary>
    public static bool[,] EncodeQr(string value)
    {
        var code = Encoder.encode(value, ErrorCorrectionLevel.M,
            new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" });
        var n = code.Matrix.Width;
        var matrix = new bool[n, n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                matrix[x, y] = code.Matrix[x, y] == 1;
        return matrix;
    }

    /// <summary>
    /// Null when the value cannot be written in the symbology (bad characters, wrong length or
    /// check digit). EAN-13 takes 12 digits (the check digit is added) or 13 with a valid one.
    /// </summary>
    public static LinearBarcode? EncodeLinear(BarcodeSymbology symbology, string value)
    {
        OneDimensionalCodeWriter? writer = symbology switch
        {
            BarcodeSymbology.Code128 => new Code128Writer(),
            BarcodeSymbology.Ean13 => new EAN13Writer(),
            _ => null
        };
        if (writer is null || string.IsNullOrEmpty(value)) return null;
        try
        {
            var modules = writer.encode(value);
            // The writer has already checked that 12-digit EAN values are digits.
            var text = symbology == BarcodeSymbology.Ean13 && value.Length == 12
                ? OneDimensionalCodeWriter.CalculateChecksumDigitModulo10(value)
                : value;
            return new LinearBarcode(modules, text);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
