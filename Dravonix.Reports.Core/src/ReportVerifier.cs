using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dravonix.Reports.Core;

/// <summary>A problem found when checking a report against its source — a field the report
/// uses that its source doesn't declare, with the declared field it looks like.</summary>
/// <param name="Source">The source the field belongs to.</param>
/// <param name="Field">The field the report references.</param>
/// <param name="Uses">How many times the report references it.</param>
/// <param name="Suggestion">The declared field it most likely refers to, when one is close.</param>
public sealed record VerifyIssue(string Source, string Field, int Uses, string? Suggestion);

/// <summary>
/// Checks which fields a report references against the fields its sources declare, and renames a
/// field through the whole report so a field that changed name doesn't leave stale references.
/// </summary>
public static partial class ReportVerifier
{
    /// <summary>"{Empleados.Nombre_Completo}" — a reference inside braces. The name part is a word
    /// (letters, digits, underscore, accented letters); the rest of the braces is the expression.</summary>
    [GeneratedRegex(@"\{\s*([A-Za-zÀ-ɏ_][\wÀ-ɏ]*)\.([^{}\r\n]+?)\s*\}")]
    private static partial Regex BracedReference();

    /// <summary>A bare data-binding value such as "Empleados.Salario" — what a data field's Source is.</summary>
    [GeneratedRegex(@"^([A-Za-zÀ-ɏ_][\wÀ-ɏ]*)\.([\wÀ-ɏ ]+)$")]
    private static partial Regex PlainReference();

    /// <summary>Every data source the report draws from, its sub-reports' included.</summary>
    public static IReadOnlyList<string> SourceNames(ReportDocument document)
    {
        // Names are kept in first-seen spelling. A sub-report source that matches one already
        // listed, in any casing, isn't added again.
        List<string> names = [];
        void Collect(ReportDocument doc)
        {
            names.AddRange(doc.DataSources.Select(s => s.Name)
                .Where(n => !names.Contains(n, StringComparer.OrdinalIgnoreCase)));
            foreach (var sub in doc.Bands.SelectMany(b => b.Controls).OfType<SubreportControl>())
                Collect(sub.Report);                           // a nested report can use every source too
        }
        Collect(document);
        return names;
    }

    /// <summary>
    /// The fields the report uses, keyed "Source.Field" and counted: every occurrence of a source
    /// name followed by a field, in any expression, any data binding and any formula. Pairs where
    /// the field isn't exactly a source's field are kept too — <see cref="Verify"/> compares them,
    /// so a reference that looks right but spells the field wrongly still shows up.
    /// </summary>
    public static IReadOnlyDictionary<string, int> UsedFields(ReportDocument document)
    {
        IReadOnlyList<string> sources = SourceNames(document);
        // Keys ignore case, so "Empleados.Salario" and "Empleados.SALARIO" add to one count under
        // whichever spelling came first.
        Dictionary<string, int> used = new(StringComparer.OrdinalIgnoreCase);
        void Count(string value)
        {
            foreach ((string source, string field) in References(value, sources))
            {
                string pair = $"{source}.{field}";
                used[pair] = used.GetValueOrDefault(pair) + 1;
            }
        }
        // Serializing and walking the JSON reaches every string property without naming each one.
        // The visitor returns every value unchanged, so Walk writes nothing back.
        Walk(JsonNode.Parse(OrptSerializer.Serialize(document))!, value => { Count(value); return value; });
        return used;
    }

    /// <summary>
    /// The report's field references that the declared fields don't back: a field its source
    /// doesn't declare. A reference whose source isn't in the schema is not flagged.
    /// </summary>
    public static IReadOnlyList<VerifyIssue> Verify(
        ReportDocument document,
        IReadOnlyDictionary<string, IReadOnlyList<string>> schema)
    {
        List<VerifyIssue> issues = [];
        // Sorting by key keeps the issues in a stable order, whatever order the report holds them
        // in.
        foreach ((string used, int uses) in UsedFields(document).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The source part is a single word and can't hold a dot, so the first dot is the
            // split: "Empleados.Dir.Calle" → "Empleados" and "Dir.Calle".
            int dot = used.IndexOf('.');
            string source = used[..dot], field = used[(dot + 1)..];
            // A missing source gives the default pair, whose Value is null.
            var known = schema.FirstOrDefault(p => string.Equals(p.Key, source, StringComparison.OrdinalIgnoreCase)).Value;
            if (known is null) continue;                        // the source isn't in the schema
            if (known.Contains(field, StringComparer.OrdinalIgnoreCase)) continue;
            // Suggestion stays null when no declared field is within Closest's threshold.
            issues.Add(new VerifyIssue(source, field, uses, Closest(field, known)));
        }
        return issues;
    }

