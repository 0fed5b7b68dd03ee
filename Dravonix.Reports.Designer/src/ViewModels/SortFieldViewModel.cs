/*
 * Binds one sort-order row to its SortField and writes changes directly into the model. Each
 * setter acts only on a real change: it opens an owner edit keyed by the change kind and this
 * instance's hash code, updates the model, raises the property change, then marks the document
 * dirty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Un campo del orden de registros: definición viva y comandos de la fila.
/// </summary>
public partial class SortFieldViewModel : ObservableObject
{
    private readonly MainWindowViewModel _owner;

    public SortFieldViewModel(MainWindowViewModel owner, SortField model)
    {
        _owner = owner;
        Model = model;
    }

    public SortField Model { get; }

    public string FieldText
    {
        get => Model.Field;
        set
        {
            // Surrounding spaces are dropped before comparing, so re-entering the same name with
            // padding changes nothing.
            var field = (value ?? string.Empty).Trim();
            if (field != Model.Field)
            {
                _owner.BeginEdit($"sort-field:{GetHashCode()}");
                Model.Field = field;
                OnPropertyChanged(nameof(FieldText));
                _owner.MarkDirty();
            }
        }
    }

    public bool Descending
    {
        get => Model.Descending;
        set
        {
            if (value != Model.Descending)
            {
                _owner.BeginEdit($"sort-desc:{GetHashCode()}");
                Model.Descending = value;
                OnPropertyChanged(nameof(Descending));
                _owner.MarkDirty();
            }
        }
    }

    [RelayCommand]
    private void Remove() => _owner.RemoveSortField(this);
}
