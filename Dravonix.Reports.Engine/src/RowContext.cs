/*
 * Evaluates report expressions against one row of the main source, with the dataset that row
 * belongs to as the aggregation scope. Field reads on the main source come from this row, while
 * any other source is read from its single value and every read is reported back to the run.
 * Neighbouring rows and row-position specials are found through the run's AllRows list. Aggregate,
 * group and report scopes hand out new contexts per row. Formula results are cached per context
 * instance.
 */
using System.Globalization;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// The evaluation context for one row: a row of the main source plus the aggregation scope (the
/// dataset the row belongs to). Field references to other sources resolve on that source's single value.
/// </summary>
internal sealed class RowContext : IEvaluationContext
{
    private readonly RunState _run;
    private readonly object _row;
    private readonly IReadOnlyList<object> _scope;
    /// <summary>
    /// Position of the row in AllRows, or -1 when unknown; -1 makes Index search for it on demand.
    /// </summary>
    private readonly int _index;
    /// <summary>
    /// A name evaluated twice in this row returns the first result, null included, since
    /// TryGetValue finds a stored null.
    /// </summary>
    private readonly Dictionary<string, object?> _formulaCache = new(StringComparer.OrdinalIgnoreCase);

    public RowContext(RunState run, object row, IReadOnlyList<object> scope, int index = -1)
    {
        _run = run;
        _row = row;
        _scope = scope;
        _index = index;
    }

    /// <summary>
    /// Searches by reference identity, so an equal but distinct row object is not matched; e.g. a
    /// row created with -1 that sits at AllRows[3] yields 3, and a row outside AllRows yields -1.
    /// </summary>
    private int Index
    {
        get
        {
            if (_index >= 0) return _index;
            var all = _run.AllRows;
            for (var i = 0; i < all.Count; i++) if (ReferenceEquals(all[i], _row)) return i;
            return -1;
        }
    }

    public IEvaluationContext? Next
    {
        get
        {
            var i = Index;
            // With 5 rows, index 4 gives 5 >= 5 and so null; the new context carries its index so
            // it never searches.
            return i < 0 || i + 1 >= _run.AllRows.Count ? null : new RowContext(_run, _run.AllRows[i + 1], _scope, i + 1);
        }
    }

    public IEvaluationContext? Previous
    {
        get
        {
            var i = Index;
            // Null for the first row (0) and for a row not found (-1).
            return i <= 0 ? null : new RowContext(_run, _run.AllRows[i - 1], _scope, i - 1);
        }
    }

    public bool TryGetSpecial(string name, out object? value)
    {
        var total = _run.AllRows.Count;
        // Names match case-insensitively and numbers are boxed as decimal; RECORDNUMBER is 1-based
        // (index 2 gives 3, an unfound row 0), and a null group name also makes this return false.
        value = name.ToUpperInvariant() switch
        {
            "ONFIRSTRECORD" => Index == 0,
            "ONLASTRECORD" => total > 0 && Index == total - 1,
            "RECORDNUMBER" => (decimal)(Index + 1),
            "INREPEATEDGROUPHEADER" => _run.InRepeatedGroupHeader,
            "PAGENUMBER" => (decimal)_run.CurrentPageNumber,
            "TOTALPAGECOUNT" => (decimal)_run.CurrentTotalPages,
            "PAGENOFM" => $"Página {_run.CurrentPageNumber} de {_run.CurrentTotalPages}",
            "GROUPNUMBER" => (decimal)_run.CurrentGroupNumber,
            "GROUPNAME" => _run.CurrentGroupName,
            "HIERARCHYLEVEL" => (decimal)_run.CurrentHierarchyLevel,
            _ => null,
        };
        return value is not null;
    }

    public IEnumerable<IEvaluationContext>? AggregateScope =>
        _scope.Select(r => (IEvaluationContext)new RowContext(_run, r, _scope, -1));

    /// <summary>
    /// Same row, scope and index but an empty formula cache, so formulas are evaluated again.
    /// </summary>
    internal RowContext Fresh() => new(_run, _row, _scope, _index);

    internal IReadOnlyList<object> Scope => _scope;

    public bool TryGetRunningTotal(string name, out object? value) => _run.TryGetRunningTotal(name, out value);

    public bool TryCallFunction(string name, IReadOnlyList<object?> arguments, out object? result) =>
        _run.TryCallFunction(name, arguments, this, out result);

    public IDictionary<string, object?>? GetVariables(VariableScope scope) =>
        scope == VariableScope.Shared ? _run.SharedVariables : _run.GlobalVariables;

    public IEnumerable<IEvaluationContext>? GroupScope(string source, string field)
    {
        var rows = _run.GroupRows(source, field);
        // The group's row list becomes the aggregate scope of every context it yields; a null list
        // from the run passes through as null.
        return rows?.Select(r => (IEvaluationContext)new RowContext(_run, r, rows, -1));
    }

    public IEnumerable<IEvaluationContext>? ReportScope =>
        _run.AllRows.Select(r => (IEvaluationContext)new RowContext(_run, r, _run.AllRows, -1));

    public CultureInfo Culture => _run.Culture;

    public DateTime Now => _run.Now;

    public object? GetField(string source, string field)
    {
        object? row;
        // The main source is matched case-insensitively and reads the current row; any other
        // source must be registered and is read from its Single value, otherwise a ReportException
        // is thrown.
        if (_run.MainSourceName is not null && string.Equals(source, _run.MainSourceName, StringComparison.OrdinalIgnoreCase))
        {
            row = _row;
        }
        else
        {
            row = _run.Data.TryGetSource(source, out var src)
                ? src.Single
                : throw new ReportException($"No existe la fuente de datos '{source}'. Asígnala con SetDataSource(\"{source}\", …).", null);
        }

        var value = FieldAccessor.GetValue(row, field);
        _run.NoteField(source, field, row, value);
        return value;
    }

    public object? GetParameter(string name) =>
        _run.Data.TryGetParameter(name, out var value) ? value : _run.DefaultParameterValue(name);

    public object? GetFormula(string name)
    {
        if (_formulaCache.TryGetValue(name, out var cached))
        {
            return cached;
        }

        // Evaluated with this context, so fields inside the formula resolve on this row before the
        // result is cached.
        var value = _run.EvaluateFormula(name, this);
        _formulaCache[name] = value;
        return value;
    }
}
