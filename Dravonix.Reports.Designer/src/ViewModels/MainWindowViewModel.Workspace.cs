using System.Globalization;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Controls;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.Skins;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// ViewModel del diseñador al estilo del ReportDesigner de Crystal/Encore:
/// caja de herramientas a la izquierda, lienzo de páginas al centro, árbol
/// de campos y propiedades a la derecha.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Inserta un rectángulo con esquinas redondeadas.</summary>
    [RelayCommand]
    private void InsertBox()
    {
        var box = new BoxControl { Width = 60, Height = 15, CornerRadiusMm = 2 };
        Insert(box, "rect");
    }

    private ControlViewModel? Insert(ReportControl control, string prefix, bool alreadySaved = false,
        BandViewModel? target = null, double? xMm = null, double? yMm = null)
    {
        // Band priority is the explicit target, then the selected band, then the first Details
        // band, then any band. With no bands it returns before pushing undo, so nothing is
        // recorded or changed.
        var band = target ?? SelectedBand ?? Bands.FirstOrDefault(b => b.Model.Kind == BandKind.Details) ?? Bands.FirstOrDefault();
        if (band is null) return null;
        // Callers that already pushed undo pass alreadySaved, so one user action makes exactly one
        // undo step.
        if (!alreadySaved) PushUndo();

        control.Name = UniqueName(prefix);
        if (xMm is { } x && yMm is { } y)
        {
            // The upper bound is the band width minus the control width (capped at the band
            // width), floored at zero, so Math.Clamp never gets a max below its min. Band 190 mm,
            // control 45 mm, dropped at 170 mm: X becomes 145.
            control.X = Math.Clamp(Snap(x), 0, Math.Max(0, band.ContentWidthMm - Math.Min(control.Width, band.ContentWidthMm)));
            control.Y = Math.Max(0, Snap(y));
            // Trims a control wider than the space left from X. A 200 mm control in a 190 mm band
            // gets X = 0 and width 190.
            control.Width = Math.Min(control.Width, band.ContentWidthMm - control.X);
        }
        else
        {
            // Junto a lo ya colocado en la banda, en el hueco libre siguiente
            control.X = 2;
            // Stacks below the lowest control. Height is taken as at least 0.5 mm so zero-height
            // controls such as page breaks still take room. A page break at Y = 20 puts the next
            // control at 21.5; a 5 mm field at Y = 10 puts it at 16.
            control.Y = band.Model.Controls.Count == 0 ? 1 : band.Model.Controls.Max(c => c.Y + Math.Max(c.Height, 0.5)) + 1;
        }

        // Runs after placement and overrides X, width and height; a page break keeps its computed
        // Y but always spans the content width with zero height.
        if (control is PageBreakControl)
        {
            control.X = 0;
            control.Width = band.ContentWidthMm;
            control.Height = 0;
        }

        // The control goes into both the document's band model and the band view model's list.
        band.Model.Controls.Add(control);
        var vm = new ControlViewModel(this, band, control);
        band.Controls.Add(vm);
        EnsureBandFits(band, control);
        SelectControl(vm);
        MarkDirty();
        SelectedTabIndex = 0;
        // Expanded so the new control is visible.
        band.IsCollapsed = false;
        StatusText = L.F("Se agregó {0} «{1}» en {2}.",
            vm.KindText.ToLower(CultureInfo.CurrentCulture), control.Name, band.Title);
        return vm;
    }

    /// <summary>Siguiente nombre libre del tipo indicado (fld1, rect2…), sin repetir ninguno del reporte.</summary>
    private string UniqueName(string prefix)
    {
        // Names are compared case-insensitively across every band, so "Fld1" also blocks "fld1".
        var used = Document.Bands.SelectMany(b => b.Controls).Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var i = 1;
        while (used.Contains($"{prefix}{i}")) i++;
        return $"{prefix}{i}";
    }

    /// <summary>Abre los diálogos de fórmulas y, al cerrar, reconstruye el explorador.</summary>
    [RelayCommand]
    private async Task FormulasAsync()
    {
        if (Dialogs is null) return;
        await Dialogs.ShowFormulasAsync();
        RebuildExplorer();
        // Redraws every control so ones showing formulas reflect edits made in the dialog.
        foreach (var c in Bands.SelectMany(b => b.Controls)) c.RefreshVisual();
    }

    [RelayCommand]
    private Task AboutAsync() => Dialogs?.ShowAboutAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Diálogo para vincular tablas: junta varias tablas del origen con una
    /// consulta SELECT … JOIN en una sola fuente del reporte.
    /// </summary>
    [RelayCommand]
    private async Task LinkTablesAsync()
    {
        if (Dialogs is null) return;
        // Snapshot taken before the dialog because the dialog edits Document directly; undo is
        // only recorded when it returns true, so a cancel leaves no undo step.
        var before = OrptSerializer.Serialize(Document);
        if (!await Dialogs.ShowLinkTablesAsync(Document)) return;
        AddUndoSnapshot(before);
        RebuildExplorer();
        MarkDirty();
        // Reads the source the dialog appended last.
        var ds = Document.DataSources[^1];
        StatusText = L.F("Fuente «{0}» agregada con {1} campo(s) de varias tablas vinculadas.", ds.Name, ds.Fields.Count);
    }

    /// <summary>
    /// Verifica que las fuentes del reporte coincidan con el origen (Verify Database
    /// de Crystal): lista lo que falta, se perdió por nombre o cambió de tipo y deja
    /// reemplazarlo por lo nuevo, actualizando sus referencias en todo el reporte.
    /// </summary>
    [RelayCommand]
    private async Task VerifyDatabaseAsync()
    {
        if (Dialogs is null) return;
        if (Document.DataSources.Count == 0)
        {
            await Dialogs.ShowMessageAsync(L.T("Verificar base de datos"),
                L.T("El reporte no tiene fuentes de datos."), MessageKind.Info);
            return;
        }

        // Schema reading runs on the thread pool via Task.Run so the dialog's thread is not
        // blocked while the source is queried.
        var model = new VerifyDatabaseViewModel(Document,
            doc => Task.Run(() => CreateReport(doc).ReadSchemaAsync()));
        var outcome = await Dialogs.ShowVerifyDatabaseAsync(model);
        if (outcome is null) return;

        // Las fuentes del reporte se reemplazan como bloque
        PushUndo();
        RestoreSnapshot(outcome);
        MarkDirty();
        // Counted from the dialog's issues after it closes; zero gives the plain message.
        var changed = model.Issues.Count(i => i.WillReplace);
        StatusText = changed == 0
            ? L.T("Base de datos verificada.")
            : L.F("Base de datos verificada: {0} campo(s) reemplazado(s) en todo el reporte.", changed);
    }

    /// <summary>Conexión nueva: escribir un SELECT o elegir tablas vinculadas (JOIN/IN).</summary>
    [RelayCommand]
    private async Task NewConnectionAsync()
    {
        if (Dialogs is null) return;
        var before = OrptSerializer.Serialize(Document);
        if (!await Dialogs.ShowConnectionAsync(Document)) return;
        AddUndoSnapshot(before);
        RebuildExplorer();
        MarkDirty();
        var ds = Document.DataSources[^1];
        StatusText = L.F("Fuente «{0}» agregada con {1} campo(s). Doble clic en un campo del explorador para insertarlo.", ds.Name, ds.Fields.Count);
    }

    /// <summary>Diálogo de parámetros del reporte; refresca el explorador al cerrar.</summary>
    [RelayCommand]
    private async Task ParametersAsync()
    {
        if (Dialogs is null) return;
        await Dialogs.ShowParametersAsync();
        RebuildExplorer();
    }

    // ==================== Explorador: insertar campos, fórmulas y parámetros ====================

    /// <summary>
    /// Inserta un elemento del explorador — fuente de datos, campo, fórmula,
    /// parámetro o campo especial. Al hacer doble clic se usa el tamaño por
    /// defecto y el control nuevo toma la banda seleccionada (o, si no la hay,
    /// la de Details); al arrastrarlo (<paramref name="band"/> y
    /// <paramref name="xMm"/>/<paramref name="yMm"/> dados), se inserta en esa
    /// banda y donde se suelte. Insertar una fuente de datos crea una tabla
    /// con todos sus campos.
    /// </summary>
    public void InsertFromExplorer(ExplorerNode node) => InsertFromExplorer(node, null, null, null);

    /// <summary>Ver <see cref="InsertFromExplorer(ExplorerNode)"/>: igual, con la banda y el punto de destino dados — lo usa el arrastre/suelta.</summary>
    public void InsertFromExplorer(ExplorerNode node, BandViewModel? band, double? xMm, double? yMm)
    {
        switch (node.Kind)
        {
            // Folder nodes carry the source name as Value; header nodes have none and fall
            // through.
            case ExplorerNodeKind.Folder when node.Value is not null:
                InsertSourceAsTable(node.Value, band, yMm);
                break;
            case ExplorerNodeKind.Field when node.Value is not null:
                Insert(new FieldControl { Source = node.Value, Width = 45, Height = 5 }, "fld", target: band, xMm: xMm, yMm: yMm);
                break;
            case ExplorerNodeKind.Formula when node.Value is not null:
                Insert(new FormulaControl { FormulaName = node.Value, Width = 60, Height = 5 }, "frm", target: band, xMm: xMm, yMm: yMm);
                break;
            case ExplorerNodeKind.Parameter when node.Value is not null:
                // Crea la fórmula del parámetro si falta — guarda undo una sola vez
                PushUndo();
                // Parameter "Fecha" maps to formula P_Fecha with expression {?Fecha}. The lookup
                // is case-insensitive, so an existing p_fecha is reused rather than duplicated.
                var formulaName = "P_" + node.Value;
                if (!Document.Formulas.Any(f => string.Equals(f.Name, formulaName, StringComparison.OrdinalIgnoreCase)))
                {
                    Document.Formulas.Add(new ReportFormula { Name = formulaName, Expression = "{?" + node.Value + "}" });
                }
                Insert(new FormulaControl { FormulaName = formulaName, Width = 50, Height = 5 }, "frm", alreadySaved: true, target: band, xMm: xMm, yMm: yMm);
                // Rebuilt so a newly created P_ formula shows in the tree.
                RebuildExplorer();
                break;
            case ExplorerNodeKind.RunningTotal when node.Value is not null:
                Insert(new FieldControl { Source = "#" + node.Value, Width = 30, Height = 5, Style = new TextStyle { Align = TextAlign.Right } },
                    "acu", target: band, xMm: xMm, yMm: yMm);
                break;
            case ExplorerNodeKind.Special:
                // Value must be a SpecialField name; a null or unknown value inserts nothing and
                // pushes no undo.
                if (Enum.TryParse<SpecialField>(node.Value, out var special))
                {
                    Insert(new SpecialFieldControl { Field = special, Width = 35, Height = 5 }, "esp", target: band, xMm: xMm, yMm: yMm);
                }
                break;
        }
    }

    /// <summary>Reconstruye el árbol completo del explorador a partir del estado actual del documento.</summary>
    public void RebuildExplorer()
    {
        Explorer.Clear();

        var sources = new ExplorerNode(L.T("Fuentes de datos"), "Icon.Database", ExplorerNodeKind.Info);
        foreach (var ds in Document.DataSources)
        {
            var conn = Document.Connections.FirstOrDefault(c => c.Name == ds.Connection);
            var main = ds.Name == Document.MainDataSource ? " · principal" : string.Empty;
            var ftable = new ExplorerNode(ds.Name, "Icon.Database", ExplorerNodeKind.Folder,
                ds.Name, L.F("{0} · {1}{2} · arrástrala al lienzo para crear una tabla con todos sus campos", conn?.Engine ?? L.T("Desde la aplicación"), conn?.Name, main));
            foreach (var f in ds.Fields)
            {
                // The value "Source.Field" becomes the FieldControl's Source when inserted.
                ftable.Children.Add(new ExplorerNode(f.Name, "Icon.Field", ExplorerNodeKind.Field, ds.Name + "." + f.Name, f.Type));
            }
            sources.Children.Add(ftable);
        }
        // Placeholder node of kind Info; InsertFromExplorer has no Info case, so activating it
        // does nothing.
        if (sources.Children.Count == 0)
        {
            sources.Children.Add(new ExplorerNode(L.T("Sin fuentes: usa «Nueva conexión…»"), "Icon.AddConnection", ExplorerNodeKind.Info));
        }

        var formulas = new ExplorerNode(L.T("Fórmulas"), "Icon.Formula", ExplorerNodeKind.Info);
        foreach (var f in Document.Formulas)
        {
            formulas.Children.Add(new ExplorerNode("@" + f.Name, "Icon.Formula", ExplorerNodeKind.Formula, f.Name, f.Expression));
        }

        var parameters = new ExplorerNode(L.T("Parámetros"), "Icon.Parameter", ExplorerNodeKind.Info);
        foreach (var p in Document.Parameters)
        {
            parameters.Children.Add(new ExplorerNode("?" + p.Name, "Icon.Parameter", ExplorerNodeKind.Parameter, p.Name, p.Type.ToString()));
        }

        var specials = new ExplorerNode(L.T("Campos especiales"), "Icon.Special", ExplorerNodeKind.Info);
        // Values are enum names so InsertFromExplorer can parse them back.
        specials.Children.Add(new ExplorerNode(L.T("Número de página"), "Icon.Special", ExplorerNodeKind.Special, nameof(SpecialField.PageNumber)));
        specials.Children.Add(new ExplorerNode(L.T("Total de páginas"), "Icon.Special", ExplorerNodeKind.Special, nameof(SpecialField.TotalPages)));
        specials.Children.Add(new ExplorerNode(L.T("Fecha de impresión"), "Icon.Special", ExplorerNodeKind.Special, nameof(SpecialField.PrintDate)));
        specials.Children.Add(new ExplorerNode(L.T("Nombre del reporte"), "Icon.Special", ExplorerNodeKind.Special, nameof(SpecialField.ReportName)));

        var totals = new ExplorerNode(L.T("Totales acumulados"), "Icon.Formula", ExplorerNodeKind.Info);
        foreach (var r in Document.RunningTotals)
        {
            totals.Children.Add(new ExplorerNode("#" + r.Name, "Icon.Formula", ExplorerNodeKind.RunningTotal, r.Name, r.Field));
        }

        var sqlExpressions = new ExplorerNode(L.T("Expresiones SQL"), "Icon.Database", ExplorerNodeKind.Info);
        foreach (var ds in Document.DataSources)
        {
            foreach (var e in ds.SqlExpressions)
            {
                sqlExpressions.Children.Add(new ExplorerNode(e.Name, "Icon.Field", ExplorerNodeKind.Field, ds.Name + "." + e.Name, e.Expression));
            }
        }

        Explorer.Add(sources);
        Explorer.Add(formulas);
        Explorer.Add(parameters);
        Explorer.Add(specials);
        Explorer.Add(totals);
        Explorer.Add(sqlExpressions);
        RefreshReportProperties();
    }

    /// <summary>Aplica una skin y la guarda en los ajustes del usuario.</summary>
    public void ApplySkin(Skin skin)
    {
        SkinManager.Apply(skin);
        _settings.SkinId = skin.Id;
        _settings.Save();
        StatusText = L.F("Skin aplicada: {0}", L.T(skin.Name));
    }

    /// <summary>Zoom actual como porcentaje, para la barra.</summary>
    public string ZoomText => $"{Zoom * 100:0} %";

    /// <summary>Paso del zoom con +: el siguiente de los porcentajes habituales.</summary>
    [RelayCommand]
    private void ZoomIn() => Zoom = ZoomSteps.FirstOrDefault(z => z > Zoom + 0.001, MaxZoom);

    /// <summary>Paso del zoom con −: el anterior de los porcentajes habituales.</summary>
    [RelayCommand]
    private void ZoomOut() => Zoom = ZoomSteps.LastOrDefault(z => z < Zoom - 0.001, MinZoom);

    /// <summary>Vuelve al 100 %.</summary>
    [RelayCommand]
    private void ZoomReset() => Zoom = 1;

    /// <summary>Zoom multiplicado por un factor (rueda y atajos), con el mismo rango.</summary>
    public void ZoomBy(double factor) => Zoom = Math.Round(Math.Clamp(Zoom * factor, MinZoom, MaxZoom), 2);

    /// <summary>Muestra u oculta la cuadrícula.</summary>
    [RelayCommand]
    private void ToggleGrid() => ShowGrid = !ShowGrid;

    /// <summary>Activa o desactiva el ajuste a la cuadrícula.</summary>
    [RelayCommand]
    private void ToggleSnap() => SnapToGrid = !SnapToGrid;

    /// <summary>Paso efectivo de la rejilla en mm (automático o el definido).</summary>
    public double GridMm => GridSizeMm > 0 ? GridSizeMm : Document.Page.Unit switch
    {
        MeasureUnit.Inches => 25.4 / 8,
        MeasureUnit.Cm => 2.5,
        _ => 2
    };

    /// <summary>Separación de las líneas gruesas de la cuadrícula: 10 mm, o una pulgada en pulgadas.</summary>
    public double GridMajorMm => Document.Page.Unit == MeasureUnit.Inches ? 25.4 : 10;

    /// <summary>Posición ajustada a la cuadrícula (o sin cambios si el ajuste está apagado).</summary>
    public double Snap(double mm) => SnapToGrid ? Math.Round(mm / GridMm) * GridMm : Math.Round(mm, 2);

    /// <summary>Texto de estado de la herramienta armada.</summary>
    public string ActiveToolText => ActiveTool is null
        ? string.Empty
        : L.F("Dibuja el control en una banda: {0}", ActiveTool.Title);

    /// <summary>
    /// Construye la caja de herramientas, filtrada por el texto de búsqueda y
    /// marcando la herramienta armada (o el puntero).
    /// </summary>
    private void BuildToolbox()
    {
        var all = new List<ToolboxItem>
        {
            new(ToolKind.Pointer, L.T("Puntero"), "Icon.Pointer", true, L.T("Seleccionar, mover y redimensionar (Esc)")),
            new(ToolKind.Text, L.T("Texto (etiqueta)"), "Icon.Text", true, L.T("Texto fijo; se puede enlazar a un campo")),
            new(ToolKind.Field, L.T("Campo de datos"), "Icon.Field", true, L.T("Campo de una fuente de la conexión")),
            new(ToolKind.Formula, L.T("Fórmula"), "Icon.Formula", true, L.T("Resultado de una fórmula del reporte")),
            new(ToolKind.Special, L.T("Info de página"), "Icon.Special", true, L.T("Número de página, total de páginas, fecha de impresión…")),
            new(ToolKind.Barcode, L.T("Código de barras"), "Icon.Barcode", true, L.T("Code 128 o EAN-13, enlazable a un campo")),
            new(ToolKind.QrCode, L.T("Código QR"), "Icon.QrCode", true, L.T("QR (por ejemplo, el de consulta del DTE), enlazable a un campo")),
            new(ToolKind.Image, L.T("Imagen"), "Icon.Image", true, L.T("Logo embebido o foto desde un campo (bytes o base64)")),
            new(ToolKind.CheckBox, L.T("Casilla"), "Icon.CheckBox", true, L.T("Casilla marcada según un campo o fórmula booleana")),
            new(ToolKind.CharacterComb, L.T("Peine de caracteres"), "Icon.Comb", true, L.T("Un carácter por celda: NIT, DUI, montos en formularios")),
            new(ToolKind.Line, L.T("Línea"), "Icon.Line", true, L.T("Línea horizontal, vertical o diagonal")),
            new(ToolKind.Box, L.T("Rectángulo"), "Icon.Box", true, L.T("Caja con borde, relleno y esquinas redondeadas")),
            new(ToolKind.Shape, L.T("Forma"), "Icon.Shape", true, L.T("Elipse, triángulo, rombo, estrella, flecha, hexágono")),
            new(ToolKind.PageBreak, L.T("Salto de página"), "Icon.PageBreak", true, L.T("Después de esta banda sigue en una página nueva")),
            new(ToolKind.Table, L.T("Tabla"), "Icon.Table", true, L.T("Celdas alineadas que crecen juntas, con campos dentro del texto")),
            new(ToolKind.Chart, L.T("Gráfico"), "Icon.Chart", true, L.T("Barras, líneas, áreas, pastel, anillo, dispersión y burbujas")),
            new(ToolKind.CrossTab, L.T("Tabla cruzada (pivote)"), "Icon.CrossTab", true, L.T("Filas × columnas con totales")),
            new(ToolKind.Map, L.T("Mapa"), "Icon.Chart", true, L.T("Países, departamentos o estados coloreados según un valor")),
            new(ToolKind.DetailReport, L.T("Detalle anidado"), "Icon.Subreport", true, L.T("Detalle maestro-detalle (DetailReport): sus propias bandas, vinculado por campos; se edita con «Editar subreporte»")),
            new(ToolKind.Subreport, L.T("Subreporte"), "Icon.Subreport", true, L.T("Otro reporte dentro de esta banda, vinculado por campos (se edita con «Editar subreporte»)")),
            new(ToolKind.Panel, L.T("Panel"), "Icon.Panel", true, L.T("Contenedor que agrupa controles y crece con ellos (o selecciona varios y usa Editar › Agrupar en panel)")),
            new(ToolKind.CrossBandBox, L.T("Caja entre bandas"), "Icon.CrossBandBox", true, L.T("Rectángulo que empieza en esta banda y termina en otra (elige cuál en Propiedades)")),
            new(ToolKind.CrossBandLine, L.T("Línea entre bandas"), "Icon.CrossBandLine", true, L.T("Línea vertical que empieza en esta banda y termina en otra")),
            new(ToolKind.Gauge, L.T("Medidor"), "Icon.Gauge", true, L.T("Indicador circular o lineal con meta")),
            new(ToolKind.Sparkline, L.T("Minigráfico"), "Icon.Sparkline", true, L.T("Tendencia pequeña: línea, área, barras o ganancia/pérdida")),
            new(ToolKind.RichText, L.T("Texto enriquecido"), "Icon.RichText", true, L.T("Texto con formatos mezclados (HTML o RTF): negrita, colores y tamaños en el mismo párrafo")),
            new(ToolKind.PdfContent, "Contenido PDF", "Icon.PdfContent", true, L.T("Dibuja una página de un PDF (incluido o desde un campo)")),
            new(ToolKind.PdfSignature, "Firma PDF", "Icon.PdfSignature", true, L.T("Campo de firma digital en el PDF (se firma con Acrobat u otro visor)")),
            new(ToolKind.TableOfContents, L.T("Tabla de contenido"), "Icon.Toc", true, L.T("Índice de los grupos con su número de página (en el encabezado del reporte)"))
        };
        // The filter is trimmed; empty shows everything. Matching is against the localized title,
        // ignoring case in the current culture.
        var filter = (ToolboxFilter ?? string.Empty).Trim();
        // Rebuilt from scratch each time, so IsActive is recomputed on fresh items; the pointer is
        // marked when no tool is armed.
        Toolbox.Clear();
        foreach (var item in all.Where(i => filter.Length == 0 || i.Title.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
        {
            item.IsActive = (ActiveTool?.Kind == item.Kind) || (ActiveTool is null && item.Kind == ToolKind.Pointer);
            Toolbox.Add(item);
        }
    }

    /// <summary>Arma una herramienta desde la caja de herramientas, o vuelve al puntero.</summary>
    [RelayCommand]
    private void ArmTool(ToolboxItem? item)
    {
        // A null item or the pointer disarms any tool.
        if (item == null || item.Kind == ToolKind.Pointer)
        {
            ActiveTool = null;
            StatusText = L.T("Puntero.");
            return;
        }
        // Unavailable tools also disarm instead of staying armed.
        if (!item.IsAvailable)
        {
            ActiveTool = null;
            StatusText = L.F("«{0}» llega en la fase 3 (ver CLAUDE.md §12).", item.Title);
            return;
        }
        ActiveTool = item;
    }

    /// <summary>
    /// Enlaza el final de una caja o línea entre bandas a la banda <i>siguiente</i> a la
    /// que se la coloca (o a la misma, si es la última) cuando su banda final está vacía.
    /// </summary>
    private void LinkCrossBand(ReportControl control, Band band)
    {
        // Only a box or line whose end band is exactly the empty string is linked; one already set
        // is left as is.
        if (control is not (BoxControl { EndBand: "" } or LineControl { EndBand: "" })) return;
        var i = Document.Bands.IndexOf(band);
        // The last band, or a band not in the document (IndexOf −1), links to itself.
        var target = i >= 0 && i + 1 < Document.Bands.Count ? Document.Bands[i + 1] : band;
        if (control is BoxControl box) box.EndBand = target.Name;
        else if (control is LineControl line) line.EndBand = target.Name;
    }
}
