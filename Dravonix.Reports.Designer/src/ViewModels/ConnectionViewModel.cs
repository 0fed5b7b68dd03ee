/*
 * Backs the new-connection window. Picking an engine rebuilds the connection fields. Test opens
 * the connection and lists its tables, and picking a table writes a default query. Trying the
 * query reads its columns as report fields. Add writes a connection and a data source into the
 * report document, re-running the query first if no fields are known, then raises CloseRequested
 * for the view to close. Every provider call goes through RunAsync, which turns exceptions into an
 * error status. The password is kept out of the saved connection and passed to each provider call
 * separately.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>New connection: engine, connection data, table or sheet, and the query whose columns become the fields of the data source.</summary>
public partial class ConnectionViewModel : ObservableObject
{
    /// <summary>
    /// The report being edited; AddAsync writes into its Connections, DataSources and
    /// MainDataSource, and its Connections and Parameters are read when naming and querying.
    /// </summary>
    private readonly ReportDocument _document;

    /// <summary>
    /// Setting this runs OnSelectedEngineChanged, which wipes the whole form (fields, tables,
    /// status, query) and rebuilds it for the new engine.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EngineTitle), nameof(ProviderText), nameof(EngineNote))]
    private EngineItem? _selectedEngine;

    /// <summary>
    /// Status, StatusIsError and IsBusy together drive StatusIsOk, so each notifies it on change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIsOk))]
    private string? _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIsOk))]
    private bool _statusIsError;

    /// <summary>
    /// True only while RunAsync is awaiting a provider call.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIsOk))]
    private bool _isBusy;

    /// <summary>
    /// Setting this to a non-null table runs OnSelectedTableChanged, which overwrites Query and
    /// SourceName.
    /// </summary>
    [ObservableProperty]
    private SchemaTable? _selectedTable;

    /// <summary>
    /// Summary of the discovered fields; cleared whenever the query or engine changes.
    /// </summary>
    [ObservableProperty]
    private string? _fieldsText;

    /// <summary>
    /// Filled once in the constructor from DbEngineCatalog.Available and not changed afterwards.
    /// </summary>
    public ObservableCollection<EngineItem> Engines { get; } = new();
    /// <summary>
    /// The editable connection inputs for the selected engine, in display order; BuildConnection
    /// and Password read their current values.
    /// </summary>
    public ObservableCollection<ConnectionField> Fields { get; } = new();
    /// <summary>
    /// Refilled by each successful Test; cleared on engine change.
    /// </summary>
    public ObservableCollection<SchemaTable> Tables { get; } = new();

    /// <summary>
    /// Also the key that AddAsync uses to find and replace an existing connection, compared
    /// case-insensitively after trimming.
    /// </summary>
    [ObservableProperty]
    private string _connectionName = string.Empty;

    /// <summary>
    /// When false, AddAsync hands null instead of the password to CredentialStore.
    /// </summary>
    [ObservableProperty]
    private bool _rememberPassword = true;

    /// <summary>
    /// Passed through SafeName before it becomes the data source name on Add.
    /// </summary>
    [ObservableProperty]
    private string _sourceName = string.Empty;

    /// <summary>
    /// Editing this runs OnQueryChanged, which discards the discovered fields.
    /// </summary>
    [ObservableProperty]
    private string _query = string.Empty;

    /// <summary>Fields read from the last query that worked.</summary>
    private List<ReportFieldDef> _discoveredFields = new();

    public ConnectionViewModel(ReportDocument document)
    {
        // Engines with no entry in Colors get the fallback value passed to GetValueOrDefault.
        _document = document;
        foreach (var info in DbEngineCatalog.Available)
            Engines.Add(new EngineItem(info, Colors.GetValueOrDefault(info.Engine, "#4A5568")));
        // This assignment runs OnSelectedEngineChanged, so the first engine's fields are already
        // present when the window shows; with an empty catalog it stays null and Fields stays
        // empty.
        SelectedEngine = Engines.FirstOrDefault();
    }

    /// <summary>Raised with <c>true</c> when the connection was added, <c>false</c> when cancelled.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Opens a file picker with the given title; the view provides it.</summary>
    public Func<string, Task<string?>>? PickFile { get; set; }

    /// <summary>
    /// False while busy, so a success indication only appears after RunAsync finishes; a null
    /// status also gives false.
    /// </summary>
    public bool StatusIsOk => Status != null && !StatusIsError && !IsBusy;

    public string EngineTitle => SelectedEngine?.Name ?? string.Empty;

    public string ProviderText => SelectedEngine != null
        ? "Proveedor: " + SelectedEngine.Info.SuggestedProvider
        : string.Empty;

    /// <summary>
    /// With no engine selected, the switch receives null and falls to the empty-string arm.
    /// </summary>
    public string EngineNote => SelectedEngine?.Info.Engine switch
    {
        DbEngine.SqlServer => L.T("En «Autenticación» escribe «SQL Server» o «Windows». Lista esquemas, tablas y vistas."),
        DbEngine.AzureSql => L.T("Usa el mismo proveedor que SQL Server, con cifrado obligatorio."),
        DbEngine.MySql => L.T("Detecta MySQL y MariaDB automáticamente."),
        DbEngine.PostgreSql => L.T("Muestra esquemas, tablas y vistas."),
        DbEngine.Oracle => L.T("Proveedor administrado: no hace falta instalar el cliente de Oracle. Conecta por host:puerto/servicio."),
        DbEngine.SybaseAse => L.T("Para sistemas heredados. Convierte el juego de caracteres al leer."),
        DbEngine.Db2ForI => L.T("Requiere «IBM i Access ODBC Driver» (Windows o Linux). Las bibliotecas se muestran como esquemas y los campos CCSID 65535 se convierten a texto."),
        DbEngine.Odbc => L.T("Para motores sin proveedor nativo. En Linux requiere unixODBC y el controlador del motor."),
        DbEngine.Sqlite => L.T("Se abre en solo lectura."),
        DbEngine.Access => L.T("Solo en Windows: requiere el motor Access Database Engine."),
        DbEngine.ExcelCsv => L.T("Excel: la consulta es el nombre de la hoja. CSV: detecta el separador y los números."),
        DbEngine.DotNetObjects => L.T("JSON de ejemplo para diseñar. En producción los datos los entrega tu app con SetDataSource."),
        _ => string.Empty,
    };

    /// <summary>The engine is queried with SQL: a server, or a SQLite or Access file.</summary>
    public bool IsSqlEngine =>
        SelectedEngine?.Info.IsFileOrObject == false
        || SelectedEngine?.Info.Engine is DbEngine.Sqlite or DbEngine.Access;

    /// <summary>
    /// Arguments are key, label, default value, a flag that is true only on password fields, a flag
    /// that is true only on file fields, a hint, and a list of options. The key is what
    /// BuildConnection stores in connection.Values, so providers read values by these keys.
    /// </summary>
    private static IEnumerable<ConnectionField> FieldsFor(DbEngine engine) => engine switch
    {
        DbEngine.SqlServer =>
        [
            new("Server", "Servidor\\instancia", "localhost", false, false, null, null),
            new("Port", L.T("Puerto"), "1433", false, false, null, null),
            new("Auth", L.T("Autenticación"), "SQL Server", false, false, L.T("SQL Server o Windows"), null),
            new("Database", L.T("Base de datos"), string.Empty, false, false, null, null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.AzureSql =>
        [
            new("Server", L.T("Servidor"), "miempresa.database.windows.net", false, false, null, null),
            new("Database", L.T("Base de datos"), string.Empty, false, false, null, null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.MySql =>
        [
            new("Server", L.T("Host"), "localhost", false, false, null, null),
            new("Port", L.T("Puerto"), "3306", false, false, null, null),
            new("Database", L.T("Base de datos"), string.Empty, false, false, null, null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.PostgreSql =>
        [
            new("Server", L.T("Host"), "localhost", false, false, null, null),
            new("Port", L.T("Puerto"), "5432", false, false, null, null),
            new("Database", L.T("Base de datos"), string.Empty, false, false, null, null),
            new("Schema", L.T("Esquema"), "public", false, false, null, null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.Oracle =>
        [
            new("Server", L.T("Host"), "localhost", false, false, null, null),
            new("Port", L.T("Puerto"), "1521", false, false, null, null),
            new("Service", L.T("Service name"), "ORCLPDB1", false, false, null, null),
            new("Schema", L.T("Esquema (opcional)"), string.Empty, false, false, null, null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.SybaseAse =>
        [
            new("Server", L.T("Host"), "localhost", false, false, null, null),
            new("Port", L.T("Puerto"), "5000", false, false, null, null),
            new("Database", L.T("Base de datos"), string.Empty, false, false, null, null),
            new("Charset", L.T("Juego de caracteres"), "iso_1", false, false, null, null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.Db2ForI =>
        [
            new("Server", L.T("Sistema (IP o nombre)"), string.Empty, false, false, null, null),
            new("Library", L.T("Bibliotecas (separadas por coma)"), "QGPL", false, false, null, null),
            Db2DriverField(),
            new("Translate", "Convertir CCSID 65535 a texto", "Sí", false, false, L.T("Sí o No"), null),
            new("User", L.T("Usuario"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
        ],
        DbEngine.Odbc =>
        [
            new("Dsn", L.T("DSN del sistema"), string.Empty, false, false, null, null),
            new("User", L.T("Usuario (opcional)"), string.Empty, false, false, null, null),
            new("Password", L.T("Contraseña"), string.Empty, true, false, null, null),
            new("Extra", L.T("Parámetros adicionales"), string.Empty, false, false, "ReadOnly=1;", null),
        ],
        DbEngine.Sqlite =>
        [
            new("File", "Archivo .db / .sqlite", string.Empty, false, true, null, null),
            new("Password", L.T("Contraseña (opcional)"), string.Empty, true, false, null, null),
        ],
        DbEngine.Access =>
        [
            new("File", "Archivo .mdb / .accdb", string.Empty, false, true, null, null),
            new("Password", L.T("Contraseña del archivo (opcional)"), string.Empty, true, false, null, null),
        ],
        DbEngine.ExcelCsv =>
        [
            new("File", "Archivo .xlsx / .csv", string.Empty, false, true, null, null),
        ],
        DbEngine.DotNetObjects =>
        [
            new("File", L.T("Archivo JSON de ejemplo"), string.Empty, false, true, null, null),
        ],
        _ => [],
    };

    /// <summary>The ODBC driver field: the drivers installed on this machine, the IBM i ones first.</summary>
    private static ConnectionField Db2DriverField()
    {
        // Called each time the Db2ForI engine is selected, so a driver installed while the window
        // is open shows up on the next selection.
        var installed = OdbcDrivers.Installed();
        var found = OdbcDrivers.FindIbmI();
        // OrderByDescending on a bool puts IBM i drivers before the rest, and each group is sorted
        // alphabetically, ignoring case.
        var options = installed
            .OrderByDescending(OdbcDrivers.IsIbmI)
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no IBM i driver found, the first known IBM i name is still offered at the top, so
        // the default value below is always one of the options.
        if (found == null)
            options.Insert(0, OdbcDrivers.IbmINames[0]);

        return new ConnectionField(
            "Driver",
            L.T("Controlador ODBC (instalados en este equipo)"),
            found ?? OdbcDrivers.IbmINames[0],
            false,
            false,
            found == null ? L.T("No se encontró el controlador de IBM i") : null,
            options);
    }

    /// <summary>
    /// Runs after OnSelectedEngineChanged has reset Status, so the warning stays visible until the
    /// next RunAsync replaces it.
    /// </summary>
    private void WarnIfNoDb2Driver()
    {
        if (SelectedEngine?.Info.Engine == DbEngine.Db2ForI && OdbcDrivers.FindIbmI() == null)
        {
            Status = OdbcDrivers.MissingIbmIMessage();
            StatusIsError = true;
        }
    }

    /// <summary>The connection as it is saved: every value but the password.</summary>
    private ReportConnection BuildConnection()
    {
        // Callers check SelectedEngine for null first, which the null-forgiving operator relies
        // on; the engine is stored as its enum name.
        var connection = new ReportConnection
        {
            Name = ConnectionName.Trim(),
            Engine = SelectedEngine!.Info.Engine.ToString(),
        };
        // Every field except the password one is saved, trimmed, with null stored as an empty
        // string; a later field with the same key would overwrite an earlier one.
        foreach (var field in Fields.Where(f => !f.IsPassword))
            connection.Values[field.Key] = field.Value?.Trim() ?? string.Empty;
        return connection;
    }

    /// <summary>
    /// Null for engines with no password field, such as ExcelCsv and DotNetObjects.
    /// </summary>
    private string? Password => Fields.FirstOrDefault(f => f.IsPassword)?.Value;

    private IReadOnlyDictionary<string, object> ParameterDefaults()
    {
        // Keyed case-insensitively, so two parameters whose names differ only in case leave the
        // later one's default.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in _document.Parameters)
            values[parameter.Name] = ParameterValues.ParseDefault(parameter);
        return values;
    }

    [RelayCommand]
    private async Task BrowseAsync(ConnectionField field)
    {
        // Both a missing field and a view that never set PickFile make this a no-op, as does a
        // cancelled picker.
        if (field is null || PickFile == null)
            return;

        var path = await PickFile(field.Label);
        if (path == null)
            return;

        field.Value = path;
        // For file and object engines the file name names the source and the connection. For
        // example, "9 sales-Q1.csv" gives SourceName "T9salesQ1", and ConnectionName "T9salesQ1"
        // or "T9salesQ12" if that name is taken.
        if (SelectedEngine?.Info.IsFileOrObject ?? false)
        {
            var name = SafeName(Path.GetFileNameWithoutExtension(path));
            SourceName = name;
            ConnectionName = UniqueConnectionName(name);
        }
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        if (SelectedEngine == null)
            return;

        await RunAsync(async () =>
        {
            // Both calls use the same unsaved connection and password, so a test only reflects
            // what is typed now.
            var provider = DataProviders.Get(SelectedEngine.Info.Engine);
            var connection = BuildConnection();
            Status = await provider.TestAsync(connection, Password, CancellationToken.None);

            Tables.Clear();
            foreach (var table in await provider.GetTablesAsync(connection, Password, CancellationToken.None))
                Tables.Add(table);

            // The table count is appended to whatever status the provider returned.
            Status += Tables.Count > 0
                ? L.F(" · {0} tabla(s) u hoja(s): elige una en «Tabla, vista u hoja»", Tables.Count)
                : L.T(" · no se encontraron tablas (revisa la biblioteca o escribe la consulta a mano)");

            // Auto-selection only happens when nothing is selected; it runs
            // OnSelectedTableChanged, which fills Query and SourceName.
            if (Tables.Count > 0 && SelectedTable is null)
                SelectedTable = Tables[0];
        });
    }

    [RelayCommand]
    private async Task TryQueryAsync()
    {
        if (SelectedEngine == null)
            return;

        await RunAsync(async () =>
        {
            // Report parameter defaults go along with the query, and 50 is passed so that only a
            // sample comes back. Only its column schema is kept, plus the row count for the
            // status.
            var sample = await DataProviders.Get(SelectedEngine.Info.Engine)
                .QueryAsync(BuildConnection(), Password, Query, ParameterDefaults(), 50, CancellationToken.None);

            // Each column becomes a field with its CLR type name; a decimal column "Total" gives
            // Name "Total" and Type "Decimal".
            _discoveredFields = sample.Columns
                .Cast<DataColumn>()
                .Select(c => new ReportFieldDef { Name = c.ColumnName, Type = c.DataType.Name })
                .ToList();

            FieldsText = $"{_discoveredFields.Count} campo(s): " + string.Join(", ", _discoveredFields.Select(f => f.Name));
            Status = L.F("Consulta correcta · {0} fila(s) de muestra", sample.Rows.Count);
        });
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        if (SelectedEngine == null)
            return;

        // Checked before any query so a missing name fails fast without a database round trip.
        if (string.IsNullOrWhiteSpace(ConnectionName) || string.IsNullOrWhiteSpace(SourceName))
        {
            Status = L.T("Escribe el nombre de la conexión y el de la fuente de datos.");
            StatusIsError = true;
            return;
        }

        // A query that was edited or never tried has no fields yet, so it is run here. If it
        // fails, RunAsync has already put the error in Status and nothing is added.
        if (_discoveredFields.Count == 0)
        {
            await TryQueryAsync();
            if (_discoveredFields.Count == 0)
                return;
        }

        var connection = BuildConnection();
        // A connection with the same name, ignoring case, is replaced rather than duplicated. Its
        // Id is kept, so the credential entry under that Id is reused.
        var existing = _document.Connections.FirstOrDefault(c =>
            string.Equals(c.Name, connection.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            connection.Id = existing.Id;
            _document.Connections.Remove(existing);
        }
        _document.Connections.Add(connection);
        // The password goes to CredentialStore under the connection Id, never into
        // connection.Values.
        CredentialStore.Set(connection.Id, RememberPassword ? Password : null);

        var name = SafeName(SourceName);
        // The data source refers to its connection by Name. An existing source with the same safe
        // name is dropped first, so Add acts as an upsert.
        _document.DataSources.RemoveAll(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        // _discoveredFields is only ever replaced by a new list in this class, never mutated, so
        // later edits in this window cannot change the list handed over here.
        _document.DataSources.Add(new ReportDataSourceDef
        {
            Name = name,
            Connection = connection.Name,
            Query = Query,
            Fields = _discoveredFields,
        });
        // Only the first data source added to a document without one becomes its main source.
        _document.MainDataSource ??= name;

        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    private async Task RunAsync(Func<Task> action)
    {
        // Clearing the error flag and showing a progress message first means a previous error
        // never lingers while a new call runs.
        IsBusy = true;
        StatusIsError = false;
        Status = L.T("Conectando…");
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // GetBaseException follows InnerException to the innermost exception and shows its
            // message; a database error shows its own (SqlClient's inner one reads "Success").
            Status = (ex as System.Data.Common.DbException ?? ex.GetBaseException()).Message;
            StatusIsError = true;
        }
        finally
        {
            // Reset in finally so the busy state ends on failure as well as success.
            IsBusy = false;
        }
    }

    /// <summary>The name, or the name with a number after it, so that no two connections share it.</summary>
    private string UniqueConnectionName(string baseName)
    {
        // The loop appends 2, 3, … until the name is free, ignoring case; with "Orders" and
        // "Orders2" taken, "Orders" becomes "Orders3".
        var root = SafeName(baseName);
        var candidate = root;
        var next = 2;
        while (_document.Connections.Any(c => string.Equals(c.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{root}{next++}";
        return candidate;
    }

    /// <summary>Keeps letters, digits and underscores; never empty and never starting with a digit.</summary>
    public static string SafeName(string text)
    {
        // char.IsLetterOrDigit accepts any Unicode letter, so accented names survive; spaces and
        // punctuation are dropped, and null is treated as empty.
        var clean = new string((text ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (clean.Length == 0)
            return "Datos";
        // A leading digit gets a "T" prefix, so "123" becomes "T123".
        return char.IsDigit(clean[0]) ? "T" + clean : clean;
    }

    /// <summary>
    /// Everything derived from the previous engine is cleared before the new fields load. Setting
    /// Query to empty also runs OnQueryChanged when the query was not already empty.
    /// </summary>
    partial void OnSelectedEngineChanged(EngineItem? value)
    {
        Fields.Clear();
        Tables.Clear();
        Status = null;
        StatusIsError = false;
        FieldsText = null;
        _discoveredFields = new();
        Query = string.Empty;
        if (value == null)
            return;

        foreach (var field in FieldsFor(value.Info.Engine))
            Fields.Add(field);
        // The default name is the first word of the engine's display name, made unique; a display
        // name "SQL Server" gives "SQL", or "SQL2" if that is taken.
        ConnectionName = UniqueConnectionName(value.Info.DisplayName.Split(' ')[0]);
        // IsSqlEngine has no backing field, so its change is announced by hand.
        OnPropertyChanged(nameof(IsSqlEngine));
        WarnIfNoDb2Driver();
    }

    partial void OnSelectedTableChanged(SchemaTable? value)
    {
        if (value is null || SelectedEngine == null)
            return;

        // The default query comes from the provider, so its syntax follows the engine. Setting
        // Query here runs OnQueryChanged, which discards fields from any earlier query.
        Query = DataProviders.Get(SelectedEngine.Info.Engine).DefaultQuery(value);
        SourceName = SafeName(value.Name);
    }

    /// <summary>
    /// Runs on every edit, including the assignments from OnSelectedTableChanged and
    /// OnSelectedEngineChanged.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        // A changed query makes the fields read from the previous one stale, so Add queries again.
        _discoveredFields = new();
        FieldsText = null;
    }

    /// <summary>
    /// Read only in the constructor; engines missing here fall back to the default passed to
    /// GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<DbEngine, string> Colors = new()
    {
        [DbEngine.SqlServer] = "#B4232E",
        [DbEngine.AzureSql] = "#0F6CBD",
        [DbEngine.MySql] = "#00618A",
        [DbEngine.PostgreSql] = "#2F5D8A",
        [DbEngine.Oracle] = "#A1361B",
        [DbEngine.SybaseAse] = "#1A6A5A",
        [DbEngine.Db2ForI] = "#1F4E8C",
        [DbEngine.Odbc] = "#4A5568",
        [DbEngine.Sqlite] = "#0F5A7A",
        [DbEngine.Access] = "#8E2A3A",
        [DbEngine.ExcelCsv] = "#1D6B3A",
        [DbEngine.DotNetObjects] = "#5A3E9B",
    };
}
