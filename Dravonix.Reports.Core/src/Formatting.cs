namespace Dravonix.Reports.Core;

/// <summary>Estilo de texto. <see cref="Clone"/> copia también <see cref="Number"/>.</summary>
public sealed class TextStyle
{
    public string FontFamily { get; set; } = "Arial";

    public double FontSizePt { get; set; } = 10;

    public bool Bold { get; set; }

    public bool Italic { get; set; }

    public bool Underline { get; set; }

    public string? Color { get; set; } = "#000000";

    public string? Background { get; set; }

    public TextAlign Align { get; set; }

    public VerticalAlign VerticalAlign { get; set; }

    /// <summary>Cadena de formato .NET ("dd/MM/yyyy", "N2"…).</summary>
    public string? Format { get; set; }

    /// <summary>Formato de número (null = el de siempre).</summary>
    public NumberFormat? Number { get; set; }

    public DateStyle DateStyle { get; set; }

    public BooleanStyle BooleanStyle { get; set; }

    public BorderSides Borders { get; set; }

    public string? BorderColor { get; set; }

    public double BorderWidthMm { get; set; } = 0.2;

    /// <summary>Rotación en grados (0, 90, 180, 270).</summary>
    public int Rotation { get; set; }

    public bool Shadow { get; set; }

    /// <summary>Multiplicador del interlineado.</summary>
    public double LineSpacing { get; set; } = 1;

    public double IndentLeftMm { get; set; }

    public double IndentRightMm { get; set; }

    public double FirstLineIndentMm { get; set; }

    public TextStyle Clone()
    {
        var copy = (TextStyle)MemberwiseClone();
        copy.Number = Number?.Clone();
        return copy;
    }
}

/// <summary>Formato de número; el nuevo es el de siempre.</summary>
public sealed class NumberFormat
{
    /// <summary>Decimales (null = automático).</summary>
    public int? Decimals { get; set; }

    public bool ThousandsSeparator { get; set; } = true;

    public string? CurrencySymbol { get; set; }

    public bool CurrencyAfter { get; set; }

    public NegativeFormat Negative { get; set; }

    public bool NegativeInRed { get; set; }

    /// <summary>Texto que se imprime en lugar del cero.</summary>
    public string? ZeroText { get; set; }

    public bool SuppressIfZero { get; set; }

    internal NumberFormat Clone() => (NumberFormat)MemberwiseClone();
}

/// <summary>Resaltado condicional de un texto.</summary>
public sealed class HighlightRule
{
    public string Condition { get; set; } = string.Empty;

    public string? FontColor { get; set; }

    public string? Background { get; set; }

    public bool? Bold { get; set; }

    public bool? Italic { get; set; }
}
