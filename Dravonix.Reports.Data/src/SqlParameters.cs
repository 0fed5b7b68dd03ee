using System.Collections.Generic;
using System.Text;

namespace Dravonix.Reports.Data;

/// <summary>Estilos de marcador posicional usados por cada proveedor ADO.NET.</summary>
public enum ParameterStyle
{
    /// <summary>Parámetros con nombre: @Nombre.</summary>
    At,

    /// <summary>Parámetros con dos puntos: :Nombre (Oracle).</summary>
    Colon,

    /// <summary>Parámetros posicionales anónimos: ? (ODBC).</summary>
    Question
}

/// <summary>
/// Reescribe una consulta con parámetros nombrados @Nombre al estilo que espera
/// cada proveedor, respetando cadenas, nombres entre corchetes/comillas y
/// comentarios.
/// </summary>
public static class SqlParameters
{
    /// <summary>
    /// With no expander, every parameter stays a single placeholder.
    /// </summary>
    public static (string Sql, IReadOnlyList<string> Names) Rewrite(string sql, ParameterStyle style)
        => Rewrite(sql, style, null);

    /// <param name="expand">
    /// Resuelve un parámetro que representa una lista: recibe el nombre (p. ej.
    /// <c>Ids</c>) y devuelve los nombres a los que se expande
    /// (<c>Ids1, Ids2, ...</c>). Devolver null lo deja como parámetro único.
    /// </param>
    public static (string Sql, IReadOnlyList<string> Names) Rewrite(string sql,
        ParameterStyle style, Func<string, IReadOnlyList<string>?>? expand)
    {
        ArgumentNullException.ThrowIfNull(sql);
        var output = new StringBuilder(sql.Length);
        var names = new List<string>();
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            // Quoted text and bracketed names are copied verbatim, so a @ inside them is never
            // rewritten.
            if (c is '\'' or '"' or '[' or '`')
            {
                // '[' se cierra con ']', así que [Table "COL@1"] queda entero
                // dentro del nombre.
                var close = c == '[' ? ']' : c;
                var j = i + 1;
                while (j < sql.Length)
                {
                    if (sql[j] == close)
                    {
                        // A doubled closing quote, such as 'O''Brien', is an escape and does not
                        // end the text. Brackets have no such escape.
                        if (close == ']' || j + 1 >= sql.Length || sql[j + 1] != close) break;
                        j += 2; // comilla escapada duplicada
                    }
                    else j++;
                }
                // An unterminated quote runs to the end, and the rest of the text is copied
                // unchanged.
                j = Math.Min(j, sql.Length - 1);
                output.Append(sql, i, j - i + 1);
                i = j;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // The newline itself is left for the next iteration to append.
                var end = sql.IndexOf('\n', i);
                end = end < 0 ? sql.Length : end;
                output.Append(sql, i, end - i);
                i = end - 1;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? sql.Length : end + 2;
                output.Append(sql, i, end - i);
                i = end - 1;
            }
            else if (c == '@' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_')
                     && !char.IsLetterOrDigit(i > 0 ? sql[i - 1] : ' ')
                     && (i == 0 || sql[i - 1] is not ('@' or '.')))
            {
                var start = i + 1;
                var end = start;
                while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_')) end++;
                // El parámetro puede expandirse a una lista de parámetros.
                var vals = expand?.Invoke(sql[start..end]) ?? [sql[start..end]];
                for (var k = 0; k < vals.Count; k++)
                {
                    if (k > 0) output.Append(", ");
                    var expanded = vals[k];
                    switch (style)
                    {
                        case ParameterStyle.At:
                            output.Append('@').Append(expanded);
                            // Named styles bind by name, so each name is listed once, compared
                            // case-insensitively.
                            if (!names.Contains(expanded, StringComparer.OrdinalIgnoreCase)) names.Add(expanded);
                            break;
                        case ParameterStyle.Colon:
                            output.Append(':').Append(expanded);
                            if (!names.Contains(expanded, StringComparer.OrdinalIgnoreCase)) names.Add(expanded);
                            break;
                        default:
                            output.Append('?');
                            // Positional ? binds in order, so repeats are kept: "@a = @a" gives
                            // names [a, a].
                            names.Add(expanded);
                            break;
                    }
                }
                i = end - 1;
            }
            else
            {
                output.Append(c);
            }
        }
        return (output.ToString(), names);
    }
}
