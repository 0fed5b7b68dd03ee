namespace Dravonix.Reports.Core;

/// <summary>
/// Control tabular: define filas y celdas como expresiones, reutilizando el
/// <see cref="ExpressionEngine"/> para resolver cada celda antes del render.
/// Soporta celdas combinadas horizontalmente, rotación 90° del texto de la
/// cabecera y bordes. El contenido es estático (o derivado del dataset), como
/// se limita por el conversor de PDF puro.
/// </summary>
public sealed class TableControl : ReportControl
{
    /// <summary>Anchos relativos de las columnas (la suma debe aproximar 1).</summary>
    public List<double> ColumnWidths { get; set; } = [];

    /// <summary>Filas definidas como listas de expresiones texto por celda.</summary>
    public List<TableRowDef> Rows { get; set; } = [];

    /// <summary>Estilo tipográfico común al texto de la tabla.</summary>
    public TextStyle? Style { get; set; }

    /// <summary>Indica si la primera fila es encabezado (relleno distinto).</summary>
    public bool HeaderRow { get; set; }

    /// <summary>Color de relleno de la fila de encabezado, en hexadecimal.</summary>
    public string? HeaderBackground { get; set; }

    /// <summary>Color de los bordes de la tabla, en hexadecimal.</summary>
    public string? BorderColor { get; set; }

    /// <summary>Grosor de los bordes en milímetros.</summary>
    public double BorderWidthMm { get; set; } = 0.15;

    /// <summary>
    /// Indica que la tabla puede crecer en altura según su contenido, en lugar
    /// de ajustarse a su altura definida (bajo <c>CanGrow</c>).
    /// </summary>
    public bool RowsCanGrow { get; set; }
}
