using System.Globalization;

namespace Dravonix.Reports.Expressions;

public static partial class Functions
{
    /// <summary>IsDate(x): a date, or text that reads as one in the report culture or the
    /// invariant one. Null and anything else give False.</summary>
    private static object? IsDate(IReadOnlyList<object?> a, CultureInfo c, DateTime now) => ParseDate(a[0], c) is not null;

    /// <summary>IsDateTime(x): the same test; a date with or without its time of day.</summary>
    private static object? IsDateTime(IReadOnlyList<object?> a, CultureInfo c, DateTime now) => IsDate(a, c, now);
}
