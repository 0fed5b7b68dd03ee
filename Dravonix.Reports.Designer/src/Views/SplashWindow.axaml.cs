using Avalonia.Controls;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Ventana de arranque: logo + nombre + versión + estado de carga.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which assigns VersionText from the markup.
        VersionText.Text = Localization.L.F("Versión {0} · .NET 10 · Windows y Linux", UpdateConfig.CurrentVersion.ToString(3));
    }
}
