/*
 * Hosts a verification view model in an Avalonia window: each time one is assigned as DataContext
 * the window subscribes to its close requests, and once shown it starts verification.
 */
using Avalonia.Controls;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class VerifyDatabaseWindow : Window
{
    public VerifyDatabaseWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is VerifyDatabaseViewModel vm)
        {
            // The result passed by the view model becomes the window's dialog result.
            vm.CloseRequested += (_, result) => Close(result);
        }
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        if (DataContext is VerifyDatabaseViewModel vm)
        {
            // Runs only after the window has opened, so verification starts once the window is on
            // screen.
            await vm.VerifyAsync();
        }
    }
}
