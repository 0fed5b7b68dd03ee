namespace Dravonix.Reports.Designer.Views;
using System;
using Avalonia.Controls;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.ViewModels;

public partial class PageSetupWindow : global::Avalonia.Controls.Window
{
    /// <summary>
    /// Inicializa el diálogo.
    /// </summary>
    public PageSetupWindow()
    {
        this.InitializeComponent();
    }

    /// <inheritdoc />
    protected override void OnDataContextChanged(global::System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // With a null or other DataContext, nothing from the view model can close the window.
        if (this.DataContext is PageSetupViewModel vm)
        {
            // The edited page becomes the dialog result, so whoever awaits ShowDialog receives it.
            vm.CloseRequested += (_, page) => this.Close(page);
        }
    }

    /// <summary>
    /// Close the window returning the edited PageSettings.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="page">The edited PageSettings.</param>
    private void OnCloseRequested(object? sender, PageSettings page) => this.Close(page);
}
