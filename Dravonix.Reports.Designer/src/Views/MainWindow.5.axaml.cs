/*
 * Builds the designer's main window with a view model seeded from the last used source and query,
 * and keeps its YAML output in step with the data. Edits to the field and filter collections, the
 * window becoming visible, and finished RDL or XLSX loads all call RaiseDatosChanged on the Main
 * view model. A bit mask in _avisoDatos gates the no-source notice sent through DatosCargados
 * messages. Loads started from this window set the mask to zero so that their own messages show
 * nothing, then restore it to -1.
 */
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Messaging;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Messages;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

/// <summary>Presenta la ventana principal y atiende avisos de datos/filtros.</summary>
public partial class MainWindow : Window, IDesignerDialogs
{
    /// <summary>
    /// -1 has every bit set, so a DatosCargados message of either value passes the handler's check,
    /// while 0 blocks both.
    /// </summary>
    private int _avisoDatos = -1;

    public MainWindow()
    {
        // Designer: abre con el último fuente/consulta usados.
        var designer = DesignerDataInitializer.UltimoFuente() is { } f
            ? new DesignerMainViewModel(f, DesignerDataInitializer.UltimaConsulta())
            : new DesignerMainViewModel();
        DataContext = designer;

        InitializeComponent();
        ((INotifyCollectionChanged)designer.Main.Campos).CollectionChanged +=
            OnColeccionCambia;
        ((INotifyCollectionChanged)designer.Main.Filtros).CollectionChanged +=
            OnColeccionCambia;
        PropertyChanged += OnVentanaPropiedad;
        FinalizarCargaR();
    }

    /// <summary>Abrir/nuevo limpia calificaciones del YAML; el dato ya cargó, solo dispara el aviso.</summary>
    private void OnVentanaPropiedad(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // This runs every time the window becomes visible, not only the first time, and only once
        // the constructor has set the view model.
        if (e.Property == IsVisibleProperty && IsVisible && DataContext is DesignerMainViewModel vm)
        {
            vm.Main.RaiseDatosChanged();
            vm.FinalizarCarga();
        }
    }

    /// <summary>Diálogos de aviso del VM de Main vía mensajería.</summary>
    private void FinalizarCargaR() =>
        WeakReferenceMessenger.Default.Register<DesignerMessages.DatosCargados>(this, (_, m) =>
        {
            // A true Value tests bit 2 and a false one tests bit 1. With -1, -1 & 2 = 2, so the
            // notice shows. With 0 the result is 0 and the message is dropped.
            if ((_avisoDatos & (m.Value ? 2 : 1)) == 0) return;
            _avisoDatos = -1;
            AvisoDatos();
        });

    private async void AvisoDatos()
    {
        if (DataContext is not DesignerMainViewModel vm) return;
        var t = vm.Main.Texts;
        await MessageWindows.ShowAsync(this, t.TextoSinFuente,
            _avisoDatos == 2 ? t.TituloSinFuente : t.TituloSinFuenteCorto);
    }

    private void OnColeccionCambia(object? sender, NotifyCollectionChangedEventArgs e) =>
        // El código YAML no se recalcula solo al cambiar campos/filtros, hay que avisarle.
        (DataContext as DesignerMainViewModel)?.Main.RaiseDatosChanged();

    private async void OnExaminarClick(object? sender, RoutedEventArgs e)
    {
        var resultado = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(TranslationProvider.Get().Texts.RdlFilter) { Patterns = ["*.rdl"] }],
        });
        // Cancelling the picker, or choosing a file with no local path, leaves the mask unchanged.
        if (resultado.Count == 0 || resultado[0].TryGetLocalPath() is not { } ruta) return;
        // Notices stay muted only while the RDL loads and are turned back on afterwards.
        _avisoDatos = 0;
        await (DataContext as DesignerMainViewModel)?.Main!.ElegirRdlAsync(ruta)!;
        (DataContext as DesignerMainViewModel)?.Main.RaiseDatosChanged();
        _avisoDatos = -1;
    }

    private IDesignerDialogs.IFilePicks? _filePicks;

    /// <summary>Guarda los diálogos de archivo de esta sesión (no se piden aparte).</summary>
    public void GuardarPicks(IDesignerDialogs.IFilePicks rdl, IDesignerDialogs.IFilePicks xlsx)
    {
        _filePicks = rdl;
        FinalizarCargaG(xlsx);
    }

    /// <summary>
    /// WeakReferenceMessenger throws if this window is already registered for PickXlsx, so
    /// GuardarPicks must be called only once per window.
    /// </summary>
    private void FinalizarCargaG(IDesignerDialogs.IFilePicks xlsx) =>
        WeakReferenceMessenger.Default.Register<DesignerMessages.PickXlsx>(this, (_, _) => _ = AbrirXlsxAsync(xlsx));

    private async Task AbrirXlsxAsync(IDesignerDialogs.IFilePicks picks)
    {
        if (DataContext is not DesignerMainViewModel vm) return;
        _avisoDatos = 0;
        await vm.Main.BuscarXlsxAsync(picks.ToString);
        vm.Main.RaiseDatosChanged();
        vm.Main.Texts.ResultadoXlsx(vm.Main.RutaXlsx);
        _avisoDatos = -1;
    }

    private async void OnGuardarYamlClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DesignerMainViewModel vm) return;
        var archivo = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(vm.Main.RutaRdl),
            DefaultExtension = "yaml",
            FileTypeChoices = [new FilePickerFileType(TranslationProvider.Get().Texts.YamlFilter) { Patterns = ["*.yaml", "*.yml"] }],
        });
        vm.Main.EstablecerRutaYaml(archivo?.TryGetLocalPath());
    }
}
