/*
 * Window that, once opened with a ParameterPromptViewModel as its data context, closes with
 * whatever result the model's close request carries, then awaits the model's load.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class ParameterPromptWindow : Window
{
    public ParameterPromptWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is ParameterPromptViewModel vm)
        {
            // Subscribing before the load means a close request raised during loading still closes
            // the window.
            vm.CloseRequested += (_, result) => Close(result);
            await vm.LoadAsync();
        }
    }

}
