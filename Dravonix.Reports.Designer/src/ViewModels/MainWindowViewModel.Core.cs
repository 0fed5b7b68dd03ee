using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Licensing;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Export;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Núcleo de la ventana principal: el documento y sus listas, la selección, deshacer/rehacer,
/// abrir y guardar, y la licencia.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private readonly List<string> _undo = [];
    private readonly List<string> _redo = [];

    /// <summary>Con un subreporte incluido en edición: lo devuelve al reporte principal al guardar.</summary>
    private Action<ReportDocument>? _embeddedSave;

    public MainWindowViewModel(UserSettings settings)
    {
        _settings = settings;
        // Los campos se fijan sin pasar por las propiedades: así no se vuelve a guardar la configuración al arrancar.
        _zoom = Math.Clamp(settings.Zoom, MinZoom, MaxZoom);
        _showGrid = settings.ShowGrid;
        _snapToGrid = settings.SnapToGrid;
        _snapToGuides = settings.SnapToGuides;
        // Sin valor guardado (0) la rejilla arranca con la de fábrica.
        _gridSizeMm = settings.GridSizeMm > 0 ? settings.GridSizeMm : Units.DefaultGridMm;
        _isExplorerOpen = settings.ExplorerOpen;
        _isPropertiesOpen = settings.PropertiesOpen;

        BuildToolbox();
        LoadDocument(ReportDocument.CreateBlank(L.T("Reporte"), PaperKind.Letter), null);
        StatusText = L.T("Listo");
    }

    /// <summary>El reporte que se diseña.</summary>
    [ObservableProperty] private ReportDocument _document = new();

    public ObservableCollection<BandViewModel> Bands { get; } = [];
    public ObservableCollection<ExplorerNode> Explorer { get; } = [];
    public ObservableCollection<ToolboxItem> Toolbox { get; } = [];
    public ObservableCollection<ReportTreeNode> ReportTree { get; } = [];
    public ObservableCollection<Bitmap> PreviewPages { get; } = [];
    public ObservableCollection<PreviewGroupNode> PreviewGroups { get; } = [];
    public ObservableCollection<PreviewSearchHit> SearchResults { get; } = [];
    public ObservableCollection<SortFieldViewModel> SortFields { get; } = [];
    public ObservableCollection<RunningTotalViewModel> RunningTotals { get; } = [];
    public ObservableCollection<CustomFunctionViewModel> CustomFunctions { get; } = [];
    public ObservableCollection<AlertViewModel> Alerts { get; } = [];
    public ObservableCollection<NamedStyleViewModel> NamedStyles { get; } = [];
    public ObservableCollection<SqlExpressionViewModel> SqlExpressions { get; } = [];

    /// <summary>Diálogos de la ventana que muestra este modelo; la ventana lo fija al recibirlo.</summary>
    public IDesignerDialogs? Dialogs { get; set; }

    [ObservableProperty] private string _statusText = string.Empty;

    [ObservableProperty] private bool _isExplorerOpen = true;

    [ObservableProperty] private bool _isPropertiesOpen = true;

    public LicenseViewModel License { get; } = new();

    /// <summary>La ventana abre la de licencia al oír este aviso.</summary>
    public event EventHandler? LicenseWindowRequested;

    public bool IsBusy => IsPreviewBusy || IsExporting;

    /// <summary>Nombre del archivo sin extensión; sin archivo, el nombre del reporte.</summary>
    public string DocumentName => FilePath is { } path ? Path.GetFileNameWithoutExtension(path) : Document.Name;

    public string WindowTitle => _embeddedSave is null
        ? $"{DocumentName}{(IsDirty ? " *" : string.Empty)} — SeldeRix"
        : L.F("Subreporte «{0}»{1} — Guardar (Ctrl+S) lo deja en el reporte principal", DocumentName, IsDirty ? " *" : string.Empty);

    public bool HasSelection => Selected is not null;
    public bool HasBandOnly => Selected is null && SelectedBand is not null;
    public bool HasNothing => Selected is null && SelectedBand is null;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Papel, orientación y unidad, para la barra de estado.</summary>
    public string PaperText
    {
        get
        {
            var page = Document.Page;
            var paper = page.Paper switch
            {
                PaperKind.Letter => L.T("Carta"),
                PaperKind.Legal => L.T("Oficio"),
                PaperKind.HalfLetter => L.T("Media carta"),
                PaperKind.A4 => "A4",
                PaperKind.Ticket80 => "Ticket 80 mm",
                PaperKind.Ticket58 => "Ticket 58 mm",
                _ => L.T("Personalizado"),
            };
            var orientation = page.Orientation == PageOrientation.Landscape ? L.T("Horizontal") : L.T("Vertical");
            return L.F("Página: {0} · medidas en {1}.", $"{paper}, {orientation}", DesignScale.UnitSymbol);
        }
    }

    /// <summary>Unidad de medida del reporte, para la regla de arriba del lienzo.</summary>
    public MeasureUnit Unit => DesignScale.Unit;

    /// <summary>Ancho útil de la página (sin márgenes): el de cada banda.</summary>
    private double ContentWidthMm =>
        Document.Page.EffectiveWidthMm - Document.Page.Margins.Left - Document.Page.Margins.Right;

    // ---- Deshacer --------------------------------------------------------------

    /// <summary>Guarda el estado actual como paso de deshacer.</summary>
    public void PushUndo() => AddUndoSnapshot(OrptSerializer.Serialize(Document));

    /// <summary>Guarda como paso de deshacer un estado tomado antes del cambio.</summary>
    public void AddUndoSnapshot(string json)
    {
        _undo.Add(json);
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        _redo.Clear();
        // Cualquier paso nuevo cierra la edición en curso: la siguiente vuelve a guardar estado.
        _lastEditKey = null;
        NotifyUndoState();
    }

    /// <summary>
    /// Edición de una propiedad: solo la primera de una serie sobre la misma clave guarda estado,
    /// de modo que escribir un texto letra a letra se deshace de una vez.
    /// </summary>
    public void BeginEdit(string key)
    {
        if (key == _lastEditKey) return;
        PushUndo();
        _lastEditKey = key;
    }

    private void NotifyUndoState()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    /// <summary>El documento cambió: queda por guardar y el árbol se rehace.</summary>
    public void MarkDirty()
    {
        IsDirty = true;
        ScheduleReportTreeRebuild();
    }

    // ---- Bandas y selección ----------------------------------------------------

    /// <summary>Rehace los modelos de las bandas a partir del documento; la selección se pierde.</summary>
    public void RebuildBands()
    {
        var width = ContentWidthMm;
        Bands.Clear();
        foreach (var band in Document.Bands) Bands.Add(new BandViewModel(this, band, width));
        Selected = null;
        SelectedBand = null;
        NotifySelectionChanged();
        ScheduleReportTreeRebuild();
    }

    public void SelectBand(BandViewModel band) => Select(band, null);

    public void SelectControl(ControlViewModel control) => Select(control.Band, control);

    private void Select(BandViewModel band, ControlViewModel? control)
    {
        foreach (var b in Bands)
        {
            b.IsSelected = ReferenceEquals(b, band);
            foreach (var c in b.Controls) c.IsSelected = ReferenceEquals(c, control);
        }
        Selected = control;
        SelectedBand = band;
        UpdateRulerMarks();
        _lastEditKey = null;
        NotifySelectionChanged();
        SyncReportTreeSelection();
    }

    /// <summary>El árbol del reporte sigue a la selección sin volver a seleccionar (la raíz es el reporte).</summary>
    private void SyncReportTreeSelection()
    {
        _syncingTree = true;
        ReportTreeSelection = ReportTree.SelectMany(root => root.Children.SelectMany(node => node.Children.Prepend(node)).Prepend(root))
            .FirstOrDefault(node => ReferenceEquals(node.Band, SelectedBand) && ReferenceEquals(node.Control, Selected));
        _syncingTree = false;
    }

    /// <summary>Agranda la banda hasta el borde inferior del control.</summary>
    public void EnsureBandFits(BandViewModel band, ReportControl control)
    {
        var bottom = Math.Round(control.Y + control.Height, 2);
        if (bottom <= band.Model.HeightMm) return;
        band.Model.HeightMm = bottom;
        band.RefreshHeight();
    }

    /// <summary>Marca en la regla vertical de cada banda la franja que ocupan sus controles seleccionados.</summary>
    public void UpdateRulerMarks()
    {
        foreach (var band in Bands)
        {
            var marked = band.Controls.Where(c => c.IsSelected).Select(c => c.Model).ToList();
            if (marked.Count == 0)
            {
                band.MarkStartMm = -1;
                band.MarkLengthMm = 0;
                continue;
            }
            var top = marked.Min(m => m.Y);
            band.MarkStartMm = top;
            band.MarkLengthMm = marked.Max(m => m.Y + m.Height) - top;
        }
    }

    /// <summary>La unidad del reporte pasa a las reglas, las bandas y los editores.</summary>
    private void ApplyUnit()
    {
        DesignScale.Unit = Document.Page.Unit;
        foreach (var band in Bands) band.RefreshUnit();
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(GridSizeText));
        OnPropertyChanged(nameof(PaperText));
    }

    private async Task OpenPageSetupAsync(IDesignerDialogs? dialogs)
    {
        if (dialogs is null) return;
        var page = await dialogs.ShowPageSetupAsync(Document.Page);
        if (page is null) return;
        PushUndo();
        Document.Page = page;
        RebuildBands();
        ApplyUnit();
        MarkDirty();
        OnPropertyChanged(nameof(WatermarkText));
        StatusText = PaperText;
    }

    // ---- Archivo ----------------------------------------------------------------

    /// <summary>Pone un documento en el diseñador, sin historial de deshacer y sin cambios pendientes.</summary>
    private void LoadDocument(ReportDocument document, string? path)
    {
        Document = document;
        _undo.Clear();
        _redo.Clear();
        _lastEditKey = null;
        _parameterValues = null;
        _previewSort = null;
        _drillPath = null;
        _onDemandLink = null;
        _lastPreviewReport = null;
        DesignScale.Unit = document.Page.Unit;
        RebuildBands();
        RebuildExplorer();
        ApplyUnit();
        ClearPreview();
        FilePath = path;
        IsDirty = false;
        NotifyUndoState();
        OnPropertyChanged(nameof(DocumentName));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(PreviewSortChoices));
        // Diseñando con datos, la muestra se vuelve a leer del reporte nuevo.
        if (DesignWithData) OnDesignWithDataChanged(true);
    }

    /// <summary>Abre un .orpt; si no se puede leer, el reporte actual se queda como estaba.</summary>
    public async Task OpenPathAsync(string path)
    {
        if (await ReadReportAsync(path, L.T("No se pudo abrir el reporte")) is not { } document)
        {
            StatusText = L.T("No se pudo abrir el reporte");
            return;
        }
        _embeddedSave = null;
        LoadDocument(document, path);
        StatusText = path;
    }

    /// <summary>Lee un .orpt; si no se puede, lo dice en un mensaje titulado <paramref name="failure"/> y devuelve null.</summary>
    private async Task<ReportDocument?> ReadReportAsync(string path, string failure)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await OrptSerializer.DeserializeAsync(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or InvalidDataException)
        {
            if (Dialogs != null) await Dialogs.ShowMessageAsync(failure, ex.Message, MessageKind.Error);
            return null;
        }
    }

    /// <summary>Edición de un subreporte incluido: Guardar lo devuelve por <paramref name="save"/>.</summary>
    public void LoadEmbedded(ReportDocument document, Action<ReportDocument> save)
    {
        _embeddedSave = save;
        LoadDocument(document, null);
        StatusText = L.T("Editando un subreporte incluido: Guardar (Ctrl+S) lo deja en el reporte principal.");
    }

    /// <summary>
    /// Antes de perder cambios: pregunta si guardarlos. False si el usuario cancela o si no se
    /// pudo guardar.
    /// </summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        if (!IsDirty || Dialogs is null) return true;
        var answer = await Dialogs.AskYesNoCancelAsync(L.T("Cambios sin guardar"),
            L.F("¿Quieres guardar los cambios de «{0}»?", DocumentName));
        return answer switch
        {
            true => await SaveDocumentAsync(false),
            false => true,
            null => false,
        };
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (!await ConfirmDiscardAsync()) return;
        _embeddedSave = null;
        LoadDocument(ReportDocument.CreateBlank(L.T("Reporte"), PaperKind.Letter), null);
        StatusText = L.T("Reporte nuevo.");
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (Dialogs is null || !await ConfirmDiscardAsync()) return;
        var path = await Dialogs.PickOpenFileAsync(L.T("Abrir reporte"), "Reporte Dravonix (*.orpt)", "*.orpt");
        if (path != null) await OpenPathAsync(path);
    }

    [RelayCommand]
    private async Task NewFromTemplateAsync()
    {
        if (Dialogs is null || !await ConfirmDiscardAsync()) return;
        var id = await Dialogs.ShowTemplateGalleryAsync();
        if (id is null) return;
        _embeddedSave = null;
        LoadDocument(ReportTemplates.Create(id), null);
        StatusText = Document.DataSources.FirstOrDefault() is { } source
            ? L.F("Plantilla «{0}» lista. Elige la conexión y la consulta de la fuente «{1}» (los campos esperados ya están en el explorador).", Document.Name, source.Name)
            : L.T("Reporte nuevo.");
    }

    /// <summary>El asistente arma el diseño con los datos del reporte; reemplaza bandas y controles (se puede deshacer).</summary>
    [RelayCommand]
    private async Task ReportWizardAsync()
    {
        if (Dialogs is null) return;
        var options = await Dialogs.ShowReportWizardAsync(Document);
        if (options is null) return;
        if (Document.Bands.Any(b => b.Controls.Count > 0)
            && await Dialogs.AskYesNoCancelAsync(L.T("Asistente de reporte"),
                L.T("El asistente reemplaza el diseño actual (bandas y controles). Los datos, fórmulas y parámetros se conservan. ¿Continuar? (Se puede deshacer.)")) != true)
            return;
        PushUndo();
        ReportWizard.Build(Document, options);
        RebuildBands();
        // El asistente también pone el título como nombre, la fuente principal y las fórmulas de total.
        RebuildExplorer();
        ApplyUnit();
        MarkDirty();
        OnPropertyChanged(nameof(DocumentName));
        OnPropertyChanged(nameof(WindowTitle));
        StatusText = L.T("Diseño creado por el asistente. Revisa la vista previa (F5).");
    }

    [RelayCommand]
    private void ApplyReportStyle(ReportStyle style)
    {
        PushUndo();
        ReportWizard.ApplyStyle(Document, style);
        RebuildBands();
        MarkDirty();
        StatusText = L.T("Estilo aplicado.");
    }

    [RelayCommand]
    private async Task ImportCrystalAsync()
    {
        if (Dialogs is null || !await ConfirmDiscardAsync()) return;
        var path = await Dialogs.PickOpenFileAsync(L.T("Importar reporte de Crystal (XML)"), L.T("Definición de Crystal en XML (*.xml)"), "*.xml");
        if (path is null) return;
        CrystalImportResult result;
        try
        {
            await using var stream = File.OpenRead(path);
            result = CrystalXmlImporter.Import(stream, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or InvalidDataException)
        {
            await Dialogs.ShowMessageAsync(L.T("No se pudo importar"), ex.Message, MessageKind.Error);
            return;
        }
        _embeddedSave = null;
        LoadDocument(result.Report, null);
        // Lo importado aún no está guardado en ningún .orpt.
        IsDirty = true;
        StatusText = L.F("Importado de Crystal: {0} secciones, {1} fórmulas, {2} parámetros.",
            Document.Bands.Count, Document.Formulas.Count, Document.Parameters.Count);
        if (result.Warnings.Count > 0)
        {
            const int shown = 15;
            var text = string.Join("\n", result.Warnings.Take(shown))
                + (result.Warnings.Count > shown ? L.F("\n… y {0} más.", result.Warnings.Count - shown) : string.Empty);
            await Dialogs.ShowMessageAsync(L.T("Importado con observaciones"), text, MessageKind.Warning);
        }
    }

    [RelayCommand]
    private Task SaveAsync() => SaveDocumentAsync(false);

    [RelayCommand]
    private Task SaveAsAsync() => SaveDocumentAsync(true);

    /// <summary>Guarda en el archivo abierto (o en uno nuevo); un subreporte incluido vuelve al principal.</summary>
    private async Task<bool> SaveDocumentAsync(bool choosePath)
    {
        if (_embeddedSave is { } save)
        {
            save(OrptSerializer.Deserialize(OrptSerializer.Serialize(Document)));
            IsDirty = false;
            StatusText = L.T("Subreporte guardado en el reporte principal.");
            return true;
        }

        var path = FilePath;
        if (choosePath || path is null)
        {
            if (Dialogs is null) return false;
            path = await Dialogs.PickSaveFileAsync(L.T("Guardar reporte"), SafeFileName(DocumentName) + ".orpt", ".orpt",
                ("Reporte Dravonix (*.orpt)", "*.orpt"));
            if (path is null) return false;
        }

        try
        {
            // «Guardar datos con el reporte»: van las filas de la última vista previa. Una previa
            // hecha con los datos guardados no trajo filas de la base y los deja como están.
            if (Document.SaveDataWithReport && _lastPreviewReport is { LoadedTables.Count: > 0 } report)
            {
                report.SaveLoadedDataInDocument();
                Document.SavedData = report.Document.SavedData;
                OnPropertyChanged(nameof(HasSavedData));
            }
            await File.WriteAllTextAsync(path, OrptSerializer.Serialize(Document));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            if (Dialogs != null) await Dialogs.ShowMessageAsync(L.T("No se pudo guardar"), ex.Message, MessageKind.Error);
            return false;
        }
        FilePath = path;
        IsDirty = false;
        StatusText = path;
        return true;
    }

    /// <summary>Exporta a un formato; sin formato, el del archivo que se elija.</summary>
    [RelayCommand]
    private async Task ExportAsync(ExportChoice? choice)
    {
        if (Dialogs is null) return;
        IReadOnlyList<ExportChoice> choices = choice is null ? ExportChoices : [choice];
        var path = await Dialogs.PickSaveFileAsync(L.T("Exportar reporte"), SafeFileName(DocumentName) + choices[0].Extension,
            choices[0].Extension, choices.Select(c => (c.Title, "*" + c.Extension)).ToArray());
        if (path is null) return;
        var format = choices.FirstOrDefault(c => path.EndsWith(c.Extension, StringComparison.OrdinalIgnoreCase))?.Format
            ?? choices[0].Format;
        if (await ExportToFileAsync(format, path)) StatusText = path;
    }

    /// <summary>Imprimir: el PDF del reporte se abre en el visor del sistema.</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        if (Dialogs is null) return;
        var path = Path.Combine(Path.GetTempPath(), SafeFileName(DocumentName) + ".pdf");
        if (!await ExportToFileAsync(ExportFormat.Pdf, path)) return;
        await Dialogs.OpenWithSystemAsync(path);
        StatusText = L.T("Se abrió el PDF en el visor del sistema para imprimirlo.");
    }

    [RelayCommand]
    private void Exit() => Dialogs?.CloseMainWindow();

    /// <summary>Otro reporte (.orpt) dentro de la banda, vinculado por los campos que las dos fuentes principales comparten.</summary>
    private async Task InsertSubreportAsync(BandViewModel? band)
    {
        if (Dialogs is null) return;
        var path = await Dialogs.PickOpenFileAsync(L.T("Subreporte"), "Reporte Dravonix (*.orpt)", "*.orpt");
        if (path is null || await ReadReportAsync(path, L.T("No se pudo abrir el subreporte")) is not { } report) return;
        var main = MainSourceDef;
        var source = report.DataSources.FirstOrDefault(d => d.Name == report.MainDataSource) ?? report.DataSources.FirstOrDefault();
        var common = main is null || source is null ? [] : main.Fields.Select(f => f.Name)
            .Intersect(source.Fields.Select(f => f.Name), StringComparer.OrdinalIgnoreCase).ToList();
        var control = new SubreportControl
        {
            Width = 120, Height = 20, Report = report, SourcePath = path,
            Links = common.Select(n => new SubreportLink { MainField = $"{main!.Name}.{n}", SubreportField = $"{source!.Name}.{n}" }).ToList(),
        };
        if (Insert(control, "sub", target: band) is null) return;
        StatusText = common.Count > 0
            ? L.F("Subreporte insertado y vinculado por {0}. Revisa los vínculos en Propiedades.", string.Join(", ", common))
            : L.T("Subreporte insertado. Escribe sus vínculos en Propiedades (Principal.Campo = Sub.Campo).");
    }

    // ---- Idioma -----------------------------------------------------------------

    public bool IsEspanol => !Texts.Current.IsEnglish;
    public bool IsEnglish => Texts.Current.IsEnglish;

    /// <summary>Cambia el idioma de la interfaz ("es" o "en") y lo guarda en los ajustes.</summary>
    [RelayCommand]
    private void SetLanguage(string code)
    {
        Texts.Current.Use(code == "en" ? AppLanguage.English : AppLanguage.Spanish);
        _settings.Language = code == "en" ? "en" : "es";
        _settings.Save();
        // Los textos que arman los modelos (herramientas, explorador, bandas y los calculados de
        // esta ventana) se rehacen en el idioma nuevo; IsEspanol e IsEnglish van entre ellos.
        BuildToolbox();
        RebuildExplorer();
        RebuildBands();
        OnPropertyChanged(string.Empty);
    }

    // ---- Licencia ---------------------------------------------------------------

    /// <summary>Resuelve la licencia al arrancar; sin licencia en uso, la barra de estado explica por qué.</summary>
    public async Task InitializeLicenseAsync()
    {
        await License.RefreshAsync();
        if (!License.CanUse) StatusText = License.BlockReason;
    }

    [RelayCommand]
    private void OpenLicense() => LicenseWindowRequested?.Invoke(this, EventArgs.Empty);
}
