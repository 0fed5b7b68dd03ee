/*
 * Tests the DravonixReport API end to end against the SQLite database SampleReport creates.
 * Reports are loaded from a path, a stream or a document, then run with data, parameters,
 * connection passwords and connection values overridden in turn. Other tests cover schema reading,
 * data saved in the .orpt, and PDF content rasterized into an image. xUnit makes a new instance
 * for each test, so each test gets its own temporary folder and database, and Dispose deletes
 * them.
 */
using System.Data;
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;
using SkiaSharp;

namespace Dravonix.Reports.Tests.Rendering;

public class DravonixReportTests : IDisposable
{
    /// <summary>
    /// The folder is created when the field initializes, before the constructor puts the database
    /// in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dravonix-api").FullName;
    private readonly string _db;

    public DravonixReportTests() => _db = SampleReport.CreateDatabase(_dir);

    /// <summary>
    /// Recursive delete, so the database and any .orpt written during the test go too.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private static List<string> Texts(RenderedReport rendered)
        => rendered.Pages.SelectMany(p => p.Elements).OfType<LayoutText>().Select(t => t.Text).ToList();

    /// <summary>
    /// Reads the client column from the detail texts that start left of x 50, in print order; it
    /// relies on SampleReport's layout.
    /// </summary>
    private static List<string> Clients(RenderedReport rendered)
        => rendered.Pages.SelectMany(p => p.Elements).OfType<LayoutText>().Where(t => t.Band == BandKind.Detail && t.X < 50).Select(t => t.Text).ToList();

    [Fact]
    public async Task Load_FromPathStreamAndDocument_RunsWithTheReportsOwnConnection()
    {
        var path = Path.Combine(_dir, "ventas.orpt");
        File.WriteAllText(path, OrptSerializer.Serialize(SampleReport.Create(_db)));
        // Two separate streams, because Load and LoadAsync each read their own to the end.
        await using var stream = File.OpenRead(path);
        await using var asyncStream = File.OpenRead(path);
        var reports = new[]
        {
            DravonixReport.Load(path), DravonixReport.Load(stream),
            await DravonixReport.LoadAsync(asyncStream), DravonixReport.FromDocument(SampleReport.Create(_db)),
        };
        foreach (var report in reports)
        {
            var rendered = await report.RunAsync();
            // Each of the four entry points, run against the report's own connection, yields the
            // same clients in the same order.
            Assert.Equal(["Épsilon", "Alfa", "Beta", "Delta", "Gamma"], Clients(rendered));
            Assert.Contains("525", Texts(rendered));
        }
        Assert.True(stream.CanRead); // the caller's stream stays open
    }

    [Fact]
    public void SetDataSource_WinsOverTheConnection()
    {
        // The path does not exist, so the run can only succeed if the table given below replaces
        // the query.
        var document = SampleReport.Create(Path.Combine(_dir, "no-existe.db"));
        var rows = new DataTable();
        rows.Columns.Add("Region"); rows.Columns.Add("Cliente"); rows.Columns.Add("Monto", typeof(double));
        rows.Rows.Add("Oeste", "Zeta", 10.0);
        // SetDataSource returns the report, so Run chains onto it.
        var rendered = DravonixReport.FromDocument(document).SetDataSource("Ventas", rows).Run();
        Assert.Equal(["Zeta"], Clients(rendered));
    }

    [Fact]
    public void SetParameter_OverridesDefaults_AndARangeReachesSqlAsDesdeHasta()
    {
        // A range parameter named Rango reaches SQL as two parameters, Rango_Desde and
        // Rango_Hasta.
        var document = SampleReport.Create(_db,
            "SELECT Region, Cliente, Monto FROM Ventas WHERE Monto BETWEEN @Rango_Desde AND @Rango_Hasta AND Region <> @Excluir ORDER BY Region, Cliente");
        // The range default is written as "low;high".
        document.Parameters =
        [
            new ReportParameter { Name = "Rango", Type = ParameterType.Float, IsRange = true, DefaultValue = "0;1000" },
            new ReportParameter { Name = "Excluir", Type = ParameterType.String, DefaultValue = "Centro" },
        ];
        var report = DravonixReport.FromDocument(document);
        // With the defaults (0 to 1000, excluding Centro), four clients remain.
        Assert.Equal(["Alfa", "Beta", "Delta", "Gamma"], Clients(report.Run()));

        // "rango" in lower case still finds Rango, so parameter names match regardless of case.
        // The range 100 to 300, excluding Sur, leaves only Alfa.
        report.SetParameter("rango", new RangeValue(100m, 300m)).SetParameter("Excluir", "Sur");
        Assert.Equal(["Alfa"], Clients(report.Run()));
    }

    [Fact]
    public void Passwords_SetOneWinsOverTheResolver_EvenWhenNull()
    {
        var report = DravonixReport.FromDocument(SampleReport.Create(_db));
        var asked = new List<string>();
        // The resolver records which connection it is asked about; returning null means no
        // password.
        report.PasswordResolver = c => { asked.Add(c.Name); return null; };
        report.Run();
        // The resolver is asked once, for the one connection "Db".
        Assert.Equal(["Db"], asked);

        // This SQLite build has no encryption, so a password that reaches the provider fails the load.
        report.SetConnectionPassword("db", "secreto");
        // The error names both the source and its connection.
        var error = Assert.Throws<ReportException>(() => report.Run());
        Assert.Contains("«Ventas» (conexión «Db»)", error.Message);

        // An explicit null still counts as set, so the resolver is not asked again and its list
        // keeps one entry.
        report.SetConnectionPassword("Db", null);
        report.Run();
        Assert.Single(asked);
    }

