using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Export;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Rendering;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Ventana principal;  encapsula el documento y los comandos editar / vista previa / guardar.</summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Exporta al formato y la ruta indicados; false si se canceló o no se pudo exportar.</summary>
    private async Task<bool> ExportToFileAsync(ExportFormat format, string path)
    {
        // Returns before touching the file when the parameter dialog is cancelled.
        if (!await EnsureParametersAsync(false)) return false;

        // Serializing and then deserializing gives a separate object graph, so edits made while
        // the background export runs cannot change what gets exported.
        var snapshot = OrptSerializer.Deserialize(OrptSerializer.Serialize(Document));

        BusyText = snapshot.DataSources.Count > 0 ? L.T("Cargando datos y generando el reporte…") : L.T("Generando el reporte…");
        IsExporting = true;
        try
        {
            StatusText = L.T("Generando…");
            await Task.Run(() =>
            {
                // File.Create truncates an existing file at that path.
                using var fs = File.Create(path);
                CreateReport(snapshot).Export(format, fs);
            });
            return true;
        }
        catch (Exception ex) when (ex is ReportException or FormulaException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            StatusText = L.T("No se pudo exportar.");
            if (Dialogs != null) await Dialogs.ShowMessageAsync(L.T("No se pudo generar el reporte"), ex.Message + DataHint(ex), MessageKind.Error);
            return false;
        }
        finally
        {
            // Runs on success, on a handled error and on any other exception, which is not caught
            // and propagates.
            IsExporting = false;
        }
    }

    [RelayCommand]
    private async Task RefreshPreviewAsync()
    {
        // Blocks a second refresh while one is running, for example from ChangeParameters.
        if (IsPreviewBusy) return;
        if (!await EnsureParametersAsync(false))
        {
            PreviewMessage = L.T("Vista previa cancelada: faltan los valores de los parámetros. Usa «Parámetros…» para escribirlos.");
            return;
        }

        BusyText = Document.DataSources.Count > 0 ? L.T("Cargando datos y generando la vista previa…") : L.T("Generando la vista previa…");
        IsPreviewBusy = true;
        PreviewMessage = null;
        PreviewNotice = null;
        ClearPreview();

        // The preview runs on a copy for the same reason as the export. The copy is taken after
        // the old pages are cleared.
        var snapshot = OrptSerializer.Deserialize(OrptSerializer.Serialize(Document));

        try
        {
            string? notice = null;
            RenderedReport? lastRendered = null;
            DravonixReport? lastReport = null;
            // El motor no corre en el hilo de la interfaz: la ejecución puede hacer I/O.
            var pages = await Task.Run(() =>
            {
                var report = CreateReport(snapshot);
                report.Options.DrillDownPath = _drillPath;
                report.Options.OnDemandSubreport = _onDemandLink;
                // Saved data is used only when the copy actually holds saved rows.
                report.UseSavedData = UseSavedDataInPreview && snapshot.SavedData is { Count: > 0 };
                // Inserting at index 0 changes only the copied document, so the user's click-sort
                // outranks the saved sort fields and never reaches Document.
                if (_previewSort is { } sort) snapshot.SortFields.Insert(0, new SortField { Field = sort.Field, Descending = sort.Desc });
                var rendered = report.Run();
                lastRendered = rendered;
                lastReport = report;
                notice = DiagnosePreview(snapshot, rendered);
                var list = new List<byte[]>(rendered.Pages.Count);
                for (int i = 0; i < rendered.Pages.Count; i++)
                {
                    using var ms = new MemoryStream();
                    PngExporter.ExportPage(rendered, i, ms); // vista en pantalla, no para imprimir
                    list.Add(ms.ToArray());
                }
                return list;
            });
            // Decoding happens after the await, so PreviewPages is only changed on the calling
            // thread. The task itself returns only PNG bytes.
            foreach (var p in pages)
            {
                using var stream = new MemoryStream(p);
                PreviewPages.Add(new Bitmap(stream));
            }
            StatusText = L.F("Vista previa: {0} página(s).", pages.Count);
            PreviewNotice = notice;
            // The last report is stored only after a successful run. A failure leaves the previous
            // value.
            _lastPreviewReport = lastReport;
            // The wording is singular only when Count is 1. Any other count, including 0, gets the
            // plural.
            PreviewAlerts = lastRendered is { Alerts.Count: > 0 } pr
                ? "⚠ Alertas: " + string.Join(" · ", pr.Alerts.Select(a => $"{a.Message} ({a.Count} registro{(a.Count == 1 ? string.Empty : "s")})"))
                : null;
            // El árbol de grupos solo se construye para la vista previa; al exportar no se usa.
            if (lastRendered is not null) BuildGroupTree(lastRendered);
        }
        catch (Exception ex)
        when (ex is ReportException or FormulaException)
        {
            // Un error del motor sí merece avisar: el usuario debe corregir una fórmula o conexión.
            PreviewMessage = ex.Message + DataHint(ex);
        }
        finally
        {
            // Clears the busy flag on every path so later refreshes are not blocked.
            IsPreviewBusy = false;
        }
    }

    /// <summary>Cierra el aviso de «sin datos» sin tocar la vista previa.</summary>
    [RelayCommand]
    private void CloseNotice() => PreviewNotice = null;

    /// <summary>Devuelve una explicación cuando la vista previa no llegó a mostrar datos útiles; en caso contrario, null.</summary>
    private static string? DiagnosePreview(ReportDocument doc, RenderedReport rendered)
    {
        var problems = new List<string>();
        if (rendered.MissingFields.Count > 0)
        {
            // At most 25 column names are listed. Example: 30 columns shows the first 25 followed
            // by "…".
            var got = rendered.MainSourceColumns.Count > 0
                ? L.T(" Columnas que sí llegaron: ") + string.Join(", ", rendered.MainSourceColumns.Take(25))
                    + (rendered.MainSourceColumns.Count > 25 ? "…" : ".")
                : string.Empty;
            problems.Add(L.F("Estos campos no existen en los datos que devolvió la consulta: {0}.{1}",
                string.Join(", ", rendered.MissingFields), got));
        }
        if (rendered.EmptyFields.Count > 0)
            problems.Add(L.F("Estos campos vinieron vacíos en todos los registros: {0}.",
                string.Join(", ", rendered.EmptyFields)));

        // El caso típico: se pusieron campos en el encabezado o en el pie, pero no había nada en el detalle.
        bool detailEmpty = doc.Bands.Where(b => b.Kind == BandKind.Detail)
            .All(b => b.Controls.Count == 0);
        bool hasFreeControls = doc.Bands.Where(b => b.Kind != BandKind.Detail).SelectMany(b => b.Controls)
            .Any(c => c is FieldControl || GetExpression(c) != null);
        // With a single row, the header and footer already show all the data, so the hint needs
        // more than one row.
        if (detailEmpty && hasFreeControls && rendered.MainSourceRowCount > 1)
            problems.Add(L.T("La banda «Detalle» está vacía. Los campos del encabezado o pie de página se imprimen una sola vez por página ")
                       + L.F("(con el registro de ese momento). Para listar los {0:N0} registros, pon los campos en «Detalle».", rendered.MainSourceRowCount));

        // Problems are separated by a blank line. Returns null when nothing was found.
        return problems.Count == 0 ? null : string.Join("\n\n", problems);
    }

    private void ClearPreview()
    {
        // Bitmaps are disposed before Clear drops the last references to them.
        foreach (var b in PreviewPages) b.Dispose();
        PreviewPages.Clear();
        ClearPreviewNavigation();
    }

    /// <summary>
    /// The hint depends on the engine's message text containing this phrase, matched
    /// case-insensitively.
    /// </summary>
    private static string DataHint(Exception ex) =>
        ex.Message.Contains("fuente de datos", StringComparison.OrdinalIgnoreCase)
            ? L.T("\n\nAgrega la fuente con «Datos › Nueva conexión…» o, desde tu aplicación, con DravonixReport.SetDataSource.")
            : string.Empty;

    // ---- Valores de los parámetros -------------------------------------------

    /// <summary>Crea el motor de ejecución para un documento y le aplica las contraseñas de las conexiones y los valores de los parámetros.</summary>
    private DravonixReport CreateReport(ReportDocument snapshot)
    {
        var report = DravonixReport.FromDocument(snapshot);
        report.PasswordResolver = connection => CredentialStore.Get(connection.Id);
        // When no values are stored, no parameter is set on the engine.
        if (_parameterValues != null)
            foreach (var (name, value) in _parameterValues) report.SetParameter(name, value);
        return report;
    }

    /// <summary>
    /// Se asegura de que todos los parámetros tengan valor antes de usar la fuente de datos.
    /// Si falta alguno (o <paramref name="ask"/> es true), abre el cuadro de parámetros;
    /// si el usuario cancela, devuelve false y nadie intenta ejecutar SQL con el «[Texto]».
    /// </summary>
    private async Task<bool> EnsureParametersAsync(bool ask)
    {
        // A document without parameters drops any values kept from before.
        if (Document.Parameters.Count == 0)
        {
            _parameterValues = null;
            return true;
        }
        // Cached values are reused only when every current parameter name has one and no prompt
        // was asked for. A parameter added after the last prompt forces the dialog.
        if (_parameterValues != null
            && Document.Parameters.All(p => _parameterValues.ContainsKey(p.Name))
            && ask == false)
            return true;

        // Without a dialog service this returns true even when values are missing, and the report
        // runs with whatever values are stored.
        if (Dialogs == null) return true; // sin ventana disponible no se pregunta

        var values = await Dialogs.PromptParametersAsync(Document, _parameterValues);
        // Cancelling keeps the previous _parameterValues untouched.
        if (values == null) return false; // «Cancelar»: no se ejecuta la consulta

        _parameterValues = values;
        return true;
    }

    /// <summary>Vuelve a pedir los valores de los parámetros y vuelve a generar la previa.</summary>
    [RelayCommand]
    private async Task ChangeParametersAsync()
    {
        // RefreshPreviewAsync calls EnsureParametersAsync(false) again. By then every value is
        // present, so the dialog does not open twice.
        if (await EnsureParametersAsync(ask: true)) await RefreshPreviewAsync();
    }

    // ---- Archivo ------------------------------------------------------------

    /// <summary>Reemplaza por «_» los caracteres que no se permiten en un nombre de archivo.</summary>
    private static string SafeFileName(string name)
    {
        // The invalid set comes from the current OS, so the same name can be changed differently
        // on another platform.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    // ---- Edición: deshacer / rehacer ---------------------------------------

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes on the opposite stack before restoring, so Redo can return to it.
        // Redo mirrors this.
        _redo.Add(OrptSerializer.Serialize(Document));
        var snapshot = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        RestoreSnapshot(snapshot);
        StatusText = L.T("Deshacer.");
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Add(OrptSerializer.Serialize(Document));
        var snapshot = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        RestoreSnapshot(snapshot);
        StatusText = L.T("Rehacer.");
    }

    private void RestoreSnapshot(string json)
    {
        // The band is remembered by name because RebuildBands replaces every band view model.
        // Model references from before the restore no longer match.
        string? bandName = SelectedBand?.Model.Name;
        Document = OrptSerializer.Deserialize(json);
        _lastEditKey = null;   // la próxima edición siempre guarda instantánea
        DesignScale.Unit = Document.Page.Unit;
        RebuildBands();
        RebuildExplorer();
        ApplyUnit();
        if (bandName != null)
        {
            var band = Bands.FirstOrDefault(b => b.Model.Name == bandName);
            if (band != null) SelectBand(band);
        }
        // The document is always marked modified, even when the restore returns to the saved
        // state.
        IsDirty = true;
        ClearPreview(); // la vista previa mostraba el estado anterior
        NotifyUndoState();
        OnPropertyChanged(nameof(PaperText));
    }

    // ---- Edición: eliminar --------------------------------------------------

    [RelayCommand]
    private void Delete()
    {
        var targets = SelectedControls;
        if (targets.Count == 0) return;
        PushUndo();
        foreach (var t in targets)
        {
            // The control is removed from both the model and the view model so the canvas and the
            // document stay in step.
            t.Band.Model.Controls.Remove(t.Model);
            t.Band.Controls.Remove(t);
        }
        SelectBand(targets[0].Band);
        MarkDirty();
        StatusText = targets.Count == 1 ? L.F("Se eliminó «{0}».", targets[0].Model.Name) : $"Se eliminaron {targets.Count} controles.";
    }

    [RelayCommand] private void InsertText() { var m = new TextControl { Text = "Texto"}; m.Width = 50; m.Height = 5; Insert(m, "txt"); }

    /// <summary>Inserta debajo de la banda una nueva sección del mismo tipo y nivel de grupo.</summary>
    public void InsertSectionBelow(BandViewModel band)
    {
        PushUndo();
        int number = 2;
        while (Document.Bands.Any(b => string.Equals(b.Name, $"{band.Model.Name}{number}", StringComparison.OrdinalIgnoreCase))) number++;
        var section = new Band { Name = $"{band.Model.Name}{number}", Kind = band.Model.Kind, GroupLevel = band.Model.GroupLevel, HeightMm = 8 };
        Document.Bands.Insert(Document.Bands.IndexOf(band.Model) + 1, section);
        RebuildBands();
        var created = Bands.FirstOrDefault(b => b.Model == section);
        if (created != null) SelectBand(created);
        MarkDirty();
        StatusText = L.T("Sección insertada. Usa «Suprimir (ƒ)» en Paginación para mostrar una u otra según los datos.");
    }

    public void DeleteSection(BandViewModel band)
    {
        if (!band.CanDeleteSection) return;
        PushUndo();
        var groupBy = band.Model.Kind == BandKind.GroupHeader ? band.Model.GroupBy : null;
        int position = Document.Bands.IndexOf(band.Model);
        Document.Bands.Remove(band.Model);
        if (!string.IsNullOrWhiteSpace(groupBy))
        {
            // The group key belonged to the removed header. It moves to the first remaining header
            // of that level only when that header has no key of its own, so the group keeps its
            // grouping.
            var previous = Document.Bands.FirstOrDefault(b => b.Kind == BandKind.GroupHeader && b.GroupLevel == band.Model.GroupLevel);
            if (previous != null && string.IsNullOrWhiteSpace(previous.GroupBy)) previous.GroupBy = groupBy;
        }
        RebuildBands();
        // Selects the band that was above the removed one, clamped. Removing the first band
        // selects the new first band.
        if (Bands.Count > 0) SelectBand(Bands[Math.Clamp(position - 1, 0, Bands.Count - 1)]);
        MarkDirty();
    }

    /// <summary>Borra el encabezado y el pie del grupo al que pertenece la banda.</summary>
    public void DeleteGroup(BandViewModel band)
    {
        if (band.Model.Kind is not (BandKind.GroupHeader or BandKind.GroupFooter)) return;
        PushUndo();
        int level = band.Model.GroupLevel;
        // Pattern combinators bind tighter than &&, so this removes every header or footer of that
        // level, including extra sections. Other levels keep their numbers.
        Document.Bands.RemoveAll(b => b.Kind is BandKind.GroupHeader or BandKind.GroupFooter && b.GroupLevel == level);
        RebuildBands();
        MarkDirty();
        StatusText = L.F("Se eliminó el grupo de nivel {0}.", level);
    }

    /// <summary>Encabezado y pie del grupo, con un campo de ejemplo para que no quede vacío.
    /// El encabezado se inserta antes del detalle (o antes de los pies si no hay detalle)
    /// y el pie, después del último detalle.</summary>
    [RelayCommand]
    private void InsertGroup()
    {
        PushUndo();
        // The new level is one above the highest existing header level. It is 1 when there are no
        // groups.
        int level = Document.Bands.Where(b => b.Kind == BandKind.GroupHeader)
            .Select(b => b.GroupLevel).DefaultIfEmpty(0).Max() + 1;

        var source = Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
        string f = source is null ? "Datos.Campo" : source.Name + "." + source.Fields[0].Name;

        var header = new Band
        {
            Name = $"EncabezadoGrupo{level}", Kind = BandKind.GroupHeader, GroupLevel = level,
            GroupBy = f, HeightMm = 8
        };
        var footer = new Band { Name = $"PieGrupo{level}", Kind = BandKind.GroupFooter, GroupLevel = level, HeightMm = 8 };
        header.Controls.Add(new FieldControl { Name = $"grupo{level}", Source = f, Width = 60, Height = 5, Y = 1.5 });

        int detailIndex = Document.Bands.FindIndex(b => b.Kind == BandKind.Detail);
        // The header goes before the first detail band. Failing that, it goes before the first
        // report or page footer, and failing both, at the end.
        int headerIndex = detailIndex >= 0
            ? detailIndex
            : Document.Bands.FindIndex(b => b.Kind is BandKind.ReportFooter or BandKind.PageFooter);
        if (headerIndex < 0) headerIndex = Document.Bands.Count;

        Document.Bands.Insert(headerIndex, header);
        // This index is found after the header is inserted, so it already accounts for the shift.
        // With no detail band, the footer goes right after the header.
        int footerIndex = Document.Bands.FindLastIndex(b => b.Kind == BandKind.Detail);
        Document.Bands.Insert(footerIndex >= 0 ? footerIndex + 1 : headerIndex + 1, footer);
        RebuildBands();
        var created = Bands.FirstOrDefault(b => b.Model == header);
        if (created != null) SelectBand(created);
        MarkDirty();
    }

    [RelayCommand]
    private void InsertCrossTab()
    {
        var (f, c, v) = SuggestFields();
        var m = new CrossTabControl { RowField = f, ColumnField = c, ValueField = v };
        m.Width = 120; m.Height = 25;
        Insert(m, "tab");
        StatusText = L.T("Tabla cruzada insertada: en el pie del reporte resume todo; en un pie de grupo, ese grupo. Elige filas, columnas y valor en Propiedades.");
    }

    [RelayCommand]
    private void InsertChart()
    {
        var (categories, _, value) = SuggestFields();
        var m = new ChartControl { CategoryField = categories, ValueField = value };
        m.Width = 120; m.Height = 60; m.Title = "Gráfico";
        Insert(m, "graf");
        StatusText = L.T("Gráfico insertado: elige el tipo, las categorías y el valor en Propiedades.");
    }

    [RelayCommand]
    private void InsertMap()
    {
        var (region, _, value) = SuggestFields();
        var m = new MapControl { RegionField = region, ValueField = value };
        m.Width = 120; m.Height = 70; m.Title = "Mapa";
        Insert(m, "mapa");
        StatusText = L.T("Mapa insertado: elige el mapa (El Salvador, Centroamérica, Mundo…), el campo con la región y el valor en Propiedades.");
    }

    /// <summary>Una categoría, una serie (si la hay) y una medida tomadas de la fuente principal o, si no existe o no tiene campos, de la primera fuente con campos.</summary>
    private (string Primary, string? Secondary, string Value) SuggestFields()
    {
        var source = Document.DataSources.FirstOrDefault(d => d.Name == Document.MainDataSource && d.Fields.Count > 0)
                     ?? Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
        if (source is null) return ("Datos.Categoria", null, "Datos.Monto");

        var texts = source.Fields.Where(f => !IsNumericType(f.Type)).ToList();
        var numbers = source.Fields.Where(f => IsNumericType(f.Type)).ToList();

        // La categoría es el primer campo de texto; la serie, el segundo (si lo hay).
        var category = texts.FirstOrDefault() ?? source.Fields[0];
        var secondary = texts.Skip(1).FirstOrDefault();

        // La medida es el último campo numérico o, si no hay, el último campo.
        var value = numbers.LastOrDefault() ?? source.Fields[^1];

        return (source.Name + "." + category.Name, secondary is null ? null : source.Name + "." + secondary.Name, source.Name + "." + value.Name);
    }

    [RelayCommand]
    private void InsertField()
    {
        var source = Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
        string f = source is null ? "Datos.Campo" : source.Name + "." + source.Fields[0].Name;
        var m = new FieldControl { Source = f };
        m.Width = 50; m.Height = 5;
        Insert(m, "fld");
    }

    [RelayCommand]
    private void InsertFormula()
    {
        // The snapshot is taken before the default formula is added, so undo also removes that
        // formula.
        PushUndo();
        if (Document.Formulas.Count == 0)
        {
            Document.Formulas.Add(new ReportFormula { Name = "Formula1", Expression = "\"Hola\"" });
            RebuildExplorer();
        }

        // The new control uses the most recently added formula.
        var m = new FormulaControl { FormulaName = Document.Formulas[^1].Name };
        m.Width = 60; m.Height = 5;
        Insert(m, "frm", alreadySaved: true);
    }

    [RelayCommand] private void InsertSpecial() { var m = new SpecialFieldControl { Field = SpecialField.PageNumber}; m.Width = 30; m.Height = 5; Insert(m, "esp"); }

    [RelayCommand] private void InsertLine() { var m = new LineControl(); m.Width = 60; m.Height = 0; Insert(m, "lin"); }
}
