using CommunityToolkit.Mvvm.ComponentModel;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Parámetro de la lista.</summary>
public partial class ParameterItem : ObservableObject
{
    // <param name="model">Parámetro.</param>
    public ParameterItem(ReportParameter model) => Model = model;

    /// <summary>Parámetro.</summary>
    public ReportParameter Model { get; }

    /// <summary>Título.</summary>
    public string Title => "?" + Model.Name;

    /// <summary>Recalcula.</summary>
    public void Refresh() => OnPropertyChanged(nameof(Title));
}
