// File: src/Dravonix.Reports.Engine/HtmlText.cs
using System.Globalization;
using System.Net;
using System.Text;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

/// <summary>Subconjunto HTML del cuadro de texto de informe: negrita, cursiva, subrayado, saltos de
/// línea y colorido/tamaño inline.</summary>
internal static class HtmlText
{
    /// <summary>
    /// Holds the formatting in effect. Because it is a record, `with` produces modified copies, so
    /// snapshots on the stack stay unchanged.
    /// </summary>
    private sealed record State(bool Bold, bool Italic, bool Underline, string? Color, double? Size);

    /// <summary>
    /// Parses in a single pass. Text collects in a buffer, and each tag flushes that buffer as a
    /// run carrying the current state before the state changes. A null Color or Size means the base
    /// style applies.
    /// </summary>
    public static List<TextRun> Parse(string html, TextStyle baseStyle)
    {
        var runs = new List<TextRun>();
        var stack = new Stack<(string Tag, State State)>();
        var state = new State(baseStyle.Bold, baseStyle.Italic, baseStyle.Underline, null, null);
        var text = new StringBuilder();

        // Entities are decoded only when text is flushed, so "&amp;" becomes "&" inside the run.
        void Flush()
        {
            if (text.Length == 0) return;
            runs.Add(new TextRun(WebUtility.HtmlDecode(text.ToString()), state.Bold, state.Italic,
                state.Underline, state.Color, state.Size));
            text.Clear();
        }
        // Adds a break only if the last run does not already end in one, so "</p><p>" yields a
        // single newline and a leading block tag adds none.
        void NewLine()
        {
            Flush();
            if (runs.Count > 0 && !runs[^1].Text.EndsWith('\n'))
                runs.Add(new TextRun("\n", state.Bold, state.Italic, state.Underline, state.Color, state.Size));
        }

        for (int i = 0; i < html.Length;)
        {
            char c = html[i];
            if (c != '<')
            {
                // Runs of whitespace collapse to one space, as in HTML.
                if (char.IsWhiteSpace(c))
                {
                    if (text.Length == 0 || text[^1] != ' ') text.Append(' ');
                }
                else text.Append(c);
                i++;
                continue;
            }
            int close = html.IndexOf('>', i);
            // A '<' with no closing '>' is kept as literal text along with everything after it.
            if (close < 0) { text.Append(html, i, html.Length - i); break; }
            string tag = html[(i + 1)..close].Trim();
            i = close + 1;
            bool closing = tag.StartsWith('/');
            // Takes the letters and digits after an optional slash: "span style=…" gives "span"
            // and "br/" gives "br".
            string name = new(tag.TrimStart('/').TakeWhile(char.IsLetterOrDigit).ToArray());
            name = name.ToLowerInvariant();
            // Every br form always adds a newline, unlike block tags, which go through NewLine.
            if (name == "br") { Flush(); runs.Add(new TextRun("\n", state.Bold, state.Italic, state.Underline, state.Color, state.Size)); continue; }
            // Block tags request a line break both when they open and when they close.
            if (name is "p" or "div" or "li" or "tr" or "h1" or "h2" or "h3") NewLine();
            if (closing)
            {
                Flush();
                // Pops entries until the matching tag, restoring the state saved when it opened.
                // In "<b><i>x</b>", both i and b are closed. An unmatched closing tag empties the
                // stack and leaves the state as it was before the oldest open tag.
                while (stack.Count > 0)
                {
                    var (popped, old) = stack.Pop();
                    state = old;
                    if (popped == name) break;
                }
            }
            else if (!tag.EndsWith('/'))
            {
                Flush();
                // Unknown tags are pushed too, so their closing tags still find a match.
                stack.Push((name, state));
                if (name == "li") text.Append("• ");
                state = name switch
                {
                    "strong" or "h1" or "h2" or "h3" or "th" or "b" => state with { Bold = true, Size = name switch { "h1" => 16, "h2" => 13, "h3" => 11, _ => state.Size } },
                    "em" or "i" => state with { Italic = true },
                    "u" => state with { Underline = true },
                    "font" => Font(tag, state),
                    "span" or "div" or "p" => Css(Attribute(tag, "style"), state),
                    _ => state,
                };
            }
        }
        Flush();
        while (runs.Count > 0 && runs[^1].Text == "\n") runs.RemoveAt(runs.Count - 1);
        return runs;
    }