    [Fact]
    public void SetConnectionValue_PointsTheConnectionElsewhere()
    {
        var report = DravonixReport.FromDocument(SampleReport.Create(Path.Combine(_dir, "no-existe.db")));
        Assert.Throws<ReportException>(() => report.Run());
        // "DB" finds the connection "Db", so connection names match regardless of case.
        report.SetConnectionValue("DB", "File", _db);
        Assert.Equal(5, Clients(report.Run()).Count);
        // An unknown connection name fails when the value is set, not later at run time.
        Assert.Throws<ArgumentException>(() => report.SetConnectionValue("Otra", "File", _db));
    }

    [Fact]
    public void Run_SourceWithAnUnknownConnection_Throws()
    {
        var document = SampleReport.Create(_db);
        // The source now names a connection the document does not define.
        document.DataSources[0].Connection = "Otra";
        Assert.Contains("«Otra»", Assert.Throws<ReportException>(() => DravonixReport.FromDocument(document).Run()).Message);
    }

    [Fact]
    public async Task ReadSchemaAsync_ReadsOneRowPerSource_AndTheNextRunReadsThemAll()
    {
        var report = DravonixReport.FromDocument(SampleReport.Create(_db));
        // The schema is keyed regardless of case. Reading it loads only one row per source into
        // LoadedTables.
        var schema = await report.ReadSchemaAsync();
        Assert.Equal(["Region", "Cliente", "Monto"], schema["ventas"]);
        Assert.Equal(1, report.LoadedTables["Ventas"].Rows.Count);
        report.Run();
        // The next run replaces that single row with the full table.
        Assert.Equal(5, report.LoadedTables["Ventas"].Rows.Count);
    }

    [Fact]
    public void SavedData_RoundTripsThroughTheOrpt_AndServesTheRunWithoutTheDatabase()
    {
        var document = SampleReport.Create(_db);
        // A subreport's source is saved in the main report too, and read back from there.
        document.Bands[^1].Controls.Add(new SubreportControl { Name = "sub", Y = 86, Width = 100, Height = 4, Report = new ReportDocument
        {
            MainDataSource = "Mayores",
            DataSources = [new ReportDataSourceDef { Name = "Mayores", Connection = "Db", Query = "SELECT 'Mayor ' || Cliente AS Nombre FROM Ventas WHERE Monto > 100" }],
            Bands = [new Band { Name = "D", Kind = BandKind.Detail, HeightMm = 4, Controls = [new FieldControl { Name = "n", Source = "Mayores.Nombre", Width = 50, Height = 4 }] }],
        } });
        var first = DravonixReport.FromDocument(document);
        first.Run();
        // Stores the tables the run just loaded, including the subreport's, in the document, so
        // the JSON below carries them.
        first.SaveLoadedDataInDocument();
        var json = OrptSerializer.Serialize(first.Document);

        var second = DravonixReport.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            .SetConnectionValue("Db", "File", Path.Combine(_dir, "no-existe.db"));
        // The connection now points at a missing file, so without saved data the run fails.
        Assert.Throws<ReportException>(() => second.Run());
        second.UseSavedData = true;
        var rendered = second.Run();
        Assert.Equal(["Épsilon", "Alfa", "Beta", "Delta", "Gamma"], Clients(rendered));
        Assert.Contains("525", Texts(rendered));
        Assert.Contains("Mayor Gamma", Texts(rendered));
        // With saved data nothing is read from a database, so LoadedTables stays empty.
        Assert.Empty(second.LoadedTables);
    }

    [Fact]
    public void PdfContent_IsDrawnThroughPdfium_OrThePlaceholderForAMissingPage()
    {
        using var pdf = new MemoryStream();
        // Draws a one-page, 100×100 red PDF in memory. Disposing the document completes the stream
        // before ToArray reads it.
        using (var doc = SKDocument.CreatePdf(pdf))
        {
            doc.BeginPage(100, 100).Clear(SKColors.Red);
            doc.EndPage();
            doc.Close();
        }
        var control = new PdfContentControl { Name = "anexo", PdfBase64 = Convert.ToBase64String(pdf.ToArray()), Width = 40, Height = 40 };
        var document = new ReportDocument { Bands = [new Band { Kind = BandKind.ReportHeader, HeightMm = 50, Controls = [control] }] };

        // The control is drawn as one image; a red centre pixel shows the PDF page was rasterized.
        var image = DravonixReport.FromDocument(document).Run().Pages[0].Elements.OfType<LayoutImage>().Single();
        using var bitmap = SKBitmap.Decode(image.Data);
        Assert.Equal(SKColors.Red, bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2));

        // The PDF has only one page, so page 5 draws the placeholder text instead.
        control.PageNumber = 5;
        Assert.Contains("Contenido PDF · página 5", Texts(DravonixReport.FromDocument(document).Run()));
    }
}
