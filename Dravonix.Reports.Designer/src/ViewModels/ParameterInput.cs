using System.Collections.ObjectModel;
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Lo que el usuario escribe o elige para un parámetro.</summary>
public partial class ParameterInput : ObservableObject
{
    /// <summary>
    /// _loading is true while the form is being filled or a list is being replaced. During that
    /// time edits still clear the error, but the owner is not told, so no dependent lists are
    /// reloaded.
    /// </summary>
    private readonly ParameterPromptViewModel _owner;
    private bool _loading;

    // <param name="owner">Dueño.</param>
    public ParameterInput(ParameterPromptViewModel owner, ReportParameter model, object? initial)
    {
        _owner = owner;
        Model = model;
        _loading = true;
        foreach (var option in model.Options)
        {
            // Option values are parsed without a culture, while typed text is read in the report's
            // culture.
            object? value = Engine.ParameterValues.Parse(model.Type, option.Value);
            Choices.Add(new ParameterChoice(
                this, value, string.IsNullOrEmpty(option.Description) ? option.Value : option.Value + " — " + option.Description));
        }

        // This runs before _loading is reset, so the initial value does not reload dependent
        // lists. Those lists are loaded later by LoadAsync.
        Set(initial);
        _loading = false;
    }

    /// <summary>El parámetro.</summary>
    public ReportParameter Model { get; }

    /// <summary>Etiqueta a mostrar.</summary>
    public string Label =>
        !string.IsNullOrWhiteSpace(Model.Prompt) ? Model.Prompt! : Model.Name;

    /// <summary>Nombre en la fórmula.</summary>
    public string NameHint => "{?" + Model.Name + "}";

    // Idioma del informe para mostrar y leer los valores.
    private static System.Globalization.CultureInfo Culture => ValueFormatter.DefaultCulture;

    /// <summary>Las opciones del parámetro.</summary>
    public ObservableCollection<ParameterChoice> Choices { get; } = new();

    /// <summary>Si es un rango.</summary>
    public bool IsRange => Model.IsRange;

    /// <summary>Si admite varios valores.</summary>
    public bool IsMulti => Model.AllowMultiple && !Model.IsRange;

    /// <summary>Si es un sí/no.</summary>
    public bool IsBoolean => !IsRange && !IsMulti && Model.Type == ParameterType.Boolean;

    /// <summary>Si es un único valor.</summary>
    public bool IsSingle => !IsRange && !IsMulti && !IsBoolean;

    /// <summary>Si hay valores para elegir.</summary>
    public bool HasChoices => Choices.Count > 0;

    /// <summary><c>true</c> si además de la lista se admite escribir otro valor.
    /// Con la lista cerrada no hay dónde escribir.</summary>
    public bool AllowsFreeText => !Model.LimitToList || !HasChoices;

    /// <summary>Único que se elige de una lista.</summary>
    public bool ShowSingleChoices => IsSingle && HasChoices;

    /// <summary>Único de texto libre (o con lista abierta).</summary>
    public bool ShowSingleText => IsSingle && AllowsFreeText;

    /// <summary>Varios que se marcan en la lista.</summary>
    public bool ShowMultiChoices => IsMulti && HasChoices;

    /// <summary>Varios de texto libre.</summary>
    public bool ShowMultiText => IsMulti && AllowsFreeText;

    /// <summary>Indicación de qué se escribe.</summary>
    public string TextHint => Model.Type switch
    {
        ParameterType.Number or ParameterType.Currency => IsMulti ? "1; 2; 3" : "0",
        ParameterType.Date =>
            IsMulti ? "dd/MM/yyyy; dd/MM/yyyy" : "dd/MM/yyyy",
        _ => IsMulti
            ? (HasChoices ? L.T("Otros valores, separados con ;") : L.T("Valores separados con ;"))
            : (HasChoices ? "u otro valor" : string.Empty),
    };

