/*
 * Holds a table-of-contents entry record and a converter from RTF text to styled runs. Parse reads
 * the color table in a separate pass first, then scans the characters once. During the scan it
 * pushes the formatting State at each group open and pops it at the matching close. Ignored
 * destinations are skipped by remembering the depth where skipping started. Text accumulates until
 * formatting changes or a group boundary, when it becomes a TextRun. Trailing line breaks are
 * trimmed last.
 */
using System.Globalization;
using System.Text;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine;

/// <summary>
/// One entry of a generated table of contents: the nesting level, the text and the page it starts on.
/// </summary>
public sealed record TocEntry(int Level, string Name, int Page);

/// <summary>
/// Plain RTF to styled <see cref="TextRun"/>s. Only a plain RTF subset is understood: groups,
/// the <c>\colortbl</c> colors, <c>\b</c>/<c>\i</c>/<c>\ul</c>(<c>\ulnone</c>)/
/// <c>\cf</c>/<c>\fs</c>/<c>\plain</c>, <c>\par</c>/<c>\line</c>/<c>\sect</c>/<c>\page</c>
/// and the special characters; <c>\uN</c> is a UTF-16 code-unit escape and skips the
/// <c>\ucN</c> bytes that would follow it. Destinations the literal text doesn't live in
/// (font table, embedded pictures, stylesheets) are skipped.
/// </summary>
internal static class RtfText
{
    /// <summary>
    /// Matched ordinally, so a destination word is skipped only in its exact lower-case form.
    /// </summary>
    private static readonly HashSet<string> SkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "stylesheet", "info", "pict", "header", "footer", "headerl", "headerr",
        "footerl", "footerr", "object", "listtable", "listoverridetable", "rsidtbl",
        "generator", "themedata", "colorschememapping", "datastore", "latentstyles",
        "xmlnstbl", "filetbl", "revtbl", "fldinst", "bkmkstart", "bkmkend", "nonshppict"
    };

    /// <summary>Whether the text is a complete RTF document (an <c>{\rtf</c> header).</summary>
    public static bool IsRtf(string text) => text.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal);

    /// <summary>
    /// Parse the RTF into styled runs; fonts are ignored,
    /// backgrounds and alignment can't be derived from it.
    /// </summary>
    public static List<TextRun> Parse(string rtf, TextStyle baseStyle)
    {
        var runs = new List<TextRun>();
        // Index 0 stands for the default color, so \cf0 and any index outside the table give a run
        // with no color.
        var colors = new List<string?> { null };
        var stack = new Stack<State>();
        var state = new State(baseStyle.Bold, baseStyle.Italic, baseStyle.Underline, 0, null, 1);
        var text = new StringBuilder();
        // Bytes from \'hh escapes are buffered so that multi-byte sequences decode together
        // through the current encoding.
        var bytes = new List<byte>();
        var encoding = Latin1();
        // Group depth at which skipping began, or -1; everything inside that group is dropped
        // until it closes.
        var skipDepth = -1;
        var depth = 0;
        var pendingSkip = 0;

        void FlushBytes()
        {
            // Called before any literal text is appended so decoded bytes keep their place in the
            // text.
            if (bytes.Count > 0)
            {
                text.Append(encoding.GetString(bytes.ToArray()));
                bytes.Clear();
            }
        }

        void Flush()
        {
            FlushBytes();
            if (text.Length > 0)
            {
                // Ends the current run with the formatting in force; empty text produces no run.
                var color = state.Color > 0 && state.Color < colors.Count ? colors[state.Color] : null;
                runs.Add(new TextRun(text.ToString(), state.Bold, state.Italic, state.Underline, color, state.Size));
                text.Clear();
            }
        }

        void Emit(string s)
        {
            if (skipDepth >= 0) return;
            if (pendingSkip > 0)
            {
                pendingSkip--;
                return;
            }

            FlushBytes();
            text.Append(s);
        }

        // The color table is read up front and its group is then skipped by the main scan.
        ReadColorTable(rtf, colors);

        var i = 0;
        while (i < rtf.Length)
        {
            var c = rtf[i];
            switch (c)
            {
                case '{':
                    // Flushing first keeps text before the group in the old formatting; the pushed
                    // state is what '}' restores.
                    Flush();
                    stack.Push(state);
                    depth++;
                    i++;
                    // A group opening with \* is an optional destination and is skipped whole
                    // unless an outer group is already being skipped.
                    if (skipDepth < 0 && i + 1 < rtf.Length && rtf[i] == '\\' && rtf[i + 1] == '*')
                    {
                        skipDepth = depth;
                    }

                    break;
                case '}':
                    Flush();
                    // Closing the group where skipping began ends it; with an empty stack the
                    // state is left unchanged.
                    if (skipDepth == depth) skipDepth = -1;
                    depth--;
                    if (stack.Count > 0) state = stack.Pop();
                    i++;
                    break;
                // Raw line breaks are not text in RTF; only \par and the like produce newlines.
                case '\r':
                case '\n':
                    i++;
                    break;
                case '\\':
                    i++;
                    if (i >= rtf.Length) break;
                    var second = rtf[i];
                    // Escaped backslash and braces are literal characters.
                    if (second is '\\' or '{' or '}')
                    {
                        Emit(second.ToString());
                        i++;
                    }
                    else if (second == '\'')
                    {
                        // Two hex digits give one byte, which is either consumed as a pending
                        // fallback or buffered for decoding; i advances past the quote and two
                        // characters whether or not they parse.
                        if (i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                        {
                            if (skipDepth < 0)
                            {
                                if (pendingSkip > 0) pendingSkip--;
                                else bytes.Add(b);
                            }
                        }

                        i += 3;
                    }
                    else if (second == '~')
                    {
                        // Non-breaking space.
                        Emit("\u00A0");
                        i++;
                    }
                    else if (!char.IsLetter(second))
                    {
                        // Any other control symbol, such as the \* already handled at '{', is
                        // passed over with its one character.
                        i++;
                    }
                    else
                    {
                        // A control word is a run of letters, then an optional signed number;
                        // "\fs24 " gives word fs and argument 24, and the single delimiting space
                        // is consumed.
                        var wordStart = i;
                        while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                        var word = rtf[wordStart..i];
                        int? argument = null;
                        var argStart = i;
                        if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                        {
                            i++;
                            while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                            argument = int.Parse(rtf.AsSpan(argStart, i - argStart), CultureInfo.InvariantCulture);
                        }

                        if (i < rtf.Length && rtf[i] == ' ') i++;

                        // Destination words start skipping at the current depth unless an outer
                        // depth is already recorded.
                        if (SkippedDestinations.Contains(word) || word == "colortbl")
                        {
                            skipDepth = skipDepth < 0 ? depth : skipDepth;
                            break;
                        }

                        // Every other control word is ignored while skipping.
                        if (skipDepth >= 0) break;
                        switch (word)
                        {
                            case "b":
                                Flush();
                                state = state with { Bold = argument != 0 };
                                break;
                            case "i":
                                Flush();
                                state = state with { Italic = argument != 0 };
                                break;
                            case "ul":
                                Flush();
                                state = state with { Underline = argument != 0 };
                                break;
                            case "ulnone":
                                Flush();
                                state = state with { Underline = false };
                                break;
                            case "cf":
                                Flush();
                                // \cf without an argument returns to color 0.
                                state = state with { Color = argument ?? 0 };
                                break;
                            case "fs":
                                Flush();
                                // Sizes are half-points: \fs24 gives 12.0, while \fs0 or no
                                // argument clears the size.
                                state = state with { Size = argument is > 0 ? argument.Value / 2.0 : null };
                                break;
                            case "plain":
                                Flush();
                                // Style flags go back to the base style, while color and size are
                                // cleared, not taken from it.
                                state = state with
                                {
                                    Bold = baseStyle.Bold,
                                    Italic = baseStyle.Italic,
                                    Underline = baseStyle.Underline,
                                    Color = 0,
                                    Size = null,
                                };
                                break;
                            // Paragraph, line, section and page breaks all become a single
                            // newline.
                            case "par" or "line" or "sect" or "page":
                                Emit("\n");
                                break;
                            case "tab":
                                Emit("    ");
                                break;
                            case "emdash":
                                Emit("—");
                                break;
                            case "endash":
                                Emit("–");
                                break;
                            case "bullet":
                                Emit("•");
                                break;
                            case "lquote":
                                Emit("‘");
                                break;
                            case "rquote":
                                Emit("’");
                                break;
                            case "ldblquote":
                                Emit("“");
                                break;
                            case "rdblquote":
                                Emit("”");
                                break;
                            case "uc":
                                state = state with { UnicodeSkip = Math.Max(0, argument ?? 1) };
                                break;
                            case "u" when argument is not null:
                                FlushBytes();
                                // Negative arguments are signed 16-bit values, so -3 becomes
                                // 65533; the character goes straight into the text and then arms
                                // the fallback skip.
                                text.Append((char)(argument.Value < 0 ? argument.Value + 65536 : argument.Value));
                                pendingSkip = state.UnicodeSkip;
                                break;
                            case "ansicpg":
                                // Changes how later \'hh bytes are decoded.
                                if (argument is { } codePage) encoding = CodePage(codePage);
                                break;
                        }
                    }

                    break;
                default:
                    // Any other character is literal text.
                    Emit(c.ToString());
                    i++;
                    break;
            }
        }

        Flush();

        // A closing "\par" leaves a dangling line break at the end; drop it.
        while (runs.Count > 0 && runs[^1].Text.EndsWith('\n'))
        {
            // Runs made only of newlines are removed entirely and the loop moves to the previous
            // run; e.g. runs "Hi" and "\n" leave just "Hi".
            var last = runs[^1];
            var trimmed = last.Text.TrimEnd('\n');
            runs.RemoveAt(runs.Count - 1);
            if (trimmed.Length > 0) runs.Add(last with { Text = trimmed });
        }

        return runs;
    }

    private static void ReadColorTable(string rtf, List<string?> colors)
    {
        // Only the text between the first "{\colortbl" and the next '}' is read.
        var start = rtf.IndexOf("{\\colortbl", StringComparison.Ordinal);
        if (start < 0) return;
        var end = rtf.IndexOf('}', start);
        if (end < 0) return;
        // "{\colortbl;\red255\green0\blue0;}" splits into "", the red entry and "", and dropping
        // the last piece gives null and "#FF0000", so \cf1 is red.
        var entries = rtf[(start + "{\\colortbl".Length)..end].Split(';');
        // The initial null is cleared because the table's own first entry supplies index 0.
        colors.Clear();
        foreach (var entry in entries.Take(entries.Length - 1))
        {
            int? r = null, g = null, b = null;
            foreach (var component in entry.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = component.Trim();
                if (trimmed.StartsWith("red", StringComparison.Ordinal) && int.TryParse(trimmed[3..], out var rv)) r = rv;
                else if (trimmed.StartsWith("green", StringComparison.Ordinal) && int.TryParse(trimmed[5..], out var gv)) g = gv;
                else if (trimmed.StartsWith("blue", StringComparison.Ordinal) && int.TryParse(trimmed[4..], out var bv)) b = bv;
            }

            // Missing components count as 0; an entry with none of them is the default color,
            // null.
            colors.Add(r is null && g is null && b is null ? null : $"#{r ?? 0:X2}{g ?? 0:X2}{b ?? 0:X2}");
        }

        // Keeps index 0 valid when the table has no entries.
        if (colors.Count == 0) colors.Add(null);
    }

    /// <summary>
    /// Default decoding for hex bytes until \ansicpg names another code page.
    /// </summary>
    private static Encoding Latin1() => Encoding.Latin1;

    private static Encoding CodePage(int codePage)
    {
        try
        {
            // Code page 1252 is served by Latin1; an unknown or unavailable code page also falls
            // back to Latin1.
            return codePage == 1252 ? Encoding.Latin1 : Encoding.GetEncoding(codePage);
        }
        catch (ArgumentException)
        {
            return Encoding.Latin1;
        }
        catch (NotSupportedException)
        {
            return Encoding.Latin1;
        }
    }

    /// <summary>
    /// Immutable, so each with-expression makes a new value and the stack keeps untouched
    /// snapshots; Size is in points and null means the base size.
    /// </summary>
    private sealed record State(bool Bold, bool Italic, bool Underline, int Color, double? Size, int UnicodeSkip);
}
