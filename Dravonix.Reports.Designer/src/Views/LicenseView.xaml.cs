using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravonix.Reports.Designer.Licensing;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Vista de licencia. Todo el contenido se bindea en el XAML; esta vista solo
/// copia la llave activa al portapapeles.
/// </summary>
public partial class LicenseView : UserControl
{
    /// <summary>Crea la vista.</summary>
    public LicenseView()
    {
        InitializeComponent();
    }

    private async void OnCopyKey(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the view model holds a key.
        if (DataContext is LicenseViewModel { HasKey: true } vm)
        {
            // The top level is null while the view is detached, and then the copy is skipped.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(vm.ActiveKey);
            }
        }
    }
}