    /// <summary>Aviso para recalcular listas dependientes.</summary>
    public void NotifyChanged()
    {
        // Any edit clears the message left by the last Accept or by a failed load.
        Error = null;
        if (!_loading)
        {
            _owner.OnInputChanged(this);
        }
    }

    // Cada cambio de lo escrito o elegido avisa.
    partial void OnTextChanged(string value) => NotifyChanged();

    partial void OnFromTextChanged(string value) => NotifyChanged();

    partial void OnToTextChanged(string value) => NotifyChanged();

    partial void OnSelectedChoiceChanged(ParameterChoice? value) => NotifyChanged();

    // Cómo se muestra un valor en el cuadro de texto, en el idioma del informe.
    private static string Show(object? value) =>
        ValueFormatter.ToText(ValueFormatter.Normalize(value), culture: Culture);

    /// <summary>Carga un valor inicial en el cuadro.</summary>
    private void Set(object? value)
    {
        value = ValueFormatter.Normalize(value);
        // Cases are tried in order. A range fills both boxes, and a list counts as a list only for
        // multi inputs. Anything else goes to the list or to the text box.
        switch (value)
        {
            case RangeValue range:
                FromText = Show(range.From);
                ToText = Show(range.To);
                break;
            // Values found among the choices are ticked and the rest go to Text joined with "; ",
            // which GetValue splits again. With choices 1 and 2, the list [1, 5] ticks 1 and
            // leaves "5".
            case List<object> list when IsMulti:
                var unmatched = new List<string>();
                foreach (object? item in list)
                {
                    ParameterChoice? match = Choices.FirstOrDefault(
                        c => Evaluator.Compare(c.Value, item, Culture) == 0);
                    if (match is not null)
                    {
                        match.IsChecked = true;
                    }
                    else
                    {
                        unmatched.Add(Show(item));
                    }
                }

                Text = string.Join("; ", unmatched);
                break;
            case bool flag:
                BoolValue = flag;
                break;
            case null:
                break;
            default:
                ParameterChoice? choice = Choices.FirstOrDefault(
                    c => Evaluator.Compare(c.Value, value, Culture) == 0);
                // Only a single input selects from the list. For other kinds, and for values not
                // in the list, the value is shown as text.
                if (choice is not null && IsSingle)
                {
                    SelectedChoice = choice;
                }
                else
                {
                    Text = Show(value);
                }

                break;
        }
    }

    /// <summary>Lee lo escrito como el valor que recibirá el parámetro.</summary>
    public object? GetValue()
    {
        // Bad input throws FormatException, and callers catch only that type.
        if (IsRange)
        {
            object? from = Engine.ParameterValues.ParseInput(Model.Type, FromText, Culture);
            object? to = Engine.ParameterValues.ParseInput(Model.Type, ToText, Culture);
            // The order is checked only when both ends are present, so a missing end passes. From
            // 10 to 5 fails.
            if (from is not null && to is not null && Evaluator.Compare(from, to, Culture) > 0)
            {
                throw new FormatException(L.T("El «desde» es mayor que el «hasta»."));
            }

            return new RangeValue(from, to, IncludeFrom: true, IncludeTo: true);
        }

        if (IsBoolean)
        {
            return BoolValue;
        }

        if (IsMulti)
        {
            // Ticked choices come first, then the typed parts, and duplicates are kept.
            var many = new List<object?>();
            foreach (ParameterChoice choice in Choices.Where(c => c.IsChecked))
            {
                many.Add(choice.Value);
            }

            // Empty parts are dropped and the rest are trimmed, so " 1;; 2 " gives two values.
            foreach (string part in Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                many.Add(Engine.ParameterValues.ParseInput(Model.Type, part, Culture));
            }

            CheckList(many);
            return many;
        }

        // Typed text takes priority over the list selection.
        object? single = !string.IsNullOrWhiteSpace(Text)
            ? Engine.ParameterValues.ParseInput(Model.Type, Text, Culture)
            : SelectedChoice?.Value;
        CheckList(new[] { single });
        return single;
    }