    /// <summary>
    /// The report (.orpt) with the field <c>Source.OldField</c> renamed to <c>Source.NewField</c>:
    /// every expression, data binding and Total formula, whatever its wrapping text. The source part
    /// isn't touched.
    /// </summary>
    public static string RenameField(string orptJson, string source, string oldField, string newField)
    {
        JsonNode root = JsonNode.Parse(orptJson)!;
        string oldRef = source + "." + oldField, newRef = source + "." + newField;
        Walk(root, value =>
        {
            // A bare value must be the whole string, surrounding spaces aside. It comes back as
            // newRef without them.
            if (string.Equals(value.Trim(), oldRef, StringComparison.OrdinalIgnoreCase))   // a bare data-binding value
                return newRef;
            // The source is written as passed in, so "{empleados.Old}" becomes "{Empleados.New}"
            // when called with "Empleados". Spaces inside the braces go.
            return BracedReference().Replace(value, m =>    // "{Source.Old [:format]}" → "{Source.New[:format]}"
                string.Equals(m.Groups[1].Value, source, StringComparison.OrdinalIgnoreCase)
                && string.Equals(FieldPart(m.Groups[2].Value), oldField, StringComparison.OrdinalIgnoreCase)
                    ? "{" + newRef + Suffix(m.Groups[2].Value) + "}" : m.Value);
        });
        // The output is re-serialized indented, so the input's layout and spacing aren't kept.
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The field a reference names, tidied: "Amount : #,##0.00" → "Amount".</summary>
    private static string FieldPart(string text)
    {
        string value = text.Trim();
        // Everything from the first colon on is format, so a field name can't contain a colon.
        int colon = value.IndexOf(':');
        return (colon < 0 ? value : value[..colon]).Trim();
    }

    /// <summary>Every field reference in a string: braced references that name a known source, and a
    /// bare value that is a source reference.</summary>
    private static IEnumerable<(string Source, string Field)> References(string value, IReadOnlyList<string> sources)
    {
        foreach (Match m in BracedReference().Matches(value))
        {
            // A braced "Name.x" whose Name isn't a source is not counted.
            if (!sources.Contains(m.Groups[1].Value, StringComparer.OrdinalIgnoreCase)) continue;
            // The source is reported in its declared spelling, not the one typed in the reference.
            yield return (sources.First(s => string.Equals(s, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)),
                FieldPart(m.Groups[2].Value));
        }
        // A bare reference must be the whole trimmed string, and its field part may hold spaces
        // ("Empleados.Nombre Completo"). A string with braces never matches here.
        Match plain = PlainReference().Match(value.Trim());
        if (plain.Success && sources.Contains(plain.Groups[1].Value, StringComparer.OrdinalIgnoreCase))
            yield return (sources.First(s => string.Equals(s, plain.Groups[1].Value, StringComparison.OrdinalIgnoreCase)),
                plain.Groups[2].Value.Trim());
    }

    /// <summary>Every JSON string under a node, passed through <paramref name="visit"/> and replaced in
    /// place when it changes. An object member whose name is in <see cref="Skipped"/> is never entered.</summary>
    private static void Walk(JsonNode node, Func<string, string> visit)
    {
        switch (node)
        {
            case JsonObject obj:
                // The members are snapshotted because obj[key] is reassigned inside the loop.
                foreach (var (key, child) in obj.ToList())
                {
                    if (Skipped.Contains(key)) continue;
                    // A JSON null child fails this test and falls to Walk, which matches no case
                    // and does nothing. Numbers and booleans end the same way.
                    if (child is JsonValue { } v && v.TryGetValue<string>(out string? text))
                    {
                        string next = visit(text);
                        // Only a changed value is written back, so a visitor that returns its
                        // input leaves the tree as it was.
                        if (!ReferenceEquals(next, text) && next != text)
                            obj[key] = next;
                    }
                    else Walk(child!, visit);
                }
                break;
            case JsonArray list:
                // Items have no member name, so Skipped is checked only on objects inside them.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is JsonValue { } v && v.TryGetValue<string>(out string? text))
                    {
                        string next = visit(text);
                        if (next != text) list[i] = next;
                    }
                    else Walk(list[i]!, visit);
                }
                break;
        }
    }

    /// <summary>What of a reference follows the field name: its format spec — ": #,##0.00" or "".</summary>
    private static string Suffix(string text)
    {
        string value = text.Trim();
        int colon = value.IndexOf(':');
        // The colon is kept with whatever follows: "Monto : N2" → ": N2", so the rewrite gives
        // "{Empleados.Importe: N2}".
        return colon < 0 ? string.Empty : value[colon..];
    }

    /// <summary>The declared field a referenced one most likely refers to, or null if none is close.</summary>
    private static string? Closest(string field, IReadOnlyList<string> columns)
    {
        // Case and punctuation don't count: "Nombre_Completo" → "nombrecompleto".
        string Plain(string s) => new([.. s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);
        string wanted = Plain(field);
        string? best = null;
        int bestDistance = int.MaxValue;
        foreach (string column in columns)
        {
            string name = Plain(column);
            // One name containing the other scores 1, ahead of any larger edit distance. An empty
            // column name never takes this shortcut.
            int distance = name.Length > 0 && (name.Contains(wanted, StringComparison.Ordinal) || wanted.Contains(name, StringComparison.Ordinal))
                ? 1 : Levenshtein(wanted, name);
            // Strict < keeps the first column on a tie.
            if (distance < bestDistance) { bestDistance = distance; best = column; }
        }
        // The threshold grows with the name: 2 for up to 8 characters, 4 for 12. "Salaro" against
        // "salario" is distance 1, so it is suggested.
        return best is not null && bestDistance <= Math.Max(2, wanted.Length / 3) ? best : null;
    }

    /// <summary>Edit distance between two strings.</summary>
    private static int Levenshtein(string a, string b)
    {
        // Two rolling rows take the place of a full matrix, so memory grows only with b.
        int[] previous = new int[b.Length + 1], current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        // After the last swap the final row sits in previous. With a empty the result is b.Length.
        return previous[b.Length];
    }

    /// <summary>Branch names that are data or binary content, never report references.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
        { "SavedData", "Query", "Values", "Fields" };
}
