using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Dialog that hosts the licence view inside a scrollable framed panel,
/// with a close button at the bottom.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired to the close button's Click; its IsCancel setting also routes Escape here.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
