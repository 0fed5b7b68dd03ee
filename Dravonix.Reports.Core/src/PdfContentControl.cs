namespace Dravonix.Reports.Core;

/// <summary>
/// Control constituido por PDF incrustado como página de contenido (RF-034).
/// El PDF asociado puede venir en Base64 o provenir de una expresión sobre
/// campos del dataset.
/// </summary>
public sealed class PdfContentControl : ReportControl
{
    /// <summary>PDF completo codificado en Base64 (opcional si <see cref="SourceExpression"/>).</summary>
    public string? PdfBase64 { get; set; }

    /// <summary>Expresión cuyo valor es el PDF completo en Base64 (opcional).</summary>
    public string? SourceExpression { get; set; }

    /// <summary>Expresión que entrega el número de página a incrustar (opcional).</summary>
    public string? PageExpression { get; set; }

    /// <summary>Página a tomar por defecto (1-based) si no se usa expresión de página.</summary>
    public int PageNumber { get; set; } = 1;

    /// <summary>Indica si se dibuja el borde del rectángulo contenedor.</summary>
    public bool ShowBorder { get; set; } = true;
}
