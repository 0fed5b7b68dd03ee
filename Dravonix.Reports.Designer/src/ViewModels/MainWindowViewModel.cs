using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Engine;
using Lic = Dravonix.Licencias.Cliente;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// ViewModel principal: documento (título, bandas), selección, zoom,
/// rejilla, herramienta activa, vista previa, y estado "sucio" / guardado.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private const int MaxUndo = 200;
    private readonly UserSettings _settings;
    private string? _lastEditKey;

    /// <summary>Anchura de la marca en el borde izquierdo de cada banda diseñable.</summary>
    [ObservableProperty] private double _markWidthMm = 4;

    /// <summary>
    /// DocumentName and WindowTitle are computed from the path and are raised again whenever it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentName), nameof(WindowTitle))]
    private string? _filePath;

    /// <summary>
    /// WindowTitle also depends on the unsaved-changes flag, so setting it raises the title again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool _isDirty;

    /// <summary>
    /// HasSelection, HasBandOnly and HasNothing are derived from this field and from SelectedBand,
    /// so both must keep raising them or selection-dependent bindings go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasBandOnly), nameof(HasNothing))]
    private ControlViewModel? _selected;

    /// <summary>
    /// Changing only the band can flip which of HasBandOnly and HasNothing holds, so both are
    /// raised here too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBandOnly), nameof(HasNothing))]
    private BandViewModel? _selectedBand;

    [ObservableProperty] private int _selectedTabIndex;   // 0 = Diseño, 1 = Vista previa
    [ObservableProperty] private string _previewMessage = "Pulsa «Actualizar» para ver el informe.";
    /// <summary>
    /// IsBusy is derived from this flag and IsExporting; each one raises IsBusy, so a change to
    /// either updates it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isPreviewBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isExporting;
    [ObservableProperty] private string? _previewNotice;
    private DravonixReport? _lastPreviewReport;
    [ObservableProperty] private string? _previewAlerts;
    /// <summary>«Utilizar datos guardados»: el informe solo se consulta la primera vez y las
    /// previsualizaciones posteriores muestran esos datos.</summary>
    [ObservableProperty] private bool _useSavedDataInPreview;
    private Dictionary<string, object?>? _parameterValues;

    // ---------- Zoom ----------
    public const double MinZoom = 0.5;
    /// <summary>
    /// Zoom is a scale factor, so 0.5 shows the page at half size and 4.0 at four times its size.
    /// </summary>
    public const double MaxZoom = 4.0;

    // ---------- Portapapeles interno (copiar/pegar controles) ----------
    private const string ClipboardHeader = "DRAVONIX-REPORT-CONTROLS v1";
    /// <summary>
    /// Static, so the copied text is shared by every MainWindowViewModel in the process rather than
    /// held per window.
    /// </summary>
    private static string? _internalClipboard;   // text of the last copy in this designer instance

    /// <summary>Herramienta activa: si no es null, el próximo clic en un lienzo o banda crea un
    /// control de ese tipo allí (patrón Crystal Reports).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveToolText))]
    private ToolboxItem? _activeTool;

    private string? _copiedFormat;

    private const MessageKind MessageKindWarning = MessageKind.Warning;
    private RenderedReport? _lastRendered;
    /// <summary>
    /// Null while no preview sort is set.
    /// </summary>
    private (string Field, bool Desc)? _previewSort;

    [ObservableProperty]
    private bool _previewSortDescending;
    private IReadOnlyList<string>? _drillPath;
    private string? _onDemandLink;
    [ObservableProperty] private PreviewGroupNode? _selectedPreviewGroup;
    [ObservableProperty] private PreviewSearchHit? _selectedSearchHit;
    [ObservableProperty] private string _searchStatus = string.Empty;
    /// <summary>Título de la página del subinforme cuando se «drilla» dentro de él; vacío en el informe principal.</summary>
    [ObservableProperty] private string? _drillTitle;

    /// <summary>Parámetros con su valor de ejemplo; no se guardan en el informe.</summary>
    private Dictionary<string, object?> _sample = new(StringComparer.OrdinalIgnoreCase);
    private ReportData? _sampleData;

    /// <summary>Si se diseña con datos reales.</summary>
    [ObservableProperty]
    private bool _designWithData;
    [ObservableProperty] private string? _propertyHelp;

    // ---------- Rejilla ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GridMm), nameof(GridSizeText))]
    private double _gridSizeMm = Units.DefaultGridMm;

    /// <summary>Árbol del explorador: se reconstruye de forma diferida para que las operaciones en
    /// cascada no regeneren el árbol por cada cambio.</summary>
    private bool _treeRebuildPending;
    private bool _syncingTree;
    [ObservableProperty] private ReportTreeNode? _reportTreeSelection;
}
