/*
 * Supplies the dialogs and OS services that the designer's view model asks the host window for.
 * Most methods open a modal window owned by this one, built around a new view model or the current
 * one, await ShowDialog, and turn a closed or cancelled dialog into null or false. File pickers
 * return local paths, and clipboard calls catch and trace errors so callers get null or nothing
 * instead. Pointer, tap and click handlers pass gestures from the explorer, the collapsed side
 * strips and the license warning on to view model commands or flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

/// <summary>Ventana principal del diseñador + implementación de los diálogos del host.</summary>
public partial class MainWindow : Window, IDesignerDialogs
{
    // ---- IDesignerDialogs -------------------------------------------------------
    public async Task<string?> PickOpenFileAsync(string title, string filterName, params string[] patterns)
    {
        // Only one file can be chosen, and the All filter is added after the named filter so the
        // user can still pick files that do not match the patterns.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(filterName) { Patterns = patterns },
                FilePickerFileTypes.All }
        });
        // TryGetLocalPath can give null for an item with no local path, so the caller gets null
        // both on cancel and in that case.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickSaveFileAsync(string title, string suggestedName, string defaultExtension,
        params (string name, string pattern)[] types)
    {
        // The leading dot is stripped for the picker option and added back below if the chosen
        // name has no extension.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = defaultExtension.TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices = types.Select(t => new FilePickerFileType(t.name) { Patterns = new[] { t.pattern } }).ToList()
        });
        // If the chosen path has no extension, the default one is appended with exactly one dot.
        // For example, "informe" with "pdf" or ".pdf" becomes "informe.pdf", while "informe.xlsx"
        // is left as it is.
        return file?.TryGetLocalPath() is { } p
            ? (string.IsNullOrEmpty(Path.GetExtension(p)) ? p + (defaultExtension.StartsWith('.') ? defaultExtension : "." + defaultExtension) : p)
            : null;
    }

    public Task ShowMessageAsync(string title, string message, MessageKind kind = MessageKind.Info)
        => MessageDialog.ShowAsync(this, title, message, kind);

    public Task<bool?> AskYesNoCancelAsync(string title, string message)
        => MessageDialog.AskYesNoCancelAsync(this, title, message);

    public async Task OpenWithSystemAsync(string path)
    {
        // A false result means the system could not open the file, so the user is told where it
        // was saved instead.
        var opened = await Launcher.LaunchFileInfoAsync(new FileInfo(path));
        if (!opened)
            await ShowMessageAsync(L.T("No se pudo abrir el archivo"),
                L.F("El archivo se guardó en:\n{0}\n\nÁbrelo con tu visor de PDF para imprimirlo.", path),
                MessageKind.Warning);
    }

    public Task ShowFormulasAsync()
    {
        if (ViewModel is null) return Task.CompletedTask;
        // The formulas view model works on the current main view model, and the dialog returns no
        // result.
        var win = new FormulasWindow { DataContext = new FormulasViewModel(ViewModel) };
        return win.ShowDialog(this);
    }

    public async Task<bool> ShowConnectionAsync(ReportDocument document)
    {
        var win = new ConnectionWindow { DataContext = new ConnectionViewModel(document) };
        // A dialog closed without a result comes back as null, and that counts as false.
        return await win.ShowDialog<bool?>(this) ?? false;
    }

    public Task<PageSettings?> ShowPageSetupAsync(PageSettings current)
    {
        var win = new PageSetupWindow { DataContext = new PageSetupViewModel(current) };
        // Null means the user cancelled, and the caller should keep the current settings.
        return win.ShowDialog<PageSettings?>(this);
    }

    // clic en el numerito del papel: abre la ventana de configuración de página
    private void OnPaperTextPressed(object? sender, PointerPressedEventArgs e)
        => ViewModel?.PageSetupCommand.Execute(null);

    public Task<Dictionary<string, object?>?> PromptParametersAsync(ReportDocument document,
        IReadOnlyDictionary<string, object?> previous)
    {
        // The previous values are given to the prompt view model, and a null result means the
        // prompt was cancelled.
        var win = new ParameterPromptWindow { DataContext = new ParameterPromptViewModel(document, previous) };
        return win.ShowDialog<Dictionary<string, object?>?>(this);
    }

    public async Task<bool> ShowLinkTablesAsync(ReportDocument document)
    {
        var win = new LinkTablesWindow { DataContext = new LinkTablesViewModel(document) };
        return await win.ShowDialog<bool?>(this) ?? false;
    }

    public async Task EditEmbeddedReportAsync(ReportDocument report, Action<ReportDocument> save)
    {
        // The embedded report opens in a second designer window with its own view model and the
        // shared App.Settings, sized 80 px smaller than this window but at least 900 by 600. For
        // example, a 1400 by 900 parent gives 1320 by 820, and an 800 by 500 parent gives 900 by
        // 600.
        var sub = new MainWindowViewModel(App.Settings);
        var win = new MainWindow { DataContext = sub };
        win.Width = Math.Max(900, Bounds.Width - 80);
        win.Height = Math.Max(600, Bounds.Height - 80);
        // The save callback is passed to the nested view model, and this call waits until the
        // nested window closes.
        sub.LoadEmbedded(report, save);
        await win.ShowDialog(this);
    }

    /// <summary>
    /// This is async void because it handles an event, so any exception here does not reach a
    /// caller.
    /// </summary>
    private async void OnLicenseWindowRequested(object? sender, EventArgs e)
    {
        if (ViewModel is null) return;
        await new LicenseWindow { DataContext = ViewModel.License }.ShowDialog(this);
    }

    private void OnLicenseWarningPressed(object? sender, PointerPressedEventArgs e)
        => ViewModel?.OpenLicenseCommand.Execute(null);

    public Task<string?> ShowTemplateGalleryAsync()
        => new TemplateGalleryWindow().ShowDialog<string?>(this);

    /// <summary>Modal del Verifier de base de datos.</summary>
    public async Task<string?> ShowVerifyDatabaseAsync(VerifyDatabaseViewModel model)
    {
        var win = new VerifyDatabaseWindow { DataContext = model };
        var ok = await win.ShowDialog<bool?>(this);
        // ResultJson is read only when the dialog closes with true; false or null gives null.
        return ok == true ? model.ResultJson : null;
    }

    public Task<ReportWizardOptions?> ShowReportWizardAsync(ReportDocument document)
    {
        var win = new ReportWizardWindow { DataContext = new ReportWizardViewModel(document) };
        return win.ShowDialog<ReportWizardOptions?>(this);
    }

    public Task ShowParametersAsync()
    {
        if (ViewModel is null) return Task.CompletedTask;
        var win = new ParametersWindow { DataContext = new ParametersViewModel(ViewModel) };
        return win.ShowDialog(this);
    }

    // ---- Explorador de Campos: doble tap / remover origen ------------------------
    private void OnExplorerDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tapped element's DataContext identifies the explorer row, and a double tap on
        // anything without an ExplorerNode context is ignored.
        if (e.Source is StyledElement { DataContext: ExplorerNode node } && ViewModel is not null)
            ViewModel.InsertFromExplorer(node);
    }

    /// <summary>
    /// Tira de íconos contraída: cualquier clic despliega el panel.
    /// Con el panel abierto no hace nada.
    /// </summary>
    private void OnExplorerStripPressed(object? sender, PointerPressedEventArgs e)
    {
        // The pattern matches only while the panel is closed, so clicks on an open panel change
        // nothing.
        if (ViewModel is { IsExplorerOpen: false } vm)
            vm.IsExplorerOpen = true;
    }

    private void OnPropertiesStripPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is { IsPropertiesOpen: false } vm)
            vm.IsPropertiesOpen = true;
    }

    private void OnRemoveSource(object? sender, RoutedEventArgs e)
    {
        // The node comes from the sender's DataContext, so the source removed is the one whose row
        // holds the button.
        if (sender is StyledElement { DataContext: ExplorerNode node } && ViewModel is not null)
            ViewModel.RemoveDataSourceCommand.Execute(node);
    }

    public Task ShowAboutAsync() => new AboutWindow().ShowDialog(this);

    public async Task SetClipboardTextAsync(string text)
    {
        try
        {
            // A missing clipboard is skipped, and errors are only traced, so a failed copy gives
            // no feedback.
            if (Clipboard is not null) await Clipboard.SetTextAsync(text);
        }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[Portapapeles] " + ex.Message); }
    }

    public async Task<string?> GetClipboardTextAsync()
    {
        try
        {
            // Null is returned when there is no clipboard, when it holds no text, or when reading
            // it throws.
            return Clipboard is null ? null : await Clipboard.GetTextAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[Portapapeles] " + ex.Message);
            return null;
        }
    }

    public void CloseMainWindow() => Close();

    private static readonly Avalonia.Input.Cursor DragCursor = new(Avalonia.Input.StandardCursorType.DragCopy);

    /// <summary>
    /// Rebuilds the export submenu from scratch. It adds one item per export choice with a colored
    /// badge, then a separator, then a final item that runs ExportCommand with null so the user
    /// picks the format and file.
    /// </summary>
    private void TargetPreviewExportMenu(ItemCollection items)
    {
        items.Clear();
        foreach (var choice in MainWindowViewModel.ExportChoices)
        {
            var target = choice;
            MenuItem menu = new()
            {
                Header = target.Title,
                Icon = new Dravonix.Reports.Designer.Controls.FileBadge(target.Label, target.Color, 20),
            };
            // ViewModel is read when the item is clicked, not when the menu is built, and the
            // chosen export choice is the command parameter.
            menu.Click += (_, _) => ViewModel?.ExportCommand.Execute(target);
            items.Add(menu);
        }
        items.Add(new Separator());
        MenuItem all = new()
        {
            Header = L.T("Elegir formato y archivo…"),
            Icon = new Image
            {
                Source = this.FindResource("Icon.Export") as Avalonia.Media.IImage,
                Width = 18,
                Height = 18
            }
        };
        all.Click += (_, _) => ViewModel?.ExportCommand.Execute(null);
        items.Add(all);
    }
}
