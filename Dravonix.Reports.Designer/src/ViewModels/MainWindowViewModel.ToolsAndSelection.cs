using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Rendering;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    //──────────────────────────────────────────────────── herramientas

    private (ReportControl Control, string IdPrefix)? CreateToolControl(ToolKind kind)
    {
        switch (kind)
        {
            case ToolKind.Text:
                return (new TextControl { Text = "Texto", Width = 40, Height = 5 }, "txt");
            case ToolKind.Field:
                // Campo arrastrado: entra directo con el primer campo real de la
                // primera fuente que tenga alguno (antes quedaba fijo en
                // "Datos.Campo" y el registro no existía si el informe usaba
                // otro nombre de fuente).
                var withFields = Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
                // When no data source has any field, a fixed placeholder name is used instead.
                var first = withFields is null ? "Datos.Campo" : $"{withFields.Name}.{withFields.Fields[0].Name}";
                return (new FieldControl { Source = first, Width = 40, Height = 5 }, "fld");
            case ToolKind.Formula:
                if (Document.Formulas.Count == 0)
                {
                    Document.Formulas.Add(new ReportFormula { Name = "Formula1", Expression = "\"Hola\"" });
                    RebuildExplorer();
                }

                // Always uses the last formula in the list. The branch above adds one when the
                // list is empty, so [^1] always has an element to index.
                return (new FormulaControl { FormulaName = Document.Formulas[^1].Name, Width = 50, Height = 5 }, "frm");
            case ToolKind.Special:
                return (new SpecialFieldControl { Field = SpecialField.PrintDate, Width = 30, Height = 5 }, "esp");
            case ToolKind.Line:
                return (new LineControl { Width = 60, Height = 0 }, "lin");
            case ToolKind.Box:
                return (new BoxControl { Width = 60, Height = 15, CornerRadiusMm = 2 }, "rect");
            case ToolKind.Shape:
                return (new ShapeControl { Width = 20, Height = 20, FillColor = "#DCE8FD", BorderColor = "#2F6FED" }, "shp");
            case ToolKind.Image:
                return (new ImageControl { Width = 40, Height = 25 }, "img");
            case ToolKind.Barcode:
                return (new BarcodeControl
                {
                    Symbology = BarcodeSymbology.Code128,
                    Value = "DEMO-123456",
                    Width = 60,
                    Height = 15
                }, "bar");
            case ToolKind.QrCode:
                return (new BarcodeControl
                {
                    Symbology = BarcodeSymbology.QrCode,
                    Value = "https://www.vendor.example",
                    ShowText = false,
                    Width = 25,
                    Height = 25
                }, "qr");
            case ToolKind.CheckBox:
                return (new CheckBoxControl { Text = L.T("Casilla"), Width = 40, Height = 5 }, "chk");
            case ToolKind.CharacterComb:
                return (new CharacterCombControl
                {
                    Text = "06142010",
                    CellWidthMm = 5,
                    Style = new TextStyle { FontSizePt = 11, Align = TextAlign.Center },
                    Width = 70,
                    Height = 7
                }, "comb");
            case ToolKind.PageBreak:
                return (new PageBreakControl { Width = 100, Height = 0 }, "brk");
            case ToolKind.Chart:
                // Gráfico de columnas: arranca apuntando a dos campos del contexto
                // (categoría y valor), sin tener que escribir nombres de campo.
                var (chartCat, _, chartVal) = SuggestFields();
                return (new ChartControl
                {
                    Title = L.T("Gráfico"),
                    CategoryField = chartCat,
                    ValueField = chartVal,
                    Width = 120, Height = 60
                }, "graf");
            case ToolKind.CrossTab:
                // Cubo declarativo: apunta a un campo de fila, uno de columna y
                // uno de valor del contexto, sin escribir nombres de campo a ciegas.
                var (ctRow, ctCol, ctVal) = SuggestFields();
                return (new CrossTabControl
                {
                    RowField = ctRow, ColumnField = ctCol, ValueField = ctVal,
                    Width = 120, Height = 25
                }, "tab");
            case ToolKind.Map:
                // Mapa de regiones: apunta a un campo de región y uno de valor
                // del contexto, sin escribir nombres de campo a ciegas.
                var (mapRegion, _, mapValue) = SuggestFields();
                return (new MapControl
                {
                    RegionField = mapRegion, ValueField = mapValue,
                    Title = L.T("Mapa"), Width = 120, Height = 70
                }, "mapa");
            case ToolKind.DetailReport:
                return (new SubreportControl
                {
                    Width = Math.Max(20, Document.Page.EffectiveWidthMm - Document.Page.Margins.Left - Document.Page.Margins.Right),
                    Height = 15,
                    Report = new ReportDocument
                    {
                        Name = L.T("Detalle anidado"),
                        Connections = Document.Connections.ToList(),
                        Bands = [new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 6 }]
                    }
                }, "detalle");
            case ToolKind.Subreport:
                return (new SubreportControl
                {
                    Width = 120, Height = 20,
                    Report = new ReportDocument
                    {
                        Name = L.T("Subreporte"),
                        Connections = Document.Connections.ToList(),
                        Bands = [new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 6 }]
                    }
                }, "sub");
            case ToolKind.CrossBandBox:
                // Cajón entre bandas: de estas coordenadas hasta el borde superior
                // de una banda posterior (rellenado al guardar; si no existe, baja
                // más y se ve en vista previa).
                return (new BoxControl
                {
                    Width = 60, Height = 10,
                    EndY = 8, EndBand = string.Empty
                }, "marco");
            case ToolKind.CrossBandLine:
                return (new LineControl
                {
                    Width = 0, Height = 10,
                    EndY = 8, EndBand = string.Empty
                }, "vlin");
            case ToolKind.Table:
                // Detalle tabular: arranca con encabezados y campos de hasta tres
                // columnas de la fuente principal (o de la primera con campos);
                // si faltan, completa con columnas genéricas.
                var tableSource = Document.DataSources.FirstOrDefault(d => d.Name == Document.MainDataSource)
                                  ?? Document.DataSources.FirstOrDefault(d => d.Fields.Count > 0);
                // Headers are numbered by each field's position in the source. With fields A and B
                // this gives "Columna 1"/"{Src.A}" and "Columna 2"/"{Src.B}", and the loop below
                // adds the third column.
                var tableFields = tableSource?.Fields
                    .Take(3).Select(f => ($"{L.T("Columna")} {tableSource!.Fields.IndexOf(f) + 1}", $"{{{tableSource.Name}.{f.Name}}}")).ToList()
                    ?? [];
                // Pad to exactly three entries so both rows match the three ColumnWidths. With no
                // source, or with a main source that has no fields, all three columns are generic.
                while (tableFields.Count < 3)
                    tableFields.Add(($"{L.T("Columna")} {tableFields.Count + 1}", $"{L.T("Celda")} {tableFields.Count + 1}"));
                return (new TableControl
                {
                    Width = 120, Height = 12,
                    ColumnWidths = [40, 40, 40],
                    Rows = [new TableRowDef { Cells = tableFields.Select(f => f.Item1).ToList() },
                            new TableRowDef { Cells = tableFields.Select(f => f.Item2).ToList() }]
                }, "tabla");
            case ToolKind.PdfContent:
                return (new PdfContentControl { Width = 70, Height = 99 }, "pdf");
            case ToolKind.PdfSignature:
                return (new PdfSignatureControl { Width = 70, Height = 20 }, "firma");
            case ToolKind.TableOfContents:
                return (new TableOfContentsControl { Width = 120, Height = 20 }, "toc");
            case ToolKind.Panel:
                // Panel: contenedor decorativo con fondo redondeado.
                return (new PanelControl { Width = 80, Height = 20, CornerRadiusMm = 1.5 }, "panel");
            // ── Objetos gráficos (D-027..D-030) ──
            case ToolKind.Gauge:
                // Velocímetro arranca apuntando al mismo campo que sugiere el
                // gráfico (un valor del contexto) para que sea útil sin editar.
                var (_, _, gaugeValue) = SuggestFields();
                // The gauge takes an expression, so the suggested field is wrapped in braces. The
                // sparkline below takes the bare field name.
                return (new GaugeControl { ValueExpression = $"{{{gaugeValue}}}", Width = 40, Height = 25 }, "med");
            case ToolKind.Sparkline:
                var (_, _, sparkValue) = SuggestFields();
                return (new SparklineControl { ValueField = sparkValue, Width = 30, Height = 6 }, "spk");
            case ToolKind.RichText:
                // Texto enriquecido: marcado en la fuente.
                return (new TextControl
                {
                    Text = L.T("Texto") + " <b>" + L.T("enriquecido") + "</b> con <font color=\"#C00000\">color</font>",
                    TextFormat = TextFormat.Rich, Width = 70, Height = 5, CanGrow = true
                }, "rtx");
            // Kinds without a template return null, and callers then insert nothing.
            default:
                return null;
        }
    }

    /// <summary>
    /// Inserta una herramienta de inserción sobre <paramref name="band"/> en el
    /// rectángulo indicado (coordenadas de banda, ya calculadas desde la
    /// cuadrícula por los juegos de ratón de <see cref="MainWindow"/>). Si la
    /// herramienta es de una línea (<c>Width</c> 0) y el gesto fue vertical,
    /// <paramref name="heightMm"/> hace de longitud; lo mismo para líneas
    /// horizontales con altura 0.
    /// </summary>
    public void InsertTool(ToolKind kind, BandViewModel band, double xMm, double yMm,
        double? widthMm = null, double? heightMm = null)
    {
        var descriptor = Toolbox.FirstOrDefault(t => t.Kind == kind);
        // A kind that is missing from the toolbox has no descriptor and is not blocked here.
        if (descriptor is { IsAvailable: false })
        {
            StatusText = L.F("«{0}» llega en la fase 3 (ver CLAUDE.md §12).", descriptor.Title);
            return;
        }

        // Take the undo snapshot before building the control, because the Formula template can add
        // a formula to the document and that change has to be undoable too.
        PushUndo();
        var created = CreateToolControl(kind);
        if (created is null) return;
        var (control, idPrefix) = created.Value;
        // Dimensiones del arrastre (no del clic simple): el control toma el
        // tamaño del gesto, ajustado a la cuadrícula; una línea toma la
        // dirección dominante del arrastre.
        if (widthMm is double gw && heightMm is double gh)
        {
            // A page break keeps its default width and zero height whatever the gesture size.
            if (control is PageBreakControl) control.Height = 0; // ancho real son los márgenes
            else if (control is LineControl)
            {
                // The dominant drag direction decides the line's axis, and a tie counts as
                // horizontal. A 30 × 4 drag gives a horizontal line of Snap(30) with height 0.
                // Math.Max keeps even a tiny drag at least one grid step long.
                if (gw >= gh) { control.Width = Math.Max(GridMm, Snap(gw)); control.Height = 0; }
                else { control.Width = 0; control.Height = Math.Max(GridMm, Snap(gh)); }
            }
            else
            {
                // Both sides are snapped and clamped to at least GridMm, so a near-zero drag never
                // produces an invisible box.
                control.Width = Math.Max(GridMm, Snap(gw));
                control.Height = Math.Max(GridMm, Snap(gh));
            }
        }
        // Cross-band controls are linked to the target band before Insert, so they are already
        // linked when inserted.
        LinkCrossBand(control, band.Model);
        Insert(control, idPrefix, true, band, xMm, yMm);
        // Clearing the tool makes each insertion one-shot, so the next click selects instead of
        // inserting again.
        ActiveTool = null;
    }

    /// <summary>
    /// Inserta la herramienta sin posición explícita; si hay una banda
    /// seleccionada, los controles entre bandas se enlazan con ella.
    /// </summary>
    public void InsertToolHere(ToolboxItem item)
    {
        if (item.Kind == ToolKind.None) return;
        if (!item.IsAvailable)
        {
            StatusText = L.F("«{0}» llega en la fase 3 (ver CLAUDE.md §12).", item.Title);
            return;
        }
        PushUndo();
        var created = CreateToolControl(item.Kind);
        if (created is { } tool)
        {
            // Cross-band controls are linked only when a band is selected. Otherwise they stay
            // unlinked.
            if (SelectedBand is { } band) LinkCrossBand(tool.Control, band.Model);
            Insert(tool.Control, tool.IdPrefix, true, null);
        }
        ActiveTool = null;
    }

    //──────────────────────────────────────────────────── selección y menú contextual

    /// <summary>
    /// Controles marcados con la selección múltiple (Ctrl/Shift+clic), en
    /// orden de banda y, dentro de cada banda, en el orden de sus controles.
    /// </summary>
    public List<ControlViewModel> SelectedControls =>
        Bands.SelectMany(b => b.Controls).Where(c => c.IsSelected).ToList();

    /// <summary>
    /// Hay más de un control marcado: el módulo de propiedades muestra la
    /// leyenda de selección múltiple y las alineaciones de grupo se activan.
    /// </summary>
    public bool HasMultiSelection => SelectedControls.Count > 1;

    /// <summary>Alinear centros y distribuir necesitan al menos tres controles.</summary>
    public bool HasThreeOrMore => SelectedControls.Count > 2;

    /// <summary>Leyenda del módulo de propiedades con la selección actual.</summary>
    public string SelectionInfo
    {
        get
        {
            int n = SelectedControls.Count;
            // The legend appears only for two or more controls. With one or none it is empty.
            return n <= 1
                ? string.Empty
                : L.F("{0} controles seleccionados · los cambios de estilo se aplican a todos · referencia: «{1}»",
                    n, Selected?.Model.Name);
        }
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(HasMultiSelection));
        OnPropertyChanged(nameof(HasThreeOrMore));
        OnPropertyChanged(nameof(SelectionInfo));
        // HasSelection is raised here as well, because every selection path ends in this method.
        OnPropertyChanged(nameof(HasSelection));
        UpdatePointerSelectionText();
    }

    /// <summary>
    /// Ctrl/Shift+clic: añade o quita el control de la selección múltiple
    /// sin deshacer la existente. Un control añadido pasa a ser la
    /// referencia; al quitar la referencia, lo es el último que siga marcado.
    /// </summary>
    public void ToggleControl(ControlViewModel control)
    {
        control.IsSelected = !control.IsSelected;
        if (control.IsSelected) { Selected = control; SelectedBand = control.Band; }
        else if (ReferenceEquals(Selected, control)) Selected = SelectedControls.LastOrDefault();
        // Band highlighting always follows SelectedBand, so exactly one band is lit, or none.
        foreach (var b in Bands) b.IsSelected = ReferenceEquals(b, SelectedBand);
        UpdateRulerMarks();
        _lastEditKey = null; // guía nueva: materializar antes del próximo edit
        NotifySelectionChanged();
    }

    /// <summary>
    /// Selección por rectángulo elástico: los controles que cayeron dentro
    /// pasan a ser la selección (<paramref name="additive"/> = sostener
    /// Ctrl/Shift al arrastrar agrega a la selección existente en vez de
    /// reemplazarla) y la referencia queda en el último de ellos. Si no cayó
    /// ninguno y no hay referencia que conservar, se selecciona
    /// <paramref name="band"/>.
    /// </summary>
    public void SelectControls(IReadOnlyCollection<ControlViewModel> controls, bool additive, BandViewModel band)
    {
        // A non-additive selection clears marks in every band, not just the one under the
        // rectangle.
        if (!additive) foreach (var b in Bands) foreach (var c in b.Controls) c.IsSelected = false;
        foreach (var control in controls) control.IsSelected = true;
        // An empty additive rectangle keeps the current reference. An empty replacing rectangle
        // has no target and falls back to selecting the band.
        var target = controls.LastOrDefault() ?? (additive ? Selected : null);
        if (target is null) { SelectBand(band); return; }
        SelectedBand = target.Band;
        Selected = target;
        foreach (var b in Bands) b.IsSelected = ReferenceEquals(b, SelectedBand);
        UpdateRulerMarks();
        _lastEditKey = null; // guía nueva: materializar antes del próximo edit
        NotifySelectionChanged();
    }

    /// <summary>
    /// Objetivos de un cambio de propiedades o de estilo: todos los
    /// controles seleccionados si el receptor del gesto es uno de ellos;
    /// con otro receptor, solo ese (el clic del menú contextual sobre un
    /// control distinto del seleccionado no debe arrastrar el cambio).
    /// </summary>
    public IReadOnlyList<ControlViewModel> EditTargets(ControlViewModel control)
    {
        if (control.IsSelected)
        {
            var all = SelectedControls;
            // A lone selected control returns just itself, the same as an unselected receptor.
            if (all.Count > 1) return all;
        }
        return [control];
    }

    /// <summary>
    /// Con un control seleccionado, la leyenda muestra su posición (X/Y) y
    /// su tamaño (ancho × alto) en <see cref="UnitSymbol"/>.
    /// </summary>
    private void UpdatePointerSelectionText()
    {
        // With nothing selected, the pointer text is left as it was.
        if (Selected is { } c)
        {
            var u = DesignScale.UnitSymbol;
            PointerText = $"X {DesignScale.FormatLength(c.Model.X)}  Y {DesignScale.FormatLength(c.Model.Y)}  ·  " +
                          $"{DesignScale.FormatLength(c.Model.Width)} × {DesignScale.FormatLength(c.Model.Height)} {u}";
        }
    }

    public void ReportPointer(BandViewModel band, double xMm, double yMm)
    {
        var u = DesignScale.UnitSymbol;
        PointerText = $"{band.Title}  ·  X {DesignScale.FormatLength(xMm)}  Y {DesignScale.FormatLength(yMm)} {u}";
    }

    /// <summary>
    /// One snapshot per mouse gesture, taken before the drag starts, so the whole move or resize
    /// undoes as a single step.
    /// </summary>
    public void BeginMouseEdit() => PushUndo();
}
