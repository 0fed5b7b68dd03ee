using Avalonia.Controls;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.ViewModels;
using System;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Ventana del asistente de reporte. Se cierra con el resultado
/// (<see cref="ReportWizardOptions"/>) cuando el ViewModel completa.
/// </summary>
public partial class ReportWizardWindow : Window
{
    public ReportWizardWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Handles a view model assigned after construction.
        if (DataContext is ReportWizardViewModel vm)
        {
            // Passing the options to Close hands them back as the result awaited from ShowDialog.
            vm.CloseRequested += (_, options) => Close(options);
        }
    }
}
