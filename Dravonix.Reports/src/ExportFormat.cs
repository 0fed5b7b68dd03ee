namespace Dravonix.Reports;

/// <summary>The output formats for rendering a filled layout.</summary>
public enum ExportFormat
{
    /// <summary>PDF.</summary>
    Pdf,

    /// <summary>PNG bitmaps.</summary>
    Png,

    /// <summary>Excel .xlsx.</summary>
    Xlsx,

    /// <summary>Excel (.xlsx).</summary>
    Excel = Xlsx,

    /// <summary>Word .docx.</summary>
    Docx,

    /// <summary>Word (.docx).</summary>
    Word = Docx,

    /// <summary>CSV.</summary>
    Csv,

    /// <summary>HTML.</summary>
    Html,

    /// <summary>Legacy Excel .xls (BIFF8).</summary>
    Xls,

    /// <summary>Rich text.</summary>
    Rtf,

    /// <summary>WebArchive / MHT.</summary>
    Mht,

    /// <summary>Plain text.</summary>
    Txt,

    /// <summary>Legacy image export.</summary>
    Image,
}
