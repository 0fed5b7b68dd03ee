namespace Dravonix.Reports.Core;

/// <summary>
/// Panel rectangular con fondo que agrupa controles hijos (por ejemplo,
/// gráficas de velocímetro y líneas de tendencia).
/// </summary>
public sealed class PanelControl : ReportControl
{
    /// <summary>Controles hijos contenidos en el panel.</summary>
    public List<ReportControl> Controls { get; set; } = [];

    /// <summary>Color de relleno del fondo, en hexadecimal (opcional).</summary>
    public string? FillColor { get; set; }

    /// <summary>Grosor del trazo del rectángulo de fondo, en milímetros.</summary>
    public double BorderWidthMm { get; set; } = 0.2;

    /// <summary>Color del trazo del rectángulo de fondo, en hexadecimal.</summary>
    public string? BorderColor { get; set; } = "#9E9E9E";

    /// <summary>Radio de esquina del rectángulo (0 = recto).</summary>
    public double CornerRadiusMm { get; set; }
}

/// <summary>
/// Tabla de contenidos generada a partir de los títulos simples (control de
/// Texto) del reporte. Cada entrada recibe un ancla de destino:
/// <c>report-toc:{Título codificado}</c> según RF-037.
/// </summary>
public sealed class TableOfContentsControl : ReportControl
{
    /// <summary>Título de la tabla de contenidos.</summary>
    public string Title { get; set; } = "Contenido";

    /// <summary>Nivel máximo de títulos a incluir (1 = solo títulos principales).</summary>
    public int MaxLevel { get; set; } = 1;

    /// <summary>Estilo tipográfico de las entradas.</summary>
    public TextStyle Style { get; set; } = new() { FontSizePt = 10 };

    /// <summary>Sangría entre cada nivel de título, en milímetros.</summary>
    public double IndentMm { get; set; } = 5;
}

/// <summary>
/// Ubicación mínima para firma PDF (RF-041).
/// </summary>
public sealed class PdfSignatureControl : ReportControl
{
    /// <summary>Nombre lógico de la firma/campo.</summary>
    public string FieldName { get; set; } = "Firma";

    /// <summary>Texto visible de la firma.</summary>
    public string Caption { get; set; } = "Firma";
}
