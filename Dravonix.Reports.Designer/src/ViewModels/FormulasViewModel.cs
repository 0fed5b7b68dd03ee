/*
 * Edits the report's formula list in place. Each ReportFormula of the owner's document is wrapped
 * in a FormulaItem, and the selected item's name and expression are exposed as bindable text that
 * writes straight into the model. Every change first calls the owner's BeginEdit with a key and
 * then MarkDirty. Changing the selection or the expression runs Validate, which parses with the
 * engine's FormulaParser and reports the first unknown function that is not one of the report's
 * own functions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.Views;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;

using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Editor de fórmulas del reporte: los valores calculados que Crystal guarda en
/// la carpeta "Formulas" y que se insertan como <c>{@Nombre}</c>.
///
/// Cada fórmula es una expresión libre, con validación en vivo contra el parser de Dravonix.
/// </summary>
public partial class FormulasViewModel : ObservableObject
{
    private readonly MainWindowViewModel _owner;

    public FormulasViewModel(MainWindowViewModel owner)
    {
        _owner = owner;

        // Items follow document order. Setting Selected to the first one validates it through
        // OnSelectedChanged; with no formulas it stays null.
        foreach (ReportFormula f in owner.Document.Formulas)
        {
            Items.Add(new FormulaItem(f));
        }
        Selected = Items.FirstOrDefault();
    }

    public ObservableCollection<FormulaItem> Items { get; } = new();

    public IEnumerable<string> FunctionNames => Functions.AllNames;
    public bool HasSelection => Selected is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private FormulaItem? _selected;

    public string NameText
    {
        get => Selected?.Model.Name ?? string.Empty;
        set
        {
            if (Selected is null || string.IsNullOrWhiteSpace(value) || value == Selected.Model.Name)
            {
                return;
            }
            // Misma coalescencia: no ganar un deshacer cada pulsación.
            _owner.BeginEdit($"formula-name:{Selected.GetHashCode()}");
            // The old name is kept so that controls bound to it can be matched case-insensitively
            // and moved to the new name.
            string previous = Selected.Model.Name;
            // Spaces and a leading "@" are stripped, so " @Total " is stored as "Total".
            string next = value.Trim().TrimStart('@');
            Selected.Model.Name = next;
            // Los controles que ya se crearon con la fórmula por su nombre se ponen a la
            // par, o el reporte se abriría con el cuadro vacío.
            foreach (FormulaControl control in _owner.Document.Bands
                .SelectMany(b => b.Controls).OfType<FormulaControl>()!)
            {
                if (string.Equals(control.FormulaName, previous, StringComparison.OrdinalIgnoreCase))
                {
                    control.FormulaName = next;
                }
            }
            // Raises Display so the list shows the new "@" name.
            Selected.Refresh();
            _owner.MarkDirty();
        }
    }

    public string ExpressionText
    {
        get => Selected?.Model.Expression ?? string.Empty;
        set
        {
            if (Selected is null || value == Selected.Model.Expression)
            {
                return;
            }
            // The key includes the item's hash, so repeated keystrokes in one formula coalesce
            // into a single undo step, while switching formulas starts a new one.
            _owner.BeginEdit($"formula-expr:{Selected.GetHashCode()}");
            Selected.Model.Expression = value ?? string.Empty;
            _owner.MarkDirty();
            // Validation runs on every keystroke, keeping the status current.
            Validate();
        }
    }

    [ObservableProperty] private string? _validationText;
    [ObservableProperty] private bool _isValid = true;

    partial void OnSelectedChanged(FormulaItem? value)
    {
        // Both texts read through Selected, so they have to be re-raised when it changes.
        OnPropertyChanged(nameof(NameText));
        OnPropertyChanged(nameof(ExpressionText));
        Validate();
    }

    [RelayCommand]
    private void Add()
    {
        _owner.BeginEdit("formula-add");
        // Finds the first free FormulaN, case-insensitively. With "Formula1" and "formula2"
        // present, n ends at 3.
        int n = 1;
        while (_owner.Document.Formulas.Any(f => string.Equals(f.Name, $"Formula{n}", StringComparison.OrdinalIgnoreCase)))
        {
            n++;
        }
        // Starts as an empty string literal, which parses without error.
        var created = new ReportFormula { Name = $"Formula{n}", Expression = "\"\"" };
        _owner.Document.Formulas.Add(created);
        var item = new FormulaItem(created);
        Items.Add(item);
        // Selecting the new item refreshes the text boxes and validates it.
        Selected = item;
        _owner.MarkDirty();
    }

    [RelayCommand]
    private void Remove()
    {
        FormulaItem? item = Selected;
        if (item is null)
        {
            return;
        }
        _owner.BeginEdit("formula-remove");
        _owner.Document.Formulas.Remove(item.Model);
        Items.Remove(item);
        // Falls back to the first remaining item, or to null once the list is empty, which clears
        // the validation message.
        Selected = Items.FirstOrDefault();
        _owner.MarkDirty();
    }

    [RelayCommand]
    private void Validate()
    {
        // With nothing selected, there is no message and the state counts as valid.
        if (Selected is null)
        {
            ValidationText = null;
            IsValid = true;
            return;
        }
        try
        {
            Expr expr = FormulaParser.Parse(Selected.Model.Expression);
            // Las funciones propias del reporte no cuentan como desconocidas.
            (string? Name, int Line, int Column) desconocida = FormulaParser.UnknownFunctions(expr)
                .FirstOrDefault(u => !_owner.Document.CustomFunctions.Any(f => string.Equals(f.Name, u.Name, StringComparison.OrdinalIgnoreCase)));
            if (desconocida.Name != null)
            {
                // La línea/columna importa de verdad en una fórmula larga.
                ValidationText = L.F("Línea {0}, columna {1}: Función desconocida: {2}. (Las funciones propias se crean en Propiedades del reporte.)",
                    desconocida.Line, desconocida.Column, desconocida.Name);
                IsValid = false;
            }
            else
            {
                ValidationText = L.T("La fórmula es correcta.");
                IsValid = true;
            }
        }
        catch (FormulaException ex)
        {
            // Parse errors show the engine's own line, column and reason.
            ValidationText = L.F("Línea {0}, columna {1}: {2}", ex.Line, ex.Column, ex.Reason);
            IsValid = false;
        }
    }

    [RelayCommand]
    private void InsertFunction(string name)
    {
        if (Selected is not null && !string.IsNullOrEmpty(name))
        {
            // Appends at the end rather than at the cursor. For example, "Sum" turns "1+" into
            // "1+Sum()". The setter handles undo, dirty state and validation.
            ExpressionText = ExpressionText + name + "()";
            // The setter does not raise ExpressionText itself, so it is raised here to refresh the
            // bound editor.
            OnPropertyChanged(nameof(ExpressionText));
        }
    }
}

/// <summary>Elemento de la lista izquierda de fórmulas.</summary>
public class FormulaItem : ObservableObject
{
    /// <summary>
    /// The item shares the model object, so edits made through the view model show up without
    /// copying.
    /// </summary>
    public FormulaItem(ReportFormula model) => Model = model;

    public ReportFormula Model { get; }

    /// <summary>La forma en que Crystal escribe una fórmula: con el "@" delante.</summary>
    public string Display => "@" + Model.Name;

    public void Refresh() => OnPropertyChanged(nameof(Display));
}
