using System.Globalization;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Units and coordinate conversion between the report model and the canvas.
/// <para>
/// <see cref="PxPerMm"/> defines how many screen pixels draw one millimetre of the report.
/// </para>
/// <para>
/// Lengths are formatted and parsed in whatever <see cref="Unit"/> is selected.
/// </para>
/// </summary>
public static class DesignScale
{
    /// <summary>Screen pixels per millimetre on the design canvas.</summary>
    public const double PxPerMm = 3.0;

    /// <summary>Format a plain value with up to two decimals.</summary>
    public static string Format(double value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The unit lengths are shown and entered in.</summary>
    public static MeasureUnit Unit { get; set; }

    public static string UnitSymbol => Units.Symbol(Unit);

    /// <summary>Format a millimetre value in the selected display unit, trimmed to the
    /// precision that unit is usually entered with.</summary>
    public static string FormatLength(double mm)
    {
        var value = Units.FromMm(mm, Unit);

        // Millimetres keep two decimals, other units three.
        return value.ToString(Unit == MeasureUnit.Millimeters ? "0.##" : "0.###",
                              CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parse a length typed in the selected display unit into millimetres. Unitless input
    /// is taken as already being in the selected unit.
    /// </summary>
    public static bool TryParseLength(string? text, out double mm)
    {
        if (TryParse(text, out var value))
        {
            // Input with a unit suffix such as "10mm" already failed above, so the number is
            // always read in the current Unit.
            mm = Units.ToMm(value, Unit);
            return true;
        }

        // Failure reports zero.
        mm = 0;
        return false;
    }

    /// <summary>
    /// Commas become points so "2,5" reads as 2.5; a comma can never act as a thousands separator,
    /// so "1,234.5" fails. Null parses as empty and fails.
    /// </summary>
    public static bool TryParse(string? text, out double value)
        => double.TryParse((text ?? string.Empty).Replace(',', '.'),
                           NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
