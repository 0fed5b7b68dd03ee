using System;
using Avalonia.Controls;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class SmartTagPanel : UserControl
{
    public SmartTagPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired by DropDownClosed in the XAML.
    /// </summary>
    private void OnBindingDropDownClosed(object? sender, EventArgs e)
    {
        // El ComboBox de enlace es no editable: al cerrar el desplegable con la
        // enlace ya elegida, se aplica. (El panel puede haber cambiado de
        // control entre la elección y el cierre, por eso se toma el DataContext
        // actual del sender en lugar de un binding de panel fijo.)
        if (sender is ComboBox combo
            && combo.DataContext is ControlViewModel panel
            && combo.SelectedItem is BindingOption option)
        {
            // SelectedItem binds OneWay, so this call is the only way a picked option reaches the
            // view model.
            panel.ApplyBinding(option);
        }
    }
}
