using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public class ParameterPromptWindow : Window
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
            // Subscribed before loading so a close raised during LoadAsync still closes the window
            // with its result.
            vm.CloseRequested += (_, result) => Close(result);
            await vm.LoadAsync();
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
