/*
 * Converts loosely typed report values into display text, decimals and booleans. Each public
 * converter first passes its input through Normalize, which folds integer, floating-point, date,
 * char, enum, JSON and list inputs into a few shapes, so each converter's switch only has to
 * handle those. Text and number formatting use the culture passed in, or else DefaultCulture,
 * which is resolved once. ToBool reads the "No" that ToText writes for false back as false, so the
 * two round-trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Dravonix.Reports.Expressions;

public static class ValueFormatter
{
    /// <summary>
    /// GetCultureInfo throws when the culture is unavailable, so both failure paths fall back to
    /// invariant formatting.
    /// </summary>
    private static CultureInfo ResolveDefaultCulture()
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo("es-SV");
            return culture.Name.Length == 0 ? CultureInfo.InvariantCulture : culture;
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>
    /// Resolved once, when the class is first used; every call made without a culture shares it.
    /// </summary>
    public static CultureInfo DefaultCulture { get; } = ResolveDefaultCulture();

    public static string ToText(object? value, string? format = null, CultureInfo? culture = null)
    {
        culture ??= DefaultCulture;
        // Normalizing first limits the switch to decimal, string, bool, DateTime, lists and
        // leftovers.
        value = Normalize(value);
        // Without a format, whole decimals print with no fraction and other decimals with two to
        // four places: under the invariant culture, 1234 gives "1,234" and 1234.5 gives
        // "1,234.50". Dates at midnight omit the time. Lists and ranges format each item
        // recursively with the same format and culture.
        return value switch
        {
            null => string.Empty,
            string text => text,
            bool flag => flag ? "Sí" : "No",
            List<object?> list => string.Join(", ", list.Select(item => ToText(item, format, culture))),
            RangeValue range => $"{ToText(range.From, format, culture)} - {ToText(range.To, format, culture)}".Trim(' ', '-'),
            decimal number => (!string.IsNullOrEmpty(format) ? number.ToString(format, culture) : (number == decimal.Truncate(number) ? number.ToString("#,##0", culture) : number.ToString("#,##0.00##", culture))),
            DateTime date => string.IsNullOrEmpty(format)
                ? (date.TimeOfDay == TimeSpan.Zero ? date.ToString("dd/MM/yyyy", culture) : date.ToString("dd/MM/yyyy HH:mm", culture))
                : date.ToString(format, culture),
            IFormattable formattable => formattable.ToString(format, culture),
            _ => Convert.ToString(value, culture) ?? string.Empty
        };
    }

    /// <summary>
    /// Collapses raw values into the few shapes that the other converters switch on.
    /// </summary>
    public static object? Normalize(object? value) => value switch
    {
        null or DBNull => null,
        decimal or string or bool or DateTime => value,
        int i => (decimal)i,
        long l => (decimal)l,
        short s => (decimal)s,
        byte b => (decimal)b,
        uint u => (decimal)u,
        ulong u => (decimal)u,
        ushort s => (decimal)s,
        sbyte b => (decimal)b,
        double d => double.IsFinite(d) ? (decimal)d : null,
        float f => float.IsFinite(f) ? (decimal)f : null,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset date => date.DateTime,
        char c => c.ToString(),
        Enum e => e.ToString(),
        JsonElement element => FromJson(element),
        List<object?> => value,
        byte[] => value,
        System.Collections.IList list => list.Cast<object?>().Select(Normalize).ToList(),
        _ => value
    };

    /// <summary>
    /// Text is parsed with the given culture first, and with the invariant culture only if that
    /// fails. Null becomes 0, and any other unparseable value throws InvalidCastException.
    /// </summary>
    public static decimal ToDecimal(object? value, CultureInfo culture)
    {
        value = Normalize(value);
        return value switch
        {
            decimal number => number,
            bool flag => flag ? 1 : 0,
            string text when decimal.TryParse(text, NumberStyles.Number, culture, out var parsed) => parsed,
            string text when decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            null => 0,
            _ => throw new InvalidCastException($"No se puede convertir '{value}' a número.")
        };
    }

    /// <summary>
    /// Matched ignoring case, so "NO" and "False" also count as false.
    /// </summary>
    private static readonly HashSet<string> FalseTexts = new(["false", "no", "falso"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Empty text and "0" are false. Any non-null value of another shape, such as a DateTime or a
    /// list, is true.
    /// </summary>
    public static bool ToBool(object? value)
    {
        value = Normalize(value);
        return value switch
        {
            bool flag => flag,
            decimal number => number != 0,
            // "No" and "Falso" are false too, so the text ToText gives a false value reads back as false.
            string text => text.Length > 0 && text != "0" && !FalseTexts.Contains(text),
            null => false,
            _ => true
        };
    }

    /// <summary>
    /// Strings that parse as dates become DateTime. Numbers that do not fit in decimal are read
    /// through double instead. Arrays and objects are kept as their raw JSON text.
    /// </summary>
    private static object? FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.TryGetDateTime(out var date) ? date : e.GetString(),
        JsonValueKind.Number => e.TryGetDecimal(out var number) ? number : (decimal)e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => e.GetRawText()
    };
}
