using CommunityToolkit.Mvvm.Input;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>F5: muestra la pestaña de vista previa (que se genera al abrirse) o, si ya está a la vista, la vuelve a generar.</summary>
    [RelayCommand]
    private Task ShowPreviewAsync()
    {
        if (SelectedTabIndex == 1) return RefreshPreviewAsync();
        SelectedTabIndex = 1;
        return Task.CompletedTask;
    }
}
