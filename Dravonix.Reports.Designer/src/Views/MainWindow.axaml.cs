using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravonix.Reports.Designer.Controls;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.Skins;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
    public MainWindow()
    {
        // Named controls such as ExportMenu, SkinMenu and the export buttons exist only after this
        // call, so the menu builders below must run after it.
        InitializeComponent();
        // Encuadre y visibilidad en la misma apertura síncrona (sin destello).
        WindowFitter.FitBeforeShow(this, maximizeIfTooBig: true);
        // Los menús de exportación se generan desde el catálogo ExportChoices.
        BuildExportMenus();
        // Menú de skins: se reconstruye al cambiar la skin seleccionada.
        BuildSkinMenu();
        // Detached in OnClosed, which closes the pair.
        SkinManager.SkinChanged += OnSkinChanged;
        // Los menús armados aquí se rehacen en el idioma nuevo.
        Texts.Current.PropertyChanged += OnLanguageChanged;

        // Arrastre desde la paleta de controles y desde el árbol del Explorador, resuelto
        // por el gesto de pointer (no por DragDrop, que no es fiable en Linux/X11). Tunneling
        // para agarrar el gesto antes de que lo consuman las filas de la paleta.
        AddHandler(PointerPressedEvent, OnDragPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        // handledEventsToo lets the drag still see moves and releases that palette rows or tree
        // items have already handled.
        AddHandler(PointerMovedEvent, OnDragMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnDragReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Ctrl+rueda: zoom deslizante del lienzo en el diseñador (la rueda sin Ctrl hace scroll).
        AddHandler(PointerWheelChangedEvent, OnDesignWheel, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    // ----- arrastre pointer → creación en banda (paleta y Explorador) ---------------

    /// <summary>Payload efectivo del arrastre (paleta o Explorador) y su umbral antijitter.</summary>
    private object? _dragPayload;
    private Point _dragStart;
    private bool _dragging;
    private BandSurface? _dropTarget;
    private Cursor? _dragCursorBefore;
    private InputElement? _dragCursorOwner;

    private void OnDragPressed(object? sender, PointerPressedEventArgs e)
    {
        // Every press clears the previous gesture first, so a stale payload can never start a
        // drag.
        _dragPayload = null;
        _dragging = false;
        PointerPoint pt = e.GetCurrentPoint(this);
        // A double click is not a drag start, so a double tap on a palette item reaches
        // OnToolboxDoubleTapped and inserts the item instead.
        if (!pt.Properties.IsLeftButtonPressed || e.ClickCount > 1)
            return;
        // The pointer tool and unavailable palette items yield no payload. An Explorer node needs
        // to be insertable, a special field or a data source.
        object? payload = (e.Source as StyledElement)?.DataContext switch
        {
            ToolboxItem t when t.IsAvailable && t.Kind != ToolKind.Pointer => t,
            ExplorerNode n when n.IsInsertable || n.IsSource || n.Kind == ExplorerNodeKind.Special => n,
            _ => null,
        };
        _dragPayload = payload;
        _dragStart = e.GetPosition(this);
    }

    private void OnDragMoved(object? sender, PointerEventArgs e)
    {
        if (_dragPayload is null)
            return;
        // When the button is no longer down, the release happened where this window never saw it,
        // so the drag is dropped here.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {   // Botón soltado fuera de la ventana o sin evento del propio control.
            EndDrag();
            return;
        }
        Point pos = e.GetPosition(this);
        if (!_dragging)
        {
            // A drag starts only after moving more than 6 px on either axis. A move of (5, 5)
            // stays a click, and one of (7, 0) starts the drag.
            if (Math.Abs(pos.X - _dragStart.X) <= 6 &&
                Math.Abs(pos.Y - _dragStart.Y) <= 6)
                return;
            _dragging = true;
            // El cursor de arrastre se aplica al control que tenga capturado el pointer
            // o, si no hay ninguno, a la ventana.
            _dragCursorOwner = e.Pointer.Captured as InputElement ?? this;
            _dragCursorBefore = _dragCursorOwner.Cursor;
            _dragCursorOwner.Cursor = DragCursor;

            // El arrastre vive en el Diseñador: al empezar a arrastrar un control, trae
            // a la luz el lienzo.
            if (ViewModel is { } vm)
            {
                // Tab 0 is the designer canvas, the same index OnDesignWheel checks.
                vm.SelectedTabIndex = 0;
                vm.StatusText = L.T("Suelta sobre una banda para crear el control ahí.");
            }
        }
        if (!_dragging)
            return;
        // Localizar la banda bajo el cursor.
        BandSurface? target = (this.InputHitTest(pos) as Visual)?.FindAncestorOfType<BandSurface>(true);
        // Only one band shows a drop preview at a time, so the old band is cleared before
        // switching.
        if (!ReferenceEquals(target, _dropTarget))
        {
            _dropTarget?.ShowDropPreview(null, null);
            _dropTarget = target;
        }
        // The preview position is in the band's own coordinates, not the window's.
        _dropTarget?.ShowDropPreview(e.GetPosition(_dropTarget), _dragPayload);
    }

    private void OnDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragging && _dragPayload is { } payload)
        {
            // When the last move found no band, the release point is tested again.
            BandSurface? target = _dropTarget
                ?? (this.InputHitTest(e.GetPosition(this)) as Visual)?.FindAncestorOfType<BandSurface>(true);
            if (target is not null)
                target.AcceptDrop(payload, e.GetPosition(target));
            else if (ViewModel is { } vm)
                vm.StatusText = L.T("Se soltó fuera de las bandas: no se creó nada.");
            // Marking the release handled keeps later handlers that skip handled events from
            // acting on it.
            e.Handled = true;
            e.Pointer.Capture(null);
        }
        // Runs for plain clicks too, so the payload from a press never survives the release.
        EndDrag();
    }

    /// <summary>
    /// Safe to call repeatedly. The cursor is restored only when a drag actually started.
    /// </summary>
    private void EndDrag()
    {
        _dropTarget?.ShowDropPreview(null, null);
        _dropTarget = null;
        _dragPayload = null;
        if (_dragging)
        {
            _dragging = false;
            if (_dragCursorOwner is not null)
            {
                _dragCursorOwner.Cursor = _dragCursorBefore;
                _dragCursorOwner = null;
            }
        }
    }

    // ----- zoom del diseñador (Ctrl+rueda) ------------------------------------------

    private void OnDesignWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || ViewModel?.SelectedTabIndex != 0)
            return;
        // Solo la rueda que proviene del lienzo del diseñador (cuyo ScrollViewer más
        // cercano es DesignScroll) se convierte en zoom.
        if (e.Source is not Visual src || src.FindAncestorOfType<ScrollViewer>(true) != DesignScroll)
            return;
        // Only the wheel's direction counts, not its size. Each notch scales by 1.1 or 1/1.1, so
        // one notch in and one out returns to the same zoom.
        ViewModel.ZoomBy(e.Delta.Y > 0 ? 1.1 : 1 / 1.1);
        // Marked handled so the canvas does not also scroll on the same wheel step.
        e.Handled = true;
    }

    /// <summary>Al cerrar la lista de enlaces de datos, aplica la opción elegida al control.</summary>
    private void OnBindingDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox { DataContext: ControlViewModel vm, SelectedItem: BindingOption o })
            vm.ApplyBinding(o);
    }

    /// <summary>El criterio de ordenación de un grupo se elige por posición en la lista.</summary>
    private void OnGroupOrderDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox { DataContext: BandViewModel vm } combo
            && combo.SelectedIndex >= 0)
            vm.GroupOrderIndex = combo.SelectedIndex;
    }

    /// <summary>El Tag del ComboBox nombra la propiedad entera destino; recibe el índice elegido.</summary>
    private void OnIndexDropDownClosed(object? sender, EventArgs e)
    {
        // The Tag names the target property. An index of -1 (no selection) and any property that
        // is not a writable int are ignored without error.
        if (sender is not ComboBox combo || combo.DataContext is not { } target || combo.Tag is not string name)
            return;
        if (combo.SelectedIndex < 0)
            return;
        var prop = target.GetType().GetProperty(name);
        if (prop is not { CanWrite: true, PropertyType: var type } || type != typeof(int))
            return;
        prop.SetValue(target, combo.SelectedIndex);
    }

    /// <summary>La banda final se elige por su texto en la lista.</summary>
    private void OnEndBandDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox { DataContext: ControlViewModel vm } combo
            && combo.SelectedItem is string text)
            vm.EndBandText = text;
    }

    /// <summary>La columna de ordenación de un grupo se elige por posición en la lista.</summary>
    private void OnGroupSortDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox { DataContext: BandViewModel vm } combo
            && combo.SelectedIndex >= 0)
            vm.GroupSortIndex = combo.SelectedIndex;
    }

    /// <summary>El formato de los negativos se elige por posición en la lista.</summary>
    private void OnNegativeDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox { DataContext: ControlViewModel vm } combo
            && combo.SelectedIndex >= 0)
            vm.NegativeIndex = combo.SelectedIndex;
    }

    /// <summary>La agrupación por fecha de un grupo se elige por posición en la lista.</summary>
    private void OnDateGroupingDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox { DataContext: BandViewModel vm } combo
            && combo.SelectedIndex >= 0)
            vm.DateGroupingIndex = combo.SelectedIndex;
    }

    // ----- interacciones adicionales ------------------------------------------------

    private void OnCanvasBackgroundPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses already handled or landing on a band, button or ruler keep their own meaning.
        // Only bare background clears the tool and selects the report.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || ViewModel is not { } vm)
            return;
        var src = e.Source as Visual;
        if (src is not null && (src.FindAncestorOfType<BandSurface>(true) is not null
                                || src.FindAncestorOfType<Button>(true) is not null
                                || src.FindAncestorOfType<Ruler>(true) is not null))
            return;
        vm.ActiveTool = null;
        vm.SelectReport();
    }

    private void OnToolboxDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is StyledElement { DataContext: ToolboxItem item } && ViewModel is { } vm)
        {
            vm.InsertToolHere(item);
            e.Handled = true;
            // The second press raises this; its release still clicks the button, which would arm
            // the tool again: once that release is through, the tool and the status go back.
            var status = vm.StatusText;
            void Released(object? s, PointerReleasedEventArgs a)
            {
                ((InputElement)sender).RemoveHandler(PointerReleasedEvent, Released);
                Dispatcher.UIThread.Post(() => (vm.ActiveTool, vm.StatusText) = (null, status));
            }
            ((InputElement)sender).AddHandler(PointerReleasedEvent, Released, RoutingStrategies.Tunnel, handledEventsToo: true);
        }
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private async void OnEditExpressionClick(object? sender, RoutedEventArgs e)
    {
        // Only a writable string property named by the button's Tag can be edited.
        if (sender is not Button { Tag: string propertyName } btn || btn.DataContext is not { } target || ViewModel is not { } vm)
            return;
        var prop = target.GetType().GetProperty(propertyName);
        if (prop is null || prop.PropertyType != typeof(string) || !prop.CanWrite)
            return;

        var editor = new ExpressionEditorViewModel(vm.Document, L.T("Editor de expresiones"), prop.GetValue(target) as string);
        var window = new ExpressionEditorWindow { DataContext = editor };
        // Only a true dialog result writes back, and a null result is stored as an empty string.
        // Cancelling or closing leaves the value untouched.
        if (await window.ShowDialog<bool?>(this) != true)
            return;
        prop.SetValue(target, editor.Result ?? string.Empty);
        // Not every setter raises its own change: the boxes next to the button re-read the value.
        if (btn.Parent is Panel row)
            foreach (var box in row.Children.OfType<TextBox>())
                Avalonia.Data.BindingOperations.GetBindingExpressionBase(box, TextBox.TextProperty)?.UpdateTarget();
    }

    /// <summary>Muestra en la barra de ayuda contextual el ToolTip del editor enfocado (o del
    /// ancestro más cercano que lo tenga), precedido de la etiqueta que lo rotula.</summary>
    private void OnPropertiesGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (ViewModel is not { } vm || e.Source is not Control focused)
            return;
        string? editorHelp = null;
        // A check box carries its own label.
        string? label = (focused as CheckBox)?.Content as string;
        // Walks up the tree until a tooltip is found. The label is the nearest earlier non-empty
        // TextBlock among the element's Panel siblings. For example, label "Width" and tip "In mm"
        // give "Width: In mm".
        for (Control? c = focused; c is not null && editorHelp is null; c = c.Parent as Control)
        {
            editorHelp = ToolTip.GetTip(c) as string;
            if (label is null && c.Parent is Panel panel)
            {
                for (int i = panel.Children.IndexOf(c) - 1; i >= 0 && label is null; i--)
                {
                    if (panel.Children[i] is TextBlock { Text: { Length: > 0 } text })
                        label = text;
                }
            }
        }
        vm.PropertyHelp = label is null ? editorHelp
                          : editorHelp is null ? label
                          : label + ": " + editorHelp;
    }

    /// <summary>Destino del enlace bajo el puntero sobre una tarjeta de la vista previa.</summary>
    private string? PreviewLinkAt(object? sender, PointerEventArgs e)
    {
        // Preview pages are Images whose Bitmap is looked up in PreviewPages to get the page
        // index.
        if (sender is not Image { Source: Bitmap bitmap } img
            || ViewModel is not { PreviewPageSizeMm: (var wMm, var hMm) } vm || img.Bounds.Width <= 0)
            return null;
        int pageIndex = vm.PreviewPages.IndexOf(bitmap);
        Point p = e.GetPosition(img);
        // Pixels scale to millimetres. On a 400 px wide image of a 210 mm page, X = 200 maps to
        // 105 mm.
        return vm.LinkAt(pageIndex, p.X / img.Bounds.Width * wMm, p.Y / img.Bounds.Height * hMm);
    }

    private async void OnPreviewPagePressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || PreviewLinkAt(sender, e) is not { } link || ViewModel is not { } vm)
            return;
        // Handled is set before awaiting, so the press is consumed even while the link opens.
        e.Handled = true;
        await vm.FollowPreviewLinkAsync(link);
    }

    /// <summary>Cursor de mano sobre los objetos enlazados: la página Image no tiene Cursor propio.</summary>
    private void OnPreviewPageMoved(object? sender, PointerEventArgs e)
    {
        if (sender is Image img)
            img.Cursor = PreviewLinkAt(sender, e) is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Abre un enlace web o de correo del reporte con el lanzador del sistema;
    /// cualquier otro esquema se ignora.</summary>
    private async void OnOpenUrlRequested(object? sender, string url)
    {
        // Only absolute http, https and mailto URIs reach the system launcher. Relative or other
        // schemes do nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https" or "mailto"))
            return;
        await Launcher.LaunchUriAsync(uri);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (ViewModel is { } vm)
        {
            vm.Dialogs = this;
            // Removing the handler before adding it means a repeated DataContext change to the
            // same view model never subscribes twice.
            vm.ScrollToPageRequested -= OnScrollToPage;
            vm.ScrollToPageRequested += OnScrollToPage;
            vm.OpenUrlRequested -= OnOpenUrlRequested;
            vm.OpenUrlRequested += OnOpenUrlRequested;
            vm.LicenseWindowRequested -= OnLicenseWindowRequested;
            vm.LicenseWindowRequested += OnLicenseWindowRequested;
        }
    }

    /// <summary>Desplaza la vista previa hasta la tarjeta de la página indicada.</summary>
    private void OnScrollToPage(object? sender, int pageIndex)
    {
        // Nothing happens when the card's container is not available.
        if (this.FindControl<ItemsControl>("PreviewItems")?.ContainerFromIndex(pageIndex) is { } card
            && this.FindControl<ScrollViewer>("PreviewScroll") is { } scroll
            // La posición se mide respecto al contenido del ScrollViewer.
            && card.TranslatePoint(new Point(0, 0), scroll.Content as Visual ?? scroll) is { } p)
            scroll.Offset = new Vector(scroll.Offset.X, Math.Max(0, p.Y - 12));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Con nada enfocado (el lienzo rehízo sus bandas, p. ej. al deshacer o desde un menú) la
        // tecla llega a la ventana: los atajos del lienzo siguen valiendo.
        if (!e.Handled && ReferenceEquals(e.Source, this)
            && this.FindControl<Border>("DesignCanvas")?.KeyBindings.FirstOrDefault(b => b.Gesture?.Matches(e) == true) is { Command: { } command } binding
            && command.CanExecute(binding.CommandParameter))
        {
            command.Execute(binding.CommandParameter);
            e.Handled = true;
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // OnClosing cannot await, so the close is cancelled and the question is posted to run
        // afterwards.
        if (!_closeConfirmed && ViewModel is { IsDirty: true } vm)
        {
            e.Cancel = true;
            Dispatcher.UIThread.Post(async () =>
            {
                if (await vm.ConfirmDiscardAsync())
                {
                    // Set before Close so the second pass through OnClosing does not ask again.
                    _closeConfirmed = true;
                    Close();
                }
            });
        }
        base.OnClosing(e);
    }

    private bool _closeConfirmed;

    protected override void OnClosed(EventArgs e)
    {
        SkinManager.SkinChanged -= OnSkinChanged;
        Texts.Current.PropertyChanged -= OnLanguageChanged;
        base.OnClosed(e);
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        BuildExportMenus();
        BuildSkinMenu();
    }

    private void OnSkinChanged(object? sender, Skin skin)
    {
        // El menú se reconstruye para marcar la skin activa.
        BuildSkinMenu();
    }

    /// <summary>Rellena el menú Exportar y los desplegables de exportación desde el catálogo
    /// <see cref="MainWindowViewModel.ExportChoices"/>.</summary>
    private void BuildExportMenus()
    {
        // Clears the collection first, so refilling never duplicates entries. The same catalog
        // feeds all three menus.
        void Fill(ItemCollection items)
        {
            items.Clear();
            foreach (ExportChoice choice in MainWindowViewModel.ExportChoices)
            {
                var item = new MenuItem
                {
                    Header = choice.Title,
                    Icon = new FileBadge(choice.Label, choice.Color),
                };
                // Each item runs the exporter of its own catalog entry.
                item.Click += (_, _) => ViewModel?.ExportCommand.Execute(choice);
                items.Add(item);
            }
            items.Add(new Separator());
            // Opción final: elegir formato y archivo en un diálogo.
            var choose = new MenuItem
            {
                Header = L.T("Elegir formato y archivo…"),
                Icon = new Image
                {
                    Source = (IImage?)this.FindResource("Icon.Export"),
                    Width = 18,
                    Height = 18,
                },
            };
            choose.Click += OnChooseExportClick;
            items.Add(choose);
        }
        Fill(ExportMenu.Items);
        // The flyouts are filled only when they are MenuFlyouts.
        if (ExportButtonMain.Flyout is MenuFlyout mf) Fill(mf.Items);
        if (ExportButtonPreview.Flyout is MenuFlyout pf) Fill(pf.Items);
    }

    /// <summary>Exportar eligiendo el formato por la extensión del archivo.</summary>
    private void OnChooseExportClick(object? sender, RoutedEventArgs e) => ViewModel?.ExportCommand.Execute(null);

    /// <summary>Menú de skins: lista con check en la activa; al elegir, la aplica.</summary>
    private void BuildSkinMenu()
    {
        SkinMenu.Items.Clear();
        foreach (Skin skin in SkinCatalog.All)
        {
            // The active skin is matched by Id.
            bool active = skin.Id == SkinManager.Current.Id;
            var item = new MenuItem
            {
                Header = active ? L.T(skin.Name) + "   ✓" : L.T(skin.Name),
                FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
                // Muestrario de color: acento de la skin con una franja del color de la barra de título.
                Icon = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(Color.Parse(skin.Palette.Accent)),
                    BorderBrush = new SolidColorBrush(Color.Parse(skin.Palette.TitleBar)),
                    BorderThickness = new Avalonia.Thickness(5, 0, 0, 0),
                },
            };
            item.Click += (_, _) => ViewModel?.ApplySkin(skin);
            SkinMenu.Items.Add(item);
        }
    }

    /// <summary>Comprueba actualizaciones a petición del usuario.</summary>
    private async void OnCheckUpdatesClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;
        await UpdateFlow.CheckManuallyAsync(this, App.Settings, ViewModel);
    }
}
