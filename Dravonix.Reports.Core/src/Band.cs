namespace Dravonix.Reports.Core;

/// <summary>
/// Banda (sección) del reporte con sus controles y las opciones de grupo, página y
/// formato. Las medidas están en milímetros.
/// </summary>
public sealed class Band
{
    public string Name { get; set; } = string.Empty;

    public BandKind Kind { get; set; }

    public double HeightMm { get; set; }

    public List<ReportControl> Controls { get; set; } = [];

    // ----- grupos ------------------------------------------------------------

    /// <summary>Nivel del grupo (1 el más externo; 0 fuera de grupos).</summary>
    public int GroupLevel { get; set; }

    /// <summary>Campo o fórmula que forma el grupo.</summary>
    public string? GroupBy { get; set; }

    public GroupOrder GroupOrder { get; set; }

    public DateGrouping DateGrouping { get; set; }

    public GroupSortMode GroupSort { get; set; }

    /// <summary>Total por el que se ordenan los grupos.</summary>
    public string? GroupSortFormula { get; set; }

    public int TopN { get; set; } = 5;

    /// <summary>Junta los grupos que pasan de <see cref="TopN"/> en uno llamado <see cref="OthersName"/>.</summary>
    public bool IncludeOthers { get; set; }

    public string OthersName { get; set; } = "Otros";

    public string? GroupNameFormula { get; set; }

    /// <summary>Campo padre para agrupar por jerarquía.</summary>
    public string? HierarchyParentField { get; set; }

    public double HierarchyIndentMm { get; set; } = 5;

    public bool KeepGroupTogether { get; set; }

    public bool KeepTogether { get; set; }

    public bool RepeatGroupHeader { get; set; }

    // ----- paginación --------------------------------------------------------

    public bool NewPageBefore { get; set; }

    public string? NewPageBeforeFormula { get; set; }

    public bool NewPageAfter { get; set; }

    public string? NewPageAfterFormula { get; set; }

    /// <summary>Nueva página cada tantos registros (0 = sin límite).</summary>
    public int NewPageAfterRecords { get; set; }

    public bool ResetPageNumberAfter { get; set; }

    public string? ResetPageNumberAfterFormula { get; set; }

    public bool PrintAtBottomOfPage { get; set; }

    public PagePrintOn PrintOn { get; set; }

    /// <summary>La banda se imprime debajo de las siguientes (no avanza).</summary>
    public bool Underlay { get; set; }

    // ----- formato -----------------------------------------------------------

    public bool HideForDrillDown { get; set; }

    public string? SuppressFormula { get; set; }

    public bool SuppressIfEmpty { get; set; }

    public bool CanGrow { get; set; }

    public bool CanShrink { get; set; }

    public string? BackgroundColor { get; set; }

    /// <summary>Fórmula que da el color de fondo.</summary>
    public string? BackgroundFormula { get; set; }

    /// <summary>Columnas del detalle.</summary>
    public int Columns { get; set; } = 1;

    public double ColumnGapMm { get; set; }
}
