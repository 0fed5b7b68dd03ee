/*
 * Lays out one report run onto pages. Execute picks the main data source and filters its rows by
 * subreport link values and the record-selection formula. It computes group and sort keys once per
 * row, sorts by them (including parent-child trees and ranking groups by a total), then walks the
 * groups recursively, emitting header, detail and footer bands at a vertical cursor. Build turns a
 * band into positioned elements for one row context, and StartPage/FinishPage handle headers,
 * footers, repeated group headers, open lines and boxes, and numbering segments. Subreports run as
 * nested instances that share Data and SharedVariables. The cursor, page and group fields are
 * never reset after Execute.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Estado de una ejecución: recibe las filas (ya ordenadas y filtradas) y dispara la paginación.
/// La paginación es incremental y controlada: emitir el encabezado de grupo, por ejemplo, no
/// reordena nada de lo ya paginado.
/// </summary>
internal sealed class RunState
{
    // Token que un texto puede llevar al estilo de página (PageNumber/TotalPageCount): el
    // paginador lo convierte en «Página x de y» cuando ya conoce el total de páginas. Usa
    // caracteres de control adyacentes para no chocar con texto real.
    internal const string PageNumberToken = "\u0001PN\u0001";
    /// <summary>
    /// ResolveText and InterpolateOne emit these tokens in place of page digits, and
    /// ReplacePageTokens swaps them for the per-segment number and total once every page exists.
    /// Any text measured before then is measured with the token, not the final digits.
    /// </summary>
    internal const string TotalPagesToken = "\u0001TP\u0001";
    /// <summary>
    /// Set by the caller. The table-of-contents control lists only these entries; when the list is
    /// null it prints just its title.
    /// </summary>
    public IReadOnlyList<TocEntry>? TocEntries { get; init; }

    public ReportData Data { get; }
    /// <summary>
    /// Set at the start of Execute. It stays null when no list source exists, and then the run
    /// processes a single null row.
    /// </summary>
    public string? MainSourceName { get; private set; }
    public IReadOnlyList<object?> AllRows => _allRows;
    /// <summary>
    /// True only while StartPage reprints group headers marked to repeat. Evaluation can use it to
    /// tell a repeated header from the first printing.
    /// </summary>
    public bool InRepeatedGroupHeader { get; private set; }

    public int CurrentPageNumber => _numberInSegment;
    /// <summary>
    /// Reads the known totals by zero-based physical page index, not by numbering segment. With
    /// totals [3, 3, 2] and a fourth page open, index 3 is out of range, so the result is 0; it is
    /// also 0 when no totals were supplied.
    /// </summary>
    public int CurrentTotalPages =>
        _knownTotals is not null && _pages.Count > 0 && _pages.Count - 1 < _knownTotals.Count
            ? _knownTotals[_pages.Count - 1]
            : 0;

    public CultureInfo Culture => _opt.Culture;
    public DateTime Now => _opt.Now;
    public ReportDocument Document => _doc;

    private readonly ReportDocument _doc;
    private readonly ReportOptionsSnapshot _opt;
    private readonly List<Band> _reportHeaders;
    private readonly List<Band> _pageHeaders;
    private readonly List<Band> _details;
    private readonly List<Band> _reportFooters;
    private readonly List<Band> _pageFooters;
    private readonly List<GroupLevel> _groups;
    /// <summary>
    /// Row in focus for page headers, page footers and report-wide summaries; it moves as groups
    /// and details are processed.
    /// </summary>
    private object? _currentRow;
    /// <summary>
    /// Assigned by StartPage, which Execute calls before any band is placed.
    /// </summary>
    private LayoutPage _page = null!;
    /// <summary>
    /// Y in millimetres from the top of the page where the next band goes.
    /// </summary>
    private double _cursorY;
    /// <summary>
    /// Lowest Y a body band may reach: page height minus the bottom margin minus the reserved
    /// page-footer height.
    /// </summary>
    private double _bodyBottom;
    /// <summary>
    /// Overflow and forced breaks open a new page only when this is set. A band taller than an
    /// empty body is therefore placed anyway instead of causing an endless run of new pages.
    /// </summary>
    private bool _pageHasBody;
    /// <summary>
    /// A pending page break. The next EmitBody that actually prints content consumes it.
    /// </summary>
    private bool _forceNewPage;
    /// <summary>
    /// Set by a page-break control while a band is built and read by EmitBody afterwards.
    /// MeasureGroupCore clears it because measuring builds bands too.
    /// </summary>
    private bool _breakAfterBand;
    /// <summary>
    /// Formulas parsed once in the constructor, keyed case-insensitively by name without the '@'.
    /// </summary>
    private readonly Dictionary<string, Expr> _formulas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names of formulas currently being evaluated, used by EvaluateFormula to detect circular
    /// references.
    /// </summary>
    private readonly HashSet<string> _evaluating = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<LayoutPage> _pages = new();
    /// <summary>
    /// Per-page totals from an earlier pass, indexed by physical page; null for subreports.
    /// </summary>
    private readonly IReadOnlyList<int>? _knownTotals;
    private IReadOnlyList<object?> _allRows = Array.Empty<object?>();
    /// <summary>
    /// Page footers chosen at StartPage for the current page; FinishPage prints exactly these.
    /// </summary>
    private List<Band> _activeFooters = new();
    /// <summary>
    /// Numbering segment of the current page. It grows by one each time a band requests a
    /// page-number reset.
    /// </summary>
    private int _segment;
    /// <summary>
    /// Displayed page number within the current segment; it restarts at 1 after a reset.
    /// </summary>
    private int _numberInSegment;
    private bool _resetAtNextPage;
    /// <summary>
    /// Contexts of the detail rows placed on the current page, the scope for page-level summaries.
    /// StartPage replaces the list rather than clearing it.
    /// </summary>
    private List<IEvaluationContext> _pageRows = new();
    /// <summary>
    /// Detail rows emitted on this page, compared against the detail bands' NewPageAfterRecords.
    /// </summary>
    private int _recordsOnPage;
    /// <summary>
    /// Y just below the report and page headers, taken before repeated group headers print. It
    /// gives the usable body height for KeepGroupTogether, and open spans restart from here on a
    /// new page.
    /// </summary>
    private double _bodyTop;
    // Un GroupName por nivel de la traza actual (el más interno al final); la fórmula @Grupo.
    private readonly List<string> _groupNames = new();
    // Datos disponibles para el DataView: claves de cada grupo, filas bajo evaluación y su
    // «padre» — el grupo de nivel superior que las contiene—, más que un grupo pase de página.
    private readonly List<GroupBookmark> _bookmarks = new();
    /// <summary>
    /// Last text printed by each control instance with SuppressIfDuplicated on. It is compared by
    /// reference so identical controls in different bands do not interfere, and MeasureGroup
    /// restores it after a trial measurement.
    /// </summary>
    private readonly Dictionary<TextualControl, string> _lastPrinted = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Stack of enclosing groups, outermost first, each with the context of its header row.
    /// GroupRows and the repeated headers in StartPage read it.
    /// </summary>
    private readonly List<(GroupLevel, RowContext)> _openGroups = new();
    /// <summary>
    /// Index into _allRows of the row in focus, or -1 when there are no rows.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Counts innermost groups only; CurrentGroupNumber reports at least 1 before the first group
    /// opens.
    /// </summary>
    private int _groupNumber;
    /// <summary>
    /// Next column slot for a multi-column detail band; it wraps modulo the band's Columns.
    /// </summary>
    private int _column;
    private double? _lastBandTop; // arriba de la primera banda del grupo en curso
    /// <summary>
    /// Lines and boxes whose EndBand names a later band. They wait here until that band is placed
    /// or the page finishes.
    /// </summary>
    private readonly List<OpenSpan> _spans = new();
    public int CurrentHierarchyLevel { get; private set; }
    /// <summary>
    /// X offset for group header bands: tree depth times the group's Indent. Process sets it to 0
    /// again right after the headers, so details and footers are not indented.
    /// </summary>
    private double _hierarchyIndent;
    /// <summary>
    /// Together with _rowHeight, it lets multi-column details share one row: every column is placed
    /// at _rowTop, and the cursor sits below the tallest column so far.
    /// </summary>
    private double _rowTop; // arriba de la fila del rejillado en curso
    private double _rowHeight;
    private readonly List<(ReportAlert, Expr)> _alerts = new();
    /// <summary>
    /// Keyed by alert name. Holds the message computed at the first match and the number of
    /// matching rows.
    /// </summary>
    private readonly Dictionary<string, (string Name, string Message, int Count)> _alertsTriggered =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Custom functions by trimmed name, with their parameter names and parsed body. A later
    /// definition with the same name replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, (CustomFunction Function, List<string> Parameters, Expr Body)> _functions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current nesting of custom function calls, bounded in TryCallFunction.
    /// </summary>
    private int _functionDepth;
    // Filtro heredado cuando esta ejecución es un subreporte: registros que no pasan se
    // descartan antes de calcular totales o emitir detalle.
    private readonly IReadOnlyList<(Expr, object?)>? _linkFilter;
    // Camino de perforación: valores de las claves de cada grupo que la fila debe seguir para
    // imprimirse; las bandas marcadas «ocultar al perforar» solo imprimen con el vacío.
    private readonly IReadOnlyList<string>? _drillPath;
    /// <summary>
    /// For each group position that has a parent field, the tree depth of every group key text;
    /// filled by SortByGroups and read by Process for indentation.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, int>> _hierarchyDepth = new();
    /// <summary>
    /// Keyed by the total's name with surrounding spaces and leading '#' removed, so "#Suma" and
    /// "Suma" reach the same total.
    /// </summary>
    private readonly Dictionary<string, RunningTotalState> _runningTotals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsed group selection formula, evaluated only at the innermost group level.
    /// </summary>
    private Expr? _groupSelection;
    /// <summary>
    /// True when the constructor received shared variables. Subreports skip drill-path filtering
    /// and leave page tokens for the parent to replace.
    /// </summary>
    private readonly bool _isSubreport;

    // Variables del reporte — el alias «Shared» de las fórmulas.
    public Dictionary<string, object?> GlobalVariables { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The same dictionary instance is handed to each subreport's RunState, so main report and
    /// subreports read and change the same values.
    /// </summary>
    public Dictionary<string, object?> SharedVariables { get; }

    /// <summary>
    /// Never less than 1, even before the first innermost group opens.
    /// </summary>
    public int CurrentGroupNumber => Math.Max(1, _groupNumber);
    public string CurrentGroupName => _groupNames.Count > 0 ? _groupNames[^1] : string.Empty;

    // Filas del grupo del campo indicado: en el encabezado —antes de las hijas— es el grupo que
    // abre; entre las hijas y el pie, el grupo al que pertenecen.
    public IReadOnlyList<object?>? GroupRows(string source, string field)
    {
        // Searches open groups innermost first for one whose key is a plain field reference to
        // source.field, ignoring case. It returns that group's row scope, or null when no open
        // group keys on that field, which includes every group keyed by a computed expression.
        for (var i = _openGroups.Count - 1; i >= 0; i--)
        {
            if (_openGroups[i].Item1.Key is FieldExpr f
                && string.Equals(f.Source, source, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Field, field, StringComparison.OrdinalIgnoreCase))
            {
                return _openGroups[i].Item2.Scope;
            }
        }
        return null;
    }

    /// <summary>
    /// Checked per row in record selection and detail emission, and passed to subreport runs.
    /// </summary>
    private readonly CancellationToken _ct;
    /// <summary>
    /// Prepared copies of each subreport's document, keyed by control instance, so the copy and
    /// page rewrite happen once per control.
    /// </summary>
    private readonly Dictionary<SubreportControl, ReportDocument> _subreports = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Field keys in "Source.Field" form recorded by NoteField. Execute reports used fields that
    /// never had a non-blank value and were not missing.
    /// </summary>
    private readonly HashSet<string> _fieldsUsed = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _fieldsWithValue = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _fieldsMissing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded embedded images per control, including null when decoding failed, so each Base64
    /// string is decoded once.
    /// </summary>
    private readonly Dictionary<Core.ImageControl, byte[]?> _embeddedImages = new();
    /// <summary>
    /// Rendered PDF pages keyed by control and page number, kept only for PDFs stored in the
    /// design.
    /// </summary>
    private readonly Dictionary<(Core.PdfContentControl, int), byte[]?> _pdfPages = new();
    /// <summary>
    /// Stands in for the group key of rows folded into the "others" bucket by Top N ranking.
    /// Process recognises it by type and prints its Name as the group name.
    /// </summary>
    private sealed class OthersKey
    {
        public OthersKey(string name) => Name = name;
        public string Name { get; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Parses every formula, custom function, alert, running total and group setting up front and
    /// rethrows each parse error as a ReportException naming the item. A null sharedVariables means
    /// a top-level run: it gets a fresh dictionary and honours the drill-down path.
    /// </summary>
    public RunState(ReportDocument doc, ReportData data, ReportRunOptions options, CancellationToken ct,
        IReadOnlyList<int>? knownTotals, Dictionary<string, object?>? sharedVariables = null,
        IReadOnlyList<(Expr, object?)>? linkFilter = null)
    {
        _knownTotals = knownTotals;
        SharedVariables = sharedVariables ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        _drillPath = sharedVariables is null ? options.DrillDownPath : null;
        _isSubreport = sharedVariables is not null;
        _linkFilter = linkFilter;
        _doc = doc;
        Data = data;
        _ct = ct;
        // Now is fixed here once, so every band in the run and in its subreports sees the same
        // time.
        _opt = new ReportOptionsSnapshot(options.Culture, options.Now ?? DateTime.Now,
            options.TextMeasurer, options.PdfRenderer);
        foreach (var f in doc.Formulas)
        {
            try { _formulas[f.Name] = FormulaParser.Parse(f.Expression); }
            catch (FormulaException e) { throw new ReportException($"Error en la fórmula @{f.Name}: {e.Message}", e); }
        }
        foreach (var fn in doc.CustomFunctions.Where(f => !string.IsNullOrWhiteSpace(f.Name)))
        {
            // Each comma-separated entry keeps only its last space-separated word as the parameter
            // name, so "Decimal Tarifa" becomes "Tarifa"; a single-word entry is kept as written.
            var parameterNames = fn.Parameters
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p =>
                {
                    var parts = p.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return parts[^1]; // «{@Tarifa}» · «Decimal Tarifa» · «@Tarifa»
                })
                .ToList();
            try
            {
                _functions[fn.Name.Trim()] = (fn, parameterNames,
                    FormulaParser.ParseFunction(fn.Body, parameterNames));
            }
            catch (FormulaException e)
            {
                throw new ReportException($"Error en la función {fn.Name}: {e.Message}", e);
            }
        }
        // Only enabled alerts with a non-blank condition are checked; the rest are ignored for the
        // whole run.
        foreach (var alert in doc.Alerts.Where(a => a.Enabled && !string.IsNullOrWhiteSpace(a.Condition)))
        {
            try { _alerts.Add((alert, FormulaParser.Parse(alert.Condition))); }
            catch (FormulaException e) { throw new ReportException($"Error en la alerta «{alert.Name}»: {e.Message}", e); }
        }
        foreach (var total in doc.RunningTotals.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
            _runningTotals[total.Name.Trim().TrimStart('#')] = new RunningTotalState(total, ParseReference);
        if (!string.IsNullOrWhiteSpace(doc.GroupSelectionFormula))
        {
            try { _groupSelection = FormulaParser.Parse(doc.GroupSelectionFormula); }
            catch (FormulaException e) { throw new ReportException($"Error en la fórmula de selección de grupos: {e.Message}", e); }
        }
        // Band lists keep document order, so several bands of one kind print in design order.
        // Groups are built last, from the header and footer bands.
        _reportHeaders = Of(BandKind.ReportHeader);
        _pageHeaders = Of(BandKind.PageHeader);
        _details = Of(BandKind.Detail);
        _reportFooters = Of(BandKind.ReportFooter);
        _pageFooters = Of(BandKind.PageFooter);
        _groups = BuildGroups();
    }

    public bool TryCallFunction(string name, IReadOnlyList<object?> arguments, IEvaluationContext ctx, out object? result)
    {
        result = null;
        // Returns false for an unknown name, so the caller can fall back to other function
        // resolution.
        if (!_functions.TryGetValue(name, out var fn)) return false;
        if (arguments.Count != fn.Parameters.Count)
            throw new FormulaException($"{name} recibe {fn.Parameters.Count} argumento(s) y se le pasaron {arguments.Count}.", 0, 0);
        // The 51st nested call fails. The counter is set to 0 before throwing, because the throw
        // happens before the try whose finally would decrement it.
        if (++_functionDepth > 50) { _functionDepth = 0; throw new ReportException($"La función {name} se llama a sí misma demasiadas veces.", null); }
        try
        {
            // Any FormulaException from the body is rewrapped with the function name; the finally
            // restores the depth on both success and failure.
            result = Evaluator.EvaluateFunction(fn.Body, fn.Parameters, arguments, ctx);
            return true;
        }
        catch (FormulaException e)
        {
            throw new ReportException($"Error en la función {name}: {e.Message}", e);
        }
        finally { _functionDepth--; }
    }
    // Alertas: se evalúan por fila; las que se cumplen quedan registradas con su ocurrencia más
    // reciente y su número de ocurrencias, listas para el visor y los filtros.
    private void CheckAlerts(RowContext ctx)
    {
        foreach (var (alert, expression) in _alerts)
        {
            bool on;
            try { on = ValueFormatter.ToBool(Evaluator.Evaluate(expression, ctx)); }
            catch (FormulaException e) { throw new ReportException($"Error en la alerta «{alert.Name}»: {e.Message}", e); }
            if (!on) continue;
            // The message is evaluated only on an alert's first match, with that row's context.
            // Later matches just increment Count, so the reported text describes the first
            // triggering row.
            if (_alertsTriggered.TryGetValue(alert.Name, out var existing))
                _alertsTriggered[alert.Name] = existing with { Count = existing.Count + 1 };
            else
            {
                var text = alert.Name;
                if (!string.IsNullOrWhiteSpace(alert.Message))
                {
                    // The message is tried as a formula; if it cannot be evaluated, its literal
                    // text is used.
                    try { text = ValueFormatter.ToText(Evaluator.Evaluate(alert.Message, ctx), culture: Culture); }
                    catch (FormulaException) { text = alert.Message; }
                }
                _alertsTriggered[alert.Name] = (alert.Name, text, 1);
            }
        }
    }

    // Cruce de página con marcos y líneas: lo abierto se cierra al pie —o al tope de la segunda
    // página con lo repetido— y se reabre en la siguiente.
    private void PlaceSpans(Band band, double top)
    {
        // Walks backwards so RemoveAt does not skip entries. Spans ending in this band close
        // first, from their start (or the body top on a continued page) down to this band's top
        // plus EndY. New spans open afterwards, so a span whose EndBand names its own band closes
        // at that band's next placement.
        for (var i = _spans.Count - 1; i >= 0; i--)
        {
            var span = _spans[i];
            if (!string.Equals(span.EndBand, band.Name, StringComparison.OrdinalIgnoreCase)) continue;
            DrawSpan(span, span.StartY ?? _bodyTop, top + span.EndY);
            _spans.RemoveAt(i);
        }
        foreach (var control in band.Controls)
        {
            var (endBand, endY) = control switch
            {
                LineControl line => (line.EndBand, line.EndY),
                BoxControl box => (box.EndBand, box.EndY),
                _ => ((string?)null, 0d)
            };
            if (!string.IsNullOrWhiteSpace(endBand))
                _spans.Add(new OpenSpan(control, endBand, endY,
                    _doc.Page.Margins.Left + control.X, top + control.Y));
        }
    }

    private void DrawSpan(OpenSpan span, double from, double to)
    {
        // Zero or negative heights are skipped, e.g. a line closing above where it restarted on a
        // new page.
        if (to <= from) return;
        LayoutElement element = span.Control switch
        {
            LineControl line => new LayoutLine(span.X, from, 0, to - from, line.StrokeWidthMm, line.Color),
            BoxControl box => new LayoutBox(span.X, from, box.Width, to - from, box.CornerRadiusMm,
                box.BorderWidthMm, box.BorderColor, box.FillColor),
            _ => throw new InvalidOperationException()
        };
        // Inserted at the front so the line or box is drawn beneath the elements already on the
        // page.
        _page.Elements.Insert(0, element);
    }

    public RenderedReport Execute()
    {
        MainSourceName = ResolveMainSource();
        DataSourceValue? data;
        // With no main source, one null row stands in, so report headers, one pass of details and
        // footers still print.
        IReadOnlyList<object?> rows = MainSourceName is not null && Data.TryGetSource(MainSourceName, out data)
            ? data!.Rows
            : [null];
        // Filtro de selección: solo compara; no aplica sobre el resultado del grupo. El segundo
        // filtro —el de la fila de un subreporte— se omite cuando el primero deja vacío el
        // resultado: sin fila principal, calcular sobre todo el subreporte sería engañoso.
        rows = SelectRecords(rows);
        // Grupos y desglose integrado del DataView: las filas se ordenan por las
        // claves de cada grupo en el orden de anidamiento y por los campos de orden del reporte.
        var items = SortByGroups(rows);
        // El total de un grupo decide su lugar: ahora ya están todos los valores.
        items = SortGroupsByTotal(items, 0);
        // Camino de perforación: el reporte resumido solo conserva las filas que pertenecen a
        // los grupos del camino — ya ordenado y agrupado por el reporte— y entrega la ventana
        // con el resultado.
        if (_drillPath is { Count: > 0 })
            items = items.Where(i => _drillPath.Select((key, level) =>
                level < _groups.Count
                && GroupKeyText(i.Keys, level, single: true) == key).All(ok => ok)).ToList();
        // From here on _allRows follows the final order, and Process derives absolute indices into
        // it from the slice positions.
        _allRows = items.Select(i => i.Row).ToList();
        _currentRow = _allRows.Count > 0 ? _allRows[0] : null;
        _currentIndex = _allRows.Count > 0 ? 0 : -1;
        // The first page starts before Process, so report and page headers already sit above the
        // first group.
        StartPage();
        Process(items, 0, 0);
        // Report footers see the last row with the whole run as scope.
        _currentRow = _allRows.Count > 0 ? _allRows[^1] : null;
        _currentIndex = _allRows.Count - 1;
        foreach (var band in _reportFooters)
            EmitBody(band, Context(_currentRow, _allRows, _currentIndex));
        FinishPage();
        // Subreports leave tokens in place; their elements end up on a parent page and are
        // replaced there.
        if (!_isSubreport) ReplacePageTokens();
        // Column names come from the first row's DataTable; non-DataRow sources report no columns.
        var first = _allRows.FirstOrDefault() as DataRow;
        return new RenderedReport(_doc, _pages)
        {
            MissingFields = _fieldsMissing.ToList(),
            EmptyFields = _fieldsUsed.Where(f => !_fieldsWithValue.Contains(f) && !_fieldsMissing.Contains(f)).ToList(),
            MainSourceColumns = first is null ? new List<string>() : first.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList(),
            MainSourceRowCount = _allRows.Count(r => r is not null),
            Groups = _bookmarks,
            Alerts = _alertsTriggered.Values.Select(a => new TriggeredAlert(a.Name, a.Message, a.Count)).ToList()
        };
    }

    internal void NoteField(string source, string field, object? row, object? value)
    {
        var key = source + "." + field;
        _fieldsUsed.Add(key);
        // A whitespace-only string counts as no value. Only empty values go on to the
        // missing-member check, which looks at the first dotted segment of the field name on the
        // row object.
        if (value is not null && (value is not string text || text.Trim().Length != 0)) { _fieldsWithValue.Add(key); return; }
        if (row is not null && !FieldAccessor.HasMember(row, field.Split('.', StringSplitOptions.None)[0].Trim())) _fieldsMissing.Add(key);
    }

    // ============================================================
    //  Utilidades compartidas con el motor
    // ============================================================

    public object? EvaluateFormula(string name, IEvaluationContext context)
    {
        // An unknown name throws. A failed Add means the formula was reached again while it was
        // still being evaluated, e.g. @A uses @B which uses @A. The finally removes the name so
        // later independent uses work.
        if (!_formulas.TryGetValue(name, out var expr))
            throw new ReportException($"No existe la fórmula @{name}.", null);
        // Una fórmula a la que se le llega mientras se está evaluando es una definición circular.
        if (!_evaluating.Add(name))
            throw new ReportException($"La fórmula @{name} se usa a sí misma (referencia circular).", null);
        try { return Evaluator.Evaluate(expr, context); }
        finally { _evaluating.Remove(name); }
    }

    public object? DefaultParameterValue(string name)
    {
        // Takes the first parameter matching the name without regard to case; null when there is
        // none.
        var p = _doc.Parameters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        return p is null ? null : ParameterValues.ParseDefault(p);
    }

    private List<Band> Of(BandKind kind) => _doc.Bands.Where(b => b.Kind == kind).ToList();

    private RowContext Context(object? row, IReadOnlyList<object?> scope, int index = -1)
        => new(this, row, scope, index);

    /// <summary>
    /// An explicitly named main source must be assigned or the run fails. Otherwise the first
    /// source in SourceNames order that is a list is used, and null means none.
    /// </summary>
    private string? ResolveMainSource()
    {
        if (!string.IsNullOrWhiteSpace(_doc.MainDataSource))
        {
            if (!Data.TryGetSource(_doc.MainDataSource!, out _))
                throw new ReportException(
                    $"No se asignó la fuente de datos principal '{_doc.MainDataSource}'.", null);
            return _doc.MainDataSource;
        }
        return Data.SourceNames.FirstOrDefault(n => Data.TryGetSource(n, out var v) && v!.IsList);
    }

    // ============================================================
    //  Grupos
    // ============================================================

    private sealed record GroupLevel(
        int Level, Expr Key, List<Band> Headers, List<Band> Footers,
        GroupOrder Order, DateGrouping Dates)
    {
        /// <summary>
        /// Level holds the bands' GroupLevel number, whereas the group's index in _groups is its
        /// position. They differ when numbers skip, e.g. levels 1 and 3 get positions 0 and 1.
        /// Keys, depths and running-total resets use the position.
        /// </summary>
        public GroupSortMode Sort { get; init; }
        public Expr? SortExpr { get; init; }
        public Expr? NameExpr { get; init; }
        public int TopN { get; init; }
        public Expr? ParentExpr { get; init; }
        public double Indent { get; init; }
        public bool IncludeOthers { get; init; }
        public string OthersName { get; init; } = "Otros";
    }

    // Total de grupo que decide su orden: cada grupo se agrupa con los de su
    // mismo nivel y nivel superior; los grupos se ordenan mayor a menor, menor a mayor o por
    // un ranking, y el que se sale del Top N se cuelga esa etiqueta hasta el final.

    private List<RowItem> SortGroupsByTotal(List<RowItem> items, int level)
    {
        // The input must already be sorted by group keys, because slices are runs of consecutive
        // equal keys at this level. Nothing happens when neither this level nor any deeper one
        // sorts by a total.
        if (level >= _groups.Count || !_groups.Skip(level).Any(g => g.Sort != GroupSortMode.Natural))
            return items;
        var group = _groups[level];
        var slices = new List<List<RowItem>>();
        foreach (var item in items)
        {
            if (slices.Count == 0
                || Evaluator.Compare(slices[^1][0].Keys[level], item.Keys[level], Culture) != 0)
                slices.Add(new List<RowItem>());
            slices[^1].Add(item);
        }
        if (group.Sort != GroupSortMode.Natural && group.SortExpr is not null)
        {
            List<object?> Scope(List<RowItem> slice)
                => slice.Select(i => i.Row).ToList();
            // The total is computed with the group's first row as current row and the whole slice
            // as scope, so aggregates in the expression run over the group.
            var ranked = slices.Select((slice, index) =>
            {
                var scope = Scope(slice);
                try
                {
                    return (slice, total: ValueFormatter.Normalize(
                        Evaluator.Evaluate(group.SortExpr, Context(scope[0], scope))), index);
                }
                catch (FormulaException e)
                {
                    throw new ReportException($"Error en el total para ordenar los grupos de nivel {group.Level}: {e.Message}", e);
                }
            }).ToList();
            var descending = group.Sort is GroupSortMode.Descending or GroupSortMode.DescendingRank;
            // Ties keep the groups' earlier order through the slice index, so the sort is stable
            // regardless of direction.
            ranked.Sort((a, b) =>
            {
                var compare = Evaluator.Compare(a.total, b.total, Culture);
                return compare == 0 ? a.index.CompareTo(b.index) : descending ? -compare : compare;
            });
            slices = ranked.Select(s => s.slice).ToList();
            // Ranking modes keep only the first TopN groups after sorting; negative TopN counts as
            // 0. For example, with TopN 3 and five groups, two are cut. Their rows are dropped, or
            // merged into one trailing "others" group when IncludeOthers is on.
            if ((group.Sort is GroupSortMode.RankAscending or GroupSortMode.DescendingRank)
                && slices.Count > group.TopN)
            {
                var hidden = slices.Skip(Math.Max(0, group.TopN)).SelectMany(s => s).ToList();
                slices = slices.Take(Math.Max(0, group.TopN)).ToList();
                if (group.IncludeOthers && hidden.Count > 0)
                {
                    var label = new OthersKey(group.OthersName);
                    // Overwrites the keys in place, so this recursion and Process see every hidden
                    // row as one group labelled with OthersName.
                    foreach (var row in hidden) row.Keys[level] = label;
                    // Hidden rows are re-sorted by the deeper keys and sort values, then by
                    // original index, so inner levels still find their groups as contiguous runs.
                    hidden.Sort((a, b) =>
                    {
                        for (var k = level + 1; k < a.Keys.Length; k++)
                        {
                            var c = Evaluator.Compare(a.Keys[k], b.Keys[k], Culture);
                            if (c != 0) return c;
                        }
                        return a.Index.CompareTo(b.Index);
                    });
                    slices.Add(hidden); // abajo, al final de su nivel
                }
            }
        }
        // Each slice is ranked again at the next level, so a total sort on an inner level orders
        // groups within each parent only.
        return slices.SelectMany(slice => SortGroupsByTotal(slice, level + 1)).ToList();
    }

    private List<GroupLevel> BuildGroups()
    {
        var groups = new List<GroupLevel>();
        // One GroupLevel per distinct GroupLevel number found on header bands, in ascending order.
        // Footers are matched by number; a footer level with no header is ignored.
        foreach (var level in _doc.Bands.Where(b => b.Kind == BandKind.GroupHeader)
                     .Select(b => b.GroupLevel).Distinct().OrderBy(l => l))
        {
            var heads = _doc.Bands.Where(b => b.Kind == BandKind.GroupHeader && b.GroupLevel == level).ToList();
            var feet = _doc.Bands.Where(b => b.Kind == BandKind.GroupFooter && b.GroupLevel == level).ToList();
            // Several headers of one level share a single grouping: the first non-blank GroupBy,
            // date grouping, sort settings and name formula among them are used. With no GroupBy
            // at all, the run fails.
            var keyText = heads.Select(h => h.GroupBy).FirstOrDefault(g => !string.IsNullOrWhiteSpace(g))
                          ?? throw new ReportException($"El encabezado de grupo de nivel {level} no indica por qué campo agrupa.", null);
            // The order comes from the first header of the level, even when a later header sets a
            // different one.
            var order = heads.Select(h => h.GroupOrder).FirstOrDefault();
            var dates = heads.Select(h => h.DateGrouping).FirstOrDefault(d => d != DateGrouping.None);
            var withSort = heads.FirstOrDefault(h => h.GroupSort != GroupSortMode.Natural);
            var nameText = heads.Select(h => h.GroupNameFormula).FirstOrDefault(f => !string.IsNullOrWhiteSpace(f));
            try
            {
                groups.Add(new GroupLevel(
                    level, ParseReference(keyText), heads, feet, order, dates)
                {
                    ParentExpr = heads.Select(h => h.HierarchyParentField).FirstOrDefault(f => !string.IsNullOrWhiteSpace(f)) is { } parent
                        ? ParseReference(parent) : null,
                    Indent = heads.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h.HierarchyParentField))?.HierarchyIndentMm ?? 5,
                    Sort = withSort?.GroupSort ?? GroupSortMode.Natural,
                    TopN = withSort?.TopN ?? 5,
                    IncludeOthers = withSort?.IncludeOthers ?? false,
                    OthersName = string.IsNullOrWhiteSpace(withSort?.OthersName) ? "Otros" : withSort!.OthersName,
                    SortExpr = string.IsNullOrWhiteSpace(withSort?.GroupSortFormula) ? null
                        : FormulaParser.Parse(withSort!.GroupSortFormula),
                    NameExpr = nameText is null ? null : FormulaParser.Parse(nameText)
                });
            }
            catch (FormulaException e) { throw new ReportException($"Error en la agrupación de nivel {level}: {e.Message}", e); }
        }
        return groups;
    }

    // Filtro de selección del reporte: la fórmula se evalúa para cada registro y solo pasan los
    // que dan verdadero. Las filas que van incluidas en la selección son la única entrada de
    // grupos y totales. El resto se descarta completo antes de agrupar.
    private IReadOnlyList<object?> SelectRecords(IReadOnlyList<object?> rows)
    {
        // Subreport link filter: a row passes only if, for every link, its own field value
        // compares equal to the value taken from the parent row. Both filters apply only when a
        // main source exists.
        if (_linkFilter is { Count: > 0 } && MainSourceName is not null)
            rows = rows.Where(row => _linkFilter.All(link =>
                Evaluator.Compare(ValueFormatter.Normalize(Evaluator.Evaluate(link.Item1, Context(row, rows))),
                    link.Item2, Culture) == 0)).ToList();
        if (string.IsNullOrWhiteSpace(_doc.RecordSelectionFormula) || MainSourceName is null) return rows;
        Expr expr;
        try { expr = FormulaParser.Parse(_doc.RecordSelectionFormula); }
        catch (FormulaException e) { throw new ReportException("Error en la fórmula de selección de registros: " + e.Message, e); }
        var kept = new List<object?>(rows.Count);
        foreach (var row in rows)
        {
            // Cancellation is checked once per row, because the selection formula runs for every
            // record.
            _ct.ThrowIfCancellationRequested();
            try
            {
                if (ValueFormatter.ToBool(Evaluator.Evaluate(expr, Context(row, rows)))) kept.Add(row);
            }
            catch (FormulaException e)
            {
                throw new ReportException("Error en la fórmula de selección de registros: " + e.Message, e);
            }
        }
        return kept;
    }

    // El orden de grupos y campos de orden es completo y estable: las claves se calculan
    // una sola vez por fila, en el orden original, y luego se comparan sobre las filas
    // ya agrupadas. La paginación conserva esa misma secuencia en cualquier recorrido.
    private sealed record RowItem(object? Row, object?[] Keys, int Index);

    private List<RowItem> SortByGroups(IReadOnlyList<object?> rows)
    {
        var sorts = new List<(Expr, bool)>();
        foreach (var field in _doc.SortFields.Where(f => !string.IsNullOrWhiteSpace(f.Field)))
        {
            // Sort fields are parsed like group keys: a bare Source.Field is wrapped in braces
            // before parsing.
            try { sorts.Add((ParseReference(field.Field), field.Descending)); }
            catch (FormulaException e) { throw new ReportException($"Error en el campo de orden '{field.Field}': {e.Message}", e); }
        }
        var items = new List<RowItem>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            var context = Context(rows[i], rows);
            // With two groups and one sort field, keys has length 3 and keys[2] holds the sort
            // value.
            var keys = new object?[_groups.Count + sorts.Count];
            for (var g = 0; g < _groups.Count; g++)
                keys[g] = Bucket(ValueFormatter.Normalize(Evaluator.Evaluate(_groups[g].Key, context)), _groups[g].Dates);
            for (var s = 0; s < sorts.Count; s++)
                keys[_groups.Count + s] = ValueFormatter.Normalize(Evaluator.Evaluate(sorts[s].Item1, context));
            items.Add(new RowItem(rows[i], keys, i));
        }

        // ---- jerarquía (desglose integrado) ----
        // Cada padre ordena a sus hijos con los criterios del grupo del hijo; el orden
        // resultante se propaga hacia abajo.
        var treeRank = new Dictionary<string, int>[_groups.Count];
        for (var level = 0; level < _groups.Count; level++)
        {
            // Only levels with a parent field build a tree. Each key's parent is evaluated from
            // its first row; a later row is consulted only while the stored parent is still null.
            if (_groups[level].ParentExpr is not { } parentExpr) continue;
            var parents = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            var keyValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                var key = GroupKeyText(item.Keys, level, single: true);
                keyValues.TryAdd(key, item.Keys[level]);
                if (parents.TryGetValue(key, out var existing) && existing is not null) continue;
                var p = ValueFormatter.Normalize(Evaluator.Evaluate(parentExpr, Context(item.Row, rows)));
                parents[key] = p is null ? null
                    : ValueFormatter.ToText(p, culture: System.Globalization.CultureInfo.InvariantCulture);
            }
            // En cada grupo los hijos se clasifican por el grupo de su propio nivel;
            // el orden de cada padre se propaga a sus hijos y a sus descendientes.
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var depth = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Each parent gets its child keys sorted by key value. Self-references and parents
            // that never appear as keys are left out, so those keys become roots.
            var children = parents.Where(p => p.Value is not null
                    && parents.ContainsKey(p.Value) && p.Value != p.Key)
                .GroupBy(p => p.Value!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Key)
                    .OrderBy(k => keyValues[k], Comparer<object?>.Create(Compare)).ToList(), StringComparer.OrdinalIgnoreCase);
            // Numbers keys in depth-first preorder; TryAdd stops at already ranked keys, so cycles
            // end. Example: root A with children B and C, and D under B, gives ranks A0 B1 D2 C3
            // and depths 0, 1, 2, 1.
            void Assign(string key, int level)
            {
                if (!rank.TryAdd(key, rank.Count)) return;
                depth[key] = level;
                foreach (var child in children.GetValueOrDefault(key) ?? new List<string>())
                    Assign(child, level + 1);
            }
            // Roots are keys with no parent, an unknown parent or themselves as parent, taken in
            // key order.
            foreach (var key in parents.Keys
                         .Where(k => parents[k] is not { } p || !parents.ContainsKey(p) || p == k)
                         .OrderBy(k => keyValues[k], Comparer<object?>.Create(Compare)))
                Assign(key, 0);
            // Keys still unranked (members of a parent cycle with no root) become roots at depth
            // 0.
            foreach (var key in parents.Keys.Where(k => !rank.ContainsKey(k)))
                Assign(key, 0);
            treeRank[level] = rank;
            _hierarchyDepth[level] = depth;
        }

        // Primera aparición de cada grupo en el orden original, para ordenar por
        // «Order of appearance» como lo hace CrystalReport.DataView.
        var firstSeen = new Dictionary<string, int>[_groups.Count];
        // Only levels ordered by appearance record first positions. The key text covers all levels
        // up to this one, so an inner key under two different outer keys is tracked separately.
        for (var level = 0; level < _groups.Count; level++)
        {
            firstSeen[level] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (_groups[level].Order != GroupOrder.Detail) continue;
            foreach (var item in items)
                firstSeen[level].TryAdd(GroupKeyText(item.Keys, level), item.Index);
        }

        // Compares level by level using the tree rank when one exists, otherwise the level's
        // order. Then come the sort fields (descending ones inverted) and finally the original
        // index.
        bool Less(RowItem a, RowItem b)
        {
            for (var g = 0; g < _groups.Count; g++)
            {
                var c = treeRank[g] is { } rank
                    ? rank[GroupKeyText(a.Keys, g, single: true)]
                        .CompareTo(rank[GroupKeyText(b.Keys, g, single: true)])
                    : _groups[g].Order switch
                    {
                        GroupOrder.Descending => -Evaluator.Compare(a.Keys[g], b.Keys[g], Culture),
                        GroupOrder.Detail => firstSeen[g][GroupKeyText(a.Keys, g)]
                            .CompareTo(firstSeen[g][GroupKeyText(b.Keys, g)]),
                        _ => Evaluator.Compare(a.Keys[g], b.Keys[g], Culture),
                    };
                if (c != 0) return c < 0;
            }
            for (var s = 0; s < sorts.Count; s++)
            {
                var c = Evaluator.Compare(a.Keys[_groups.Count + s], b.Keys[_groups.Count + s], Culture);
                if (c != 0) return sorts[s].Item2 ? c > 0 : c < 0;
            }
            // Estable: las filas iguales conservan su orden original.
            return a.Index.CompareTo(b.Index) < 0;
        }

        int Compare(object? a, object? b)
            => Evaluator.Compare(a, b, Culture);

        // List.Sort is not stable, but Less ends with the original index, so equal rows keep their
        // input order.
        if (_groups.Count + sorts.Count > 0)
            items.Sort((a, b) => Less(a, b) ? -1 : Less(b, a) ? 1 : 0);
        return items;
    }

    // Clave de grupo como texto: identifica a cada grupo en los marcadores y en el
    // desglose integrado (misma convención de GroupingLevel que CrystalReport.DataView).
    private static string GroupKeyText(object?[] keys, int level) =>
        string.Join('\u001F', keys.Take(level + 1).Select(k =>
            ValueFormatter.ToText(k, culture: System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// The flag only selects this overload: it returns the text of the key at that single level.
    /// </summary>
    private static string GroupKeyText(object?[] keys, int level, bool single) =>
        ValueFormatter.ToText(keys[level], culture: System.Globalization.CultureInfo.InvariantCulture);

    private void Process(List<RowItem> items, int level, int baseIndex)
    {
        // At the bottom level each row is emitted as a detail. Running totals update before the
        // detail bands, so a band shows the total including its own row.
        if (level == _groups.Count)
        {
            var scope = items.Select(i => i.Row).ToList();
            // The smallest positive NewPageAfterRecords among detail bands, or 0 when none sets
            // one; e.g. 10 and 25 give 10.
            var pageBreak = _details.Where(d => d.NewPageAfterRecords > 0)
                .Select(d => d.NewPageAfterRecords).DefaultIfEmpty(0).Min();
            for (var n = 0; n < items.Count; n++)
            {
                _ct.ThrowIfCancellationRequested();
                _currentRow = items[n].Row;
                _currentIndex = baseIndex + n;
                var rowContext = Context(items[n].Row, scope, _currentIndex);
                foreach (var total in _runningTotals.Values) total.Update(rowContext);
                if (_alerts.Count > 0) CheckAlerts(rowContext);
                foreach (var band in _details) EmitBody(band, rowContext);
                // The row joins the page's rows after its bands are emitted, so a row that opened
                // a new page counts toward that new page.
                _pageRows.Add(rowContext);
                _recordsOnPage++;
                // The break is only flagged; the next band that prints content opens the page.
                if (pageBreak > 0 && _recordsOnPage >= pageBreak) _forceNewPage = true;
            }
            return;
        }

        var group = _groups[level];
        int start = 0;
        while (start < items.Count)
        {
            int end = start + 1;
            // A group is the run of consecutive items whose key at this level compares equal,
            // relying on the earlier sort.
            while (end < items.Count && Evaluator.Compare(items[end].Keys[level], items[start].Keys[level], Culture) == 0)
                end++;
            var slice = items.GetRange(start, end - start);
            var scope = slice.Select(i => i.Row).ToList();
            var firstIndex = baseIndex + start;
            var lastIndex = baseIndex + end - 1;

            // «Condición de selección del grupo» — la fórmula se evalúa para cada
            // grupo y solo pasan los que dan verdadero; los que no, ni se agrupan ni se
            // paginan (no desplazan nada de los que sí pasan). La evaluación corre en el
            // grupo más interno, que es donde se distingue a cada uno de los vecinos.
            if (level == _groups.Count - 1 && _groupSelection is not null)
            {
                // A rejected group emits nothing and does not increase the group number, so
                // numbering counts printed groups only.
                if (!SelectGroup(Context(slice[0].Row, scope, firstIndex))) { start = end; continue; }
            }

            // Un grupo con encabezados indivisibles no empieza donde ya no entra: si el grupo
            // entero no cabe en lo que queda de la página pero sí en una, salta de página.
            if (_pageHasBody && group.Headers.Any(h => h.KeepGroupTogether))
            {
                var groupHeight = MeasureGroup(slice, level, firstIndex);
                if (_cursorY + groupHeight > _bodyBottom + 1e-3
                    && groupHeight <= _bodyBottom - _bodyTop + 1e-3)
                    _forceNewPage = true;
            }
            _currentRow = slice[0].Row;
            _currentIndex = firstIndex;
            var context = Context(slice[0].Row, scope, firstIndex);
            // Only innermost groups are numbered.
            if (level == _groups.Count - 1) _groupNumber++;
            // El nombre del grupo se calcula una sola vez por grupo y queda disponible desde
            // antes de emitir sus bandas: la fórmula @Grupo.
            var header = slice[0].Keys[level];
            string groupName;
            try
            {
                // An "others" bucket prints its configured name. Otherwise the name formula is
                // used, or else the key formatted in the report culture.
                groupName = header is OthersKey others ? others.Name
                    : group.NameExpr is not null
                    ? ValueFormatter.ToText(Evaluator.Evaluate(group.NameExpr, context), culture: Culture)
                    : ValueFormatter.ToText(header, culture: Culture);
            }
            catch (FormulaException e)
            {
                throw new ReportException($"Error en el nombre del grupo de nivel {group.Level}: {e.Message}", e);
            }
            _groupNames.Add(groupName);
            var keyText = Enumerable.Range(0, level + 1)
                .Select(l => GroupKeyText(slice[0].Keys, l, single: true)).ToList();
            // True when some band below this group's level is hidden without a drill path; the
            // bookmark records it for drill-down callers.
            var hasPerDrillBands = _doc.Bands.Any(b => b.HideForDrillDown
                && (b.Kind == BandKind.Detail
                    || ((b.Kind == BandKind.GroupHeader || b.Kind == BandKind.GroupFooter)
                        && b.GroupLevel > group.Level)));
            var bookmarkIndex = _bookmarks.Count;
            // ResetGroupLevel counts levels from 1 against positions, so 1 resets at every
            // outermost group.
            foreach (var total in _runningTotals.Values)
                if (total.Def.Reset == RunningReset.OnGroupChange && total.Def.ResetGroupLevel == level + 1)
                    total.Clear();
            // Cleared so that the first header band printed records its top; the bookmark falls
            // back to the cursor when no header printed.
            _lastBandTop = null;
            if (_hierarchyDepth.TryGetValue(level, out var depthOf))
            {
                CurrentHierarchyLevel = depthOf.GetValueOrDefault(GroupKeyText(slice[0].Keys, level, single: true));
                _hierarchyIndent = CurrentHierarchyLevel * group.Indent;
            }
            foreach (var band in group.Headers)
                EmitBody(band, context);
            _hierarchyIndent = 0;
            // Page index is zero-based and refers to the page where the headers ended.
            _bookmarks.Insert(bookmarkIndex, new GroupBookmark(level, groupName, keyText,
                Math.Max(0, _pages.Count - 1), _lastBandTop ?? _cursorY, hasPerDrillBands));
            _lastBandTop = null;
            // Pushed only after the headers print, so headers reprinted on later pages include
            // this group, and the group is popped after its footers.
            _openGroups.Add((group, context));
            Process(slice, level + 1, firstIndex);
            // Footers are evaluated with the group's last row as the current row.
            _currentRow = slice[^1].Row;
            _currentIndex = lastIndex;
            foreach (var band in group.Footers)
                EmitBody(band, Context(slice[^1].Row, scope, lastIndex));
            _openGroups.RemoveAt(_openGroups.Count - 1);
            _groupNames.RemoveAt(_groupNames.Count - 1);
            start = end;
        }
    }

    private bool SelectGroup(RowContext context)
    {
        try { return ValueFormatter.ToBool(Evaluator.Evaluate(_groupSelection!, context)); }
        catch (FormulaException e) { throw new ReportException("Error en la fórmula de selección de grupos: " + e.Message, e); }
    }

    // Se ejecuta el subreporte con sus fuentes propias y se toma su primer segmento: lo que ve.
    private (List<LayoutElement>, double) RunSubreport(SubreportControl sub, RowContext ctx)
    {
        // The design is copied through a serialize round-trip, so rewriting its page and bands
        // leaves the main document untouched. The page becomes the control's width, with zero
        // margins and a very tall height.
        if (!_subreports.TryGetValue(sub, out var report))
        {
            report = OrptSerializer.Deserialize(OrptSerializer.Serialize(sub.Report));
            report.Page = new PageSettings
            {
                WidthMm = Math.Max(1, sub.Width), HeightMm = 100000,
                Margins = new PageMargins(0, 0, 0, 0), Orientation = PageOrientation.Portrait
            };
            // Las bandas de página (encabezado y pie de página) no aplican dentro de un bloque
            // embebido; sí el detalle, los grupos y los encabezados/pies del reporte.
            report.Bands.RemoveAll(b => b.Kind is BandKind.PageHeader or BandKind.PageFooter);
            // Ligado por filtros (LinkSubreport [{Main} = {@Var}]): fuente propia, sus
            // campos llevan prefijo. Se busca desde el campo del subreporte.
            if (string.IsNullOrWhiteSpace(report.MainDataSource))
            {
                // Without its own main source, the subreport takes it from the first link's
                // subreport field: "{Pedidos.Id}" gives "Pedidos".
                var link = sub.Links.FirstOrDefault()?.SubreportField?.Trim().Trim('{', '}');
                var dot = link?.IndexOf('.') ?? -1;
                if (dot > 0) report.MainDataSource = link![..dot];
            }
            _subreports[sub] = report;
        }
        // Datos a la vista: la fila que lo nombra y sus vínculos magistral/detalle — cada campo
        // del padre que apunta a un campo del subreporte filtra los registros a cuyo valor coincida.
        var linkFilter = new List<(Expr, object?)>();
        // Links are evaluated against the current parent row on every call, so each placement sees
        // only its matching records.
        foreach (var link in sub.Links.Where(l => !string.IsNullOrWhiteSpace(l.MainField) && !string.IsNullOrWhiteSpace(l.SubreportField)))
        {
            try
            {
                linkFilter.Add((ParseReference(link.SubreportField), ValueFormatter.Normalize(
                    Evaluator.Evaluate(ParseReference(link.MainField), ctx))));
            }
            catch (FormulaException e)
            {
                throw new ReportException($"Error en el vínculo «{link.MainField} = {link.SubreportField}» del subreporte '{sub.Name}': {e.Message}", e);
            }
        }
        var options = new ReportRunOptions { Culture = Culture, Now = Now, TextMeasurer = _opt.Measurer, PdfRenderer = _opt.PdfRenderer };
        // A fresh run per placement. Passing SharedVariables marks it as a subreport, so no drill
        // path applies and page tokens stay for the parent to replace.
        var inner = new RunState(report, Data, options, _ct, knownTotals: null, SharedVariables, linkFilter);
        // Las páginas del subreporte son suyas: sus propias secciones y sus pies se cierran ahí
        // y no atropellan al del principal.
        RenderedReport rendered;
        try { rendered = inner.Execute(); }
        catch (ReportException e) { throw new ReportException($"En el subreporte '{sub.Name}': {e.Message}", e); }
        // Elements from every inner page are merged. The height is the lowest element bottom, and
        // positions shift by the control's offset inside the band.
        var elements = rendered.Pages.SelectMany(p => p.Elements).ToList();
        if (elements.Count == 0) return (elements, 0);
        var height = elements.Max(e => e.Y + e.Height);
        return (elements.Select(e => e with { X = e.X + sub.X, Y = e.Y + sub.Y }).ToList(), height);
    }

    // «Empezar en una página nueva» deja un grupo cortado a la mitad si cabe en
    // dos páginas pero no en una. Una medida exacta de lo que cuesta el grupo —encabezados,
    // filas, pies, anidados— decide el salto antes de emitir nada, sin rehacer nada a mano.
    private double MeasureGroup(List<RowItem> slice, int level, int firstIndex)
    {
        // La medida corre las mismas fórmulas de cada banda del grupo: las variables, el número
        // de grupo y los duplicados suprimidos se restauran después.
        var global = new Dictionary<string, object?>(GlobalVariables, StringComparer.OrdinalIgnoreCase);
        // The variables, group number and duplicate-suppression memory are copied before measuring
        // and put back in the finally, so a trial build leaves no trace on them even if it throws.
        var shared = new Dictionary<string, object?>(SharedVariables, StringComparer.OrdinalIgnoreCase);
        var number = _groupNumber;
        var printed = new Dictionary<TextualControl, string>(_lastPrinted, ReferenceEqualityComparer.Instance);
        try { return MeasureGroupCore(slice, level, firstIndex); }
        finally
        {
            static void Restore(Dictionary<string, object?> target, Dictionary<string, object?> saved)
            {
                target.Clear();
                foreach (var (key, value) in saved)
                    target[key] = value is List<object?> list ? new List<object?>(list) : value;
            }
            Restore(GlobalVariables, global);
            Restore(SharedVariables, shared);
            _groupNumber = number;
            _lastPrinted.Clear();
            foreach (var (control, value) in printed) _lastPrinted[control] = value;
        }
    }

    private double MeasureGroupCore(List<RowItem> slice, int level, int firstIndex)
    {
        // Heights add up as if every band stacked vertically: headers, then each detail row or
        // each nested group, then footers.
        var scope = slice.Select(i => i.Row).ToList();
        double height = 0;
        var group = _groups[level];
        var head = Context(slice[0].Row, scope, firstIndex);
        height += group.Headers.Sum(b => HeightOf(b, head));
        if (level + 1 == _groups.Count)
            for (var i = 0; i < slice.Count; i++)
            {
                var inner = Context(slice[i].Row, scope, firstIndex + i);
                height += _details.Sum(b => HeightOf(b, inner));
            }
        else
            for (var start = 0; start < slice.Count;)
            {
                var end = start + 1;
                while (end < slice.Count
                       && Evaluator.Compare(slice[end].Keys[level + 1], slice[start].Keys[level + 1], Culture) == 0)
                    end++;
                height += MeasureGroupCore(slice.GetRange(start, end - start), level + 1, firstIndex + start);
                start = end;
            }
        var foot = Context(slice[^1].Row, scope, firstIndex + slice.Count - 1);
        height += group.Footers.Sum(b => HeightOf(b, foot));
        double HeightOf(Band band, RowContext ctx)
        {
            // Suppressed bands, and bands whose Build returns null because SuppressIfEmpty found
            // every field blank, count as zero height.
            if (IsSuppressed(band, ctx)) return 0;
            var built = Build(band, ctx);
            return built is null ? 0 : built.Value.Height;
        }
        // Page-break controls met while measuring must not leave a pending break for the real
        // emission.
        _breakAfterBand = false;
        return height;
    }

    private void StartPage()
    {
        // A pending reset starts a new segment. On the first page it is ignored, so numbering
        // still starts at 1.
        if (_resetAtNextPage && _pages.Count > 0)
        {
            _segment++;
            _numberInSegment = 0;
        }
        _resetAtNextPage = false;
        _numberInSegment++;
        // LayoutPage gets the physical page number, while DisplayNumber is the number within the
        // segment.
        _page = new LayoutPage(_pages.Count + 1) { Segment = _segment, DisplayNumber = _numberInSegment };
        _pages.Add(_page);
        _recordsOnPage = 0;
        _pageRows = new List<IEvaluationContext>();
        var page = _doc.Page;
        // Los pies de página del reporte se miden antes de emitirlos: dónde cierra el texto de
        // cada página debe saberse sin haberla llenado todavía.
        // Reserva mínima de pie de página: solo cuentan los pies que imprimen en esta página y
        // no están suprimidos; sin ella se reserva el alto de todos.
        _activeFooters = _doc.ReserveMinimumPageFooter
            ? _pageFooters.Where(b => PrintsOnThisPage(b)
                && !IsSuppressed(b, Context(_currentRow, _allRows, _currentIndex))).ToList()
            : _pageFooters.Where(PrintsOnThisPage).ToList();
        // Without minimum reservation, every page footer's design height is reserved, even footers
        // that do not print on this page. For example, footers of 10 and 15 mm where the second
        // prints on the first page only reserve 25 mm on page 2, or 10 mm with the option.
        var pageFooterHeight = _doc.ReserveMinimumPageFooter
            ? _activeFooters.Sum(b => b.HeightMm)
            : _pageFooters.Sum(b => b.HeightMm);
        _cursorY = page.Margins.Top;
        _bodyBottom = page.EffectiveHeightMm - page.Margins.Bottom - pageFooterHeight;
        _pageHasBody = false;
        _column = 0;
        bool relocated = false;
        // Report headers print only on the first physical page, above the page headers.
        if (_pages.Count == 1)
        {
            foreach (var band in _reportHeaders)
            {
                var headContext = Context(_currentRow, _allRows, _currentIndex);
                PlaceFixed(band, headContext);
                // «Nueva página después» en el encabezado del reporte: el cuerpo empieza en la siguiente.
                relocated |= !IsSuppressed(band, headContext)
                    && Flag(band.NewPageAfter, band.NewPageAfterFormula, band, headContext, "Nueva página después");
            }
        }
        foreach (var band in _pageHeaders.Where(PrintsOnThisPage))
            PlaceFixed(band, Context(_currentRow, _allRows, _currentIndex));
        // Recorded before repeated group headers, so those count as part of the body.
        _bodyTop = _cursorY;
        // Repetir encabezado del grupo — las bandas marcadas de todos los grupos
        // abiertos se reimprimen al tope de cada página del cuerpo
        // (_pages.Count > 1: la página 1 nunca recibe repeticiones).
        if (_pages.Count > 1 && _openGroups.Count > 0)
        {
            InRepeatedGroupHeader = true;
            try
            {
                foreach (var (group, ctx) in _openGroups)
                    foreach (var band in group.Headers.Where(h => h.RepeatGroupHeader))
                        PlaceFixed(band, ctx.Fresh());
            }
            finally { InRepeatedGroupHeader = false; }
        }
        // The first page then holds only headers and footers; NewPage finishes it and starts page
        // 2.
        if (relocated) NewPage();
    }

    private void FinishPage()
    {
        // Los marcos y líneas abiertos que no cierran en un pie de página se dibujan hasta el
        // final del cuerpo y se reabren en la página siguiente.
        foreach (var span in _spans.Where(s => !_pageFooters.Any(b =>
                     string.Equals(b.Name, s.EndBand, StringComparison.OrdinalIgnoreCase))))
        {
            DrawSpan(span, span.StartY ?? _bodyTop, _bodyBottom);
            span.StartY = null;
        }
        // Footers print from the body bottom, which is exactly where the reserved footer area
        // begins.
        _cursorY = _bodyBottom;
        foreach (var band in _activeFooters)
            PlaceFixed(band, Context(_currentRow, _allRows, _currentIndex));
    }

    /// <summary>
    /// Uses the physical page count, so numbering resets do not change which pages a band prints
    /// on.
    /// </summary>
    private bool PrintsOnThisPage(Band band) => band.PrintOn switch
    {
        PagePrintOn.AfterFirstPage => _pages.Count > 1,
        PagePrintOn.FirstPageOnly => _pages.Count == 1,
        _ => true
    };

    private void NewPage()
    {
        FinishPage();
        StartPage();
    }

    // Ancho de página partido en columnas sobre las bandas detail: cada
    // columna aporta el alto de su sección y la banda mide lo que crezca la más alta.
    private double SectionWidth(Band band)
    {
        // For multi-column details the width is split evenly after the gaps: 190 mm, 3 columns and
        // a 5 mm gap give (190 − 10) / 3 = 60 mm, never below 1.
        var page = _doc.Page;
        var width = page.EffectiveWidthMm - page.Margins.Left - page.Margins.Right;
        return band.Kind == BandKind.Detail && band.Columns > 1
            ? Math.Max(1, (width - (band.Columns - 1) * band.ColumnGapMm) / band.Columns)
            : width;
    }

    private void PlaceFixed(Band band, RowContext ctx)
    {
        // Fixed bands have no overflow check: page and report headers and footers go exactly at
        // the cursor.
        if (IsSuppressed(band, ctx)) return;
        var built = Build(band, ctx);
        if (built is null) return;
        Add(built.Value.Elements, _cursorY, band.Kind);
        PlaceSpans(band, _cursorY);
        // An underlay band does not advance the cursor, so the next band prints over it.
        if (!band.Underlay) _cursorY += built.Value.Height;
    }

    private void EmitBody(Band band, RowContext ctx)
    {
        if (IsSuppressed(band, ctx)) return;
        var built = Build(band, ctx);
        if (built is null) return;
        var (elements, height) = built.Value;
        // Salto pendiente que dejó un control de salto de página dentro de la banda.
        var breakPending = _breakAfterBand;
        var inColumns = band.Kind == BandKind.Detail && band.Columns > 1;
        if (!inColumns) _column = 0;
        // Salto de página pendiente y sección vacía: no ocupa lugar ni abre página.
        if (_forceNewPage && elements.Count == 0)
        {
            if (Flag(band.ResetPageNumberAfter, band.ResetPageNumberAfterFormula, band, ctx, "Reiniciar número de página después")) _resetAtNextPage = true;
            return;
        }
        // Página nueva antes de que la propia cuente como ocupada:
        // banderas de la banda, más el salto que dejó pendiente el registro anterior.
        bool pageBreak = Flag(band.NewPageBefore, band.NewPageBeforeFormula, band, ctx, "Nueva página antes");
        // Breaks apply only after body content, so a break requested on an empty page does not
        // produce a blank page.
        if ((_forceNewPage || pageBreak) && _pageHasBody) NewPage();
        _forceNewPage = false;

        if (inColumns)
        {
            // The overflow test runs only when a new row of columns starts. Later columns share
            // that row's top, even if they are taller than the remaining space.
            if (_column == 0)
            {
                if (_pageHasBody && _cursorY + height > _bodyBottom + 1e-3) NewPage();
                _rowTop = _cursorY;
                _rowHeight = 0;
            }
            // Column n is offset by n times (section width + gap) from the left margin.
            Add(elements, _rowTop, band.Kind, _column * (SectionWidth(band) + band.ColumnGapMm));
            _rowHeight = Math.Max(_rowHeight, height);
            // The cursor sits below the tallest column in the row so far, so the next non-column
            // band starts below all of them.
            _cursorY = _rowTop + _rowHeight;
            _column = (_column + 1) % band.Columns;
            _pageHasBody = true;
            if (breakPending || Flag(band.NewPageAfter, band.NewPageAfterFormula, band, ctx, "Nueva página después")) _forceNewPage = true;
            return;
        }

        // The band goes to the lowest spot where it still fits in the body; afterwards a new page
        // is forced for whatever follows.
        if (band.PrintAtBottomOfPage)
        {
            if (_pageHasBody && _cursorY + height > _bodyBottom + 1e-3) NewPage();
            _cursorY = Math.Max(_cursorY, _bodyBottom - height);
        }
        else if (_pageHasBody && _cursorY + height > _bodyBottom + 1e-3)
            NewPage();
        // Group headers of a parent-child tree carry the hierarchy indent; it is 0 for other
        // bands.
        Add(elements, _cursorY, band.Kind, _hierarchyIndent);
        PlaceSpans(band, _cursorY);
        // Only the first band placed after _lastBandTop is cleared records its top; the group
        // bookmark uses this Y.
        _lastBandTop ??= _cursorY; // la primera banda del grupo en abrirse
        if (!band.Underlay) _cursorY += height;
        _pageHasBody = true;
        if (band.PrintAtBottomOfPage || breakPending || Flag(band.NewPageAfter, band.NewPageAfterFormula, band, ctx, "Nueva página después")) _forceNewPage = true;
        if (Flag(band.ResetPageNumberAfter, band.ResetPageNumberAfterFormula, band, ctx, "Reiniciar número de página después")) _resetAtNextPage = true;
    }

    private static bool Flag(bool value, string? formula, Band band, RowContext ctx, string option)
    {
        // A non-blank formula overrides the fixed setting entirely; its result is converted to a
        // boolean.
        if (string.IsNullOrWhiteSpace(formula)) return value;
        try { return ValueFormatter.ToBool(Evaluator.Evaluate(formula, ctx)); }
        catch (FormulaException e) { throw new ReportException($"Error en la fórmula «{option}» de la banda '{band.Name}': {e.Message}", e); }
    }

    private bool IsSuppressed(Band band, RowContext ctx)
    {
        // Bands marked HideForDrillDown never print without a drill path, which covers every
        // subreport run and top-level runs without one.
        if (band.HideForDrillDown && _drillPath is null) return true;
        if (string.IsNullOrWhiteSpace(band.SuppressFormula)) return false;
        try { return ValueFormatter.ToBool(Evaluator.Evaluate(band.SuppressFormula, ctx)); }
        catch (FormulaException e) { throw new ReportException($"Error en la fórmula de supresión de la banda '{band.Name}': {e.Message}", e); }
    }

    // Contenida CanGrow/CanShrink: cada control mide su alto necesario según lo que trae
    // y la banda se ajusta con el envolvente.
    internal static double Reflow(Band band,
        List<(ReportControl Control, int First, int End, double Height)> placed,
        List<LayoutElement> elements)
    {
        // Without placed controls, the band keeps its design height whatever its grow or shrink
        // settings.
        if (placed.Count == 0) return band.HeightMm;
        // Controls are handled top to bottom by design Y; controls within 0.5 mm of each other
        // form one row and move together.
        var controls = placed.OrderBy(p => p.Control.Y).ToList();

        // Horizontal overlap with a 0.01 mm tolerance, so controls that only touch at an edge do
        // not push each other.
        bool Overlaps(ReportControl a, ReportControl b)
            => a.X < b.X + b.Width - 1e-2 && b.X < a.X + a.Width - 1e-2;

        // Cada control avanza lo que le falta para cubrir el que lo estorba ARRIBA y se le
        // encima. Un control solo se prende si lo encima algún otro que también cubra su
        // propio espacio.
        var layout = new double[controls.Count];
        var end = new double[controls.Count];
        for (var start = 0; start < controls.Count; start++)
        {
            var rowEnd = start + 1;
            while (rowEnd < controls.Count && Math.Abs(controls[rowEnd].Control.Y - controls[start].Control.Y) < 0.5) rowEnd++;
            // For each control in the row, every earlier control that ends above it and overlaps
            // it horizontally pushes it down to that control's new end plus the original gap. A
            // blocker is ignored when another earlier control lies between the two and overlaps
            // both. The row takes the largest push.
            double shift = double.MinValue;
            for (var i = start; i < rowEnd; i++)
            {
                var c = controls[i].Control;
                var top = c.Y; var held = false; var on = double.MinValue;
                for (var p = 0; p < start; p++)
                {
                    var q = controls[p].Control;
                    var qEnd = q.Y + q.Height;
                    if (qEnd > top + 1e-2 || !Overlaps(q, c)) continue;
                    var supported = false;
                    for (var s = 0; s < start && !supported; s++)
                    {
                        var other = controls[s].Control;
                        supported = s != p && other.Y >= qEnd - 1e-2 && other.Y + other.Height <= top + 1e-2
                                    && Overlaps(other, c) && Overlaps(other, q);
                    }
                    if (supported) continue;
                    held = true; on = Math.Max(on, end[p] + (top - qEnd));
                }
                if (held) shift = Math.Max(shift, on);
            }
            // A row with no blockers stays at its design Y.
            if (shift == double.MinValue) shift = controls[start].Control.Y;
            for (var k = start; k < rowEnd; k++)
            {
                // Every member of the row keeps its design offset from the row's first control;
                // end records the new bottom using the measured height.
                layout[k] = shift + (controls[k].Control.Y - controls[start].Control.Y);
                end[k] = layout[k] + controls[k].Height;
            }
            start = rowEnd - 1;
        }
        double bottom = double.MinValue, tallest = double.MinValue;
        for (var i = 0; i < controls.Count; i++)
        {
            var (c, first, last, _) = controls[i];
            bottom = Math.Max(bottom, c.Y + c.Height);
            tallest = Math.Max(tallest, end[i]);
            // Elements of controls that moved by more than 0.0001 mm shift by the same amount,
            // which can be upward when a control above shrank.
            var moved = layout[i] - c.Y;
            if (Math.Abs(moved) <= 1e-4)
                continue;
            for (var e = first; e < last; e++)
                elements[e] = elements[e] with { Y = elements[e].Y + moved };
        }
        // Space below the lowest control is kept, so growth inside that margin costs nothing.
        // Example: a 20 mm band with one text at Y 2, 5 mm tall. Growing to 12 mm keeps 20;
        // growing to 25 mm gives 27; shrinking to 0 gives max(2, 20 − 5) = 15.
        var height = Math.Max(tallest, band.HeightMm + Math.Min(0, tallest - bottom));
        if (!band.CanGrow) height = Math.Min(height, band.HeightMm);
        if (!band.CanShrink) height = Math.Max(height, band.HeightMm);
        return Math.Max(0, height);
    }

    // Alto que le pide la renderización al control: lo que mide su contenido —texto, total,
    // subreporte, tabla—; los demás controles conservan el alto del diseño.

    private (List<LayoutElement> Elements, double Height)? Build(Band band, RowContext ctx)
    {
        // Elements are in band-local coordinates; Add or the caller offsets them later.
        var elements = new List<LayoutElement>(band.Controls.Count);
        var height = band.HeightMm;
        var hasFields = false;
        var allDegenerate = true;
        // Reset so that a page-break control in this band alone decides the pending break.
        _breakAfterBand = false;
        var placed = new List<(ReportControl Control, int First, int End, double Height)>(band.Controls.Count);
        foreach (var ctl in band.Controls)
        {
            try
            {
                // A hidden control is skipped entirely: it adds no elements and does not take part
                // in reflow.
                if (!string.IsNullOrWhiteSpace(ctl.VisibleFormula) && !ValueFormatter.ToBool(Evaluator.Evaluate(ctl.VisibleFormula, ctx)))
                    continue;
                var from = elements.Count;
                // Defaults to the design height; controls that measure their content replace it
                // with the height they need.
                var groupExtent = ctl.Height;
                switch (ctl)
                {
                    case CheckBoxControl c:
                        var value = string.IsNullOrWhiteSpace(c.CheckedExpression)
                            ? c.Checked
                            : ValueFormatter.ToBool(Evaluator.Evaluate(c.CheckedExpression, ctx));
                        elements.Add(new LayoutCheckBox(c.X, c.Y, c.Width, c.Height, value, c.Text, c.Style));
                        break;
                    case CharacterCombControl c: // casillero de carácter: celdas con caja separadas
                        var combText = string.IsNullOrWhiteSpace(c.ValueExpression)
                            ? c.Text
                            : ValueFormatter.ToText(Evaluator.Evaluate(c.ValueExpression, ctx), c.Style.Format, Culture);
                        hasFields |= !string.IsNullOrWhiteSpace(c.ValueExpression);
                        // The comb counts as blank only when it is data-bound and its value is
                        // empty; static combs never block SuppressIfEmpty.
                        allDegenerate &= string.IsNullOrWhiteSpace(c.ValueExpression)
                            || string.IsNullOrWhiteSpace(combText);
                        elements.Add(new LayoutComb(c.X, c.Y, c.Width, c.Height,
                            combText, c.CellWidthMm, c.BorderColor, c.BorderWidthMm, c.Style));
                        break;
                    case TextualControl text:
                        var raw = ResolveText(text, ctx, out var rawValue);
                        var textStyle = text.Style;
                        // A number style reformats the raw decimal; the style is cloned before
                        // turning negatives red so the design's shared style is not changed.
                        if (rawValue is decimal num && textStyle.Number is { } nf)
                        {
                            raw = nf.SuppressIfZero && num == 0m ? string.Empty : Formatting.Number(num, nf, Culture);
                            if (nf.NegativeInRed && num < 0m) { textStyle = textStyle.Clone(); textStyle.Color = "#FF0000"; }
                        }
                        if (rawValue is DateTime d && textStyle.DateStyle != Core.DateStyle.Default)
                            raw = Formatting.Date(d, textStyle.DateStyle, Culture);
                        if (rawValue is bool b && textStyle.BooleanStyle != Core.BooleanStyle.TrueFalse)
                            raw = Formatting.Boolean(b, textStyle.BooleanStyle);
                        textStyle = Formatting.Conditional(text, textStyle, rawValue, ctx);
                        // Compared by control instance with the previous printed text, across
                        // groups and pages. The unblanked value is stored, so a run of equal
                        // values prints only once.
                        if (text.SuppressIfDuplicated)
                        {
                            var current = raw;
                            if (_lastPrinted.TryGetValue(text, out var previous) && previous == current)
                                raw = string.Empty;
                            _lastPrinted[text] = current;
                        }
                        // Only field and formula controls decide whether the band is empty; text,
                        // special fields and other controls never count.
                        if (text is FieldControl or FormulaControl)
                        {
                            hasFields = true;
                            allDegenerate &= string.IsNullOrWhiteSpace(raw);
                        }
                        IReadOnlyList<TextRun>? runs = null;
                        // Rich text is parsed into runs and the plain concatenation replaces the
                        // raw text, so measuring and emptiness use the visible characters.
                        if (text.TextFormat == Core.TextFormat.Html && raw.Length > 0)
                            raw = string.Concat((runs = HtmlText.Parse(raw, textStyle)).Select(r => r.Text));
                        else if (text.TextFormat == Core.TextFormat.Rtf && RtfText.IsRtf(raw))
                            raw = string.Concat((runs = RtfText.Parse(raw, textStyle)).Select(r => r.Text));
                        var textHeight = text.Height;
                        var rotated = textStyle.Rotation is 90 or 270;
                        // Rotated text keeps its design height. Empty text collapses to 0 only
                        // when CanShrink is on.
                        if ((text.CanGrow || text.CanShrink) && raw.Length > 0 && !rotated)
                        {
                            var measured = runs is null
                                ? _opt.Measurer.MeasureHeight(raw, textStyle, text.Width)
                                : _opt.Measurer.MeasureRichHeight(runs, textStyle, text.Width);
                            if (text.CanGrow && measured > textHeight) textHeight = measured;
                            else if (text.CanShrink && measured < textHeight) textHeight = measured;
                        }
                        else if (text.CanShrink && raw.Length == 0) textHeight = 0;
                        groupExtent = textHeight;
                        elements.Add(new LayoutText(text.X, text.Y, text.Width, textHeight, raw, textStyle) { Runs = runs });
                        break;
                    case LineControl line:
                        // Lines and boxes with an end band are drawn by PlaceSpans across bands
                        // instead.
                        if (line.EndBand is not { Length: > 0 })
                            elements.Add(new LayoutLine(line.X, line.Y, line.Width, line.Height, line.StrokeWidthMm, line.Color));
                        break;
                    case BoxControl box:
                        if (box.EndBand is not { Length: > 0 })
                            elements.Add(new LayoutBox(box.X, box.Y, box.Width, box.Height, box.CornerRadiusMm, box.BorderWidthMm, box.BorderColor, box.FillColor));
                        break;
                    case ShapeControl shape: // figuras de la tira
                        elements.Add(new LayoutShape(shape.X, shape.Y, shape.Width, shape.Height,
                            shape.Kind, shape.BorderWidthMm, shape.BorderColor, shape.FillColor));
                        break;
                    case ImageControl image:
                        var bytes = ResolveImage(image, ctx);
                        if (bytes is not null) elements.Add(new LayoutImage(image.X, image.Y, image.Width, image.Height, bytes, image.SizeMode));
                        break;
                    case BarcodeControl barcode:
                        var barcodeValue = string.IsNullOrWhiteSpace(barcode.ValueExpression)
                            ? barcode.Value
                            : ValueFormatter.ToText(Evaluator.Evaluate(barcode.ValueExpression, ctx), culture: Culture);
                        if (!string.IsNullOrWhiteSpace(barcodeValue))
                            elements.Add(new LayoutBarcode(barcode.X, barcode.Y, barcode.Width, barcode.Height,
                                barcode.Symbology, barcodeValue.Trim(), barcode.ShowText, barcode.Color,
                                barcode.FontSizePt));
                        break;
                    case PageBreakControl:
                        // The band still prints; the break takes effect after it through EmitBody.
                        _breakAfterBand = true;
                        break;
                    case CrossTabControl cross: // tabla cruzada
                        var (crossElements, crossHeight) = CrossTabLayout.Build(cross, ctx, Culture, ParseReference);
                        elements.AddRange(crossElements);
                        groupExtent = Math.Max(cross.Height, crossHeight);
                        break;
                    case ChartControl chart: // gráfico: vector, desde los campos sin calcular
                        elements.AddRange(ChartLayout.Build(chart, ctx, Culture, ParseReference));
                        break;
                    case MapControl map: // mapa, en vector
                        elements.AddRange(MapLayout.Build(map, ctx, Culture, ParseReference));
                        break;
                    case PanelControl panel:
                        // The nested Build clears _breakAfterBand, so a break found earlier in the
                        // outer band is saved and ORed back.
                        var wasBreakPending = _breakAfterBand;
                        var nested = Build(new Band
                        {
                            Name = panel.Name,
                            Kind = band.Kind,
                            HeightMm = panel.Height,
                            CanGrow = panel.CanGrow,
                            CanShrink = panel.CanShrink,
                            Controls = panel.Controls
                        }, ctx);
                        _breakAfterBand |= wasBreakPending;
                        // The panel reflows its own controls as a band of the panel's size; the
                        // outer band then sees the panel's resulting height.
                        var panelHeight = nested?.Height ?? panel.Height;
                        // A frame is drawn only when a fill or border colour is set, with zero
                        // border width when there is no border colour.
                        if (!string.IsNullOrWhiteSpace(panel.FillColor) || !string.IsNullOrWhiteSpace(panel.BorderColor))
                            elements.Add(new LayoutBox(panel.X, panel.Y, panel.Width, panelHeight,
                                panel.CornerRadiusMm, string.IsNullOrWhiteSpace(panel.BorderColor) ? 0 : panel.BorderWidthMm,
                                panel.BorderColor ?? "#00000000", panel.FillColor));
                        if (nested is not null)
                            elements.AddRange(nested.Value.Elements.Select(e => e with
                            {
                                X = e.X + panel.X,
                                Y = e.Y + panel.Y
                            }));
                        groupExtent = panelHeight;
                        break;
                    case PdfContentControl pdfContent:
                        elements.AddRange(BuildPdfContent(pdfContent, ctx));
                        break;
                    case PdfSignatureControl signature:
                        elements.Add(new LayoutSignatureField(signature.X, signature.Y,
                            signature.Width, signature.Height, signature.FieldName, signature.Caption));
                        break;
                    case TableOfContentsControl toc:
                        var tocElements = new List<LayoutElement>();
                        var tocY = toc.Y;
                        if (!string.IsNullOrWhiteSpace(toc.Title))
                        {
                            var tocTitleStyle = toc.Style.Clone();
                            tocTitleStyle.Bold = true;
                            tocTitleStyle.FontSizePt = toc.Style.FontSizePt + 4;
                            var tocTitleHeight = _opt.Measurer.MeasureHeight(toc.Title, tocTitleStyle, toc.Width) + 2;
                            tocElements.Add(new LayoutText(toc.X, tocY, toc.Width, tocTitleHeight, toc.Title, tocTitleStyle));
                            tocY += tocTitleHeight;
                        }
                        // Every entry gets the same height, measured from a sample string plus 0.8
                        // mm.
                        var entryHeight = _opt.Measurer.MeasureHeight("Ág", toc.Style, toc.Width) + 0.8;
                        // Entries with Level below MaxLevel print, with MaxLevel at least 1.
                        // MaxLevel 2 shows levels 0 and 1, and level 0 is bold only then.
                        foreach (var entry in (TocEntries ?? Array.Empty<TocEntry>()).Where(e => e.Level < Math.Max(1, toc.MaxLevel)))
                        {
                            var indent = entry.Level * toc.IndentMm;
                            var text = entry.Page.ToString(Culture);
                            var entryStyle = toc.Style.Clone();
                            entryStyle.Bold = entry.Level == 0 && toc.MaxLevel > 1;
                            var pageStyle = entryStyle.Clone();
                            pageStyle.Align = TextAlign.Right;
                            // The name leaves 14 mm at the right; the page number sits in the last
                            // 12 mm, right-aligned, above a thin leader line.
                            tocElements.Add(new LayoutText(toc.X + indent, tocY,
                                toc.Width - indent - 14, entryHeight, entry.Name, entryStyle));
                            tocElements.Add(new LayoutLine(toc.X + indent, tocY + entryHeight - 0.9,
                                toc.Width - indent - 12, 0, 0.1, "#BFBFBF"));
                            tocElements.Add(new LayoutText(toc.X + toc.Width - 12, tocY, 12, entryHeight,
                                text, pageStyle));
                            tocY += entryHeight;
                        }
                        elements.AddRange(tocElements);
                        // The control never reports less than its design height.
                        groupExtent = Math.Max(toc.Height, tocY - toc.Y);
                        break;
                    case TableControl tableCtl:
                        var (tableElements, tableHeight) = BuildTable(tableCtl, ctx);
                        elements.AddRange(tableElements);
                        groupExtent = tableHeight;
                        break;
                    case GaugeControl gauge:
                        elements.AddRange(GaugeLayout.Gauge(gauge, ctx, Culture, ParseReference));
                        break;
                    case SparklineControl spark:
                        elements.AddRange(GaugeLayout.Sparkline(spark, ctx, Culture, ParseReference));
                        break;
                    // Subreporte: su segmento, ligado a sus datos. On-demand: solo un aviso
                    // en el lugar, con el vínculo que lo abre.
                    case SubreportControl { OnDemand: true } od:{
                        // On-demand subreports do not run. Their link values are evaluated here
                        // and encoded into the caption's link, and the caption is at most 6 mm
                        // tall.
                        var keys = od.Links
                            .Where(l => !string.IsNullOrWhiteSpace(l.MainField) && !string.IsNullOrWhiteSpace(l.SubreportField))
                            .Select(l => (object?)ValueFormatter.Normalize(Evaluator.Evaluate(ParseReference(l.MainField!), ctx))).ToList();
                        var caption = string.IsNullOrWhiteSpace(od.OnDemandCaption) ? $"Ver {od.Report.Name}…" : od.OnDemandCaption;
                        elements.Add(new LayoutText(od.X, od.Y, od.Width, Math.Min(od.Height, 6), caption,
                            new TextStyle { Color = "#1F5FBF", Underline = true, FontSizePt = 9 })
                            { Link = OnDemandLink.Format(od.Name, keys) });
                        break;
                    }
                    case SubreportControl sub:
                    {
                        var (subElements, bodyHeight) = RunSubreport(sub, ctx);
                        // With SuppressIfBlank, an empty subreport adds nothing and keeps its
                        // design extent; otherwise an empty one reserves its design height.
                        if (subElements.Count != 0 || !sub.SuppressIfBlank)
                        {
                            elements.AddRange(subElements);
                            groupExtent = subElements.Count == 0 ? sub.Height : bodyHeight;
                        }
                        break;
                    }
                }
                // Records the range of elements the control produced, so Reflow can move them
                // together.
                placed.Add((ctl, from, elements.Count, groupExtent));
                // El hipervínculo y el texto emergente apuntan a todos los trazos del control.
                if (!string.IsNullOrWhiteSpace(ctl.HyperlinkFormula) || !string.IsNullOrWhiteSpace(ctl.TooltipFormula))
                {
                    var hyperlink = string.IsNullOrWhiteSpace(ctl.HyperlinkFormula) ? null
                        : ValueFormatter.ToText(Evaluator.Evaluate(ctl.HyperlinkFormula, ctx), culture: Culture);
                    var tooltip = string.IsNullOrWhiteSpace(ctl.TooltipFormula) ? null
                        : ValueFormatter.ToText(Evaluator.Evaluate(ctl.TooltipFormula, ctx), culture: Culture);
                    for (var i = from; i < elements.Count; i++)
                        elements[i] = elements[i] with
                        {
                            Link = string.IsNullOrWhiteSpace(hyperlink) ? null : hyperlink,
                            Tooltip = string.IsNullOrWhiteSpace(tooltip) ? null : tooltip
                        };
                }
            }
            catch (Exception e) when (e is FormulaException or FormatException)
            {
                throw new ReportException($"Error en el control '{ctl.Name}' de la banda '{band.Name}': {e.Message}", e);
            }
        }
        // La sección no imprime nada cuando todos sus campos quedan vacíos:
        // campos sin valor o fórmula sin resultado.
        if (band.SuppressIfEmpty && hasFields && allDegenerate)
            return null;
        if (band.CanGrow || band.CanShrink) height = Reflow(band, placed, elements);
        if (!string.IsNullOrWhiteSpace(band.BackgroundColor) || !string.IsNullOrWhiteSpace(band.BackgroundFormula))
        {
            var background = band.BackgroundColor;
            if (!string.IsNullOrWhiteSpace(band.BackgroundFormula))
                try
                {
                    // The background formula sees the design colour through FormattingContext; a
                    // non-string result leaves no background.
                    background = ValueFormatter.Normalize(Evaluator.Evaluate(band.BackgroundFormula,
                        new FormattingContext(ctx, null, band.BackgroundColor))) as string;
                }
                catch (FormulaException e)
                {
                    throw new ReportException($"Error en el color de fondo de la banda '{band.Name}': {e.Message}", e);
                }
            if (!string.IsNullOrWhiteSpace(background))
                elements.Insert(0, new LayoutBox(0, 0, SectionWidth(band), height, 0, 0, "#00000000", background));
        }
        return (elements, height);
    }

    // PDF externo. El contenido puede venir del diseño (una sola página) o
    // de una fórmula que devuelve la página actual, útil para PDFs variables por registro.
    // El renderizador externo se consulta una sola vez por plantilla y página incrustada.

    private List<LayoutElement> BuildPdfContent(PdfContentControl c, RowContext ctx)
    {
        var elements = new List<LayoutElement>();
        // Bytes come from the design's Base64 or from a formula result, which may be a byte array
        // or Base64 text.
        var bytes = string.IsNullOrWhiteSpace(c.SourceExpression) ? ToImageBytes(c.PdfBase64)
            : ToImageBytes(Evaluator.Evaluate(c.SourceExpression, ctx));
        // A page formula's result is truncated to an integer; rendering asks for at least page 1.
        var page = !string.IsNullOrWhiteSpace(c.PageExpression)
            ? (int)ValueFormatter.ToDecimal(Evaluator.Evaluate(c.PageExpression, ctx), Culture)
            : c.PageNumber;
        byte[]? rendered = null;
        if (bytes is not null && _opt.PdfRenderer is { } renderer)
        {
            var key = (c, page);
            // Only design-stored PDFs are cached, by control and page. A formula source may change
            // per row, so it is rendered on every call.
            if (!string.IsNullOrWhiteSpace(c.SourceExpression) || !_pdfPages.TryGetValue(key, out rendered))
            {
                rendered = renderer.RenderPage(bytes, Math.Max(1, page), 150);
                if (string.IsNullOrWhiteSpace(c.SourceExpression))
                    _pdfPages[key] = rendered;
            }
        }
        // Without a renderer or bytes, a grey placeholder text takes the control's place.
        if (rendered is not null)
            elements.Add(new LayoutImage(c.X, c.Y, c.Width, c.Height, rendered, ImageSizeMode.FitProportionally));
        else
            elements.Add(new LayoutText(c.X, c.Y, c.Width, c.Height,
                bytes is null ? "Contenido PDF (sin archivo)" : $"Contenido PDF · página {page}",
                new TextStyle { Align = TextAlign.Center, VerticalAlign = VerticalAlign.Middle, Color = "#808080" }));
        if (c.ShowBorder)
            elements.Add(new LayoutBox(c.X, c.Y, c.Width, c.Height, 0, 0.15, "#BFBFBF", null));
        return elements;
    }

    private byte[]? ResolveImage(ImageControl image, RowContext ctx)
    {
        // Image expressions are evaluated per row; embedded images are decoded once per control,
        // and a failed decode is cached as null.
        if (!string.IsNullOrWhiteSpace(image.ImageExpression))
            return ToImageBytes(Evaluator.Evaluate(image.ImageExpression, ctx));
        if (!_embeddedImages.TryGetValue(image, out var bytes))
        {
            bytes = ToImageBytes(image.ImageBase64);
            _embeddedImages[image] = bytes;
        }
        return bytes;
    }

    /// <summary>
    /// Empty arrays and blank strings give null, so no image element is added.
    /// </summary>
    private static byte[]? ToImageBytes(object? value) => value switch
    {
        byte[] raw when raw.Length > 0 => raw,
        string text when !string.IsNullOrWhiteSpace(text) => DecodeBase64(text),
        _ => null
    };

    private static byte[]? DecodeBase64(string text)
    {
        var trimmed = text.Trim();
        // For a data URI, only the text after the first comma is decoded. Text that is not valid
        // Base64 yields null instead of throwing.
        var comma = trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? trimmed.IndexOf(',') : -1;
        if (comma >= 0) trimmed = trimmed[(comma + 1)..];
        try { return Convert.FromBase64String(trimmed); }
        catch (FormatException) { return null; }
    }

    // El motor evalúa cada expresión embebida con el lenguaje de fórmulas completo y la
    // formatea según el tipo del valor; si no se puede evaluar, queda la expresión original.

    private string Interpolate(string text, RowContext ctx)
    {
        // Copies text character by character. At each '{' it finds the matching close; "{}", an
        // unmatched brace or an expression containing a line break is copied literally one
        // character at a time. Example: "Total: {#Suma}" is replaced by the running total's
        // formatted value.
        var output = new System.Text.StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            // Las expresiones no cruzan línea: una llave sin cerrar en la misma línea
            // es texto literal (un «{» suelto no traga el texto que sigue).
            if (text[i] != '{') { output.Append(text[i++]); continue; }
            var close = MatchingBrace(text, i);
            if (close < 0 || close - i < 2
                || text.AsSpan(i + 1, close - i - 1).ContainsAny('\r', '\n')) { output.Append(text[i++]); continue; }
            output.Append(InterpolateOne(text[(i + 1)..close], text[i..(close + 1)], ctx));
            i = close + 1;
        }
        return output.ToString();
    }

    // De pareja a pareja y con comillas aparte: el texto estático entre expresiones es
    // cotidiano («{Página {PageNumber} de {PageCount}}», «{a} {b}») y una llave olvidada
    // en él no debe devorarse a lo que sigue.
    private static int MatchingBrace(string text, int open)
    {
        // Quotes toggle only inside braces, so braces within a string literal do not count.
        // Example: in "{a {b} c}" the outer brace matches the last character; -1 means no match.
        var depth = 0;
        var quoted = false;
        for (var k = open; k < text.Length; k++)
        {
            var c = text[k];
            if (c == '"' && depth > 0) quoted = !quoted;
            else if (!quoted && c == '{') depth++;
            else if (!quoted && c == '}' && --depth == 0) return k;
        }
        return -1;
    }

    // formato con dos puntos suelto, fuera de texto y de paréntesis («{:P2}», «{Campo: 0,00}»).
    private static int FormatColon(string inner)
    {
        // Skips colons inside quotes or any bracket pair and colons followed by '=', so ":=" stays
        // in the expression. Example: "Ventas.Total:N2" splits at the colon into expression and
        // format.
        var depth = 0;
        var quoted = false;
        for (var k = 0; k < inner.Length; k++)
        {
            var c = inner[k];
            if (c == '"') { quoted = !quoted; continue; }
            if (!quoted && c is '(' or '[' or '{') { depth++; continue; }
            if (!quoted && c is ')' or ']' or '}') { depth--; continue; }
            if (!quoted && depth == 0 && c == ':' && (k + 1 >= inner.Length || inner[k + 1] != '='))
                return k;
        }
        return -1;
    }

    private string InterpolateOne(string raw, string original, RowContext ctx)
    {
        var inner = raw.Trim();
        string? format = null;
        var colon = FormatColon(inner);
        // A leading colon is not a format separator: with colon at 0 the whole text is treated as
        // the expression.
        if (colon > 0)
        {
            format = inner[(colon + 1)..].Trim();
            inner = inner[..colon].Trim();
        }
        // An empty expression leaves the original braces in the text.
        if (inner.Length == 0) return original;
        // {PageNumber} y {TotalPageCount} se resuelven al cerrar el reporte.
        switch (inner.ToUpperInvariant())
        {
            case "PAGENUMBER": return PageNumberToken;
            case "TOTALPAGECOUNT" or "TOTALPAGES": return TotalPagesToken;
        }
        // Referencias con prefijo (@fórmula, #total, ?parámetro) o Fuente.Campo sin espacios
        // se envuelven entre llaves; lo demás se evalúa como expresión.
        var named    = !inner.Contains('(') && !inner.Contains('{')
                       && !inner.Contains('"') && !inner.Contains('[')
                       && (inner[0] is '#' or '?' or '@' || (inner.Contains('.') && !inner.Contains(' ')));
        var formula  = named ? "{" + inner + "}" : inner;
        try
        {
            var value = Evaluator.Evaluate(formula, ctx);
            return ValueFormatter.ToText(value,
                string.IsNullOrEmpty(format) ? null : format, Culture);
        }
        catch (Exception e) when (e is FormulaException or FormatException) { return original; }
    }

    // ============================================================
    //  Tablas genéricas
    // ============================================================

    // Cada celda se mide en el ancho de su columna y la más alta da el alto de la fila.
    // Un prefijo «>» o «^» alinea la celda a la derecha o al centro.
    private (List<LayoutElement>, double) BuildTable(TableControl table, RowContext ctx)
    {
        var elements = new List<LayoutElement>();
        List<double> widths;
        // Without configured widths the table is a single column spanning its width.
        if (table.ColumnWidths.Count != 0)
            widths = table.ColumnWidths.ToList();
        else
            widths = [table.Width];
        var fit = widths.Sum();
        // Only a shortfall is filled, by widening the last column: widths 30 and 40 in a 100 mm
        // table make the last 70. Wider totals are kept as they are.
        if (fit < table.Width) widths[^1] += table.Width - fit;
        var rowTop = table.Y;
        for (var r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            var header = r == 0 && table.HeaderRow;
            var cells = new List<(double, double, string, TextStyle)>();
            var x = table.X;
            var rowHeight = row.HeightMm;
            for (var c = 0; c < widths.Count; c++)
            {
                // Missing cells print empty; cells beyond the column count are ignored.
                var raw = c < row.Cells.Count ? row.Cells[c] : string.Empty;
                var style = table.Style?.Clone() ?? new TextStyle();
                if (raw.StartsWith('>')) { style.Align = TextAlign.Right; raw = raw[1..]; }
                else if (raw.StartsWith('^')) { style.Align = TextAlign.Center; raw = raw[1..]; }
                if (header) style.Bold = true;
                style.VerticalAlign = VerticalAlign.Middle;
                var content = raw.Contains('{') ? Interpolate(raw, ctx) : raw;
                // Growing rows measure each cell within its width minus 1.6 mm of padding, plus 1
                // mm; the tallest cell sets the row height.
                if (table.RowsCanGrow && content.Length > 0)
                    rowHeight = Math.Max(rowHeight, _opt.Measurer.MeasureHeight(
                                     content, style, Math.Max(1, widths[c] - 1.6)) + 1);
                cells.Add((x, widths[c], content, style));
                x += widths[c];
            }
            var fill = header ? table.HeaderBackground : row.Background;
            if (!string.IsNullOrWhiteSpace(fill))
                elements.Add(new LayoutBox(table.X, rowTop, x - table.X, rowHeight, 0, 0, "#00000000", fill));
            foreach (var (cx, cw, content, style) in cells)
            {
                elements.Add(new LayoutText(cx + 0.8, rowTop, Math.Max(0.1, cw - 1.6), rowHeight, content, style));
                if (!string.IsNullOrWhiteSpace(table.BorderColor))
                    elements.Add(new LayoutBox(cx, rowTop, cw, rowHeight, 0, table.BorderWidthMm, table.BorderColor, null));
            }
            rowTop += rowHeight;
        }
        return (elements, rowTop - table.Y);
    }

    private string ResolveText(TextualControl control, RowContext ctx, out object? raw)
    {
        raw = null;
        var format = control.Style.Format;
        switch (control)
        {
            case TextControl text:
                return text.Text.Contains('{') ? Interpolate(text.Text, ctx) : text.Text;
            case FieldControl data:
                // A '#' source shows a running total; an unknown name fails the report instead of
                // printing empty.
                if (data.Source.StartsWith('#'))
                {
                    if (!ctx.TryGetRunningTotal(data.Source[1..].Trim(), out var totalValue))
                        throw new ReportException($"El control '{data.Name}' usa el total acumulado {data.Source}, que no existe.", null);
                    raw = ValueFormatter.Normalize(totalValue);
                    return ValueFormatter.ToText(raw, format, Culture);
                }
                // The source is the text before the first dot; the field is everything after it,
                // further dots included.
                var dot = data.Source.IndexOf('.');
                if (dot <= 0) throw new ReportException($"El campo del control '{data.Name}' debe tener la forma Fuente.Campo.", null);
                var source = data.Source[..dot];
                var field = data.Source[(dot + 1)..];
                if (data.Summary is { } summary)
                {
                    // Group scope uses the context's aggregate rows, page scope the detail rows
                    // already placed on this page, and report scope the whole run.
                    IEnumerable<IEvaluationContext> scope = data.SummaryScope switch
                    {
                        SummaryScope.Group => ctx.AggregateScope,
                        SummaryScope.Page => _pageRows,
                        _ => Context(_currentRow, _allRows, _currentIndex).AggregateScope
                    };
                    var acc = new Accumulator();
                    foreach (var row in scope)
                        acc.Add(row.GetField(source, field), Culture);
                    raw = ValueFormatter.Normalize(acc.Value(summary));
                    return ValueFormatter.ToText(raw, format, Culture);
                }
                raw = ValueFormatter.Normalize(ctx.GetField(source, field));
                return ValueFormatter.ToText(raw, format, Culture);
            case FormulaControl formula:
                raw = ValueFormatter.Normalize(ctx.GetFormula(formula.FormulaName));
                return ValueFormatter.ToText(raw, format, Culture);
            case SpecialFieldControl special:
                // Page number and total pass through as tokens; print date uses the fixed Now,
                // formatted as day/month/year hours:minutes unless the control sets a format.
                return special.Field switch
                {
                    SpecialField.PageNumber => PageNumberToken,
                    SpecialField.TotalPageCount => TotalPagesToken,
                    SpecialField.PrintDate => ValueFormatter.ToText(Now, format ?? "dd/MM/yyyy HH:mm", Culture),
                    SpecialField.ReportTitle => _doc.Name,
                    _ => string.Empty
                };
            default:
                return string.Empty;
        }
    }

    public bool TryGetRunningTotal(string name, out object? value)
    {
        // Names are matched without case and without the leading '#', which callers must strip.
        if (_runningTotals.TryGetValue(name, out var total)) { value = total.Value; return true; }
        value = null;
        return false;
    }

    private void Add(List<LayoutElement> elements, double offsetY, BandKind band, double offsetX = 0)
    {
        // Band-local elements move to page coordinates: left margin plus column or indent offset
        // horizontally, band top vertically; each is tagged with its band kind.
        var left = _doc.Page.Margins.Left + offsetX;
        foreach (var element in elements)
            _page.Elements.Add(element with { X = element.X + left, Y = element.Y + offsetY, Band = band });
    }

    // PageNumber·TotalPageCount se resuelven al cerrar el reporte: el total
    // cuenta las páginas de cada segmento de numeración.
    private void ReplacePageTokens()
    {
        // Totals count pages per segment. With pages 1–3 in segment 0 and 4–5 in segment 1 after a
        // reset, page 4 shows number 1 of total 2.
        var totals = _pages.GroupBy(p => p.Segment).ToDictionary(g => g.Key, g => g.Count());
        foreach (var page in _pages)
        {
            page.DisplayTotal = totals[page.Segment];
            var number = page.DisplayNumber.ToString(Culture);
            var total = page.DisplayTotal.ToString(Culture);
            for (var i = 0; i < page.Elements.Count; i++)
            {
                // Only text elements containing the token marker character are rewritten.
                if (page.Elements[i] is LayoutText text && text.Text.Contains('\u0001'))
                    page.Elements[i] = text with
                    {
                        Text = text.Text.Replace(PageNumberToken, number, StringComparison.Ordinal)
                            .Replace(TotalPagesToken, total, StringComparison.Ordinal)
                    };
            }
        }
    }

    private static Expr ParseReference(string reference)
    {
        var text = reference.Trim();
        // A bare "Clientes.Pais" becomes "{Clientes.Pais}"; text with spaces or braces is parsed
        // as a formula.
        if (!text.Contains('{') && text.Contains('.') && !text.Contains(' '))
            text = "{" + text + "}";
        return FormulaParser.Parse(text);
    }

    // Agrupación por fechas: la clave se lleva al inicio de su día, semana, mes, trimestre,
    // semestre, año u hora.
    private static object? Bucket(object? key, DateGrouping grouping)
    {
        // Non-date keys pass through unchanged. Weeks start on Sunday, since DayOfWeek counts from
        // Sunday as 0, so a Wednesday moves back three days. Quarters map month 8 to (7 / 3) × 3 +
        // 1 = 7.
        if (grouping == DateGrouping.None || key is not DateTime date) return key;
        return grouping switch
        {
            DateGrouping.Day => date.Date,
            DateGrouping.Week => date.Date.AddDays(-(int)date.DayOfWeek),
            DateGrouping.Month => new DateTime(date.Year, date.Month, 1),
            DateGrouping.Quarter => new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1),
            DateGrouping.HalfYear => new DateTime(date.Year, date.Month <= 6 ? 1 : 7, 1),
            DateGrouping.Year => new DateTime(date.Year, 1, 1),
            DateGrouping.Hour => new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0),
            _ => key
        };
    }

    private static readonly Regex EmbeddedField =
        new(@"\{([^{}\r\n]+)\}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// StartY holds the span's top on the current page; null means it continues from the body top
    /// after a page change.
    /// </summary>
    private sealed class OpenSpan
    {
        public OpenSpan(ReportControl control, string endBand, double endY, double x, double startY)
        { Control = control; EndBand = endBand; EndY = endY; X = x; StartY = startY; }
        public ReportControl Control { get; }
        public string EndBand { get; }
        public double EndY { get; }
        public double X { get; }
        public double? StartY { get; set; } // arriba del tramo abierto, en la página actual
    }

    /// <summary>
    /// Culture, time, measurer and PDF renderer fixed for the run and handed unchanged to
    /// subreports.
    /// </summary>
    private sealed record ReportOptionsSnapshot(CultureInfo Culture, DateTime Now, ITextMeasurer Measurer, IPdfPageRenderer? PdfRenderer);
}
