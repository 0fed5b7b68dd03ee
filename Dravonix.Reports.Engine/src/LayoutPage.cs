namespace Dravonix.Reports.Engine;

/// <summary>Página de diseño: lista de elementos ya posicionados.</summary>
public sealed class LayoutPage
{
    public int Number { get; }
    /// <summary>
    /// Number is fixed at construction; the display numbering can be reassigned within the engine
    /// assembly.
    /// </summary>
    public int DisplayNumber { get; internal set; }
    public int DisplayTotal { get; internal set; }
    public List<LayoutElement> Elements { get; } = new();

    /// <summary>Segmento al que pertenece esta página.</summary>
    internal int Segment { get; set; }

    internal LayoutPage(int number) => Number = number;
}
