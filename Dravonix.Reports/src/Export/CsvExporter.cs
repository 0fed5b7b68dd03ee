using System.Text;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Export;

/// <summary>
/// Exportación CSV. UTF-8 con BOM para que Excel respete los acentos; CR LF como marca el RFC 4180.
/// La parte delimitada es de los datos: el encabezado y el pie se omiten (en una tabla de detalle no
/// aportan nada y desalinean las columnas).
/// </summary>
public static class CsvExporter
{
    /// <param name="report">Paginado (un reporte nunca trae paginado «en vivo»).</param>
    /// <param name="output">Flujo destino.</param>
    /// <param name="options">Separador y codificación.</param>
    /// <exception cref="ArgumentNullException">Si <paramref name="report"/> o <paramref name="output"/> son null.</exception>
    /// <exception cref="OperationCanceledException">Si el token se cancela a mitad de la tabla.</exception>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        // A null report or stream throws here, before any bytes are written to the output.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        options ??= new ExportOptions();

        var table = ExportLayout.Table(report, options, picturesAsCells: false);
        // Columns are the sorted union over all rows, so a row missing a cell still gets an empty
        // field there and every line has the same field count.
        var columns = table.Rows.SelectMany(r => r.Cells).Select(c => c.Column).Distinct().Order().ToList();
        // A null or empty separator falls back to a comma; a multi-character separator is used
        // exactly as given.
        var separator = string.IsNullOrEmpty(options.CsvSeparator) ? "," : options.CsvSeparator;

        // leaveOpen keeps the caller's stream open; disposing the writer only flushes it.
        using var writer = new StreamWriter(output, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), 65536, leaveOpen: true);
        foreach (var row in table.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fields = columns.Select(column => row.Cells.FirstOrDefault(c => c.Column == column)?.Text ?? string.Empty)
                                .Select(v => Quote(v, separator));
            writer.Write(string.Join(separator, fields));
            writer.Write("\r\n");
        }
    }

    /// <summary>Escapa un campo: solo si hace falta (separador/comilla/salto) y duplicando las comillas internas.</summary>
    private static string Quote(string value, string separator)
    {
        // Embedded CR LF becomes a bare LF first, so a multiline value ends up inside one quoted
        // field.
        var text = value.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Leading or trailing spaces also force quoting so they stay part of the field.
        return text.Contains('"') || text.Contains('\n') || text.Contains(separator, StringComparison.Ordinal)
               || text.StartsWith(' ') || text.EndsWith(' ')
            ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : text;
    }
}
