using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Diálogo modal de actualización. Es puramente visual: toda la lógica vive en
/// <see cref="UpdateDialogViewModel"/>. El ViewModel le indica cuándo cerrarse
/// (descarta / omite / reinicia) mediante un evento <c>CloseRequested</c>.
/// </summary>
public partial class UpdateDialog : Window
{
    public UpdateDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is UpdateDialogViewModel vm)
        {
            // The view model decides when the dialog closes. Each view model assigned as
            // DataContext gets a handler that closes this window.
            vm.CloseRequested += (_, _) => Close();
        }
    }

    /// <summary>
    /// Cierre del diálogo. Si hay una descarga en curso la cancela antes, igual que el
    /// botón <c>Cancelar</c>.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is UpdateDialogViewModel vm && vm.IsDownloading)
        {
            // Reuses the Cancel button's command, so closing the window and pressing Cancel stop
            // the download through the same path.
            vm.UpdateNowCancelCommand.Execute(null);
        }
        base.OnClosing(e);
    }
}