    // Con la lista cerrada, solo se aceptan valores de ella.
    private void CheckList(IEnumerable<object?> values)
    {
        // An open list, or one that is still empty, accepts any value.
        if (!Model.LimitToList || !HasChoices)
        {
            return;
        }

        // Nulls are skipped, so an empty answer passes even a closed list.
        foreach (object? value in values.Where(v => v is not null))
        {
            if (!Choices.Any(c => Evaluator.Compare(c.Value, value, Culture) == 0))
            {
                throw new FormatException(L.F("«{0}» no está en la lista.", Show(value)));
            }
        }
    }

    /// <summary>Sustituye las opciones (vienen del informe o de una consulta), conservando lo elegido.</summary>
    public void ReplaceChoices(IEnumerable<(object? Value, string Text)> items)
    {
        // Ticks and the selection are read before Clear, which drops the choice objects. They are
        // restored by value after the rebuild.
        var checkedValues = Choices.Where(c => c.IsChecked).Select(c => c.Value).ToList();
        bool WasChecked(object? value) => checkedValues.Any(v => Evaluator.Compare(v, value, Culture) == 0);
        object? selected = SelectedChoice?.Value;
        // This keeps the restored selection from setting off dependent reloads again.
        _loading = true;
        Choices.Clear();
        // The report's own options always come first, then the query rows.
        foreach (ParameterOption option in Model.Options)
        {
            object? optionValue = Engine.ParameterValues.Parse(Model.Type, option.Value);
            Choices.Add(new ParameterChoice(
                this,
                optionValue,
                string.IsNullOrEmpty(option.Description) ? option.Value : option.Value + " — " + option.Description)
            {
                IsChecked = WasChecked(optionValue),
            });
        }

        foreach ((object? value, string text) in items)
        {
            var choice = new ParameterChoice(this, value, text)
            {
                IsChecked = WasChecked(value),
            };
            Choices.Add(choice);
        }

        // This is null when nothing was selected or when the old value is no longer in the list.
        SelectedChoice = Choices.FirstOrDefault(c => selected is not null && Evaluator.Compare(c.Value, selected, Culture) == 0);
        // A value set before the list arrived went to Text (see Set); once the list has it, it is
        // the selection, as Set would have made it, so a later pick from the list is not overridden.
        if (SelectedChoice is null && IsSingle && Choices.FirstOrDefault(c => Show(c.Value) == Text.Trim()) is { } preset)
        {
            SelectedChoice = preset;
            Text = string.Empty;
        }

        _loading = false;

        // Avisa de los cambios de propiedades derivadas: un parámetro con listas
        // dependientes arranca con su lista vacía y sus opciones cambian *después*
        // de mostrarse, porque dependen de lo que se elija en el primero.
        OnPropertyChanged(nameof(HasChoices));
        OnPropertyChanged(nameof(AllowsFreeText));
        OnPropertyChanged(nameof(ShowSingleChoices));
        OnPropertyChanged(nameof(ShowSingleText));
        OnPropertyChanged(nameof(ShowMultiChoices));
        OnPropertyChanged(nameof(ShowMultiText));
        OnPropertyChanged(nameof(TextHint));
    }

    /// <summary>Texto que se ha escrito.</summary>
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>Principio del rango.</summary>
    [ObservableProperty]
    private string _fromText = string.Empty;

    /// <summary>Fin del rango.</summary>
    [ObservableProperty]
    private string _toText = string.Empty;

    /// <summary>Cuando el parámetro lo es.</summary>
    [ObservableProperty]
    private bool _boolValue;

    /// <summary>Valor elegido de la lista.</summary>
    [ObservableProperty]
    private ParameterChoice? _selectedChoice;

    /// <summary>Error, si lo hay.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>Ocupado.</summary>
    [ObservableProperty]
    private bool _isLoading;
}
