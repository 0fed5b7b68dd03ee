/*
 * Folds values into one cell's figures: a numeric sum, a count of non-null values, a
 * case-insensitive set of distinct texts, and the smallest and largest value. Value then reads
 * whichever figure a summary kind asks for.
 */
using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Acumula un resumen (<see cref="RunningSummary"/>) paso a paso.
/// </summary>
internal sealed class Accumulator
{
    private decimal _sum;
    private int _count;
    private readonly HashSet<string> _distinct = new(StringComparer.OrdinalIgnoreCase);
    private object? _min;
    private object? _max;

    public void Add(object? value, CultureInfo culture)
    {
        value = ValueFormatter.Normalize(value);
        if (value is null)
        {
            return;
        }
        _count++;
        // Every non-null value is counted, but only numeric ones are summed, so text can pull the
        // Average down: a sum of 30 over a count of 3 gives 10.
        if (value is decimal or bool
            || (value is string s && decimal.TryParse(s, NumberStyles.Number, culture, out _)))
        {
            _sum += ValueFormatter.ToDecimal(value, culture);
        }
        // Keys are stored by invariant text and compared ignoring case, so "abc" and "ABC" count
        // as one distinct value.
        _distinct.Add(ValueFormatter.ToText(value, null, CultureInfo.InvariantCulture));
        if (_min is null || Evaluator.Compare(value, _min, culture) < 0)
        {
            _min = value;
        }
        if (_max is null || Evaluator.Compare(value, _max, culture) > 0)
        {
            _max = value;
        }
    }

    public object? Value(RunningSummary summary) => summary switch
    {
        RunningSummary.Sum => _sum,
        RunningSummary.Count => (decimal)_count,
        RunningSummary.DistinctCount => (decimal)_distinct.Count,
        RunningSummary.Average => _count == 0 ? null : _sum / _count,
        RunningSummary.Max => _max,
        RunningSummary.Min => _min,
        _ => null,
    };
}
