using System.Globalization;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Export;

/// <summary>
/// Options shared by every exporter. <see cref="DataOnly"/> strips the
/// repeated page decorations so spreadsheet and CSV exports carry only the report's data.
/// </summary>
public sealed class ExportOptions
{
    /// <summary>Keep only report content (no page footers, page headers only on the first page) - the spreadsheet/CSV default.</summary>
    /// <remarks>PDF and PNG keep it off: they preview and print the real designed page.</remarks>
    public bool DataOnly { get; set; } = true;

    /// <summary>CSV field separator.</summary>
    public string CsvSeparator { get; set; } = ",";

    /// <summary>Raster resolution for embedded images in the spreadsheets.</summary>
    public int ImageDpi { get; set; } = 150;

    /// <summary>Culture used to parse and type exported values.</summary>
    public CultureInfo Culture { get; set; } = ValueFormatter.DefaultCulture;
}
