namespace Dravonix.Reports.Core;

/// <summary>
/// Mini gráfica de línea de tendencia dibujada a partir de una lista de valores
/// (<see cref="ValueField"/> evaluado como <c>IEnumerable&lt;double&gt;</c> en el
/// dataset). Tiene un control (<see cref="HighlightMaxMin"/>) para marcar el
/// máximo y el mínimo del intervalo consultado.
/// </summary>
public sealed class SparklineControl : ReportControl
{
    /// <summary>Tipo de gráfica tendencia (línea continua o marcadores).</summary>
    public SparklineKind Kind { get; set; }

    /// <summary>Campo del dataset con la secuencia de valores numéricos.</summary>
    public string ValueField { get; set; } = string.Empty;

    /// <summary>Color hexadecimal de la línea.</summary>
    public string Color { get; set; } = "#2E75B6";

    /// <summary>Indica si se subrayan el mínimo y el máximo.</summary>
    public bool HighlightMaxMin { get; set; } = true;
}
