using System.Collections.Generic;
using System.Globalization;

namespace Dravonix.Reports.Expressions;

/// <summary>What the evaluator needs from its host (the report engine).</summary>
public interface IEvaluationContext
{
    /// <summary>Current value of a database (or group) field.</summary>
    object? GetField(string source, string field);

    /// <summary>Current value of a report parameter.</summary>
    object? GetParameter(string name);

    /// <summary>Value of a named formula, evaluated in the current context.</summary>
    object? GetFormula(string name);

    /// <summary>Rows of the detail records currently being aggregated over
    /// (for Sum/Count/…).</summary>
    IEnumerable<IEvaluationContext> AggregateScope { get; }

    /// <summary>A special field such as PageNumber or TotalPageCount. Returns
    /// false when the name is not a special field.</summary>
    bool TryGetSpecial(string name, out object? value)
    {
        // Default reports no special fields, so every name is treated as an ordinary one.
        value = null;
        return false;
    }

    CultureInfo Culture { get; }

    /// <summary>The next record, or null when there is none.</summary>
    IEvaluationContext? Next => null;

    /// <summary>The previous record, or null when there is none.</summary>
    IEvaluationContext? Previous => null;

    System.DateTime Now { get; }

    /// <summary>Call a user-defined function. Returns false when no function
    /// has this name, so the evaluator can fall back to its own built-ins.</summary>
    bool TryCallFunction(string name, IReadOnlyList<object?> arguments, out object? result)
    {
        // Default knows no user functions, so every call falls back to the evaluator's built-ins.
        result = null;
        return false;
    }

    /// <summary>A running total's current value.</summary>
    bool TryGetRunningTotal(string name, out object? value)
    {
        // Default knows no running totals, so every lookup reports false.
        value = null;
        return false;
    }

    /// <summary>Declared variables of the given scope.</summary>
    IDictionary<string, object?>? GetVariables(VariableScope scope) => null;

    /// <summary>Detail records within the group identified by the given field.</summary>
    IEnumerable<IEvaluationContext>? GroupScope(string source, string field) => null;

    /// <summary>The report scope: every detail record of the report.</summary>
    IEnumerable<IEvaluationContext>? ReportScope => null;
}
