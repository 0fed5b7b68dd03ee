/*
 * Closes the window from a handler, and on a double-tap in the function list passes the selected
 * name to the view model's insert command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class FormulasWindow : Window
{
    public FormulasWindow()
    {
        InitializeComponent();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnFunctionDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not FormulasViewModel vm)
            return;
        // Does nothing when no item is selected or the selected item is not a string.
        if ((FunctionList.SelectedItem as string) is { } name)
            vm.InsertFunctionCommand.Execute(name);
    }
}
