/*
 * Avalonia window for editing report parameters that closes itself whenever its
 * ParametersViewModel data context raises CloseRequested.
 */
using Avalonia.Controls;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Editor de la sección «Parámetros del reporte».
/// </summary>
public partial class ParametersWindow : Window
{
    public ParametersWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ParametersViewModel vm)
        {
            // Sender and event arguments are ignored, so any CloseRequested from this view model
            // closes the window.
            vm.CloseRequested += (_, _) => Close();
        }
    }
}
