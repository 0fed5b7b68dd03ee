/*
 * Converts lengths between millimetres, typographic points and the designer's units. Millimetres
 * are the common base, and any unit other than centimetres or inches counts as millimetres.
 */
namespace Dravonix.Reports.Core;

/// <summary>Conversiones entre milímetros, puntos y las unidades del diseñador.</summary>
public static class Units
{
    /// <summary>Cuadrícula del diseñador, en milímetros.</summary>
    public const double DefaultGridMm = 2.5;

    public static double PointsToMm(double pt) => pt * 25.4 / 72;

    public static double FromMm(double mm, MeasureUnit unit) => mm / MmPer(unit);

    public static double ToMm(double value, MeasureUnit unit) => value * MmPer(unit);

    public static string Symbol(MeasureUnit unit) => unit switch
    {
        MeasureUnit.Centimeters => "cm",
        MeasureUnit.Inches => "pulg",
        _ => "mm"
    };

    /// <summary>
    /// This is how many millimetres make one unit. For example, ToMm(2, Inches) gives 2 × 25.4 =
    /// 50.8 mm, and FromMm(50.8, Centimeters) gives 5.08.
    /// </summary>
    private static double MmPer(MeasureUnit unit) => unit switch
    {
        MeasureUnit.Centimeters => 10,
        MeasureUnit.Inches => 25.4,
        _ => 1
    };
}
