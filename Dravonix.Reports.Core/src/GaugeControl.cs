namespace Dravonix.Reports.Core;

/// <summary>
/// Velocímetro simple tipo "semicírculo/aguja". Como PDF es estático, el
/// indicador se ilustra dibujando un arco y una aguja cuya orientación se fija
/// proporcional al valor/meta. <see cref="ValueExpression"/> y
/// <see cref="TargetExpression"/> se evalúan en el dataset.
/// </summary>
public sealed class GaugeControl : ReportControl
{
    /// <summary>Tipo de velocímetro (semicírculo, cuarto de círculo).</summary>
    public GaugeKind Kind { get; set; }

    /// <summary>Expresión que produce el valor actual.</summary>
    public string ValueExpression { get; set; } = string.Empty;

    /// <summary>Expresión que produce la meta/objetivo.</summary>
    public string? TargetExpression { get; set; }

    /// <summary>Valor mínimo de la escala.</summary>
    public decimal Minimum { get; set; }

    /// <summary>Valor máximo de la escala.</summary>
    public decimal Maximum { get; set; } = 100m;

    /// <summary>Color hexadecimal del arco.</summary>
    public string Color { get; set; } = "#2E75B6";

    /// <summary>Indica si se muestra el valor numérico al centro.</summary>
    public bool ShowValue { get; set; } = true;

    /// <summary>Cadena de formato (ej. "N0", "P1").</summary>
    public string ValueFormat { get; set; } = "N0";
}
