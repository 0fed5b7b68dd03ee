using System.Globalization;
using System.Text;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Enlace de un subinforme en demanda.
///
/// <para>El control no ejecuta nada: propone un enlace que la capa de presentación
/// reconoce y resuelve con el identificador del control y los valores ya resueltos
/// de sus enlaces.</para>
///
/// <para>El formato es texto plano escapado, sin más convenios:
/// <c>dravonix-subreport:NombreControl?v=n:12.5&amp;v=s:Madrid&amp;v=d:2024-06-01…</c>.
/// Los valores se reparten por posición en los <c>SubreportLink</c> del control; el
/// prefijo de tipo preserva el tipo al volver.</para>
/// </summary>
public static class OnDemandLink
{
    /// <summary>Prefijo que identifica el enlace.</summary>
    public const string Scheme = "dravonix-subreport:";

    /// <summary>
    /// Ordinal prefix check, so it is case-sensitive.
    /// </summary>
    public static bool IsOnDemand(string? link) =>
        link is not null && link.StartsWith(Scheme, StringComparison.Ordinal);

    /// <summary>Codifica el control y los valores ya resueltos de sus enlaces.</summary>
    public static string Format(string controlName, IEnumerable<object?> values)
    {
        // The name is escaped so '?' or '&' in it cannot split the link.
        var sb = new StringBuilder(Scheme).Append(Uri.EscapeDataString(controlName));
        bool first = true;
        foreach (object? v in values)
        {
            // The typed text is escaped as a whole, so ':' and '&' inside strings survive. Order
            // matters because values bind by position.
            sb.Append(first ? '?' : '&').Append("v=").Append(Uri.EscapeDataString(Encode(v)));
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>Decodifica el enlace; devuelve falso si no es uno de este protocolo.</summary>
    public static bool TryParse(string? link, out string controlName, out List<object?> values)
    {
        controlName = string.Empty;
        values = [];
        if (!IsOnDemand(link))
        {
            return false;
        }

        string rest = link![Scheme.Length..];
        int q = rest.IndexOf('?');
        // The first '?' ends the name. An escaped name never contains a literal one.
        controlName = Uri.UnescapeDataString(q < 0 ? rest : rest[..q]);
        if (q >= 0)
        {
            foreach (string pair in rest[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Segments other than v= are ignored, and empty segments are dropped by the split.
                if (pair.StartsWith("v=", StringComparison.Ordinal))
                {
                    values.Add(Decode(Uri.UnescapeDataString(pair[2..])));
                }
            }
        }
        // A link with the prefix but an empty name is rejected.
        return controlName.Length > 0;
    }

    /// <summary>
    /// Resuelve el control en demanda y devuelve el documento del subinforme más las
    /// expresiones de los valores ligados. El documento es un clon independiente; si no
    /// tiene <c>MainDataSource</c>, se toma del campo del primer enlace
    /// (<c>{X.Y}</c> → <c>X</c>).
    /// </summary>
    internal static (ReportDocument Doc, IReadOnlyList<(Expr Expr, object? Value)> Links) Prepare(
        ReportDocument main, string link)
    {
        if (!TryParse(link, out string controlName, out List<object?> values))
        {
            throw new ReportException("El enlace del subreporte en demanda no es válido.");
        }
        SubreportControl sub = Find(main, controlName)
            ?? throw new ReportException($"No se encontró el subreporte '{controlName}'.");

        // The serialize/deserialize round trip gives a copy, so the changes below never touch the
        // main report's subreport.
        ReportDocument doc = OrptSerializer.Deserialize(OrptSerializer.Serialize(sub.Report));
        // Values bind by index to this filtered list, not to sub.Links.
        List<SubreportLink> used = [.. sub.Links.Where(l => !string.IsNullOrWhiteSpace(l.MainField) &&
                                                            !string.IsNullOrWhiteSpace(l.SubreportField))];
        if (string.IsNullOrWhiteSpace(doc.MainDataSource))
        {
            string? fromField = used.FirstOrDefault()?.SubreportField;
            if (fromField is not null)
            {
                // "{Ventas.Id}" gives "Ventas". A field without a dot sets nothing.
                string f = fromField.Trim().Trim('{', '}');
                int dot = f.IndexOf('.');
                if (dot > 0)
                {
                    doc.MainDataSource = f[..dot];
                }
            }
        }

        // Los parámetros del informe principal pasan tal cual cuando el subinforme no
        // declara uno del mismo nombre.
        foreach (ReportParameter p in main.Parameters.Where(
                     p => doc.Parameters.All(d => !string.Equals(d.Name, p.Name, StringComparison.OrdinalIgnoreCase))))
        {
            // The main report's ReportParameter instance itself is added, not a copy.
            doc.Parameters.Add(p);
        }

        var exprs = new List<(Expr Expr, object? Value)>();
        // Surplus values or surplus links beyond the shorter count are ignored.
        for (int i = 0; i < used.Count && i < values.Count; i++)
        {
            string sf = used[i].SubreportField.Trim();
            // A bare "Ventas.Id" becomes "{Ventas.Id}". Text with braces or spaces is parsed as
            // written.
            if (!sf.Contains('{') && sf.Contains('.') && !sf.Contains(' '))
            {
                sf = "{" + sf + "}";
            }
            exprs.Add((FormulaParser.Parse(sf), values[i]));
        }

        return (doc, exprs);
    }

    private static SubreportControl? Find(ReportDocument doc, string name)
    {
        // Depth-first search: nested subreports are searched before later siblings. The first
        // case-insensitive match wins.
        foreach (SubreportControl s in doc.Bands.SelectMany(b => b.Controls).OfType<SubreportControl>())
        {
            if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
            if (Find(s.Report, name) is { } deep)
            {
                return deep;
            }
        }
        return null;
    }

    /// <summary>Preserva el tipo con un prefijo; el valor viaja como texto invariante.</summary>
    private static string Encode(object? value) => value switch
    {
        null => "z:",
        decimal d => "n:" + d.ToString(CultureInfo.InvariantCulture),
        DateTime dt => "d:" + dt.ToString("O", CultureInfo.InvariantCulture),
        bool b => b ? "b:1" : "b:0",
        _ => "s:" + Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// "n:12.5" gives 12.5m. Types other than decimal, DateTime, bool and null were sent as "s:"
    /// and come back as strings. A malformed number or date throws.
    /// </summary>
    private static object? Decode(string text)
    {
        // Text without a type prefix is returned unchanged.
        if (text.Length < 2 || text[1] != ':')
        {
            return text;
        }
        string p = text[2..];
        return text[0] switch
        {
            'z' => null,
            'n' => decimal.Parse(p, NumberStyles.Number, CultureInfo.InvariantCulture),
            'd' => DateTime.Parse(p, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            'b' => p == "1",
            _ => p,
        };
    }
}
