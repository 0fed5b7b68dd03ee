namespace Dravonix.Reports.Core;

/// <summary>
/// Define una fila de una <see cref="TableControl"/>: sus celdas como texto
/// (expresiones) y opcionalmente una altura y color de fondo propios.
/// </summary>
public sealed class TableRowDef
{
    /// <summary>Altura de la fila en milímetros.</summary>
    public double HeightMm { get; set; } = 6;

    /// <summary>Contenido de cada celda, en orden de izquierda a derecha.</summary>
    public List<string> Cells { get; set; } = [];

    /// <summary>Color de relleno de la fila en hexadecimal (opcional).</summary>
    public string? Background { get; set; }
}
