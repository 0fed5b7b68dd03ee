/*
 * Exposes one running-total definition to editing controls and writes each accepted value straight
 * into the shared RunningTotalDef. Every setter normalizes its input and returns early when
 * nothing would change. Otherwise it goes through Change, so the owner's BeginEdit always comes
 * before the mutation and MarkDirty comes after the notifications. The Evaluate and Reset modes
 * decide which model field the single detail text edits, so changing a mode also refreshes the
 * detail, hint and visibility properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Un total acumulado: su definición y los controles para editarla. La fórmula usa el
/// nombre como <c>{#Nombre}</c>.
/// </summary>
public partial class RunningTotalViewModel : ObservableObject
{
    private readonly MainWindowViewModel _owner;

    public RunningTotalViewModel(MainWindowViewModel owner, RunningTotalDef model)
    {
        _owner = owner;
        Model = model;
    }

    public RunningTotalDef Model { get; }

    /// <summary>
    /// At least one property name is required because the edit key uses the first one. The key
    /// joins this instance's hash code with that name, so each property of each row gets its own
    /// key.
    /// </summary>
    private void Change(Action apply, params string[] properties)
    {
        _owner.BeginEdit($"running:{GetHashCode()}:{properties[0]}");
        apply();
        foreach (var property in properties)
        {
            OnPropertyChanged(property);
        }
        _owner.MarkDirty();
    }

    public string NameText
    {
        get => Model.Name;
        // Example: " #Total Ventas " trims to "#Total Ventas", then loses the leading hash and the
        // space, and is stored as TotalVentas. Input with no letters, digits or underscores is
        // ignored and the old name is kept.
        set
        {
            // Solo identificadores: el nombre aparece en fórmulas como {#Nombre}.
            var name = new string((value ?? string.Empty).Trim().TrimStart('#')
                .Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            if (name.Length > 0 && name != Model.Name)
            {
                // Usage is raised too because its text is built from the name.
                Change(() => Model.Name = name, nameof(NameText), nameof(Usage));
            }
        }
    }

    public string Usage => L.F("En fórmulas: {{#{0}}}", Model.Name);

    public string FieldText
    {
        get => Model.Field;
        set
        {
            var field = (value ?? string.Empty).Trim();
            if (field != Model.Field)
            {
                Change(() => Model.Field = field, nameof(FieldText));
            }
        }
    }

    public int SummaryIndex
    {
        get => (int)Model.Summary;
        set
        {
            // Negative values, such as a cleared selection, are rejected by the check below rather
            // than clamped to 0. Values above 5 become 5.
            var summary = (RunningSummary)Math.Clamp(value, 0, 5);
            if (value >= 0 && summary != Model.Summary)
            {
                Change(() => Model.Summary = summary, nameof(SummaryIndex));
            }
        }
    }

    public int EvaluateIndex
    {
        get => (int)Model.Evaluate;
        set
        {
            // The upper bound is Formula's numeric value, so any larger index selects Formula.
            var evaluate = (RunningEvaluate)Math.Clamp(value, 0, (int)RunningEvaluate.Formula);
            if (value >= 0 && evaluate != Model.Evaluate)
            {
                Change(() => Model.Evaluate = evaluate, nameof(EvaluateIndex), nameof(HasEvaluateDetail),
                    nameof(EvaluateDetail), nameof(EvaluateHint));
            }
        }
    }

    public bool HasEvaluateDetail => Model.Evaluate != RunningEvaluate.Always;
    public string EvaluateHint => Model.Evaluate == RunningEvaluate.Formula
        ? "ƒ {Venta.Tipo} = \"Contado\""
        : "Venta.Factura";

    public string EvaluateDetail
    {
        get => Model.Evaluate == RunningEvaluate.Formula
            ? Model.EvaluateFormula ?? string.Empty
            : Model.EvaluateField ?? string.Empty;
        set
        {
            var text = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Blank input is stored as null, and the comparison is against whichever property the
            // current mode edits.
            var current = Model.Evaluate == RunningEvaluate.Formula ? Model.EvaluateFormula : Model.EvaluateField;
            if (text != current)
            {
                Change(() =>
                {
                    if (Model.Evaluate == RunningEvaluate.Formula)
                    {
                        Model.EvaluateFormula = text;
                    }
                    else
                    {
                        Model.EvaluateField = text;
                    }
                }, nameof(EvaluateDetail));
            }
        }
    }

    public int ResetIndex
    {
        get => (int)Model.Reset;
        set
        {
            // Negative values are ignored, and anything above 3 becomes 3.
            var reset = (RunningReset)Math.Clamp(value, 0, 3);
            if (value >= 0 && reset != Model.Reset)
            {
                Change(() => Model.Reset = reset, nameof(ResetIndex), nameof(HasResetDetail),
                    nameof(ResetDetail), nameof(ResetHint));
            }
        }
    }

    public bool HasResetDetail => Model.Reset != RunningReset.Never;
    public string ResetHint => Model.Reset switch
    {
        RunningReset.Group => L.T("Nivel del grupo: 1 = el de afuera"),
        RunningReset.OnChangeOfFormula => "ƒ {Venta.Mes} = 1",
        _ => "Venta.Cliente",
    };

    public string ResetDetail
    {
        get => Model.Reset switch
        {
            RunningReset.Group => Model.ResetGroupLevel.ToString(System.Globalization.CultureInfo.CurrentCulture),
            RunningReset.OnChangeOfFormula => Model.ResetFormula ?? string.Empty,
            RunningReset.OnChangeOfField => Model.ResetField ?? string.Empty,
            _ => string.Empty,
        };
        set
        {
            var text = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // This compares against the displayed value, so null input and an empty current detail
            // count as equal. In Never mode the detail is always empty, so blank input ends here.
            if (text == ResetDetail || (text is null && ResetDetail.Length == 0))
            {
                return;
            }
            Change(() =>
            {
                switch (Model.Reset)
                {
                    case RunningReset.Group:
                        // A level that is not a whole number of at least 1 leaves ResetGroupLevel
                        // unchanged. The ResetDetail notification then makes the bound text read
                        // the stored level again, formatted in the current culture that the parse
                        // also uses.
                        if (int.TryParse(text, out var level) && level >= 1)
                        {
                            Model.ResetGroupLevel = level;
                        }
                        break;
                    case RunningReset.OnChangeOfFormula:
                        Model.ResetFormula = text;
                        break;
                    case RunningReset.OnChangeOfField:
                        Model.ResetField = text;
                        break;
                }
            }, nameof(ResetDetail));
        }
    }

    /// <summary>
    /// Removal and insertion are left to the owner, which receives this row.
    /// </summary>
    [RelayCommand]
    private void Remove() => _owner.RemoveRunningTotal(this);

    [RelayCommand]
    private void InsertIntoReport() => _owner.InsertRunningTotal(this);
}
