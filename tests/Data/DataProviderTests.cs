/*
 * Reads real data through DataProviders.For for each kind of source. The sources are a temporary
 * SQLite file, CSV and xlsx files, a JSON file, an ODBC DSN, local MySQL-protocol and PostgreSQL
 * servers, and closed ports. Each test builds a ReportConnection from an engine name and key/value
 * settings. It then checks the connection message, table listings, parameter binding, list
 * expansion, row limits and the exception types raised. Files live in a temporary folder that
 * Dispose removes.
 */
using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace Dravonix.Reports.Tests.Data;

/// <summary>
/// Every source read through DataProviders.For(connection). MariaDB and PostgreSQL are the
/// servers .ci/databases.sh sets up on 127.0.0.1 (database dravonix_test, user and password dravonix).
/// </summary>
public sealed class DataProviderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravonix-data-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep ventas.db open, so the pools are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private static ReportConnection Connection(string engine, params (string Key, string Value)[] values)
    {
        var connection = new ReportConnection { Name = "Prueba", Engine = engine };
        foreach (var (key, value) in values) connection.Values[key] = value;
        return connection;
    }

    /// <summary>
    /// Binds a single parameter, MIN, to the given value. The second argument is "dravonix" only
    /// for connections with a User setting, and null otherwise. A null maxRows means no row limit.
    /// </summary>
    private static Task<DataTable> Query(ReportConnection connection, string sql, object? parameter, int? maxRows = null) =>
        DataProviders.For(connection).QueryAsync(connection, connection.Values.ContainsKey("User") ? "dravonix" : null!, sql, new Dictionary<string, object?> { ["MIN"] = parameter }, maxRows);

    /// <summary>
    /// Three sales with totals 10.5, 20 and 30, plus the view grandes holding the two over 15. The
    /// tests expect those two back as Luis and Eva.
    /// </summary>
    private string MakeSqlite()
    {
        var file = Path.Combine(_dir, "ventas.db");
        using var db = new SqliteConnection($"Data Source={file}");
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "CREATE TABLE ventas (id INTEGER, cliente TEXT, total REAL);"
            + "INSERT INTO ventas VALUES (1, 'Ana', 10.5), (2, 'Luis', 20), (3, 'Eva', 30);"
            + "CREATE VIEW grandes AS SELECT * FROM ventas WHERE total > 15;";
        command.ExecuteNonQuery();
        return file;
    }

    [Fact]
    public async Task Sqlite_file_is_read_with_parameters_and_stays_read_only()
    {
        var connection = Connection("sqlite", ("File", MakeSqlite()));
        var provider = DataProviders.For(connection);
        Assert.StartsWith("Conexión correcta · SQLite", await provider.TestAsync(connection, null!));
        // Views are listed along with tables, in the order grandes then ventas.
        Assert.Equal(["grandes", "ventas"], (await provider.GetTablesAsync(connection, null!)).Select(t => t.Name));

        // @min binds to the dictionary key MIN regardless of case.
        var rows = await Query(connection, "SELECT cliente FROM ventas WHERE total > @min ORDER BY id", 15m);
        Assert.Equal(["Luis", "Eva"], rows.Rows.Cast<DataRow>().Select(r => r[0]));
        // maxRows 1 cuts the two matching rows down to one.
        Assert.Single((await Query(connection, "SELECT * FROM ventas WHERE total > @Min", 15m, maxRows: 1)).Rows);
        // A write statement fails with SQLite's own exception, and no data changes.
        await Assert.ThrowsAsync<SqliteException>(() => Query(connection, "UPDATE ventas SET total = @min", 0m));
    }

    [Fact]
    public async Task List_parameters_expand_per_item_and_missing_ones_fail()
    {
        var connection = Connection("Sqlite", ("File", MakeSqlite()));
        var sql = "SELECT id FROM ventas WHERE id IN (@Min) ORDER BY id";
        // Each list item is bound as its own value, so 1 and 3 select ids 1 and 3. SQLite returns
        // these as long.
        Assert.Equal([1L, 3L], (await Query(connection, sql, new List<object?> { 1m, 3m })).Rows.Cast<DataRow>().Select(r => r[0]));
        // An empty list binds one NULL, so «IN (NULL)» matches nothing instead of failing.
        Assert.Empty((await Query(connection, sql, new List<object?>())).Rows);
        // The value is bound, never pasted: a quote in it is plain text.
        Assert.Empty((await Query(connection, "SELECT * FROM ventas WHERE cliente = @min", "x' OR '1'='1")).Rows);
        // The query names @Otro, but the dictionary only has MIN, so the call throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Query(connection, "SELECT * FROM ventas WHERE id = @Otro", 1m));
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("xlsx")]
    public async Task Excel_and_csv_files_are_read(string extension)
    {
        var file = Path.Combine(_dir, "ventas." + extension);
        if (extension == "csv")
        {
            // Semicolon-separated with a header row, this holds the same data as the sheet built
            // below.
            File.WriteAllText(file, "cliente;total\nAna;10.5\nLuis;20\n");
        }
        else
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Hoja1");
            sheet.Cell("A1").Value = "cliente";
            sheet.Cell("B1").Value = "total";
            sheet.Cell("A2").Value = "Ana";
            sheet.Cell("B2").Value = 10.5;
            sheet.Cell("A3").Value = "Luis";
            sheet.Cell("B3").Value = 20;
            workbook.SaveAs(file);
        }
        // For these files the query text is a sheet name, matched ignoring case against Hoja1. It
        // contains no parameter.
        var rows = await Query(Connection("ExcelCsv", ("File", file)), "hoja1", 15m);
        Assert.Equal(["Ana", "Luis"], rows.Rows.Cast<DataRow>().Select(r => r["cliente"]));
        // Numbers come back as decimal, from CSV text and spreadsheet cells alike.
        Assert.Equal(20m, rows.Rows[1]["total"]);
    }

    [Fact]
    public async Task Json_file_is_read()
    {
        var file = Path.Combine(_dir, "ventas.json");
        File.WriteAllText(file, """[{"cliente": "Ana", "total": 10.5}, {"cliente": "Luis", "total": 20}]""");
        // For a JSON file the query is empty, and each object in the array becomes a row.
        var rows = await Query(Connection("DotNetObjects", ("File", file)), string.Empty, 15m);
        Assert.Equal(["Ana", "Luis"], rows.Rows.Cast<DataRow>().Select(r => r["cliente"]));
    }

    /// <summary>
    /// Calls setenv from the C library, so this test needs a platform that provides libc.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public async Task Odbc_reads_a_dsn_named_by_odbcini()
    {
        var ini = Path.Combine(_dir, "odbc.ini");
        // The DSN names the SQLite3 ODBC driver and points at a fresh ventas.db.
        File.WriteAllText(ini, $"[DravonixPrueba]\nDriver=SQLite3\nDatabase={MakeSqlite()}\n");
        // unixODBC reads the native environment, which Environment.SetEnvironmentVariable does not change.
        Assert.Equal(0, setenv("ODBCINI", ini, 1));
        var connection = Connection("Odbc", ("Dsn", "DravonixPrueba"));
        var provider = DataProviders.For(connection);

        var tables = await provider.GetTablesAsync(connection, null!);
        Assert.Contains(tables, t => t is { Name: "ventas", Kind: "TABLE" });
        Assert.Contains(tables, t => t is { Name: "grandes", Kind: "VIEW" });
        // An integer: the SQLite ODBC driver cannot bind decimals (SQL_C_NUMERIC).
        var rows = await Query(connection, "SELECT cliente FROM ventas WHERE total > @min AND id < @MIN + 20 ORDER BY id", 15);
        // @min and @MIN are the one parameter, bound to 15 twice. Since id < 35 keeps all three
        // rows, only total > 15 filters, which leaves Luis and Eva.
        Assert.Equal(["Luis", "Eva"], rows.Rows.Cast<DataRow>().Select(r => r[0]));
    }

    [Theory]
    [InlineData("mysql")]
    [InlineData("PostgreSql")]
    public async Task Servers_on_localhost_list_and_query_tables(string engine)
    {
        var mysql = engine == "mysql";
        // The tables are recreated on every run under a dx_ prefix. The view is dropped first
        // because it depends on the table.
        await using (DbConnection db = mysql
            ? new MySqlConnection("Server=127.0.0.1;Database=dravonix_test;User ID=dravonix;Password=dravonix")
            : new NpgsqlConnection("Host=127.0.0.1;Database=dravonix_test;Username=dravonix;Password=dravonix"))
        {
            await db.OpenAsync();
            await using var command = db.CreateCommand();
            command.CommandText = "DROP VIEW IF EXISTS dx_grandes; DROP TABLE IF EXISTS dx_ventas;"
                + "CREATE TABLE dx_ventas (id INT, cliente VARCHAR(20), total DECIMAL(10,2));"
                + "INSERT INTO dx_ventas VALUES (1, 'Ana', 10.5), (2, 'Luis', 20), (3, 'Eva', 30);"
                + "CREATE VIEW dx_grandes AS SELECT * FROM dx_ventas WHERE total > 15;";
            await command.ExecuteNonQueryAsync();
        }
        // The port is each server's default. Schema is passed for both engines.
        var connection = Connection(engine, ("Server", "127.0.0.1"), ("Port", mysql ? "3306" : "5432"),
            ("Database", "dravonix_test"), ("Schema", "public"), ("User", "dravonix"));
        var provider = DataProviders.For(connection);
        Assert.StartsWith("Conexión correcta", await provider.TestAsync(connection, "dravonix"));
        var tables = await provider.GetTablesAsync(connection, "dravonix");
        Assert.Contains(tables, t => t.Name == "dx_grandes");

        // DefaultQuery builds the provider's select over the listed table, and the filter is
        // appended to it.
        var sql = provider.DefaultQuery(tables.Single(t => t.Name == "dx_ventas")) + " WHERE total > @Min ORDER BY id";
        var rows = await Query(connection, sql, 15m);
        Assert.Equal(["Luis", "Eva"], rows.Rows.Cast<DataRow>().Select(r => r["cliente"]));
        Assert.Single((await Query(connection, sql, 15m, maxRows: 1)).Rows);
    }

    [Theory]
    [InlineData("SqlServer", "Server=127.0.0.1;Port={0};Auth=SQL Server;Database=x;User=sa")]
    [InlineData("AzureSql", "Server=127.0.0.1,{0};Database=x;User=sa")]
    [InlineData("Oracle", "Server=127.0.0.1;Port={0};Service=ORCLPDB1;Schema=;User=system")]
    [InlineData("SybaseAse", "Server=127.0.0.1;Port={0};Database=x;Charset=iso_1;User=sa")]
    public async Task Unreachable_servers_fail_with_the_clients_error(string engine, string values)
    {
        // Binding to port 0 lets the system choose a free port. Stopping the listener leaves that
        // port closed, so each client's connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Splits the settings into Key=Value pairs. "Schema=" gives an empty value, and AzureSql
        // carries its port after a comma in Server.
        var connection = Connection(engine, string.Format(values, port).Split(';').Select(v => v.Split('=')).Select(p => (p[0], p[1])).ToArray());

        // The connection dialog shows the error's message; DravonixReport wraps a DbException with the source name.
        await Assert.ThrowsAnyAsync<DbException>(() => DataProviders.For(connection).TestAsync(connection, "x"));
    }

    [Fact]
    public async Task Db2_for_i_without_the_ibm_driver_says_what_to_install()
    {
        // Driver names the first entry of OdbcDrivers.IbmINames. Since that driver is not
        // installed here, TestAsync fails with MissingIbmIMessage's text.
        var connection = Connection("db2fori", ("Server", "127.0.0.1"), ("Library", "QGPL"),
            ("Driver", OdbcDrivers.IbmINames[0]), ("Translate", "Sí"), ("User", "QSECOFR"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DataProviders.For(connection).TestAsync(connection, "x"));
        Assert.Equal(OdbcDrivers.MissingIbmIMessage(), error.Message);
    }

    [Fact]
    public void Engine_names_resolve_ignoring_case_and_unknown_ones_fail()
    {
        // Engine names match DbEngine ignoring case, so "azuresql" resolves to AzureSql.
        Assert.Equal(DbEngine.AzureSql, DataProviders.For(Connection("azuresql")).Engine);
        var error = Assert.Throws<NotSupportedException>(() => DataProviders.For(Connection("Nope")));
        Assert.Equal("Motor desconocido en la conexión «Prueba»: Nope", error.Message);
    }

    [Fact]
    public async Task Csv_comma_decimals_are_not_read_as_thousands()
    {
        var file = Path.Combine(_dir, "ventas.csv");
        File.WriteAllText(file, "cliente;total\nAna;10,5\nLuis;20\n");
        var rows = await Query(Connection("ExcelCsv", ("File", file)), "hoja1", 15m);
        // With the semicolon separator, "10,5" stays the text 10,5 instead of becoming 105.
        Assert.Equal("10,5", rows.Rows[0]["total"]);
    }
}
