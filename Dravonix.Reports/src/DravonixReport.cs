using System.Collections.Generic;
using System.Data;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Export;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Rendering;

namespace Dravonix.Reports;

/// <summary>Punto de entrada de alto nivel: carga un .orpt, le aplica datos y lo exporta.</summary>
public sealed class DravonixReport
{
    /// <summary>
    /// Null means no row cap; ReadSchemaAsync sets 1 for the duration of its load.
    /// </summary>
    private int? _maxRows;
    private readonly ReportData _data = new();
    private readonly HashSet<string> _appSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opciones de la próxima ejecución; los medidores de texto e imagen ya vienen configurados.</summary>
    public ReportRunOptions Options { get; } = new()
    {
        TextMeasurer = new SkiaTextMeasurer(),
        PdfRenderer = PdfiumPageRenderer.Instance,
    };

    private readonly Dictionary<string, DataTable> _loaded = new(StringComparer.OrdinalIgnoreCase);

    public ExportOptions ExportOptions { get; } = new();

    private DravonixReport(ReportDocument document) => Document = document;

    public ReportDocument Document { get; }

    /// <summary>Marca de agua superpuesta a toda la salida (texto). Null para ninguna.</summary>
    public string? Watermark { get; set; }

    public static DravonixReport Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static DravonixReport Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // leaveOpen keeps the caller's stream open; the whole content is read as text before
        // deserializing.
        using var reader = new StreamReader(stream, leaveOpen: true);
        return new DravonixReport(OrptSerializer.Deserialize(reader.ReadToEnd()));
    }

    public static async Task<DravonixReport> LoadAsync(Stream stream, CancellationToken cancellationToken = default)
        => new(await OrptSerializer.DeserializeAsync(stream, cancellationToken).ConfigureAwait(false));

    /// <summary>Envuelve un documento ya construido o modificado en memoria.</summary>
    public static DravonixReport FromDocument(ReportDocument document)
        => new(document ?? throw new ArgumentNullException(nameof(document)));

    public DravonixReport SetParameter(string name, object? value)
    {
        _data.SetParameter(name, value);
        return this;
    }

    /// <summary>Entrega las filas (o ADO.NET) de una fuente; gana sobre las definidas en el reporte.</summary>
    public DravonixReport SetDataSource(string name, object data)
    {
        _data.SetDataSource(name, data);
        // Recorded so LoadDataSourcesAsync never queries this name, whatever the report defines
        // for it.
        _appSources.Add(name);
        return this;
    }

    public DravonixReport SetConnectionPassword(string connectionName, string? password)
    {
        // Overwrites any earlier value; the entry makes PasswordResolver be skipped for this
        // connection.
        _passwords[connectionName] = password!;
        return this;
    }

    /// <summary>Fija un campo de la conexión (archivo, servidor, base...) sin tocar el .orpt.</summary>
    public DravonixReport SetConnectionValue(string connectionName, string key, string value)
    {
        // Only the main document's connections are searched, not those of subreports.
        var connection = Document.Connections.FirstOrDefault(
            c => string.Equals(c.Name, connectionName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"El reporte no tiene la conexión «{connectionName}».", nameof(connectionName));
        connection.Values[key] = value;
        return this;
    }

    /// <summary>Usa primero los datos guardados <b>dentro</b> del reporte
    /// (<see cref="ReportDocument.SavedData"/>), como cuando el .orpt se guarda con
    /// «guardar datos con el informe». Si una fuente no los tiene, recurre a su origen.</summary>
    public bool UseSavedData { get; set; }

    /// <summary>Tablas traídas de la conexión al ejecutar; tras eso podrás guardarlas.</summary>
    public IReadOnlyDictionary<string, DataTable> LoadedTables => _loaded;

    /// <summary>Incrusta en el documento las tablas traídas de la conexión a la BD, de modo que el
    /// próximo <c>Save</c> las lleve dentro del .orpt.</summary>
    public void SaveLoadedDataInDocument()
    {
        // Replaces any previously saved data as a whole: sources not loaded from a connection in
        // this run lose their saved rows.
        Document.SavedData = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, table) in _loaded)
        {
            // Each row becomes a column-name-to-value map; DBNull becomes null so it serializes as
            // JSON null.
            var rows = table.Rows.Cast<DataRow>()
                .Select(r => table.Columns.Cast<DataColumn>()
                    .ToDictionary(c => c.ColumnName, c => (object?)(r[c] is DBNull ? null : r[c])))
                .ToList();
            Document.SavedData[name] = System.Text.Json.JsonSerializer.SerializeToElement(rows);
        }
    }

    /// <summary>Da la contraseña de una conexión al ejecutar, si no se fijó con
    /// <see cref="SetConnectionPassword"/>.</summary>
    public Func<ReportConnection, string?>? PasswordResolver { get; set; }

    public async Task<RenderedReport> RunAsync(CancellationToken cancellationToken = default)
    {
        await LoadDataSourcesAsync(cancellationToken).ConfigureAwait(false);
        return ReportEngine.Run(Document, _data, Options, cancellationToken);
    }

    public RenderedReport Run(CancellationToken cancellationToken = default)
        => RunAsync(cancellationToken).GetAwaiter().GetResult();

    /// <summary>
    /// Las columnas que devuelve cada fuente SQL del reporte, para armar un catálogo de campos
    /// antes de decidir cuáles vas a recibir. <b>No trae los datos</b>: ejecuta cada consulta con
    /// un máximo de una fila, de modo que es seguro con tablas enormes y
    /// respeta los parámetros que ya fijaste (les das uno de prueba si te hacen falta). Las fuentes
    /// que entrega la aplicación no salen.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> ReadSchemaAsync(
        CancellationToken cancellationToken = default)
    {
        // The one-row cap holds only while sources load, so only column names come back; the
        // finally restores null even when loading throws, so the next run fetches every row again.
        _maxRows = 1;
        try
        {
            await LoadDataSourcesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _maxRows = null;
        }

        var schema = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Only tables queried from a connection end up in _loaded. Application-supplied sources
        // and those served from saved data never appear here.
        foreach (var (source, table) in _loaded)
        {
            schema[source] = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        }

        return schema;
    }

    private async Task LoadDataSourcesAsync(CancellationToken cancellationToken)
    {
        // Todas las fuentes SQL del reporte, subreportes incluidos.
        var sources = new List<(ReportDocument Doc, ReportDataSourceDef Source)>();
        // The parent's sources are collected before those of its subreports.
        Collect(Document, sources);
        if (sources.Count == 0)
        {
            return;
        }

        // Todos los parámetros disponibles (los del reporte + los que haya fijado el usuario).
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Document.Parameters)
        {
            // Report defaults go in first so that values set through SetParameter overwrite them
            // in the next loop.
            parameters[p.Name] = ParameterValues.ParseDefault(p);
        }

        foreach (var (name, value) in _data.Parameters)
        {
            parameters[name] = value;
        }

        // Un RangeValue se aparta en <Name>_Desde/<Name>_Hasta: el SQL usa esos nombres y
        // el parámetro queda con el «desde».
        foreach (var (name, value) in parameters.ToList())
        {
            // The loop runs over a ToList copy because entries are added while it runs. Example:
            // range 1..31 on Fecha gives Fecha_Desde = 1, Fecha_Hasta = 31 and leaves Fecha = 1.
            if (value is RangeValue range)
            {
                parameters[name + "_Desde"] = range.From;
                parameters[name + "_Hasta"] = range.To;
                parameters[name] = range.From;
            }
        }

        foreach (var (doc, source) in sources)
        {
            // Las fuentes que entrega la aplicación no se cargan.
            if (!_appSources.Contains(source.Name))
            {
                // Con UseSavedData, los datos guardados en el reporte ganan a la conexión. Las filas
                // de los subreportes se guardan en el reporte principal (SaveLoadedDataInDocument).
                if (UseSavedData
                    && Document.SavedData is { } saved
                    && saved.TryGetValue(source.Name, out var storedRows))
                {
                    // Saved rows go in as a JsonElement and are not added to _loaded, so they are
                    // neither saved again nor listed by ReadSchemaAsync.
                    _data.SetDataSource(source.Name, storedRows);
                    continue;
                }

                // The subreport's own connections are searched before the main document's; names
                // are compared case-insensitively.
                var connection = doc.Connections.Concat(Document.Connections)
                    .FirstOrDefault(c => string.Equals(c.Name, source.Connection, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ReportException($"La fuente «{source.Name}» usa la conexión «{source.Connection}», que no existe en el reporte.");

                // A password set explicitly wins even when it was set to null; PasswordResolver is
                // asked only when no entry exists, and with neither the provider gets null.
                var password = _passwords.TryGetValue(connection.Name, out var stored)
                    ? stored
                    : PasswordResolver?.Invoke(connection);
                try
                {
                    var provider = DataProviders.For(connection);
                    var table = await provider.QueryAsync(
                        connection, password, source.EffectiveQuery(), parameters,
                        _maxRows, cancellationToken).ConfigureAwait(false);
                    // Also kept in _loaded for SaveLoadedDataInDocument and ReadSchemaAsync; a
                    // later run replaces the table under the same name.
                    _data.SetDataSource(source.Name, table);
                    _loaded[source.Name] = table;
                }
                catch (Exception ex) when (ex is not null
                                           and (System.Data.Common.DbException or IOException or InvalidOperationException
                                                or NotSupportedException or ArgumentException
                                                or InvalidDataException or TimeoutException))
                {
                    // Only the listed exception types are wrapped with the source and connection
                    // names. Anything else, including cancellation, propagates unchanged.
                    throw new ReportException($"No se pudo cargar la fuente «{source.Name}» (conexión «{connection.Name}»): {ex.Message}", ex);
                }
            }
        }
    }

    /// <summary>Recorre el reporte y todos sus subreportes.</summary>
    private static void Collect(ReportDocument doc, List<(ReportDocument Doc, ReportDataSourceDef Source)> into)
    {
        foreach (var source in doc.DataSources)
        {
            // Names are compared case-insensitively and the first definition wins, so a subreport
            // source reusing a parent's name is skipped even if it points at another connection.
            if (!into.Any(s => string.Equals(s.Source.Name, source.Name, StringComparison.OrdinalIgnoreCase)))
            {
                into.Add((doc, source));
            }
        }

        foreach (var sub in doc.Bands.SelectMany(b => b.Controls).OfType<SubreportControl>())
        {
            Collect(sub.Report, into);
        }
    }

    /// <summary>Ejecuta el reporte y escribe el resultado en <paramref name="output"/>.</summary>
    public void Export(ExportFormat format, Stream output, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Each call runs the report again, data loading included.
        var rendered = Run(cancellationToken);
        Export(rendered, format, output, cancellationToken);
    }

    public void Export(RenderedReport rendered, ExportFormat format, Stream output, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rendered);
        ArgumentNullException.ThrowIfNull(output);
        var options = ExportOptions;

        switch (format)
        {
            case ExportFormat.Pdf:
                PdfExporter.Export(rendered, output, Watermark, cancellationToken);
                break;
            case ExportFormat.Png:
                // Only the first page (index 0) is written; ExportPagePng writes any other page.
                PngExporter.ExportPage(rendered, 0, output, options.ImageDpi, Watermark);
                break;
            case ExportFormat.Image:
                ImageExporter.Export(rendered, output, options, Watermark, cancellationToken);
                break;
            case ExportFormat.Xlsx:
                XlsxExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Xls:
                XlsExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Csv:
                CsvExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Txt:
                TxtExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Html:
                HtmlExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Mht:
                MhtExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Rtf:
                RtfExporter.Export(rendered, output, options, cancellationToken);
                break;
            case ExportFormat.Docx:
                DocxExporter.Export(rendered, output, options, cancellationToken);
                break;
            default:
                throw new NotSupportedException($"Formato de exportación desconocido: {format}.");
        }
    }

    /// <summary>
    /// Png and Image both give .png; any other value gives .bin.
    /// </summary>
    public static string ExtensionOf(ExportFormat format) => format switch
    {
        ExportFormat.Pdf => ".pdf",
        ExportFormat.Png => ".png",
        ExportFormat.Image => ".png",
        ExportFormat.Xlsx => ".xlsx",
        ExportFormat.Xls => ".xls",
        ExportFormat.Csv => ".csv",
        ExportFormat.Txt => ".txt",
        ExportFormat.Html => ".html",
        ExportFormat.Mht => ".mht",
        ExportFormat.Rtf => ".rtf",
        ExportFormat.Docx => ".docx",
        _ => ".bin",
    };

    /// <summary>Ejecuta y exporta de una vez, devolviendo los bytes — el camino que usa un controlador web.</summary>
    public async Task<byte[]> ExportAsync(ExportFormat format, CancellationToken cancellationToken = default)
    {
        // La ejecución y la exportación corren en hilos del pool.
        var rendered = await Task.Run(() => RunAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        // Exports the already rendered report; the report is not run a second time.
        return await Task.Run(() =>
        {
            using var ms = new MemoryStream();
            Export(rendered, format, ms, cancellationToken);
            return ms.ToArray();
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task ExportAsync(ExportFormat format, string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The whole output is built in memory first, so the file is written only after the export
        // succeeds.
        var bytes = await ExportAsync(format, cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>PNG de una página concreta (0-based) del reporte.</summary>
    public byte[] ExportPagePng(int pageIndex, int dpi = 150, CancellationToken cancellationToken = default)
    {
        // The whole report runs even though a single page is written.
        var rendered = Run(cancellationToken);
        using var ms = new MemoryStream();
        PngExporter.ExportPage(rendered, pageIndex, ms, dpi, Watermark);
        return ms.ToArray();
    }
}
