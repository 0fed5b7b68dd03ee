/*
 * Exposes report-level settings to the properties panel and keeps Document and the view-model
 * collections in step. Each property setter normalizes its input and ignores changes that leave
 * the value as it was. It then calls BeginEdit with a key, writes Document and calls MarkDirty.
 * List operations call PushUndo before changing anything and then update both the Document list
 * and its matching observable collection. The Rebuild methods recreate those collections from
 * Document. Adding or removing a running total calls RebuildExplorer instead of touching
 * RunningTotals directly.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel
{

    /// <summary>Muestra el panel de propiedades.</summary>
    public void ShowPropertiesPanel() => IsPropertiesOpen = true;

    /// <summary>Selecciona el informe completo (propiedades de nivel superior).</summary>
    [RelayCommand]
    public void SelectReport()
    {
        // Clears the selection flag on every band and control, so nothing stays highlighted while
        // the report itself is selected.
        foreach (var band in Bands)
        {
            band.IsSelected = false;
            foreach (var control in band.Controls)
            {
                control.IsSelected = false;
            }
        }
        Selected = null;
        SelectedBand = null;
        UpdateRulerMarks();
        _lastEditKey = null;
        NotifySelectionChanged();
        RefreshReportProperties();
        // The outline follows to its root, which stands for the report.
        SyncReportTreeSelection();
    }

    public string ReportNameText
    {
        get => Document.Name;
        set
        {
            // Input is trimmed, and blank or unchanged names are ignored, so the report name can
            // never be emptied; "  Ventas " is stored as "Ventas".
            var name = (value ?? string.Empty).Trim();
            if (name.Length > 0 && name != Document.Name)
            {
                BeginEdit("report:name");
                Document.Name = name;
                MarkDirty();
                // DocumentName and WindowTitle are refreshed here because they follow
                // Document.Name.
                OnPropertyChanged(nameof(DocumentName));
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
    }

    public string WatermarkText
    {
        get => Document.Page.Watermark ?? string.Empty;
        set
        {
            // Whitespace-only input is stored as null, and the getter turns null back into an
            // empty string; unlike the formulas, the text is not trimmed.
            var watermark = string.IsNullOrWhiteSpace(value) ? null : value;
            if (watermark != Document.Page.Watermark)
            {
                BeginEdit("report:watermark");
                Document.Page.Watermark = watermark;
                MarkDirty();
            }
        }
    }

    // The same list is handed back while the names stay the same: a new list makes the combo drop
    // its selection while the main source is being set through it.
    private List<string> _dataSourceNames = [];

    public System.Collections.Generic.IReadOnlyList<string> DataSourceNames
    {
        get
        {
            // The cached list is replaced only when a name or the order differs, checked element
            // by element.
            var names = Document.DataSources.Select(d => d.Name).ToList();
            if (!names.SequenceEqual(_dataSourceNames)) _dataSourceNames = names;
            return _dataSourceNames;
        }
    }

    public string MainDataSourceText
    {
        get => Document.MainDataSource;
        set
        {
            // Null is ignored, and the value is not checked against the existing source names.
            if (value != null && value != Document.MainDataSource)
            {
                BeginEdit("report:main");
                Document.MainDataSource = value;
                MarkDirty();
                RebuildExplorer();
                // The status line explains the effect of the change: the detail band repeats once
                // per record of the chosen source.
                StatusText = L.F("Fuente principal: «{0}». El detalle se imprime una vez por cada registro de esa fuente.", value);
            }
        }
    }

    /// <summary>Resumen del informe: bandas, controles, fuentes, fórmulas y parámetros.</summary>
    public string ReportSummary
    {
        get
        {
            // Controls are totalled across all bands.
            var controls = Document.Bands.Sum(b => b.Controls.Count);
            return L.F("{0} bandas · {1} controles · {2} fuentes · {3} fórmulas · {4} parámetros",
                Document.Bands.Count, controls,
                Document.DataSources.Count, Document.Formulas.Count, Document.Parameters.Count);
        }
    }

    public string RecordSelectionText
    {
        get => Document.RecordSelectionFormula ?? string.Empty;
        set
        {
            // A blank formula is stored as null and any other formula is trimmed. Because the
            // trimmed text is compared with the stored one, re-entering the same formula with
            // extra spaces changes nothing.
            var formula = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (formula != Document.RecordSelectionFormula)
            {
                BeginEdit("report:selection");
                Document.RecordSelectionFormula = formula;
                MarkDirty();
            }
        }
    }

    public string GroupSelectionText
    {
        get => Document.GroupSelectionFormula ?? string.Empty;
        set
        {
            var formula = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (formula != Document.GroupSelectionFormula)
            {
                BeginEdit("report:group-selection");
                Document.GroupSelectionFormula = formula;
                MarkDirty();
            }
        }
    }

    private void RebuildSortFields()
    {
        SortFields.Clear();
        foreach (var model in Document.SortFields)
        {
            SortFields.Add(new SortFieldViewModel(this, model));
        }
    }

    [RelayCommand]
    private void AddSortField()
    {
        PushUndo();
        // The default field is the first field of the first source that has any fields, or the
        // placeholder "Datos.Campo" when no source has fields.
        var source = Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
        var model = new SortField { Field = source == null ? "Datos.Campo" : $"{source.Name}.{source.Fields[0].Name}" };
        Document.SortFields.Add(model);
        SortFields.Add(new SortFieldViewModel(this, model));
        MarkDirty();
    }

    public void RemoveSortField(SortFieldViewModel item)
    {
        PushUndo();
        Document.SortFields.Remove(item.Model);
        SortFields.Remove(item);
        MarkDirty();
    }

    private void RebuildRunningTotals()
    {
        RunningTotals.Clear();
        foreach (var model in Document.RunningTotals)
        {
            RunningTotals.Add(new RunningTotalViewModel(this, model));
        }
    }

    [RelayCommand]
    private void AddRunningTotal()
    {
        PushUndo();
        // Por defecto, la primera fuente que tenga campos.
        var source = Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
        // Picks the lowest unused AcumuladoN, compared without case. With Acumulado1 and
        // acumulado2 present it picks Acumulado3; if only Acumulado2 exists it picks Acumulado1.
        var number = 1;
        while (Document.RunningTotals.Any(r => string.Equals(r.Name, $"Acumulado{number}", StringComparison.OrdinalIgnoreCase)))
        {
            number++;
        }
        // Prefers the first field whose type is one of these exact numeric names and otherwise
        // takes the first field. Since the chosen source always has fields, field is null only
        // when there is no source, which falls back to "Datos.Monto".
        var field = source?.Fields.FirstOrDefault(f => f.Type is "decimal" or "Decimal" or "double" or "number"
                                                            or "Double" or "int" or "Int32")
                    ?? source?.Fields.FirstOrDefault();
        var model = new RunningTotalDef
        {
            Name = $"Acumulado{number}",
            Field = source == null || field == null ? "Datos.Monto" : $"{source.Name}.{field.Name}",
        };
        Document.RunningTotals.Add(model);
        // The explorer lists running totals, and rebuilding it rebuilds this list too.
        RebuildExplorer();
        MarkDirty();
    }

    public void RemoveRunningTotal(RunningTotalViewModel item)
    {
        PushUndo();
        Document.RunningTotals.Remove(item.Model);
        RebuildExplorer();
        MarkDirty();
    }

    public void InsertRunningTotal(RunningTotalViewModel item)
    {
        // The "#" prefix plus the total's name forms the field source. The control is 30×5 mm,
        // right-aligned, and placed through Insert with the "acu" prefix.
        var control = new FieldControl { Source = "#" + item.Model.Name, Width = 30, Height = 5 };
        control.Style = new TextStyle { Align = TextAlign.Right };
        Insert(control, "acu");
    }

    /// <summary>Fuente marcada como principal o, si no la hay, la primera.</summary>
    private ReportDataSourceDef? MainSourceDef =>
        Document.DataSources.FirstOrDefault(d => d.Name == Document.MainDataSource)
        ?? Document.DataSources.FirstOrDefault();

    public bool HasMainSource => MainSourceDef != null;

    /// <summary>
    /// Recreates the functions, alerts, named styles and SQL expressions collections from Document.
    /// SQL expressions come only from the main source, so that list stays empty when there are no
    /// sources.
    /// </summary>
    private void RebuildReportLists()
    {
        CustomFunctions.Clear();
        foreach (var model in Document.CustomFunctions)
        {
            CustomFunctions.Add(new CustomFunctionViewModel(this, model, RemoveListItem));
        }
        Alerts.Clear();
        foreach (var model in Document.Alerts)
        {
            Alerts.Add(new AlertViewModel(this, model, RemoveListItem));
        }
        NamedStyles.Clear();
        foreach (var model in Document.Styles)
        {
            NamedStyles.Add(new NamedStyleViewModel(this, model, RemoveListItem));
        }
        SqlExpressions.Clear();
        var main = MainSourceDef;
        if (main != null)
        {
            foreach (var model in main.SqlExpressions)
            {
                SqlExpressions.Add(new SqlExpressionViewModel(this, main, model, RemoveListItem));
            }
        }
        // These properties depend on the document, so the view is told they may have changed.
        OnPropertyChanged(nameof(HasMainSource));
        OnPropertyChanged(nameof(SaveDataWithReport));
        OnPropertyChanged(nameof(ReserveMinimumPageFooter));
        OnPropertyChanged(nameof(GuideList));
        OnPropertyChanged(nameof(HasSavedData));
    }

    /// <summary>Quita una función, alerta, estilo o expresión SQL del informe.</summary>
    private void RemoveListItem(ReportListItem item)
    {
        // The undo snapshot is taken before the switch, so it is recorded even when no case
        // matches.
        PushUndo();
        switch (item)
        {
            case CustomFunctionViewModel cf:
                Document.CustomFunctions.Remove(cf.Model);
                CustomFunctions.Remove(cf);
                break;
            case AlertViewModel alert:
                Document.Alerts.Remove(alert.Model);
                Alerts.Remove(alert);
                break;
            case NamedStyleViewModel style:
                Document.Styles.Remove(style.Model);
                NamedStyles.Remove(style);
                // Removing a named style also calls RenameStyleReferences with null for the
                // removed style's name.
                RenameStyleReferences(style.Model.Name, null);
                break;
            // This case matches only while a main source exists. Otherwise the expression stays
            // listed, but the undo step and MarkDirty still run.
            case SqlExpressionViewModel expr when MainSourceDef is { } source:
                source.SqlExpressions.Remove(expr.Model);
                // Also drops the field generated for this expression (the query selects it under
                // its own name), and rebuilds the explorer so it leaves the field list.
                source.Fields.RemoveAll(f => f.Name == expr.Model.Name);
                SqlExpressions.Remove(expr);
                RebuildExplorer();
                break;
        }
        MarkDirty();
    }

    [RelayCommand]
    private void AddCustomFunction()
    {
        PushUndo();
        var number = 1;
        // Finds the first free FuncionN; unlike running totals, this comparison is case-sensitive.
        while (Document.CustomFunctions.Any(f => f.Name == $"Funcion{number}"))
        {
            number++;
        }
        // The new function comes with a sample parameter and body that the user then edits.
        var model = new CustomFunction { Name = $"Funcion{number}", Parameters = "monto", Body = "Round(monto * 1.13, 2)" };
        Document.CustomFunctions.Add(model);
        CustomFunctions.Add(new CustomFunctionViewModel(this, model, RemoveListItem));
        MarkDirty();
    }

}
