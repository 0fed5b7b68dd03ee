/*
 * Resolves a dotted path one segment at a time, picking the lookup from the runtime type of the
 * object reached so far: columns for data rows, keys for dictionaries, properties for JSON
 * objects, and public instance properties otherwise. Each segment's result becomes the target of
 * the next, so mixed graphs such as a dictionary holding a JSON object can be walked. Reflected
 * properties go into one shared thread-safe cache.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text.Json;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Resolves dotted field paths over the objects a report can be populated with: dictionaries, DataRows, DataRowViews,
/// POCOs and JSON. Property resolution is cached so hot loops don't pay reflection on every hit.
/// </summary>
public static class FieldAccessor
{
    /// <summary>
    /// Keyed by type and the name as requested, so differently cased spellings get separate
    /// entries; misses are cached as null, so a missing property is reflected once per type and
    /// spelling.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = [];

    /// <summary>Returns the value at <paramref name="path"/>, or <c>null</c> when absent.</summary>
    public static object? GetValue(object target, string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        object? current = target;
        // Empty segments are dropped and the rest trimmed, so " a..b " resolves like "a.b"; an
        // empty path yields no segments and returns the target itself.
        foreach (string segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A missing member anywhere along the path ends the walk with null rather than
            // throwing.
            if (current is null)
                return null;

            current = GetMember(current, segment);
        }

        // Database nulls become null only for the final value.
        return current is DBNull ? null : current;
    }

    /// <summary>Whether the target exposes a top-level member with the given name — used to resolve bare (ambiguous) field references.</summary>
    public static bool HasMember(object target, string name) => target switch
    {
        DataRow row => row.Table.Columns.Contains(name),
        DataRowView view => view.Row.Table.Columns.Contains(name),
        IDictionary<string, object?> dict => dict.Keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)),
        IDictionary legacy => legacy.Keys.Cast<object?>().Any(k => string.Equals(k?.ToString(), name, StringComparison.OrdinalIgnoreCase)),
        JsonElement json when json.ValueKind == JsonValueKind.Object => TryGetJsonProperty(json, name, out _),
        _ => FindProperty(target.GetType(), name) is not null,
    };

    private static object? GetMember(object target, string name)
    {
        switch (target)
        {
            case DataRow row:
                return row.Table.Columns.Contains(name) ? row[name] : null;
            case DataRowView view: // resolve over the row the view points at
                return view.Row.Table.Columns.Contains(name) ? view.Row[name] : null;
            // Generic dictionaries match here before the non-generic case; an exact key lookup
            // runs before the case-insensitive scan, which returns the first match in enumeration
            // order.
            case IDictionary<string, object?> dict:
                if (dict.TryGetValue(name, out object? value))
                    return value;

                foreach (KeyValuePair<string, object?> pair in dict)
                    if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                        return pair.Value;

                return null;
            // Keys are compared through their string form, so a null key never matches.
            case IDictionary legacy:
                foreach (DictionaryEntry entry in legacy)
                    if (string.Equals(entry.Key?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                        return entry.Value;

                return null;
            // The element itself is returned, so the next segment keeps resolving inside the JSON.
            case JsonElement json when json.ValueKind == JsonValueKind.Object && TryGetJsonProperty(json, name, out JsonElement element):
                return element;
            // Arrays, scalars and objects lacking the name stop here instead of falling through to
            // reflection over JsonElement's own properties.
            case JsonElement:
                return null;
            default:
                PropertyInfo? property = FindProperty(target.GetType(), name);
                return property?.GetValue(target);
        }
    }

    private static PropertyInfo? FindProperty(Type type, string name) =>
        Properties.GetOrAdd((type, name), static key => key.Item1.GetProperty(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase));

    private static bool TryGetJsonProperty(JsonElement json, string name, out JsonElement value)
    {
        // A direct exact lookup first; the case-insensitive scan runs only on a miss and takes the
        // first property in document order.
        if (json.TryGetProperty(name, out value))
            return true;

        foreach (JsonProperty property in json.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }

        value = default;
        return false;
    }
}
