/*
 * Lays out text with SkiaSharp paints in units scaled by unitsPerMm. CreatePaint turns a style
 * into a paint and synthesizes bold or italic when the resolved typeface lacks them. LayoutRich
 * wraps styled runs word by word into positioned pieces and returns one paint per run, which the
 * caller must dispose. WrapLines splits plain text into paragraphs, narrows the first line for the
 * indent, and flags the first and last lines, delegating the breaking to Wrap. Wrap packs
 * space-separated words greedily and cuts any word that is too long by characters.
 */
using System.Text.RegularExpressions;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;
using SkiaSharp;

namespace Dravonix.Reports.Rendering;

internal static class TextLayout
{
    public static SKPaint CreatePaint(TextStyle style, float unitsPerMm)
    {
        var typeface = FontResolver.Resolve(style.FontFamily, style.Bold, style.Italic);
        return new SKPaint
        {
            Typeface = typeface,
            TextSize = (float)(Units.PointsToMm(style.FontSizePt) * unitsPerMm),
            IsAntialias = true,
            SubpixelText = true,
            Color = SkiaColors.Parse(style.Color, SKColors.Black),
            FakeBoldText = style.Bold && !typeface.IsBold,
            TextSkewX = style.Italic && !typeface.IsItalic ? -0.25f : 0
        };
    }

    /// <summary>
    /// Text keeps its trailing whitespace, Run indexes both runs and paints, and X is the offset
    /// from the line start.
    /// </summary>
    public readonly record struct RichPiece(string Text, int Run, float X);
    /// <summary>
    /// Width ignores trailing whitespace, and Height already includes the line spacing.
    /// </summary>
    public sealed record RichLine(List<RichPiece> Pieces, float Width, float Ascent, float Height);
    public sealed record RichLayout(List<RichLine> Lines, List<SKPaint> Paints, float Height);

    /// <summary>Wrap atómico sobre una cadena con varios estilos.</summary>
    public static RichLayout LayoutRich(IReadOnlyList<TextRun> runs, TextStyle style, float unitsPerMm, float maxWidth)
    {
        // Each run always overrides bold and italic, but overrides color and size only when it
        // sets them.
        List<SKPaint> paints = [.. runs.Select(r =>
        {
            var s = style.Clone();
            s.Bold = r.Bold;
            s.Italic = r.Italic;
            s.Color = r.Color ?? style.Color;
            s.FontSizePt = r.SizePt ?? style.FontSizePt;
            return CreatePaint(s, unitsPerMm);
        })];
        float spacing = (float)Math.Max(0.5, style.LineSpacing);
        var lines = new List<RichLine>();
        var pieces = new List<RichPiece>();
        float x = 0, ascent = 0, height = 0;
        void Flush()
        {
            // A line with no pieces, such as one between two newlines, takes the base style's
            // metrics so it still has height.
            if (height == 0)
            {
                using var paint = CreatePaint(style, unitsPerMm); // línea vacía: altura base
                ascent = -paint.FontMetrics.Ascent;
                height = paint.FontSpacing;
            }
            // The width is the furthest right edge of the pieces, measured without trailing
            // spaces.
            lines.Add(new RichLine(pieces, pieces.Count == 0 ? 0 : pieces.Max(p => p.X + paints[p.Run].MeasureText(p.Text.TrimEnd())), ascent, height * spacing));
            pieces = [];
            x = 0; ascent = 0; height = 0;
        }
        for (int r = 0; r < runs.Count; r++)
        {
            var paint = paints[r];
            var parts = runs[r].Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                // Text before a run's first newline continues the current line, so adjacent runs
                // share a line.
                if (i > 0) Flush();
                // For example, "  ab  cd" yields "  ", "ab  " and "cd".
                foreach (var word in Regex.Matches(parts[i], @"\S+\s*|\s+").Select(m => m.Value)) // palabra+espacios
                {
                    float w = paint.MeasureText(word.TrimEnd());
                    // A wrap happens only when the line already has content, so a word wider than
                    // maxWidth stays whole on its own line. Whitespace that would wrap is dropped
                    // instead of starting the next line.
                    if (x > 0 && x + w > maxWidth) { Flush(); if (word.Trim().Length == 0) continue; }
                    pieces.Add(new RichPiece(word, r, x));
                    // The advance includes trailing spaces, although the fit test measured without
                    // them.
                    x += paint.MeasureText(word);
                    ascent = Math.Max(ascent, -paint.FontMetrics.Ascent);
                    height = Math.Max(height, paint.FontSpacing);
                }
            }
        }
        // Empty input still yields one base-height line, while a trailing newline adds no extra
        // line.
        if (pieces.Count > 0 || lines.Count == 0) Flush();
        return new RichLayout(lines, paints, lines.Sum(l => l.Height));
    }

    public static List<Line> WrapLines(SKPaint paint, string text, float maxWidth, float firstLineIndent)
    {
        var lines = new List<Line>();
        foreach (var paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var wrapped = new List<string>();
            // The indent path runs only for a positive indent and a non-empty paragraph.
            if (firstLineIndent > 0 && paragraph.Length > 0)
            {
                // Only the first line of this narrower wrap is kept, and the remainder is
                // rewrapped at full width.
                var first = Wrap(paint, paragraph, Math.Max(1, maxWidth - firstLineIndent));
                wrapped.Add(first[0]);
                // Wrap rejoins words with single spaces and drops leading spaces, so its first line
                // is a prefix of the paragraph once those leading spaces are skipped.
                int lead = paragraph.Length - paragraph.TrimStart(' ').Length;
                // For example, "  aa bb cc" whose first line is "aa bb" gives lead 2 and slices
                // from 7, leaving "cc".
                var rest = paragraph[Math.Min(paragraph.Length, lead + first[0].Length)..].TrimStart();
                if (rest.Length > 0) wrapped.AddRange(Wrap(paint, rest, maxWidth));
            }
            else
            {
                wrapped.AddRange(Wrap(paint, paragraph, maxWidth));
            }
            // A paragraph that fits on one line is both First and Last.
            for (int i = 0; i < wrapped.Count; i++)
                lines.Add(new Line(wrapped[i], i == 0, i == wrapped.Count - 1));
        }
        return lines;
    }

    public static List<string> Wrap(SKPaint paint, string text, float maxWidth)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // An empty paragraph stays as an empty line, and a non-positive width returns the
            // paragraph unwrapped.
            if (paragraph.Length == 0 || maxWidth <= 0) { lines.Add(paragraph); continue; }
            var current = string.Empty;
            // Splitting on single spaces keeps doubled spaces as empty words, so they survive
            // inside a line.
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (paint.MeasureText(candidate) <= maxWidth)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0) lines.Add(current);
                current = word;
                // Each pass emits the longest prefix that fits, at least one character, and loops
                // on the tail. A single character is kept even if it is too wide.
                while (current.Length > 1 && paint.MeasureText(current) > maxWidth)
                {
                    int cut = current.Length - 1;
                    while (cut > 1 && paint.MeasureText(current[..cut]) > maxWidth) cut--;
                    lines.Add(current[..cut]);
                    current = current[cut..];
                }
            }
            lines.Add(current);
        }
        return lines;
    }

    public readonly record struct Line(string Text, bool First, bool Last);
}
