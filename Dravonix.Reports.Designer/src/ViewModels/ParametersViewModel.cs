/*
 * Edits a report's parameter list and defines the row view models for the designer's editable
 * lists of functions, alerts, SQL expressions and named styles. ParametersViewModel wraps each
 * document parameter in an item and exposes the selected one's settings. Every setter skips
 * unchanged input, passes the owner's BeginEdit a key built from the setting and the item's hash
 * code, writes the model, then marks the document dirty and, where parsing of the default can be
 * affected, revalidates. ReportListItem gives every row the same begin-edit, apply, notify and
 * mark-dirty sequence, plus a remove command that calls back into the list owner.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Editor for the report parameters.</summary>
public partial class ParametersViewModel : ObservableObject
{
    /// <summary>
    /// Source of the document being edited and of the BeginEdit and MarkDirty calls that every
    /// change goes through.
    /// </summary>
    private readonly MainWindowViewModel _owner;

    public ParametersViewModel(MainWindowViewModel owner)
    {
        _owner = owner;
        // Items mirrors Document.Parameters in the same order, and Add and Delete change both
        // lists, so they stay parallel.
        foreach (var parameter in owner.Document.Parameters)
            Items.Add(new ParameterItem(parameter));
        // Null when the report has no parameters; setting Selected runs OnSelectedChanged, so the
        // first validation message appears immediately.
        Selected = Items.FirstOrDefault();
    }

    public ObservableCollection<ParameterItem> Items { get; } = new();

    /// <summary>
    /// Changing the selection raises change notifications for every dependent property listed, so
    /// all bound fields reload from the newly selected model.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(NameText), nameof(TypeIndex), nameof(PromptText),
        nameof(DefaultText), nameof(AllowMultiple), nameof(IsRange), nameof(LimitToList),
        nameof(OptionsText), nameof(OptionsConnectionText), nameof(OptionsQueryText), nameof(DefaultHint))]
    private ParameterItem? _selected;

    [ObservableProperty]
    private string? _validationText;

    [ObservableProperty]
    private bool _isValid = true;

    /// <summary>
    /// Raised only by the Close command; the view decides how to close.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>The five supported parameter types, shown in their combo.</summary>
    public IReadOnlyList<string> TypeNames { get; } =
    [
        L.T("Texto"),
        L.T("Entero"),
        L.T("Decimal"),
        L.T("Fecha (yyyy-MM-dd)"),
        L.T("Sí / No")
    ];

    public bool HasSelection => Selected != null;

    /// <summary>
    /// Revalidating on each selection change keeps the message tied to the selected parameter; a
    /// null selection clears it.
    /// </summary>
    partial void OnSelectedChanged(ParameterItem? value) => Validate();

    // ---------- selected parameter properties ----------

    public string NameText
    {
        get => Selected?.Model.Name ?? string.Empty;
        set
        {
            // Whitespace is trimmed first and then leading ? and @ markers, so "  @Total " becomes
            // "Total" before SafeName runs.
            var clean = ConnectionViewModel.SafeName((value ?? string.Empty).Trim().TrimStart('?', '@'));
            if (Selected == null || clean == Selected.Model.Name) return;
            // The duplicate check is case-insensitive and skips the selected item, so "total" is
            // rejected when another parameter is "Total", but changing only the case of this
            // parameter's own name is allowed.
            if (Items.Any(i => !ReferenceEquals(i, Selected) && string.Equals(i.Model.Name, clean, StringComparison.OrdinalIgnoreCase)))
            {
                ShowError(L.F("Ya existe el parámetro «{0}».", clean));
                return;
            }
            _owner.BeginEdit("param-name:" + Selected.GetHashCode());
            Selected.Model.Name = clean;
            Selected.Refresh();
            // Refresh runs after the model changes so the item can re-read the new name.
            Changed();
        }
    }

    public int TypeIndex
    {
        // Returns -1 with no selection. TypeNames is indexed with (int)ParameterType here and in
        // Validate, so its order must follow the enum's numeric values.
        get => Selected == null ? -1 : (int)Selected.Model.Type;
        set
        {
            // Negative indexes are ignored, so a combo that reports -1 while being cleared leaves
            // the type unchanged.
            if (Selected == null || value < 0 || value == (int)Selected.Model.Type) return;
            _owner.BeginEdit("param-type:" + Selected.GetHashCode());
            Selected.Model.Type = (ParameterType)value;
            // Revalidates because a default that parsed for the old type may not parse for the new
            // one.
            Changed();
        }
    }

    public string PromptText
    {
        get => Selected?.Model.Prompt ?? string.Empty;
        set
        {
            // A null prompt is compared as empty, so clearing an unset prompt is not recorded as
            // an edit.
            if (Selected == null || value == (Selected.Model.Prompt ?? string.Empty)) return;
            _owner.BeginEdit("param-prompt:" + Selected.GetHashCode());
            Selected.Model.Prompt = string.IsNullOrWhiteSpace(value) ? null : value;
            // Only marks dirty: the prompt has no effect on default parsing.
            _owner.MarkDirty();
        }
    }

    public string DefaultText
    {
        get => Selected?.Model.DefaultValue ?? string.Empty;
        set
        {
            if (Selected == null || value == (Selected.Model.DefaultValue ?? string.Empty)) return;
            _owner.BeginEdit("param-default:" + Selected.GetHashCode());
            // Unlike the prompt, only an empty string becomes null; whitespace-only text is kept
            // and reaches ParseDefault.
            Selected.Model.DefaultValue = string.IsNullOrEmpty(value) ? null : value;
            Changed();
        }
    }

    /// <summary>Shared setter body for the three parameter flags: skip when unchanged,
    /// edit-group, apply, then revalidate and refresh the default-field hint.</summary>
    private void SetFlag(bool current, bool value, Action<ReportParameter> apply, string key)
    {
        // current is the getter's value read before the assignment, so re-setting the same flag
        // makes no edit.
        if (Selected == null || current == value) return;
        _owner.BeginEdit("param-" + key + ":" + Selected.GetHashCode());
        apply(Selected.Model);
        Changed();
        // DefaultHint depends on IsRange and AllowMultiple, and the attribute on Selected only
        // re-notifies it when the selection changes.
        OnPropertyChanged(nameof(DefaultHint));
    }

    public bool AllowMultiple
    {
        get => Selected?.Model.AllowMultiple ?? false;
        set => SetFlag(AllowMultiple, value, m => m.AllowMultiple = value, "multi");
    }

    public bool IsRange
    {
        get => Selected?.Model.IsRange ?? false;
        set => SetFlag(IsRange, value, m => m.IsRange = value, "range");
    }

    public bool LimitToList
    {
        get => Selected?.Model.LimitToList ?? false;
        set => SetFlag(LimitToList, value, m => m.LimitToList = value, "limit");
    }

    /// <summary>Hint for the default-value field, depending on multi-value / range flags.</summary>
    public string DefaultHint
    {
        get
        {
            var model = Selected?.Model;
            // IsRange is checked first, so a parameter with both flags set shows the range hint.
            if (model?.IsRange == true)
                return L.T("Valor por defecto: desde;hasta (fechas yyyy-MM-dd, decimales con punto)");
            if (model?.AllowMultiple == true)
                return L.T("Valores por defecto separados con ; (por ejemplo SV;GT)");
            return L.T("Valor por defecto (fechas yyyy-MM-dd, decimales con punto, true / false)");
        }
    }

    // ---------- predefined options (enum-like parameters) ----------

    /// <summary>Allowed values, one per line (<c>value | description</c>).</summary>
    public string OptionsText
    {
        // Each option gets its own line, with " | description" added only when a description is
        // present.
        get => Selected == null
            ? string.Empty
            : string.Join(Environment.NewLine,
                Selected.Model.Options.Select(o => string.IsNullOrEmpty(o.Description) ? o.Value : o.Value + " | " + o.Description));
        set
        {
            // Compared with the getter's formatted text, so writing back exactly what was
            // displayed makes no edit.
            if (Selected == null || value == OptionsText) return;
            _owner.BeginEdit("param-options:" + Selected.GetHashCode());
            // Splitting on '\n' and trimming '\r' accepts both line-ending styles; blank lines are
            // dropped.
            Selected.Model.Options = (value ?? string.Empty).Split('\n')
                .Select(line => line.Trim('\r', ' '))
                .Where(line => line.Length > 0)
                .Select(line =>
                {
                    // Only the first bar splits: "SV | El Salvador | x" gives Value "SV" and
                    // Description "El Salvador | x"; a line with no bar becomes a Value only.
                    var sep = line.IndexOf('|');
                    return sep < 0
                        ? new ParameterOption { Value = line }
                        : new ParameterOption
                        {
                            Value = line[..sep].Trim(),
                            Description = line[(sep + 1)..].Trim()
                        };
                })
                .ToList();
            // Options do not affect default parsing, so no revalidation follows.
            _owner.MarkDirty();
        }
    }

    /// <summary>Connection names plus "(none)", for the options-source combo.</summary>
    public IReadOnlyList<string> ConnectionNames => new List<string> { "(ninguna)" }
        .Concat(_owner.Document.Connections.Select(c => c.Name)).ToList();

    public string OptionsConnectionText
    {
        get => Selected?.Model.OptionsConnection ?? "(ninguna)";
        set
        {
            // The "(ninguna)" entry and null both mean no connection and are stored as null; the
            // getter maps null back to "(ninguna)" for the combo.
            var normalized = value == null || value == "(ninguna)" ? null : value;
            if (Selected == null || normalized == Selected.Model.OptionsConnection) return;
            _owner.BeginEdit("param-optconn:" + Selected.GetHashCode());
            Selected.Model.OptionsConnection = normalized;
            _owner.MarkDirty();
        }
    }

    public string OptionsQueryText
    {
        get => Selected?.Model.OptionsQuery ?? string.Empty;
        set
        {
            // Blank queries are stored as null and others are trimmed, and the comparison uses
            // this normalized text, so adding surrounding spaces makes no edit.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (Selected == null || normalized == Selected.Model.OptionsQuery) return;
            _owner.BeginEdit("param-optquery:" + Selected.GetHashCode());
            Selected.Model.OptionsQuery = normalized;
            _owner.MarkDirty();
        }
    }

    // ---------- commands ----------

    [RelayCommand]
    private void Add()
    {
        // Picks the lowest free number, checked case-insensitively: with Param1 and Param2 present
        // the result is Param3; with only Param2 present it is Param1.
        int n = 1;
        while (Items.Any(i => string.Equals(i.Model.Name, "Param" + n, StringComparison.OrdinalIgnoreCase))) n++;
        // A fresh Guid makes each add its own edit group, never merged with an earlier one.
        _owner.BeginEdit("param-add:" + Guid.NewGuid());
        var model = new ReportParameter { Name = "Param" + n, Type = ParameterType.String, Prompt = "Valor de Param" + n };
        _owner.Document.Parameters.Add(model);
        var item = new ParameterItem(model);
        Items.Add(item);
        // Selecting the new item validates it, as on any selection change.
        Selected = item;
        _owner.MarkDirty();
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        _owner.BeginEdit("param-del:" + Guid.NewGuid());
        _owner.Document.Parameters.Remove(Selected.Model);
        // The position is read before removal so a neighbour can be selected afterwards.
        var index = Items.IndexOf(Selected);
        Items.Remove(Selected);
        // Selects the item now at the same position or, if the last one was removed, the new last:
        // deleting index 2 of 3 selects index 1.
        Selected = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
        _owner.MarkDirty();
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Used by edits that can change whether the default value parses.
    /// </summary>
    private void Changed()
    {
        _owner.MarkDirty();
        Validate();
    }

    /// <summary>The only required piece on this page is a coherent default value: name
    /// conflicts and type mismatches are caught as the user types.</summary>
    private void Validate()
    {
        // With no selection there is nothing to check, so the message is cleared and the page
        // counts as valid.
        if (Selected == null) { ValidationText = null; IsValid = true; return; }

        var parsed = ParameterValues.ParseDefault(Selected.Model);
        // List and range results are normalized and formatted before display.
        if (parsed is System.Collections.IList or RangeValue)
        {
            ValidationText = L.F("Valor por defecto válido: {0}", ValueFormatter.ToText(ValueFormatter.Normalize(parsed)));
            IsValid = true;
            return;
        }
        if (parsed == null)
        {
            ValidationText = L.T("Sin valor por defecto: tu aplicación lo asigna con SetParameter.");
            IsValid = true; // a missing default is allowed: the host supplies the value
            return;
        }
        // A string result for a non-string type is treated as a default that did not match the
        // type.
        if (parsed is string && Selected.Model.Type != ParameterType.String)
        {
            ShowError(L.F("«{0}» no es un valor válido para el tipo {1}.", parsed, TypeNames[(int)Selected.Model.Type]));
            return;
        }
        ValidationText = L.F("Valor por defecto válido: {0}", parsed);
        IsValid = true;
    }

    /// <summary>
    /// Also used by NameText for duplicate names; the message remains until the next Validate call.
    /// </summary>
    private void ShowError(string message)
    {
        ValidationText = message;
        IsValid = false;
    }
}

/// <summary>Base for the items of the designer's editable lists, with a remove command.</summary>
public abstract partial class ReportListItem : ObservableObject
{
    /// <summary>
    /// remove is supplied by the list that owns the row.
    /// </summary>
    protected ReportListItem(MainWindowViewModel owner, Action<ReportListItem> remove)
    {
        Owner = owner;
        _removeAction = remove;
    }

    protected MainWindowViewModel Owner { get; }

    private readonly Action<ReportListItem> _removeAction;

    /// <summary>Common body of the designer setters that live on this model: group the
    /// change with its keystrokes (one undo step), notify the property and mark the
    /// document dirty. <paramref name="property"/> must be the calling setter's own name.</summary>
    protected void Change(string key, string property, Action apply)
    {
        // Prefix, item hash and property together give one key per row and field, so repeated
        // edits of one field share a key while other fields or rows get their own.
        Owner.BeginEdit(key + ":" + GetHashCode() + ":" + property); // per item + property
        apply();
        // Notifies after apply so bindings read the new value.
        OnPropertyChanged(property);
        Owner.MarkDirty();
    }

    [RelayCommand]
    private void Remove() => _removeAction(this);
}

/// <summary>A report function in the editable list (own name and body text).</summary>
public sealed class CustomFunctionViewModel : ReportListItem
{
    public CustomFunctionViewModel(MainWindowViewModel owner, CustomFunction model, Action<ReportListItem> remove)
        : base(owner, remove)
    {
        Model = model;
    }

    public CustomFunction Model { get; }

    public string NameText
    {
        get => Model.Name;
        set
        {
            // Keeps only letters, digits and underscores, so "my fn!" becomes "myfn"; input with
            // none of these is ignored.
            var clean = new string((value ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            if (clean.Length > 0 && clean != Model.Name)
                Change("fn", nameof(NameText), () => Model.Name = clean);
        }
    }

    /// <summary>Comma-separated parameter names.</summary>
    public string ParametersText
    {
        get => Model.Parameters;
        set
        {
            // Null is compared and stored as empty text.
            if ((value ?? string.Empty) != Model.Parameters)
                Change("fn", nameof(ParametersText), () => Model.Parameters = value ?? string.Empty);
        }
    }

    public string BodyText
    {
        get => Model.Body;
        set
        {
            if ((value ?? string.Empty) != Model.Body)
                Change("fn", nameof(BodyText), () => Model.Body = value ?? string.Empty);
        }
    }
}

/// <summary>A data alert in the editable list.</summary>
public sealed class AlertViewModel : ReportListItem
{
    public AlertViewModel(MainWindowViewModel owner, ReportAlert model, Action<ReportListItem> remove)
        : base(owner, remove)
    {
        Model = model;
    }

    /// <summary>The underlying <see cref="ReportAlert"/> model, edited in place.</summary>
    public ReportAlert Model { get; }

    public string NameText
    {
        get => Model.Name;
        set
        {
            // Whitespace-only names are ignored, and comparison uses the trimmed text, so adding
            // surrounding spaces makes no edit.
            if (string.IsNullOrWhiteSpace(value) || value.Trim() == Model.Name) return;
            Change("alert", nameof(NameText), () => Model.Name = value.Trim());
        }
    }

    public string ConditionText
    {
        get => Model.Condition;
        set
        {
            if ((value ?? string.Empty) != Model.Condition)
                Change("alert", nameof(ConditionText), () => Model.Condition = value ?? string.Empty);
        }
    }

    public string MessageText
    {
        get => Model.Message ?? string.Empty;
        set
        {
            // Whitespace-only messages are stored as null, which the getter shows as empty.
            var text = string.IsNullOrWhiteSpace(value) ? null : value;
            if (text != Model.Message)
                Change("alert", nameof(MessageText), () => Model.Message = text);
        }
    }

    public bool Enabled
    {
        get => Model.Enabled;
        set
        {
            if (value != Model.Enabled)
                Change("alert", nameof(Enabled), () => Model.Enabled = value);
        }
    }
}

/// <summary>A custom SQL expression in the editable list (its own name and SQL text),
/// mirrored in its data source's field list.</summary>
public sealed class SqlExpressionViewModel : ReportListItem
{
    private readonly ReportDataSourceDef _source;

    public SqlExpressionViewModel(MainWindowViewModel owner, ReportDataSourceDef source, SqlExpressionDef model,
        Action<ReportListItem> remove)
        : base(owner, remove)
    {
        _source = source;
        Model = model;
    }

    public SqlExpressionDef Model { get; }

    public string NameText
    {
        get => Model.Name;
        set
        {
            // SafeName-style cleanup so the result is always a usable field name.
            var clean = new string((value ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            // Rejects any name already in the source's Fields (case-sensitive), including other
            // fields, so an expression cannot take a column's name.
            if (clean.Length == 0 || clean == Model.Name || _source.Fields.Any(f => f.Name == clean)) return;
            Change("sqlexpr", nameof(NameText), () =>
            {
                // Keep the source in sync: bindings use the expression's name.
                _source.Fields.RemoveAll(f => f.Name == Model.Name);
                Model.Name = clean;
                _source.Fields.Add(new ReportFieldDef { Name = clean, Type = "Object" });
            });
        }
    }

    public string ExpressionText
    {
        get => Model.Expression;
        set
        {
            // Null is compared and stored as empty text.
            if ((value ?? string.Empty) != Model.Expression)
                Change("sqlexpr", nameof(ExpressionText), () => Model.Expression = value ?? string.Empty);
        }
    }
}

/// <summary>A named report style in the editable list: the reusable named style,
/// applicable to any selection.</summary>
public sealed partial class NamedStyleViewModel : ReportListItem
{
    public NamedStyleViewModel(MainWindowViewModel owner, NamedStyle model, Action<ReportListItem> remove)
        : base(owner, remove)
    {
        Model = model;
    }

    public NamedStyle Model { get; }

    public string NameText
    {
        get => Model.Name;
        set
        {
            var name = (value ?? string.Empty).Trim();
            // The duplicate check is case-insensitive and includes this style, so a change that
            // alters only the case of its own name is ignored.
            if (name.Length == 0 || name == Model.Name ||
                Owner.Document.Styles.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                return;
            // Captured before Change because the apply action overwrites Model.Name.
            var old = Model.Name;
            Change("style", nameof(NameText), () =>
            {
                Model.Name = name;
                // Runs inside the same apply action, so it falls in the same edit group as the
                // rename.
                Owner.RenameStyleReferences(old, name);
            });
        }
    }

    /// <summary>Typographic summary shown in the list.</summary>
    public string Summary
    {
        get
        {
            var s = Model.Style;
            // "0.#" prints 12 as "12" and 10.5 as "10.5"; parts are joined with " · ".
            var parts = new List<string> { s.FontFamily, s.FontSizePt.ToString("0.#") + " pt" };
            if (s.Bold) parts.Add("negrita");
            if (s.Italic) parts.Add("cursiva");
            parts.Add(s.Color);
            if (s.Background != null) parts.Add("fondo " + s.Background);
            return string.Join(" · ", parts);
        }
    }

    [RelayCommand]
    private void ApplyToSelection() => Owner.ApplyNamedStyle(Model);

    [RelayCommand]
    private void UpdateFromSelection()
    {
        Owner.UpdateNamedStyleFromSelection(Model);
        // Updating from the selection can change the style's values, so the list text is
        // refreshed.
        OnPropertyChanged(nameof(Summary));
    }
}
