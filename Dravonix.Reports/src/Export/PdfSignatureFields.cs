/*
 * Reads the PDF as Latin-1 text and indexes each "N 0 obj … endobj" body by its object number.
 * From the last /Root and /Size and the final startxref it finds the catalogue, the next free
 * object number and the previous cross-reference offset. It walks the page tree to list the leaf
 * pages, appends one widget per field, and rewrites each page that gets fields with the new
 * /Annots references. It then rewrites the existing form's /Fields, or else the catalogue with a
 * new /AcroForm. Append records each object's byte offset as it is written, and these offsets feed
 * the cross-reference section and trailer that close the appended block.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Dravonix.Reports.Export;

/// <summary>
/// Adds AcroForm signature fields to an existing PDF as an incremental update. The original bytes
/// are kept unchanged, and the new objects, cross-reference section and trailer are appended after them.
/// </summary>
internal static partial class PdfSignatureFields
{
    /// <summary>
    /// Returns <paramref name="pdf"/> with one AcroForm signature field annotation appended per
    /// <see cref="Field"/>. Each field goes on the page given by its index, in points with a
    /// bottom-left origin. Fields whose page index is past the last page are skipped.
    /// </summary>
    public static byte[] Add(byte[] pdf, IReadOnlyList<Field> fields)
    {
        // An empty list returns the same array instance rather than a copy.
        if (fields.Count == 0)
        {
            return pdf;
        }

        // Latin-1 maps each byte to exactly one char and back, so string lengths equal byte counts
        // and binary stream data survives the round trip.
        var text = Encoding.Latin1.GetString(pdf);
        var objects = new Dictionary<int, string>();
        // A later definition of the same number overwrites an earlier one, so each entry holds the
        // newest revision left by earlier incremental updates.
        foreach (Match match in ObjectPattern().Matches(text))
        {
            objects[int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]
                = match.Groups[2].Value.Trim();
        }

        // The last /Root and the last /Size are used because in an updated file the newest trailer
        // comes last.
        MatchCollection roots = RootPattern().Matches(text);
        int rootNumber = int.Parse(roots[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // The pattern is anchored to the end of the text, so only the final startxref before %%EOF
        // is taken.
        var startXrefMatch = StartXrefPattern().Match(text);
        string previousStartXref = startXrefMatch.Groups[1].Value;

        MatchCollection sizes = SizePattern().Matches(text);
        // /Size is one past the highest object number, so new objects are numbered from here.
        int nextObject = int.Parse(sizes[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        string catalogue = objects[rootNumber];
        var pages = new List<int>();
        CollectPages(int.Parse(PagesPattern().Match(catalogue).Groups[1].Value,
            System.Globalization.CultureInfo.InvariantCulture));

        var builder = new StringBuilder();
        var newOffsets = new SortedDictionary<int, long>();
        long baseOffset = pdf.Length;
        // The separator goes into the builder, so its byte is counted in every new offset.
        if (pdf[^1] != (byte)'\n')
        {
            builder.Append('\n');
        }

        int next = nextObject;
        var fieldNumbers = new List<int>();
        var pageFields = new Dictionary<int, List<int>>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (Field field in fields.Where(f => f.PageIndex < pages.Count))
        {
            int number = next++;
            // A repeated name gets page and object number appended, e.g. "Sig" on page index 1 as
            // object 42 becomes "Sig_2_42".
            string name = names.Add(field.Name) ? field.Name : $"{field.Name}_{field.PageIndex + 1}_{number}";
            names.Add(name);
            int pageObject = pages[field.PageIndex];
            // /F 4 sets the Print flag, and coordinates are rounded to at most two decimals with
            // invariant formatting, e.g. 12.345 becomes 12.35.
            Append(builder, newOffsets, baseOffset, number, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"<< /Type /Annot /Subtype /Widget /FT /Sig /T ({Escape(name)}) /F 4 /Rect [{field.X1:0.##} {field.Y1:0.##} {field.X2:0.##} {field.Y2:0.##}] /P {pageObject} 0 R /MK << >> >>"));
            fieldNumbers.Add(number);
            // Fields are grouped by page object so that each page is rewritten only once, however
            // many fields it gets.
            if (!pageFields.TryGetValue(pageObject, out List<int>? list))
            {
                list = [];
                pageFields[pageObject] = list;
            }

            list.Add(number);
        }

        foreach ((int pageObject, List<int> annots) in pageFields)
        {
            string dict = objects[pageObject];
            string additionText = string.Join(" ", annots.Select(r => $"{r} 0 R"));
            // Only an inline /Annots array is matched, and its existing references are kept ahead
            // of the new ones.
            Match annotsMatch = Regex.Match(dict, @"/Annots\s*\[([^\]]*)\]");
            dict = annotsMatch.Success
                ? dict.Remove(annotsMatch.Index, annotsMatch.Length)
                     .Insert(annotsMatch.Index, $"/Annots [{annotsMatch.Groups[1].Value.Trim()} {additionText}]")
                : InsertBeforeEnd(dict, $" /Annots [{additionText}]");
            Append(builder, newOffsets, baseOffset, pageObject, dict);
        }

        string fieldsText = string.Join(" ", fieldNumbers.Select(r => $"{r} 0 R"));
        // An existing form, inline in the catalogue or in its own object, keeps its fields and gets
        // the new ones appended to its /Fields array.
        Match formRef = Regex.Match(catalogue, @"/AcroForm\s+(\d+)\s+0\s+R");
        int formNumber = formRef.Success ? int.Parse(formRef.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : rootNumber;
        string formDict = objects.GetValueOrDefault(formNumber, string.Empty);
        Match fieldsMatch = Regex.Match(formDict, @"/Fields\s*\[([^\]]*)\]");
        // Merging needs both an /AcroForm in the catalogue and an inline /Fields array in the form
        // dictionary.
        bool merge = (formRef.Success || catalogue.Contains("/AcroForm", StringComparison.Ordinal)) && fieldsMatch.Success;
        string rootDict = merge
            ? formDict.Remove(fieldsMatch.Index, fieldsMatch.Length)
                      .Insert(fieldsMatch.Index, $"/Fields [{fieldsMatch.Groups[1].Value.Trim()} {fieldsText}]")
            : InsertBeforeEnd(catalogue, $" /AcroForm << /Fields [{fieldsText}] /SigFlags 1 >>");
        // The rewritten object keeps its old number, so its new cross-reference entry supersedes
        // the older one.
        Append(builder, newOffsets, baseOffset, merge ? formNumber : rootNumber, rootDict);

        long xrefOffset = baseOffset + Encoding.Latin1.GetByteCount(builder.ToString());
        builder.Append("xref\n");
        foreach ((int number, long offset) in newOffsets)
        {
            // Each object gets its own one-entry subsection because the new numbers are not
            // contiguous, and each entry is exactly 20 bytes.
            builder.Append(number.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" 1\n")
                   .Append(offset.ToString("D10", System.Globalization.CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }

        // /Prev links this section to the previous cross-reference so that readers still find the
        // unchanged objects.
        builder.Append("trailer\n<< /Size ").Append(next.ToString(System.Globalization.CultureInfo.InvariantCulture))
               .Append(" /Root ").Append(rootNumber.ToString(System.Globalization.CultureInfo.InvariantCulture))
               .Append(" 0 R /Prev ").Append(previousStartXref).Append(" >>\nstartxref\n")
               .Append(xrefOffset.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\n%%EOF\n");

        var appended = Encoding.Latin1.GetBytes(builder.ToString());
        byte[] result = new byte[pdf.Length + appended.Length];
        pdf.CopyTo(result, 0);
        appended.CopyTo(result, pdf.Length);
        return result;

        // Depth-first in /Kids order, so page index 0 is the first leaf page in document order.
        void CollectPages(int node)
        {
            string value = objects[node];
            if (value.Contains("/Type /Pages", StringComparison.Ordinal) || value.Contains("/Type/Pages", StringComparison.Ordinal))
            {
                foreach (Match child in RefPattern().Matches(KidsPattern().Match(value).Groups[1].Value))
                {
                    CollectPages(int.Parse(child.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            else
            {
                pages.Add(node);
            }
        }
    }

    private static void Append(StringBuilder builder, SortedDictionary<int, long> offsets, long baseOffset, int number, string body)
    {
        // The offset is taken before the header is written, counting the original bytes plus
        // everything appended so far.
        offsets[number] = baseOffset + Encoding.Latin1.GetByteCount(builder.ToString());
        builder.Append(number.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" 0 obj\n")
               .Append(body).Append("\nendobj\n");
    }

    private static string InsertBeforeEnd(string dict, string addition)
    {
        // The last ">>" closes the outer dictionary, so nested dictionaries earlier in the body
        // stay untouched; with no ">>" the text is returned unchanged.
        int index = dict.LastIndexOf(">>", StringComparison.Ordinal);
        return index < 0 ? dict : dict.Insert(index, addition + " ");
    }

    /// <summary>
    /// The backslash is escaped first so that the backslashes added for parentheses are not
    /// doubled.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("(", "\\(", StringComparison.Ordinal)
             .Replace(")", "\\)", StringComparison.Ordinal);

    public sealed record Field(int PageIndex, double X1, double Y1, double X2, double Y2, string Name);

    /// <summary>
    /// The lazy body match in Singleline mode stops at the first endobj, and only generation 0
    /// objects are recognised.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+0\s+obj\b(.*?)endobj", RegexOptions.Singleline)]
    private static partial Regex ObjectPattern();

    [GeneratedRegex(@"/Root\s+(\d+)\s+0\s+R")]
    private static partial Regex RootPattern();

    [GeneratedRegex(@"startxref\s+(\d+)\s+%%EOF\s*$")]
    private static partial Regex StartXrefPattern();

    [GeneratedRegex(@"/Size\s+(\d+)")]
    private static partial Regex SizePattern();

    [GeneratedRegex(@"/Pages\s+(\d+)\s+0\s+R")]
    private static partial Regex PagesPattern();

    [GeneratedRegex(@"/Kids\s*\[([^\]]*)\]")]
    private static partial Regex KidsPattern();

    [GeneratedRegex(@"(\d+)\s+0\s+R")]
    private static partial Regex RefPattern();
}
