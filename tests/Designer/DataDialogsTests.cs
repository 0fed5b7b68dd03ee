/*
 * Exercises the Data menu dialogs' view models against a real SQLite file that each test instance
 * creates in the temp folder, with two small tables, clientes and pedidos. The constructor seeds
 * the file, Dispose deletes it, and Exec lets a test change the schema partway through so the
 * database no longer matches the report. Each test drives a view model through its commands in the
 * order a user would click. It then checks both the status text and what ended up in the
 * ReportDocument. Until polls for work that the link-tables dialog starts on its own.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.ViewModels;
using Microsoft.Data.Sqlite;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>The Data menu dialogs' view models, against a SQLite file made here.</summary>
public sealed class DataDialogsTests : IDisposable
{
    /// <summary>
    /// A new GUID in the name gives each instance its own file, and xUnit builds a fresh instance
    /// per test, so tests never share a database.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"data-dialogs-{Guid.NewGuid():N}.db");

    public DataDialogsTests()
    {
        // pedidos.cliente_id holds values of clientes.id (1 and 2), which gives the join test
        // matching rows.
        Exec("CREATE TABLE clientes (id INTEGER, nombre TEXT, ciudad TEXT);"
           + "CREATE TABLE pedidos (id INTEGER, cliente_id INTEGER, total REAL);"
           + "INSERT INTO clientes VALUES (1, 'Ana', 'San Salvador'), (2, 'Luis', 'Santa Ana');"
           + "INSERT INTO pedidos VALUES (10, 1, 25.5), (11, 2, 99.9);");
    }

    public void Dispose()
    {
        // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps the file open;
        // clearing the pools first lets the delete succeed where an open file can't be removed.
        SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }

    private void Exec(string sql)
    {
        // Each call opens and disposes its own connection, so every statement is committed before
        // the test's next step runs.
        using var db = new SqliteConnection($"Data Source={_db}");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // The SQL string may hold several statements separated by semicolons, as the constructor's
        // does; SQLite runs them in turn.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The connection definition used by the link, verify and parameter tests: engine "Sqlite",
    /// with the database path under the "File" key.
    /// </summary>
    private ReportConnection Tienda() => new() { Name = "tienda", Engine = "Sqlite", Values = { ["File"] = _db } };

    private static async Task Until(Func<bool> done)
    {
        // At most 200 checks 25 ms apart, so a wait gives up after about five seconds; the final
        // Assert then fails instead of the test hanging.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task New_connection_browses_a_sqlite_file_tests_it_and_adds_connection_and_source()
    {
        var document = new ReportDocument();
        // PickFile is replaced so that Browse receives the temp path without opening a picker.
        var vm = new ConnectionViewModel(document) { PickFile = _ => Task.FromResult<string?>(_db) };
        bool? closed = null;
        // The second argument says whether something was added; closed stays null if the event
        // never fires, so Assert.True(closed) catches a dialog that didn't close.
        vm.CloseRequested += (_, added) => closed = added;
        vm.SelectedEngine = vm.Engines.Single(e => e.Info.Engine == DbEngine.Sqlite);

        // Browse takes the field it fills; the SQLite engine has exactly one file field.
        await vm.BrowseCommand.ExecuteAsync(vm.Fields.Single(f => f.IsFile));
        await vm.TestCommand.ExecuteAsync(null);
        Assert.False(vm.StatusIsError, vm.Status);
        // Order() keeps the check independent of listing order; after a good test the first table,
        // clientes, becomes the default source name.
        Assert.Equal(["clientes", "pedidos"], vm.Tables.Select(t => t.Name).Order());
        Assert.Equal("clientes", vm.SourceName);
        // No query is typed, so trying it reads the default source's columns into FieldsText.
        await vm.TryQueryCommand.ExecuteAsync(null);
        Assert.Contains("id, nombre, ciudad", vm.FieldsText);
        await vm.AddCommand.ExecuteAsync(null);

        Assert.True(closed);
        var connection = Assert.Single(document.Connections);
        Assert.Equal(("Sqlite", _db), (connection.Engine, connection.Values["File"]));
        var source = Assert.Single(document.DataSources);
        // The source refers to its connection by name, and as the only source it becomes the
        // document's main data source.
        Assert.Equal((connection.Name, "clientes"), (source.Connection, document.MainDataSource));
        Assert.Equal(["id", "nombre", "ciudad"], source.Fields.Select(f => f.Name));
    }

    [Fact]
    public async Task New_connection_shows_missing_names_bad_files_and_bad_queries()
    {
        var document = new ReportDocument();
        var vm = new ConnectionViewModel(document);
        // Every step below must fail, so any close fails the test at once.
        vm.CloseRequested += (_, _) => Assert.Fail("closed");
        vm.SelectedEngine = vm.Engines.Single(e => e.Info.Engine == DbEngine.Sqlite);

        // A whitespace-only name counts as missing and is reported before the connection is tried.
        vm.ConnectionName = " ";
        await vm.AddCommand.ExecuteAsync(null);
        Assert.True(vm.StatusIsError);
        Assert.Contains("nombre de la conexión", vm.Status);

        vm.ConnectionName = "tienda";
        vm.SourceName = "datos";
        // SQLite can't create a file in a directory that doesn't exist, so the test fails; the
        // driver's wording varies, so only a non-empty status is checked.
        vm.Fields.Single(f => f.IsFile).Value = Path.Combine(Path.GetTempPath(), "no-such-dir", "x.db");
        await vm.TestCommand.ExecuteAsync(null);
        Assert.True(vm.StatusIsError);
        Assert.False(string.IsNullOrWhiteSpace(vm.Status));

        vm.Fields.Single(f => f.IsFile).Value = _db;
        // Add runs the query before adding anything; SQLite's "no such table" reaches the status,
        // and the document stays empty.
        vm.Query = "SELECT * FROM nada";
        await vm.AddCommand.ExecuteAsync(null);
        Assert.True(vm.StatusIsError);
        Assert.Contains("no such table", vm.Status);
        Assert.Empty(document.Connections);
    }

    [Fact]
    public async Task A_refused_sql_server_shows_the_client_message_rather_than_its_innermost_one()
    {
        // No engine is selected, so the default engine is used; it has Server and Port fields.
        var vm = new ConnectionViewModel(new ReportDocument());
        vm.Fields.Single(f => f.Key == "Server").Value = "127.0.0.1";
        // Nothing listens on port 1 of the loopback address, so the connection is refused; the
        // status must carry the client's own message, which names SQL Server, not the innermost
        // socket error.
        vm.Fields.Single(f => f.Key == "Port").Value = "1";

        await vm.TestCommand.ExecuteAsync(null);

        Assert.True(vm.StatusIsError);
        Assert.Contains("SQL Server", vm.Status);
    }

    [Fact]
    public async Task Link_tables_joins_two_tables_of_a_sqlite_connection_into_a_new_source()
    {
        // Only "tienda" is offered below, so the connection with engine ExcelCsv is filtered out
        // of the list.
        var document = new ReportDocument { Connections = [Tienda(), new ReportConnection { Name = "hoja", Engine = "ExcelCsv" }] };
        var vm = new LinkTablesViewModel(document);
        bool? closed = null;
        vm.CloseRequested += (_, ok) => closed = ok;
        Assert.Equal(["tienda"], vm.ConnectionNames);

        // Accepting with no tables only sets an error status and doesn't close.
        await vm.AcceptCommand.ExecuteAsync(null);
        Assert.True(vm.StatusIsError);
        Assert.Equal("Agrega al menos una tabla.", vm.Status);

        // The view model loads the first connection's tables by itself after construction; waiting
        // for both tables and for IsBusy to clear avoids racing that load.
        await Until(() => vm.AvailableTables.Count == 2 && !vm.IsBusy);
        foreach (var name in new[] { "clientes", "pedidos" })
        {
            vm.SelectedAvailable = vm.AvailableTables.Single(t => t.Name == name);
            await vm.AddTableCommand.ExecuteAsync(null);
        }
        // Two tables give exactly one link row; going by the SQL below, its left side is
        // clientes.id.
        var link = Assert.Single(vm.Links);
        link.Right = "pedidos.cliente_id";
        // JoinIndex 1 yields LEFT JOIN; tables are aliased t1 and t2 in the order they were added,
        // and identifiers are double-quoted.
        link.JoinIndex = 1;
        vm.SourceName = "ventas";
        Assert.Contains("LEFT JOIN \"pedidos\" t2 ON t1.\"id\" = t2.\"cliente_id\"", vm.Sql);
        await vm.AcceptCommand.ExecuteAsync(null);

        Assert.True(closed, vm.Status);
        var source = Assert.Single(document.DataSources);
        Assert.Equal(("ventas", "tienda", vm.Sql), (source.Name, source.Connection, source.Query));
        // The second table's id would clash with the first's, so it comes out as pedidos_id, while
        // cliente_id and total keep their names.
        Assert.Equal(["id", "nombre", "ciudad", "pedidos_id", "cliente_id", "total"], source.Fields.Select(f => f.Name));
    }

    [Fact]
    public async Task Link_tables_gives_a_table_added_after_a_removal_its_own_alias()
    {
        var vm = new LinkTablesViewModel(new ReportDocument { Connections = [Tienda()] });
        await Until(() => vm.AvailableTables.Count == 2 && !vm.IsBusy);
        foreach (var name in new[] { "clientes", "pedidos" })
        {
            vm.SelectedAvailable = vm.AvailableTables.Single(t => t.Name == name);
            await vm.AddTableCommand.ExecuteAsync(null);
        }
        // Removing t1 leaves t2 in use; re-adding clientes must not take t2 again, as an alias
        // taken from the table count (two tables → t2) would.
        vm.SelectedTable = vm.Tables[0];
        vm.RemoveTableCommand.Execute(null);
        vm.SelectedAvailable = vm.AvailableTables.Single(t => t.Name == "clientes");
        await vm.AddTableCommand.ExecuteAsync(null);

        Assert.Equal(2, vm.Tables.Select(t => t.Alias).Distinct().Count());
    }

    [Fact]
    public async Task New_connection_saves_the_fields_of_a_query_edited_after_trying_it()
    {
        var document = new ReportDocument();
        var vm = new ConnectionViewModel(document);
        vm.SelectedEngine = vm.Engines.Single(e => e.Info.Engine == DbEngine.Sqlite);
        vm.Fields.Single(f => f.IsFile).Value = _db;
        vm.SourceName = "datos";
        vm.Query = "SELECT * FROM clientes";
        // Trying the first query fills in its fields; the query is then edited, and Add must read
        // the new query's columns, not keep the tried ones.
        await vm.TryQueryCommand.ExecuteAsync(null);

        vm.Query = "SELECT id, total FROM pedidos";
        await vm.AddCommand.ExecuteAsync(null);

        // Two columns from pedidos, not the three of clientes from the earlier try.
        Assert.Equal(["id", "total"], Assert.Single(document.DataSources).Fields.Select(f => f.Name));
    }

    /// <summary>
    /// Builds a main window with one connection, a clientes source listing its three fields, and a
    /// detail-band field fld1 bound to clientes.ciudad; the given dialogs answer the verify
    /// prompts.
    /// </summary>
    private MainWindowViewModel ReportOnClientes(IDesignerDialogs dialogs)
    {
        var vm = new MainWindowViewModel(new UserSettings()) { Dialogs = dialogs };
        vm.Document.Connections.Add(Tienda());
        vm.Document.DataSources.Add(new ReportDataSourceDef
        {
            Name = "clientes", Connection = "tienda", Query = "SELECT * FROM clientes",
            Fields = [new() { Name = "id" }, new() { Name = "nombre" }, new() { Name = "ciudad" }],
        });
        // A control's Source is written "source.field"; the verify tests follow this value.
        vm.Document.Bands.First(b => b.Kind == BandKind.Detail).Controls.Add(new FieldControl { Name = "fld1", Source = "clientes.ciudad" });
        return vm;
    }

    /// <summary>
    /// Searches every band on each call, so it reads the control as it stands after a replace or an
    /// undo.
    /// </summary>
    private static string SourceOfFld1(MainWindowViewModel vm)
        => vm.Document.Bands.SelectMany(b => b.Controls).OfType<FieldControl>().Single(c => c.Name == "fld1").Source;

    [Fact]
    public async Task Verify_database_replaces_a_renamed_column_everywhere_and_undo_brings_it_back()
    {
        // The dialogs answer the replacement prompt with "municipio", and the column is then
        // renamed in the file, so the saved field list no longer matches the table.
        var vm = ReportOnClientes(new UserDialogs { Replacement = "municipio" });
        Exec("ALTER TABLE clientes RENAME COLUMN ciudad TO municipio;");

        await vm.VerifyDatabaseCommand.ExecuteAsync(null);
        Assert.Equal("clientes.municipio", SourceOfFld1(vm));
        Assert.Contains("municipio", vm.Document.DataSources[0].Fields.Select(f => f.Name));

        // One undo restores the binding, so the replacement counts as a single undoable step.
        vm.UndoCommand.Execute(null);
        Assert.Equal("clientes.ciudad", SourceOfFld1(vm));
    }

    [Fact]
    public async Task Verify_database_shows_why_a_source_could_not_be_read()
    {
        var user = new UserDialogs { Replacement = "municipio" };
        var vm = ReportOnClientes(user);
        // Dropping the table makes the source's query fail when it is verified.
        Exec("DROP TABLE clientes;");

        await vm.VerifyDatabaseCommand.ExecuteAsync(null);

        // Verified is the verify dialog's view model as the dialogs received it; its status
        // carries SQLite's error, and the binding is left unchanged.
        Assert.True(user.Verified!.StatusIsError);
        Assert.Contains("no such table", user.Verified.Status);
        Assert.Equal("clientes.ciudad", SourceOfFld1(vm));
    }

    [Fact]
    public void Parameters_add_edit_every_setting_and_delete()
    {
        var owner = new MainWindowViewModel(new UserSettings());
        owner.Document.Connections.Add(Tienda());
        var vm = new ParametersViewModel(owner);

        // Add creates a parameter and selects it; each setter below writes straight into that
        // parameter, with no separate save step.
        vm.AddCommand.Execute(null);
        // The leading @ is dropped from the stored name, while the list title shows it with ?, the
        // prefix parameters take in expressions.
        vm.NameText = "@Ciudad";
        vm.TypeIndex = (int)ParameterType.String;
        vm.PromptText = "Ciudad del cliente";
        vm.DefaultText = "San Salvador";
        // One option per line, as "value | description" with spaces trimmed; a line without a bar
        // gets a null description: "SS | San Salvador" → ("SS", "San Salvador"), "SA" → ("SA",
        // null).
        vm.OptionsText = "SS | San Salvador\nSA";
        vm.LimitToList = true;
        vm.OptionsConnectionText = "tienda";
        // The surrounding spaces are trimmed when the query is stored.
        vm.OptionsQueryText = " SELECT DISTINCT ciudad FROM clientes ";
        vm.AllowMultiple = true;
        vm.IsRange = true;

        var p = Assert.Single(owner.Document.Parameters);
        Assert.Equal(("Ciudad", "?Ciudad", "Ciudad del cliente", "San Salvador"), (p.Name, vm.Selected!.Title, p.Prompt, p.DefaultValue));
        Assert.Equal([("SS", "San Salvador"), ("SA", null)], p.Options.Select(o => (o.Value, o.Description)));
        Assert.Equal((true, true, true), (p.LimitToList, p.AllowMultiple, p.IsRange));
        Assert.Equal(("tienda", "SELECT DISTINCT ciudad FROM clientes"), (p.OptionsConnection, p.OptionsQuery));
        // A "(ninguna)" entry comes first, so the options query can have no connection.
        Assert.Equal(["(ninguna)", "tienda"], vm.ConnectionNames);

        // Deleting the only parameter leaves nothing selected.
        vm.DeleteCommand.Execute(null);
        Assert.Empty(owner.Document.Parameters);
        Assert.Null(vm.Selected);
    }

    [Fact]
    public void Parameters_show_a_duplicate_name_and_a_default_of_the_wrong_type()
    {
        var owner = new MainWindowViewModel(new UserSettings());
        var vm = new ParametersViewModel(owner);
        vm.AddCommand.Execute(null);
        vm.AddCommand.Execute(null);

        // The second parameter, the one just added, is selected; "param1" clashes with the first
        // one's name despite the different case, and the rejected name isn't stored, so it stays
        // Param2.
        vm.NameText = "param1";
        Assert.False(vm.IsValid);
        Assert.Contains("Ya existe el parámetro", vm.ValidationText);
        Assert.Equal("Param2", owner.Document.Parameters[1].Name);

        vm.TypeIndex = (int)ParameterType.Integer;
        // "doce" doesn't parse as a number, so it is rejected as the default of an Integer
        // parameter.
        vm.DefaultText = "doce";
        Assert.False(vm.IsValid);
        Assert.Contains("«doce» no es un valor válido", vm.ValidationText);
    }

    [Fact]
    public void Formulas_add_validate_insert_a_function_rename_and_remove()
    {
        var owner = new MainWindowViewModel(new UserSettings());
        // The document's custom function Doble(x) lets the validator accept Doble calls below.
        owner.Document.CustomFunctions.Add(new CustomFunction { Name = "Doble", Parameters = "x", Body = "x * 2" });
        var vm = new FormulasViewModel(owner);

        vm.AddCommand.Execute(null);
        // A control already uses Formula1, the new formula's name, so the rename below can be seen
        // to reach it.
        var control = new FormulaControl { FormulaName = "Formula1" };
        owner.Document.Bands[0].Controls.Add(control);
        vm.NameText = "@Etiqueta";
        // The stored name drops the @, the list shows it, and the control's FormulaName follows
        // the rename.
        Assert.Equal(("Etiqueta", "@Etiqueta", "Etiqueta"), (owner.Document.Formulas[0].Name, vm.Selected!.Display, control.FormulaName));

        // A misspelled function is reported by its name.
        vm.ExpressionText = "UperCase({clientes.nombre})";
        Assert.False(vm.IsValid);
        Assert.Contains("Función desconocida: UperCase", vm.ValidationText);
        // A dangling operator gives a parse error that starts with its line and column.
        vm.ExpressionText = "UpperCase({clientes.nombre}) &";
        Assert.False(vm.IsValid);
        Assert.StartsWith("Línea 1, columna", vm.ValidationText);
        vm.ExpressionText = "Doble(2) & ";
        // The function name and empty parentheses are appended at the end: "Doble(2) & " +
        // "Abs()".
        vm.InsertFunctionCommand.Execute("Abs");
        Assert.Equal("Doble(2) & Abs()", owner.Document.Formulas[0].Expression);
        vm.ExpressionText = "UpperCase({clientes.nombre}) & Doble(2)";
        // Valid only because the document's custom functions are known to the validator.
        Assert.True(vm.IsValid, vm.ValidationText);

        vm.RemoveCommand.Execute(null);
        Assert.Empty(owner.Document.Formulas);
        Assert.Null(vm.Selected);
    }

    [Fact]
    public void Expression_editor_lists_filters_inserts_and_validates_knowing_custom_functions()
    {
        // One field, one formula, one parameter and one custom function, so every kind of item is
        // listed.
        var document = new ReportDocument
        {
            DataSources = [new ReportDataSourceDef { Name = "clientes", Fields = [new() { Name = "nombre", Type = "String" }] }],
            Formulas = [new ReportFormula { Name = "Etiqueta", Expression = "\"\"" }],
            Parameters = [new ReportParameter { Name = "Ciudad" }],
            CustomFunctions = [new CustomFunction { Name = "Doble", Parameters = "x", Body = "x * 2" }],
        };
        // The document, a title, and a starting expression that calls the custom function.
        var vm = new ExpressionEditorViewModel(document, "Editor", "Doble({clientes.nombre})");
        string? inserted = null;
        // Insert raises InsertRequested with the item's text.
        vm.InsertRequested += (_, text) => inserted = text;

        // Fields appear as {source.field}, formulas as {@name}, parameters as {?name}, and
        // built-in functions with empty parentheses.
        Assert.Contains(vm.Items, i => i.Text == "{clientes.nombre}");
        Assert.Contains(vm.Items, i => i.Text == "{@Etiqueta}");
        Assert.Contains(vm.Items, i => i.Text == "{?Ciudad}");
        Assert.Contains(vm.Items, i => i.Text == "UpperCase()");
        // The filter ignores case: "ciud" matches only {?Ciudad}.
        vm.Filter = "ciud";
        Assert.Equal(["{?Ciudad}"], vm.Visible.Select(i => i.Text));
        vm.Insert(vm.Visible[0]);
        Assert.Equal("{?Ciudad}", inserted);

        // The starting expression is valid because Doble is a custom function of the document.
        vm.ValidateCommand.Execute(null);
        Assert.False(vm.StatusIsError, vm.Status);
        vm.Expression = "Tripl({clientes.nombre})";
        vm.ValidateCommand.Execute(null);
        Assert.True(vm.StatusIsError);
        Assert.Contains("Función desconocida: Tripl", vm.Status);
    }
}
