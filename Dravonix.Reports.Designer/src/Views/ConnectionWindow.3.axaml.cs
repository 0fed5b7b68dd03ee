/*
 * Holds the window open until the owning MainWindow's shutdown task finishes, and stores a picked
 * data-file path in the view model's configuration.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;
public partial class ConnectionWindow : Window
{
    private bool _closeAllowed;
    /// <summary>
    /// Closing is cancelled first because the handler returns at its first pending await; once
    /// shutdown ends, the flag lets the second Close() pass.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_closeAllowed) return;
        e.Cancel = true;
        var shutdown = Owner is MainWindow m ? m.ShutdownAsync() : Task.CompletedTask;
        // An already completed task resumes synchronously, so clearing Cancel still takes effect
        // within this closing event.
        if (shutdown.IsCompleted) { await shutdown; e.Cancel = false; return; }
        await shutdown;
        _closeAllowed = true;
        Close();
    }
    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        if (StorageProvider is null) return;
        var viewModel = DataContext as ConnectionWindowViewModel;
        var type = viewModel?.SelectedType;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localization.Translator.Instance["Seleccionar archivo de datos"], AllowMultiple = false, FileTypeFilter = Extensions.Get(type)
        });
        // A cancelled picker or empty local path leaves Configuration unchanged; otherwise a
        // with-expression replaces only Source.
        if (files.Count > 0 && files[0].Path.LocalPath is { Length: > 0 } path)
            viewModel!.Configuration = viewModel.Configuration with { Source = path };
    }
}
