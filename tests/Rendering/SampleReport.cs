/*
 * Builds the shared fixture for the rendering tests. It is a SQLite file holding the five Rows in
 * a Ventas table, plus a report document that reads it through a connection named Db and a data
 * source named Ventas. The default query orders by region, then client, which fixes the client
 * order the tests expect. The report footer starts a new page, so the output has two pages: the
 * groups first, then the total and the chart.
 */
using Dravonix.Reports.Core;
using Microsoft.Data.Sqlite;

namespace Dravonix.Reports.Tests.Rendering;

/// <summary>A SQLite file of sales and a report over it: page header, a group by region with a
/// subtotal, detail rows, a chart and a grand total in the report footer.</summary>
internal static class SampleReport
{
    /// <summary>
    /// Region totals are Norte 200, Sur 250 and Centro 75, 525 in all.
    /// </summary>
    public static readonly (string Region, string Cliente, double Monto)[] Rows =
    [
        ("Norte", "Alfa", 120), ("Norte", "Beta", 80), ("Sur", "Gamma", 200), ("Sur", "Delta", 50), ("Centro", "Épsilon", 75),
    ];

    public static string CreateDatabase(string dir)
    {
        var file = Path.Combine(dir, "ventas.db");
        // Pooling is off so that disposing the connection releases the file, letting the tests
        // delete their temp directory.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ConnectionString))
        {
            connection.Open();
            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE Ventas (Region TEXT, Cliente TEXT, Monto REAL)";
            create.ExecuteNonQuery();
            foreach (var (region, cliente, monto) in Rows)
            {
                using var insert = connection.CreateCommand();
                // Values are bound as parameters, with one insert per row.
                insert.CommandText = "INSERT INTO Ventas VALUES ($r, $c, $m)";
                insert.Parameters.AddWithValue("$r", region);
                insert.Parameters.AddWithValue("$c", cliente);
                insert.Parameters.AddWithValue("$m", monto);
                insert.ExecuteNonQuery();
            }
        }
        return file;
    }

    /// <summary>
    /// dbFile becomes the connection's File value; query replaces the default SQL for tests that
    /// need parameters.
    /// </summary>
    public static ReportDocument Create(string dbFile, string query = "SELECT Region, Cliente, Monto FROM Ventas ORDER BY Region, Cliente")
    {
        // A new style on each call, so no two controls share one instance.
        TextStyle Bold() => new() { Bold = true, FontSizePt = 11 };
        // Group header and footer share level 1, grouped by Ventas.Region. The subtotal sets no
        // summary scope, while total sets SummaryScope.Report. The chart sums Monto by region at Y
        // 10, below the label. cliente at X 10 and monto at X 100 are the positions the tests'
        // column filters rely on.
        return new ReportDocument
        {
            Name = "Ventas por región",
            MainDataSource = "Ventas",
            Connections = [new ReportConnection { Name = "Db", Engine = "Sqlite", Values = { ["File"] = dbFile } }],
            DataSources = [new ReportDataSourceDef { Name = "Ventas", Connection = "Db", Query = query }],
            Bands =
            [
                new Band { Name = "Encabezado", Kind = BandKind.PageHeader, HeightMm = 10,
                    Controls = [new TextControl { Name = "titulo", Text = "Informe de ventas", Width = 120, Height = 7, Style = Bold() }] },
                new Band { Name = "Region", Kind = BandKind.GroupHeader, GroupLevel = 1, GroupBy = "Ventas.Region", HeightMm = 7,
                    Controls = [new FieldControl { Name = "region", Source = "Ventas.Region", Width = 60, Height = 6, Style = Bold() }] },
                new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 6,
                    Controls =
                    [
                        new FieldControl { Name = "cliente", Source = "Ventas.Cliente", X = 10, Width = 60, Height = 5 },
                        new FieldControl { Name = "monto", Source = "Ventas.Monto", X = 100, Width = 40, Height = 5, Style = new TextStyle { Align = TextAlign.Right } },
                    ] },
                new Band { Name = "PieRegion", Kind = BandKind.GroupFooter, GroupLevel = 1, HeightMm = 7,
                    Controls = [new FieldControl { Name = "subtotal", Source = "Ventas.Monto", Summary = RunningSummary.Sum, X = 100, Width = 40, Height = 5, Style = new TextStyle { Align = TextAlign.Right, Bold = true } }] },
                new Band { Name = "Final", Kind = BandKind.ReportFooter, HeightMm = 90, NewPageBefore = true,
                    Controls =
                    [
                        new TextControl { Name = "etiqueta", Text = "Total general", X = 10, Width = 60, Height = 6, Style = Bold() },
                        new FieldControl { Name = "total", Source = "Ventas.Monto", Summary = RunningSummary.Sum, SummaryScope = SummaryScope.Report, X = 100, Width = 40, Height = 6, Style = new TextStyle { Align = TextAlign.Right, Bold = true } },
                        new ChartControl { Name = "grafica", ChartType = ChartType.Bar, Title = "Monto por región", CategoryField = "Ventas.Region", ValueField = "Ventas.Monto", Summary = RunningSummary.Sum, ShowValues = true, Y = 10, Width = 150, Height = 75 },
                    ] },
            ],
        };
    }
}
