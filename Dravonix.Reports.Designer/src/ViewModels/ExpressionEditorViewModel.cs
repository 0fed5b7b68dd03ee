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
/// El Formula Editor: para escribir <b>cualquier</b> fórmula con ayuda, no solo las del
/// nivel del reporte.
///
/// <para>Los campos, fórmulas, parámetros y totales se eligen de la lista en vez de teclear
/// <c>{</c>, <c>@</c>, <c>?</c> o <c>#</c>: se visualiza el nombre (<c>Clientes.Nombre</c>)
/// y se inserta la referencia completa (<c>{Clientes.Nombre}</c>).</para>
///
/// <para>La validación usa el parser real del motor.</para>
/// </summary>
public partial class ExpressionEditorViewModel : ObservableObject
{
    /// <summary>
    /// Items are added group by group in this fixed order. Visible keeps that order after
    /// filtering.
    /// </summary>
    public ExpressionEditorViewModel(ReportDocument document, string title, string expression)
    {
        Title = title;
        _expression = expression ?? string.Empty;

        foreach (ReportDataSourceDef ds in document.DataSources)
            foreach (ReportFieldDef f in ds.Fields)
                Items.Add(new ExpressionItem(L.T("Campos"), $"{{{ds.Name}.{f.Name}}}", $"{ds.Name}.{f.Name}  ({f.Type})"));

        foreach (ReportFormula f in document.Formulas)
            Items.Add(new ExpressionItem(L.T("Fórmulas"), "{@" + f.Name + "}", "@" + f.Name));

        foreach (ReportParameter p in document.Parameters)
            Items.Add(new ExpressionItem(L.T("Parámetros"), "{?" + p.Name + "}", "?" + p.Name));

        foreach (RunningTotalDef t in document.RunningTotals)
            Items.Add(new ExpressionItem(L.T("Totales acumulados"), "{#" + t.Name + "}", "#" + t.Name));

        // Funciones propias del reporte: se llaman por su nombre, igual que las del lenguaje.
        foreach (CustomFunction cf in document.CustomFunctions)
        {
            Items.Add(new ExpressionItem(L.T("Funciones propias"), cf.Name + "()", cf.Name + "(" + cf.Parameters + ")"));
            _customFunctions.Add(cf.Name);
        }

        // Niladic functions are inserted without parentheses. All others get an empty "()".
        foreach (string n in Functions.AllNames)
            Items.Add(new ExpressionItem(L.T("Funciones"), Functions.IsNiladic(n) ? n : n + "()", n));

        // The operator templates keep their spaces so the user fills in the gaps. Trim only drops
        // the outer spaces in Display, so "If  Then  Else" keeps its inner ones.
        foreach (string op in new[] { "And", "Or", "Not", "If  Then  Else ", "IIf(, , )", "In", "Like", "&", "=", "<>", ">=", "<=" })
            Items.Add(new ExpressionItem(L.T("Operadores"), op, op.Trim()));

        // Visible stays empty until the first filter pass.
        ApplyFilter();
    }

    /// <summary>Las funciones propias del reporte, que Validate no cuenta como desconocidas.</summary>
    private readonly HashSet<string> _customFunctions = new(StringComparer.OrdinalIgnoreCase);

    public List<ExpressionItem> Items { get; } = new();
    public ObservableCollection<ExpressionItem> Visible { get; } = new();

    [ObservableProperty] private string _expression;
    [ObservableProperty] private string _filter = string.Empty;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _statusIsError;

    public string Title { get; }

    /// <summary>El texto aceptado. <c>null</c> si se canceló.</summary>
    public string? Result { get; private set; }

    /// <summary>Lo pide la vista: cerrar el diálogo.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Insertar en el cuadro de edición, donde está el cursor.</summary>
    public event EventHandler<string>? InsertRequested;

    partial void OnFilterChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        Visible.Clear();
        string f = Filter.Trim();
        // An empty or blank filter shows everything. Otherwise Display or Group must contain it,
        // ignoring case under the current culture. At most 600 items are shown.
        foreach (ExpressionItem i in Items.Where(i => f.Length == 0
                || i.Display.Contains(f, StringComparison.CurrentCultureIgnoreCase)
                || i.Group.Contains(f, StringComparison.CurrentCultureIgnoreCase)).Take(600))
            Visible.Add(i);
    }

    public void Insert(ExpressionItem? item)
    {
        // The full reference in Text is inserted, not the shorter Display.
        if (item is not null) InsertRequested?.Invoke(this, item.Text);
    }

    [RelayCommand]
    private void Validate()
    {
        // A blank expression is reported as a plain notice, not an error.
        if (string.IsNullOrWhiteSpace(Expression)) { StatusIsError = false; Status = L.T("Vacío: la opción queda sin fórmula."); return; }
        try
        {
            Expr expr = FormulaParser.Parse(Expression);
            var unknown = FormulaParser.UnknownFunctions(expr).Where(u => !_customFunctions.Contains(u.Name)).ToList();
            StatusIsError = unknown.Count > 0;
            // Only the first unknown function is named, with its position.
            Status = unknown.Count > 0
                ? L.F("Función desconocida: {0} (línea {1}, columna {2}).", unknown[0].Name, unknown[0].Line, unknown[0].Column)
                : L.T("La fórmula es correcta.");
        }
        catch (FormulaException ex) { StatusIsError = true; Status = ex.Message; }
    }

    [RelayCommand]
    private void Accept()
    {
        // Result is set only here, so a cancelled dialog leaves it null. Accept does not run
        // Validate first.
        Result = Expression;
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}

public sealed record ExpressionItem(string Group, string Text, string Display);
