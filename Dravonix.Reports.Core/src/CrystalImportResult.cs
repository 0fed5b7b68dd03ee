namespace Dravonix.Reports.Core;

/// <summary>
/// Resultado de una importación: el reporte importado y las advertencias
/// generadas durante la conversión.
/// </summary>
public sealed record CrystalImportResult(ReportDocument Report, IReadOnlyList<string> Warnings);
