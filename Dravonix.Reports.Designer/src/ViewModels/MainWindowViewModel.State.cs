/*
 * Holds the designer's observable window state and the hooks that run when that state changes.
 * Most layout and grid settings are written to _settings and saved at once. Other hooks refresh
 * the preview, rebuild or re-sort lists, raise ScrollToPageRequested, load or clear sample data,
 * or turn a report-tree selection into a control, band or report selection. The _syncingTree flag
 * stops tree-selection handling while it is set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Export;
using Dravonix.Reports.Rendering;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Modelo de la ventana principal: dispone las herramientas, las bandas y los controles del informe.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Texto que se muestra mientras el diseñador está ocupado.</summary>
    [ObservableProperty]
    private string _busyText = L.T("Trabajando...");
    /// <summary>Factor de zoom.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    [NotifyPropertyChangedFor(nameof(ZoomPercent))]
    private double _zoom = ReportDesignerSettings.DefaultZoom;
    /// <summary>Indica si se muestra la retícula del área de diseño.</summary>
    [ObservableProperty]
    private bool _showGrid = ReportDesignerSettings.DefaultShowGrid;
    /// <summary>Indica si al mover o dibujar se ajusta a la retícula.</summary>
    [ObservableProperty]
    private bool _snapToGrid = ReportDesignerSettings.DefaultSnapToGrid;
    /// <summary>Posición del puntero en la regla.</summary>
    [ObservableProperty]
    private string _pointerText = "";
    /// <summary>Filtro de texto aplicado a la caja de herramientas.</summary>
    [ObservableProperty]
    private string _toolboxFilter = "";
    /// <summary>Campo por el que se ordena la vista preliminar.</summary>
    [ObservableProperty]
    private string _previewSortField = "";
    /// <summary>Indica si está abierta la barra lateral de la vista preliminar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPreviewSidebar))]
    private bool _isPreviewSidebarOpen = true;
    /// <summary>Texto buscado en la vista preliminar.</summary>
    [ObservableProperty]
    private string _previewSearchText = "";
    /// <summary>Indica si se ajusta también a las guías.</summary>
    [ObservableProperty]
    private bool _snapToGuides = ReportDesignerSettings.DefaultSnapToGuides;

    partial void OnIsExplorerOpenChanged(bool value)
    {
        // Each settings hook stores one value and saves straight away, so every toggle or zoom
        // change causes its own save.
        _settings.ExplorerOpen = value;
        _settings.Save();
    }

    partial void OnIsPropertiesOpenChanged(bool value)
    {
        _settings.PropertiesOpen = value;
        _settings.Save();
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Only tab index 1 triggers a refresh; the call is not awaited, so this hook returns
        // before the preview is rebuilt.
        if (value == 1)
        {
            RefreshPreviewAsync();
        }
    }

    partial void OnUseSavedDataInPreviewChanged(bool value)
    {
        // The preview is rebuilt whenever the data source switches, whatever tab is selected.
        RefreshPreviewAsync();
    }

    partial void OnZoomChanged(double value)
    {
        _settings.Zoom = value;
        _settings.Save();
    }

    partial void OnShowGridChanged(bool value)
    {
        _settings.ShowGrid = value;
        _settings.Save();
    }

    partial void OnSnapToGridChanged(bool value)
    {
        _settings.SnapToGrid = value;
        _settings.Save();
        // The off message mentions that holding Alt while dragging has the same effect as turning
        // snapping off.
        StatusText = value
            ? L.T("Ajustar a la cuadrícula: activado.")
            : L.T("Ajustar a la cuadrícula: desactivado (Alt al arrastrar hace lo mismo).");
    }

    partial void OnActiveToolChanged(ToolboxItem? value)
    {
        foreach (ToolboxItem item in Toolbox)
        {
            // Items whose Kind matches the new tool are marked active; when the tool is cleared,
            // Pointer items are marked active instead.
            item.IsActive = value is null ? item.Kind == ToolKind.Pointer : item.Kind == value.Kind;
        }
        if (value is not null)
        {
            StatusText = L.F("Haz clic o arrastra en una banda para crear: {0}. Esc para cancelar.", value.Title);
        }
    }

    partial void OnToolboxFilterChanged(string value)
    {
        // The toolbox is rebuilt on every change to the filter text.
        BuildToolbox();
    }

    partial void OnPreviewSortFieldChanged(string value)
    {
        ApplyPreviewSort();
    }

    partial void OnPreviewSortDescendingChanged(bool value)
    {
        // A change to either the sort field or the sort direction reapplies the sort.
        ApplyPreviewSort();
    }

    partial void OnSelectedPreviewGroupChanged(PreviewGroupNode? value)
    {
        if (value is not null)
        {
            // A cleared selection does nothing, so the view stays on its current page.
            ScrollToPageRequested?.Invoke(this, value.Bookmark.PageIndex);
        }
    }

    partial void OnSelectedSearchHitChanged(PreviewSearchHit? value)
    {
        if (value is not null)
        {
            ScrollToPageRequested?.Invoke(this, value.PageIndex);
        }
    }

    async partial void OnDesignWithDataChanged(bool value)
    {
        if (value)
        {
            // The canvas refresh below waits until the sample has loaded, so it draws with the new
            // data.
            await LoadSampleAsync();
        }
        else
        {
            // Turning this off clears both sample fields before the redraw, so the canvas is drawn
            // without data.
            _sample = null;
            _sampleData = null;
        }
        RefreshCanvas();
    }

    partial void OnGridSizeMmChanged(double value)
    {
        _settings.GridSizeMm = value;
        _settings.Save();
    }

    partial void OnSnapToGuidesChanged(bool value)
    {
        _settings.SnapToGuides = value;
        _settings.Save();
    }

    partial void OnReportTreeSelectionChanged(ReportTreeNode? value)
    {
        // While _syncingTree is set, changes to the tree selection are ignored. A null selection
        // is ignored too.
        if (_syncingTree || value is null)
        {
            return;
        }
        ControlViewModel? control = value.Control;
        // A node whose control is no longer in its band's Controls skips this branch and falls
        // through to band or report selection.
        if (control is not null && control.Band.Controls.Contains(control))
        {
            // The band is expanded first so the selected control is not hidden inside a collapsed
            // band.
            control.Band.IsCollapsed = false;
            SelectControl(control);
            return;
        }
        BandViewModel? band = value.Band;
        if (band is not null)
        {
            SelectBand(band);
            return;
        }
        // A node with neither a live control nor a band selects the report itself.
        SelectReport();
    }

    /// <summary>
    /// Opens the page-setup dialog through the Dialogs service.
    /// </summary>
    [RelayCommand]
    private async Task PageSetupAsync() => await OpenPageSetupAsync(Dialogs);
}
