/*
 * Supports the designer's "design with data" mode, vertical design guides, named text styles,
 * alerts, SQL expression fields and some report-level settings, all working on the Document being
 * edited. LoadSampleAsync reads the schema on a serialized copy of Document and keeps the first
 * row of each loaded table in _sample and _sampleData. SampleValue and SampleFormula read _sample
 * only while DesignWithData is on. Most edits call PushUndo or BeginEdit before changing Document
 * and MarkDirty after it, and guide edits raise GuideList so the ruler redraws. The report tree is
 * rebuilt from Bands in a deferred Background dispatcher post, which _treeRebuildPending
 * coalesces.
 */
using System.ComponentModel;
using System.Data;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Export;
using Dravonix.Reports.Rendering;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Lee el primer registro de los orígenes y registra los campos para diseñar con datos reales.</summary>
    private async Task LoadSampleAsync()
    {
        try
        {
            StatusText = Localization.L.T("Leyendo el primer registro para diseñar con datos…");
            // Trabajar sobre una copia para no tocar el reporte que se está editando.
            var first = OrptSerializer.Deserialize(OrptSerializer.Serialize(Document));
            var report = CreateReport(first);
            // The schema read runs through Task.Run, so the table loading happens off the calling
            // thread while the method awaits it.
            await Task.Run(() => report.ReadSchemaAsync());
            // Keys are "source.column" and matched case-insensitively, so source "Orders" with
            // column "Total" gives "Orders.Total", and "orders.total" finds the same entry.
            var sample = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var data = new ReportData();
            foreach (var (source, table) in report.LoadedTables)
            {
                // Every loaded table is registered in data, even an empty one, but only tables
                // with at least one row add sample values.
                data.SetDataSource(source, table);
                if (table.Rows.Count <= 0)
                {
                    continue;
                }

                foreach (DataColumn column in table.Columns)
                {
                    // DBNull is stored as null so the formatter sees a missing value rather than a
                    // DBNull object.
                    sample[source + "." + column.ColumnName] = table.Rows[0][column] is DBNull ? null : table.Rows[0][column];
                }
            }

            _sample = sample;
            _sampleData = data;
            // The count is zero when every loaded table came back without rows.
            StatusText = sample.Count == 0
                ? Localization.L.T("No llegaron registros: el lienzo sigue mostrando los nombres de los campos.")
                : Localization.L.T("Diseño con datos: el lienzo muestra el primer registro.");
        }
        catch (Exception error) when (error is ReportException or InvalidOperationException or IOException)
        {
            _sample = null;
            StatusText = Localization.L.T("No se pudieron leer los datos: ") + error.Message;
        }
    }

    /// <summary>Valor del primer registro para un origen, o <c>null</c> si el diseño con datos está apagado.</summary>
    public string? SampleValue(string source)
    {
        // Null is returned when the mode is off, no sample has been loaded, or the key has no
        // value.
        if (!(DesignWithData && _sample is not null && _sample.TryGetValue(source, out var value)))
        {
            return null;
        }

        // Formatted with no format string and the current UI culture.
        return ValueFormatter.ToText(value, null, System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Evalúa una fórmula contra el primer registro para diseñar con datos.</summary>
    public string? SampleFormula(string name)
    {
        if (!DesignWithData || _sample is null)
        {
            return null;
        }

        // The formula name is matched case-insensitively, and the first match wins.
        var formula = Document.Formulas.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (formula is null)
        {
            return null;
        }

        try
        {
            // The formula is evaluated against the sample row; a FormulaException yields null
            // instead of breaking the canvas refresh.
            var context = new SampleContext(_sample, Document);
            var value = Evaluator.Evaluate(formula.Expression, context);
            return ValueFormatter.ToText(value, null, System.Globalization.CultureInfo.CurrentCulture);
        }
        catch (FormulaException)
        {
            return null;
        }
    }

    /// <summary>Líneas guía verticales del diseño, en milímetros, para dibujarse en la regla horizontal.</summary>
    public IReadOnlyList<double> GuideList => Document.DesignGuides.ToList();

    /// <summary>
    /// GuideList builds a new list on every read, so raising this change hands bindings a fresh
    /// snapshot.
    /// </summary>
    private void GuidesChanged() => OnPropertyChanged(nameof(GuideList));

    /// <summary>Agrega una guía vertical (p. ej. soltada desde la regla).</summary>
    public void AddGuide(double mm)
    {
        PushUndo();
        // The undo entry is pushed before the add. The value is snapped when SnapToGrid is on,
        // then rounded to 2 decimals: with snapping off, 12.3456 becomes 12.35.
        Document.DesignGuides.Add(Math.Round(SnapToGrid ? Snap(mm) : mm, 2));
        MarkDirty();
        GuidesChanged();
        StatusText = Localization.L.T("Guía agregada: los controles se ajustan a ella al moverlos. Arrástrala en la regla para moverla o quítala con clic derecho.");
    }

    /// <summary>Mueve una guía mientras se arrastra en la regla (sin una entrada de historial por cada pixel).</summary>
    public void MoveGuide(int index, double mm)
    {
        if (index < 0 || index >= Document.DesignGuides.Count)
        {
            return;
        }

        // A drag calls this many times. BeginEdit runs only when the previous edit key differs, so
        // the whole drag groups into one history entry until CommitGuides clears the key.
        if (_lastEditKey != "guide-move")
        {
            BeginEdit("guide-move");
        }

        // Snapping happens first, then negatives are clamped to 0 (so -3 becomes 0), then rounding
        // to 2 decimals. MarkDirty is left to CommitGuides.
        Document.DesignGuides[index] = Math.Round(Math.Max(0, SnapToGrid ? Snap(mm) : mm), 2);
        GuidesChanged();
    }

    /// <summary>Cierra un arrastre de guía para que el siguiente se registre como otro cambio.</summary>
    public void CommitGuides()
    {
        _lastEditKey = null;
        // Clearing the key makes the next MoveGuide start a new history entry.
        MarkDirty();
    }

    /// <summary>Quita una guía (clic derecho sobre ella en la regla).</summary>
    public void RemoveGuide(int index)
    {
        if (index < 0 || index >= Document.DesignGuides.Count)
        {
            return;
        }

        PushUndo();
        // The index is checked first; removing shifts the indices of later guides down by one.
        Document.DesignGuides.RemoveAt(index);
        MarkDirty();
        GuidesChanged();
    }

    /// <summary>
    /// Reconstruye el lienzo con los datos muestra: los textos que referencian campos, fórmulas del
    /// reporte y campos con nombre salen resueltos. Los datos reales del reporte no se tocan.
    /// </summary>
    private void RefreshCanvas()
    {
        // Each control in each band gets both its data refresh and its visual refresh, in that
        // order.
        foreach (var band in Bands)
        {
            foreach (var item in band.Controls)
            {
                item.RefreshAll();
                item.RefreshVisual();
            }
        }
    }

    [RelayCommand]
    private void CreateStyleFromSelection()
    {
        // Only the primary selection serves as the format source, and it must be a textual
        // control.
        if (Selected?.Model is not TextualControl sample)
        {
            StatusText = Localization.L.T("Selecciona un texto o campo con el formato que quieres guardar como estilo.");
            return;
        }

        PushUndo();
        // The search finds the first unused name. With "Estilo 1" and "Estilo 2" taken, n ends at
        // 3. The comparison here is case-sensitive.
        var n = 1;
        while (Document.Styles.Any(s => s.Name == $"Estilo {n}"))
        {
            n++;
        }

        // The style is cloned so the named style does not share a style object with the control.
        var style = new NamedStyle { Name = $"Estilo {n}", Style = sample.Style.Clone() };
        Document.Styles.Add(style);
        NamedStyles.Add(new NamedStyleViewModel(this, style, RemoveListItem));
        // Every selected textual control gets linked by name, while its own Style object is left
        // as it was.
        foreach (var text in SelectedControls.Select(c => c.Model).OfType<TextualControl>())
        {
            text.StyleName = style.Name;
        }

        MarkDirty();
        StatusText = Localization.L.F("Estilo «{0}» creado. Cámbiale el nombre en Propiedades del reporte › Estilos.", style.Name);
    }

    public void ApplyNamedStyle(NamedStyle style)
    {
        // A snapshot list is taken so the count check, the loop and the status message all use the
        // same set.
        var controls = SelectedControls.Select(c => c.Model).OfType<TextualControl>().ToList();
        if (controls.Count == 0)
        {
            StatusText = Localization.L.T("Selecciona los textos o campos a los que quieres aplicar el estilo.");
            return;
        }

        PushUndo();
        foreach (var control in controls)
        {
            control.StyleName = style.Name;
            // Each control receives its own clone, so later edits to one control do not reach the
            // others or the named style.
            control.Style = style.Style.Clone();
        }

        RefreshCanvas();
        MarkDirty();
        StatusText = Localization.L.F("Estilo «{0}» aplicado a {1} control(es).", style.Name, controls.Count);
    }

    public void UpdateNamedStyleFromSelection(NamedStyle style)
    {
        if (Selected?.Model is not TextualControl sample)
        {
            StatusText = Localization.L.T("Selecciona el control con el formato nuevo del estilo.");
            return;
        }

        PushUndo();
        style.Style = sample.Style.Clone();
        // This covers every textual control in all of Document's bands whose StyleName matches
        // case-insensitively, not only the selected controls.
        foreach (var control in Document.Bands.SelectMany(b => b.Controls).OfType<TextualControl>().Where(c => string.Equals(c.StyleName, style.Name, StringComparison.OrdinalIgnoreCase)))
        {
            control.Style = style.Style.Clone();
        }

        RefreshCanvas();
        MarkDirty();
        StatusText = Localization.L.F("Estilo «{0}» actualizado en todos sus controles.", style.Name);
    }

    public void RenameStyleReferences(string oldName, string? newName)
    {
        // No undo entry or dirty mark is made here. A null newName clears the link on each
        // matching control.
        foreach (var control in Document.Bands.SelectMany(b => b.Controls).OfType<TextualControl>()
                     .Where(c => string.Equals(c.StyleName, oldName, StringComparison.OrdinalIgnoreCase)))
        {
            control.StyleName = newName;
        }
    }

    [RelayCommand]
    private void AddAlert()
    {
        PushUndo();
        // The name number is the current count plus one, so with 2 alerts the new one is "Alerta
        // 3". The condition starts as False.
        var alert = new ReportAlert { Name = $"Alerta {Document.Alerts.Count + 1}", Condition = "False" };
        Document.Alerts.Add(alert);
        Alerts.Add(new AlertViewModel(this, alert, RemoveListItem));
        MarkDirty();
    }

    [RelayCommand]
    private void AddSqlExpression()
    {
        // Without a main source the command does nothing, not even a status message.
        var source = MainSourceDef;
        if (source is null)
        {
            return;
        }

        PushUndo();
        var n = 1;
        // Uniqueness is checked against Fields, because each expression is also added there as a
        // field of the same name.
        while (source.Fields.Any(f => f.Name == $"Calculado{n}"))
        {
            n++;
        }

        var expression = new SqlExpressionDef { Name = $"Calculado{n}", Expression = "1" };
        source.SqlExpressions.Add(expression);
        // The expression also becomes an Object-typed field, and RebuildExplorer then lists it.
        source.Fields.Add(new ReportFieldDef { Name = expression.Name, Type = "Object" });
        SqlExpressions.Add(new SqlExpressionViewModel(this, source, expression, RemoveListItem));
        RebuildExplorer();
        MarkDirty();
    }

    public bool ReserveMinimumPageFooter
    {
        get => Document.ReserveMinimumPageFooter;
        set
        {
            // An unchanged value returns early, so toggling to the same state adds no history
            // entry.
            if (value != Document.ReserveMinimumPageFooter)
            {
                BeginEdit("report:reservefooter");
                Document.ReserveMinimumPageFooter = value;
                MarkDirty();
                OnPropertyChanged();
            }
        }
    }

    public bool SaveDataWithReport
    {
        get => Document.SaveDataWithReport;
        set
        {
            if (value != Document.SaveDataWithReport)
            {
                BeginEdit("report:savedata");
                Document.SaveDataWithReport = value;
                // Turning the option off discards any stored data, which is why HasSavedData is
                // notified.
                if (!value)
                {
                    Document.SavedData = null;
                }

                MarkDirty();
                OnPropertyChanged(nameof(HasSavedData));
            }
        }
    }

    /// <summary>
    /// True only when stored data exists and has at least one entry.
    /// </summary>
    public bool HasSavedData => Document.SavedData is { Count: > 0 };

    private void RefreshReportProperties()
    {
        // The report-level lists are rebuilt, and change notifications are raised for each report
        // text property so bindings re-read them from Document.
        RebuildReportLists();
        RebuildRunningTotals();
        OnPropertyChanged(nameof(RecordSelectionText));
        OnPropertyChanged(nameof(GroupSelectionText));
        RebuildSortFields();
        OnPropertyChanged(nameof(ReportNameText));
        OnPropertyChanged(nameof(WatermarkText));
        OnPropertyChanged(nameof(DataSourceNames));
        OnPropertyChanged(nameof(MainDataSourceText));
        OnPropertyChanged(nameof(ReportSummary));
        OnPropertyChanged(nameof(GridSizeText));
    }

    public string GridSizeText
    {
        // A size of 0 or less shows as empty text.
        get => GridSizeMm <= 0 ? string.Empty : DesignScale.FormatLength(GridSizeMm);
        set
        {
            // Blank input sets the size to 0. Parsed input is accepted only between 0.5 and 50 mm,
            // and anything else is ignored, keeping the old size; "100" is rejected, for example.
            if (string.IsNullOrWhiteSpace(value))
            {
                GridSizeMm = 0;
            }
            else if (DesignScale.TryParseLength(value, out var mm) && mm >= 0.5 && mm <= 50)
            {
                GridSizeMm = mm;
            }
        }
    }

    // ------------------------------------------------------------------------ zoom con porcentaje

    /// <summary>Zoom como entero (100 = tamaño real) para enlazar el campo numérico de la barra.</summary>
    public double ZoomPercent
    {
        // A Zoom of 1.25 reads as 125. Writing 133.6 rounds to 134, stores 1.34, and is then
        // clamped to MinZoom..MaxZoom.
        get => Math.Round(Zoom * 100);
        set => Zoom = Math.Clamp(Math.Round(value) / 100d, MinZoom, MaxZoom);
    }

    /// <summary>Programa la reconstrucción del árbol del reporte de forma diferida.</summary>
    public void ScheduleReportTreeRebuild()
    {
        // Calls made before the posted work runs collapse into a single rebuild. The flag is
        // cleared before rebuilding, so a call made during the rebuild schedules another one.
        if (_treeRebuildPending)
        {
            return;
        }

        _treeRebuildPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _treeRebuildPending = false;
            RebuildReportTree();
        }, DispatcherPriority.Background);
    }

    private void RebuildReportTree()
    {
        // The flag stays set through the clear, the refill and the selection sync, and it is
        // cleared only afterwards.
        _syncingTree = true;
        ReportTree.Clear();
        // The root node carries neither a band nor a control; band nodes carry their band, and
        // control nodes carry both their band and their item.
        var root = new ReportTreeNode(Document.Name, "Icon.Design", null, null);
        foreach (var band in Bands)
        {
            var bandNode = new ReportTreeNode($"{band.Title}  {band.HintText}", "Icon.Page", band, null);
            foreach (var item in band.Controls)
            {
                bandNode.Children.Add(new ReportTreeNode($"{item.Model.Name}  ·  {item.KindText}", IconKeyOf(item.Model), band, item));
            }

            root.Children.Add(bandNode);
        }

        ReportTree.Add(root);
        // The new nodes keep the canvas selection.
        SyncReportTreeSelection();
        _syncingTree = false;
        OnPropertyChanged(nameof(ReportSummary));
    }

    public static string IconKeyOf(ReportControl control)
    {
        // Types are tested in this order and the first match wins. A barcode gets its own icon
        // when it is a QR code, and any unlisted control type falls back to "Icon.Box".
        if (control is TextControl) return "Icon.Text";
        if (control is FieldControl) return "Icon.Field";
        if (control is FormulaControl) return "Icon.Formula";
        if (control is SpecialFieldControl) return "Icon.Special";
        if (control is CheckBoxControl) return "Icon.CheckBox";
        if (control is CharacterCombControl) return "Icon.Comb";
        if (control is LineControl) return "Icon.Line";
        if (control is BoxControl) return "Icon.Box";
        if (control is ShapeControl) return "Icon.Shape";
        if (control is ImageControl) return "Icon.Image";
        if (control is BarcodeControl barcode) return barcode.Symbology == BarcodeSymbology.QrCode ? "Icon.QrCode" : "Icon.Barcode";
        if (control is PageBreakControl) return "Icon.PageBreak";
        return "Icon.Box";
    }
}