    private static State Font(string tag, State state)
    {
        if (Attribute(tag, "color") is { } color) state = state with { Color = Color(color) ?? state.Color };
        // HTML sizes are clamped to 1..7 and mapped to points: "9" becomes 7, which is 36pt, and
        // "0" becomes 1, which is 7.5pt. A non-numeric size is ignored.
        if (Attribute(tag, "size") is { } size && int.TryParse(size, out int htmlSize))
            state = state with
            {
                Size = Math.Clamp(htmlSize, 1, 7) switch { 1 => 7.5, 2 => 10, 3 => 12, 4 => 13.5, 5 => 18, 6 => 24, _ => 36 },
            };
        return state;
    }

    private static State Css(string? style, State state)
    {
        if (style is null) return state;
        // Declarations are split at ';', and properties and values are compared in lowercase.
        // Unknown properties are ignored.
        foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = declaration.IndexOf(':');
            if (colon < 0) continue;
            string property = declaration[..colon].Trim().ToLowerInvariant();
            string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();
            state = property switch
            {
                "color" => state with { Color = Color(value) ?? state.Color },
                "font-weight" => state with { Bold = value is "bold" or "bolder" or "600" or "700" or "800" or "900" },
                "font-style" => state with { Italic = value is "italic" or "oblique" },
                "text-decoration" => state with { Underline = value.Contains("underline", StringComparison.Ordinal) },
                "font-size" when value.EndsWith("pt", StringComparison.Ordinal)
                    && double.TryParse(value[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double pt)
                    => state with { Size = pt },
                "font-size" when value.EndsWith("px", StringComparison.Ordinal)
                    && double.TryParse(value[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double px)
                    => state with { Size = px * 0.75 },
                _ => state,
            };
        }
        return state;
    }

    private static string? Attribute(string tag, string name)
    {
        // The search ignores case. A quoted value ends at the matching quote, or at the end of the
        // tag if that quote never closes. An unquoted value ends at a space or '/'.
        int i = tag.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        int start = i + name.Length + 1;
        if (start >= tag.Length) return null;
        char quote = tag[start];
        if (quote is '"' or '\'')
        {
            int end = tag.IndexOf(quote, start + 1);
            return end < 0 ? tag[(start + 1)..] : tag[(start + 1)..end];
        }
        int stop = tag.IndexOfAny([' ', '/'], start);
        return stop < 0 ? tag[start..] : tag[start..stop];
    }

    private static string? Color(string value)
    {
        value = value.Trim();
        // The three-digit form doubles each digit, so "#1a3" becomes "#11aa33".
        if (value.StartsWith('#') && value.Length is 4 or 7)
            return value.Length == 4 ? $"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}" : value.ToUpperInvariant();
        if (value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
        {
            // Each component is clamped to 0..255, and an unparseable component becomes 0.
            // "rgb(300, 10, x)" gives "#FF0A00". Fewer than three parts returns null.
            int[] parts = [.. value[4..].TrimEnd(')').Split(',').Select(p => int.TryParse(p.Trim(), out int v) ? Math.Clamp(v, 0, 255) : 0)];
            if (parts.Length < 3) return null;
            return $"#{parts[0]:X2}{parts[1]:X2}{parts[2]:X2}";
        }
        // Unknown names return null, so callers keep the previous color.
        return value.ToLowerInvariant() switch
        {
            "black" => "#000000", "white" => "#FFFFFF", "red" => "#FF0000", "green" => "#008000",
            "blue" => "#0000FF", "navy" => "#000080", "maroon" => "#800000", "gray" or "grey" => "#808080",
            "orange" => "#FFA500", "purple" => "#800080", "teal" => "#008080",
            _ => null,
        };
    }
}
