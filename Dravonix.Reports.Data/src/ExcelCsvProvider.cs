/*
 * Reads a spreadsheet or delimited text file as a report data source. Each public call first
 * resolves and checks the "File" value through RequireFile, then branches on the extension: .csv
 * and .txt go to ReadCsv, and any other extension is opened as a workbook with ClosedXML. Both
 * readers produce a header list plus rows of object arrays, which Build turns into a DataTable
 * with unique column names. The query string only chooses a worksheet, and password and parameters
 * go unused. Nothing is kept between calls, so each call reopens the file.
 */
using System.Data;
using ClosedXML.Excel;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Data;

/// <summary>
/// Origen <b>Excel / CSV</b>. Un archivo <c>.xls</c> / <c>.xlsx</c> expone una «hoja» por
/// pestaña de Excel; un archivo <c>.csv</c> expone una sola tabla con el nombre del archivo.
/// </summary>
/// <remarks>
/// Se usa directamente el archivo: <b>CSV/TXT con lector propio</b> (delimitador
/// detectado) y <b>XLS/XLSX con ClosedXML</b>, multiplataforma y sin drivers.
/// </remarks>
public sealed class ExcelCsvProvider : IReportDataProvider
{
    public DbEngine Engine => DbEngine.ExcelCsv;

    public Task<string> TestAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default)
    {
        string file = RequireFile(connection);
        // The CSV size is bytes divided by 1024, so 2048 bytes shows as 2 KB; for a workbook the
        // whole file is opened just to count sheets.
        return Task.FromResult(IsCsv(file)
            ? $"Archivo CSV correcto · {new FileInfo(file).Length / 1024d:N0} KB"
            : $"Libro de Excel correcto · {SheetNames(file).Count} hoja(s)");
    }

    public Task<IReadOnlyList<SchemaTable>> GetTablesAsync(ReportConnection connection, string password, CancellationToken cancellationToken = default)
    {
        string file = RequireFile(connection);
        // A CSV yields one table named after the file without its extension, of kind FILE; a
        // workbook yields one SHEET entry per tab.
        IReadOnlyList<SchemaTable> tables = IsCsv(file)
            ? [new SchemaTable(string.Empty, Path.GetFileNameWithoutExtension(file), "FILE")]
            : SheetNames(file).Select(s => new SchemaTable(string.Empty, s, "SHEET")).ToList();
        return Task.FromResult(tables);
    }

    /// <summary>
    /// The sheet name doubles as the query because ReadExcel reads the query as a sheet name; the
    /// CSV path ignores the query, so FILE gets an empty string.
    /// </summary>
    public string DefaultQuery(SchemaTable table) =>
        table.Kind == "SHEET" ? table.Name : string.Empty;

    public Task<DataTable> QueryAsync(
        ReportConnection connection,
        string password,
        string query,
        IReadOnlyDictionary<string, object?> parameters,
        int? maxRows = null,
        CancellationToken cancellationToken = default)
    {
        string file = RequireFile(connection);
        return Task.FromResult(IsCsv(file) ? ReadCsv(file, maxRows) : ReadExcel(file, query, maxRows));
    }

    /// <summary>
    /// Any extension other than these two, including unknown ones, is handed to ClosedXML.
    /// </summary>
    private static bool IsCsv(string file) =>
        Path.GetExtension(file).Equals(".csv", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(file).Equals(".txt", StringComparison.OrdinalIgnoreCase);

    private static string RequireFile(ReportConnection connection)
    {
        // A missing key becomes an empty path, which File.Exists rejects, so the caller gets
        // FileNotFoundException.
        string file = connection.Values.GetValueOrDefault("File") ?? string.Empty;
        if (!File.Exists(file))
        {
            throw new FileNotFoundException("No se encontró el archivo.", file);
        }
        return file;
    }

    private static List<string> SheetNames(string file)
    {
        using var workbook = new XLWorkbook(file);
        return workbook.Worksheets.Select(w => w.Name).ToList();
    }

    private static DataTable ReadExcel(string file, string sheet, int? maxRows)
    {
        using var workbook = new XLWorkbook(file);
        // A blank query takes the first tab; otherwise the trimmed name is matched
        // case-insensitively and an unknown name throws InvalidDataException.
        var worksheet = string.IsNullOrWhiteSpace(sheet)
            ? workbook.Worksheets.First()
            : workbook.Worksheets.FirstOrDefault(w => string.Equals(w.Name, sheet.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? throw new InvalidDataException($"El libro no tiene la hoja «{sheet}».");

        // An empty sheet has no used range, giving a table with no columns and no rows.
        IXLRange? used = worksheet.RangeUsed();
        var header = new List<string>();
        var rows = new List<object[]>();
        if (used is not null)
        {
            // The first used row is the header, and its width fixes the column count for every
            // data row.
            header.AddRange(used.FirstRow().Cells().Select(c => c.GetString()));
            foreach (IXLRangeRow row in used.RowsUsed().Skip(1))
            {
                // maxRows counts data rows only, so 0 returns the header columns with no rows.
                if (maxRows is not null && rows.Count >= maxRows)
                {
                    break;
                }
                var values = new object[header.Count];
                for (int i = 0; i < header.Count; i++)
                {
                    // Cell numbers are 1-based and relative to the used range, so index 1 is the
                    // range's first column even if the sheet data starts further right.
                    IXLCell cell = row.Cell(i + 1);
                    XLCellValue value = cell.Value;
                    // Typed cells keep their type (numbers as decimal), blanks become null and
                    // later DBNull, and anything else is read as text.
                    values[i] = value.IsBlank ? null!
                        : value.IsNumber ? (decimal)value.GetNumber()
                        : value.IsDateTime ? value.GetDateTime()
                        : value.IsBoolean ? value.GetBoolean()
                        : cell.GetString();
                }
                rows.Add(values);
            }
        }
        return Build(header, rows, inferTypes: false);
    }

    private static DataTable ReadCsv(string file, int? maxRows)
    {
        // Blank lines are dropped before the header is chosen, so the first non-empty line is the
        // header.
        List<string> lines = File.ReadLines(file, System.Text.Encoding.UTF8).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
        {
            return new DataTable();
        }
        // The delimiter is whichever candidate occurs most in the header; ties keep array order,
        // so a header "a,b;c,d" picks ',' and a header with no candidate picks ';'.
        char delim = new[] { ';', ',', '\t', '|' }.OrderByDescending(d => lines[0].Count(ch => ch == d)).First();
        List<string> header = SplitCsv(lines[0], delim);
        var rows = new List<object[]>();
        foreach (string line in lines.Skip(1))
        {
            if (maxRows is not null && rows.Count >= maxRows)
            {
                break;
            }
            List<string> parts = SplitCsv(line, delim);
            var values = new object[header.Count];
            for (int i = 0; i < header.Count; i++)
            {
                // Short records are padded with null, extra fields are dropped, and empty fields
                // become null.
                values[i] = i < parts.Count && parts[i].Length > 0 ? parts[i] : null!;
            }
            rows.Add(values);
        }
        return Build(header, rows, inferTypes: true);
    }

    private static DataTable Build(List<string> header, List<object[]> rows, bool inferTypes)
    {
        var table = new DataTable();
        var names = new List<string>();
        for (int i = 0; i < header.Count; i++)
        {
            // Blank headers are named by 1-based position; repeats get a suffix from 2, compared
            // case-insensitively, so Id, id, ID become Id, id2, ID3.
            string baseName = string.IsNullOrWhiteSpace(header[i]) ? $"Columna{i + 1}" : header[i].Trim();
            string name = baseName;
            int suffix = 2;
            while (names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                name = $"{baseName}{suffix++}";
            }
            names.Add(name);
        }

        for (int c = 0; c < names.Count; c++)
        {
            // For Excel, inferTypes is false and columns stay object, since cells already carry
            // mixed types.
            Type type = typeof(object);
            if (inferTypes)
            {
                // Tipado por inferencia: todos los valores numéricos / fecha reconocibles.
                List<string> sample = rows.Select(r => r[c] as string).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()!;
                // Every non-blank value must parse with invariant culture and no thousands
                // separators, so "1.5" passes and "1,5" does not; an all-blank column falls
                // through to string.
                if (sample.Count > 0 && sample.All(s => decimal.TryParse(s, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out _)))
                {
                    type = typeof(decimal);
                    foreach (var r in rows) r[c] = r[c] is string s && s.Length > 0 ? decimal.Parse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture) : null!;
                }
                else if (sample.Count > 0 && sample.All(s => DateTime.TryParseExact(s, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)))
                {
                    // Only the three ISO-style layouts count as dates, and numbers are tried
                    // first.
                    type = typeof(DateTime);
                    foreach (var r in rows) r[c] = r[c] is string s && s.Length > 0 ? DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : null!;
                }
                else
                {
                    // Values are already strings, so nothing is converted.
                    type = typeof(string);
                }
            }
            table.Columns.Add(names[c], type);
        }
        foreach (object[] row in rows)
        {
            // Null entries are stored as DBNull.Value, the DataTable marker for a missing value.
            table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
        }
        return table;
    }

    /// <summary>Separa un registro CSV respetando comillas dobles (RFC 4180).</summary>
    private static List<string> SplitCsv(string line, char delimiter)
    {
        var result = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quoted)
            {
                // A doubled quote inside a quoted section yields one literal quote, and the second
                // is skipped.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    quoted = false;
                }
                else
                {
                    cur.Append(ch);
                }
            }
            else if (ch == '"')
            {
                // Any quote outside a quoted section opens one, even mid-field, so a"b" reads as
                // ab.
                quoted = true;
            }
            else if (ch == delimiter)
            {
                // Trimming also strips spaces that were inside quotes.
                result.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }
        // The last field is always added, so a trailing delimiter yields a final empty field.
        result.Add(cur.ToString().Trim());
        return result;
    }
}
