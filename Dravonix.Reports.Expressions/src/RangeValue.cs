using System.Globalization;

namespace Dravonix.Reports.Expressions;

/// <summary>
/// A range — the low value, the high value, and whether each bound includes
/// itself — kept as a value in its own right.
/// Either bound may be omitted, for a range that is open on one side.
/// </summary>
public sealed record RangeValue(object? From, object? To, bool IncludeFrom = true, bool IncludeTo = true)
{
    public bool Contains(object? value, CultureInfo culture)
    {
        // A null value is never inside, even when both bounds are omitted.
        if (ValueFormatter.Normalize(value) is null) return false;

        // An omitted bound leaves that side open. An equal value passes only if that bound
        // includes itself.
        if (From is not null)
        {
            int c = Evaluator.Compare(value, From, culture);
            if (c < 0 || (c == 0 && !IncludeFrom)) return false;
        }

        if (To is not null)
        {
            int c = Evaluator.Compare(value, To, culture);
            if (c > 0 || (c == 0 && !IncludeTo)) return false;
        }
        return true;
    }
}
