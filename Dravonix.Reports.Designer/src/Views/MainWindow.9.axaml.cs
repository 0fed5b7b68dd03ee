/*
 * Part of the main window that opens the SQL connection string editor as a modal dialog owned by
 * this window, with the given view model as its data context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
    public MainWindow()
    {
        InitializeComponent();
    }

    public async void ShowSqlConnectionStringDialog(SqlConnectionStringViewModel viewModel)
    {
        var dialog = new SqlConnectionStringDialog
        {
            DataContext = viewModel
        };

        // Because the method is async void, the caller resumes at this await before the dialog
        // closes, and exceptions from ShowDialog cannot be caught by that caller.
        await dialog.ShowDialog(this);
    }
}
