/*
 * Lets the user build a joined query over one database connection of a ReportDocument and save it
 * as a data source. Picking a connection loads its tables, and adding tables fills Tables,
 * AllColumns and sometimes a suggested link. Tables, Links and AllColumns must stay in step, since
 * links and columns name their table as "Table.Column". Every change calls BuildSql, which
 * regenerates Sql from these collections. RunAsync wraps each database call with the busy flag and
 * error status. CloseRequested reports true on accept and false on cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class LinkTablesViewModel : ObservableObject
{
    private readonly ReportDocument _document;

    /// <summary>Orígenes de datos con base de datos que el documento ya conoce.</summary>
    public IReadOnlyList<string> ConnectionNames { get; }
    /// <summary>
    /// ConnectionNames is fixed in the constructor, so this value never changes for the life of the
    /// view model.
    /// </summary>
    public bool HasConnections => ConnectionNames.Count > 0;

    public ObservableCollection<SchemaTable> AvailableTables { get; } = [];
    public ObservableCollection<LinkedTable> Tables { get; } = [];
    public ObservableCollection<TableLinkItem> Links { get; } = [];
    /// <summary>
    /// Holds "Table.Column" entries in the order tables were added; AddLink uses its first and last
    /// entries, and RemoveTable drops entries by the table-name prefix.
    /// </summary>
    public List<string> AllColumns { get; } = [];

    [ObservableProperty] private string _selectedConnection;
    [ObservableProperty] private SchemaTable? _selectedAvailable;
    [ObservableProperty] private LinkedTable? _selectedTable;
    [ObservableProperty] private string _sql = string.Empty;
    /// <summary>Nombre que tendrá este vínculo cuando añada filas al reporte.</summary>
    [ObservableProperty] private string _sourceName = "Datos";
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isBusy;

    public event EventHandler<bool>? CloseRequested;

    public LinkTablesViewModel(ReportDocument document)
    {
        _document = document;
        // Assigning the first name runs OnSelectedConnectionChanged and starts loading tables;
        // with no database connection the value stays null and nothing loads.
        ConnectionNames = document.Connections.Where(IsDatabase).Select(c => c.Name).ToList();
        SelectedConnection = ConnectionNames.FirstOrDefault();
    }

    private ReportConnection? Connection => _document.Connections.FirstOrDefault(c => c.Name == SelectedConnection);

    /// <summary>
    /// The engine text must parse as a DbEngine. Excel/CSV and object engines are left out.
    /// </summary>
    private static bool IsDatabase(ReportConnection c)
        => Enum.TryParse<DbEngine>(c.Engine, out var e) && e is not (DbEngine.ExcelCsv or DbEngine.DotNetObjects);

    // ---------------------------------------------------------------- cargar tablas

    partial void OnSelectedConnectionChanged(string? value)
    {
        // A new connection starts over: the old tables, links and columns are dropped, and
        // BuildSql leaves Sql empty because no table remains.
        AvailableTables.Clear();
        Tables.Clear();
        Links.Clear();
        AllColumns.Clear();
        BuildSql();

        var connection = Connection;
        if (connection is null) return;

        // The task is discarded; RunAsync catches every exception and shows it in Status, so a
        // failed load does not surface as an unobserved fault.
        _ = RunAsync(async () =>
        {
            var tables = await DataProviders.For(connection).GetTablesAsync(connection, CredentialStore.Get(connection.Id));
            foreach (var t in tables) AvailableTables.Add(t);
            Status = L.F("{0} tablas y vistas. Agrega las que necesitas y vincúlalas.", tables.Count);
        });
    }

    [RelayCommand]
    private async Task AddTableAsync()
    {
        var table = SelectedAvailable;
        var connection = Connection;
        // A table already in Tables is ignored, as is a call with no selected table or connection.
        if (table is null || connection is null || Tables.Any(t => t.Table == table)) return;

        await RunAsync(async () =>
        {
            // Alcanza con obtener una fila: solo interesan las columnas.
            var provider = DataProviders.For(connection);
            var sql = provider.DefaultQuery(table);
            // The text after "SELECT * FROM " is reused as the FROM and JOIN target in BuildSql,
            // so any provider whose default query has another shape is rejected. For example,
            // "SELECT * FROM [dbo].[Clientes]" gives the From "[dbo].[Clientes]", which also makes
            // Quotes pick brackets if this is the first table.
            if (!sql.StartsWith("SELECT * FROM ", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(L.T("Este origen no admite vincular tablas con SQL."));

            var data = await provider.QueryAsync(connection, CredentialStore.Get(connection.Id), sql, new Dictionary<string, object>(), maxRows: 1);
            var columns = data.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToList();

            // The alias starts from the current count, so the third table added gets "t3", and skips
            // any alias a remaining table still uses.
            var aliasNumber = Tables.Count + 1;
            while (Tables.Any(t => t.Alias == $"t{aliasNumber}")) aliasNumber++;
            var linked = new LinkedTable(table, sql["SELECT * FROM ".Length..].Trim(), $"t{aliasNumber}", columns);
            Tables.Add(linked);
            AllColumns.AddRange(columns.Select(c => table.Name + "." + c));

            // Sugerir un vínculo con otra tabla: la columna en común que se parezca a una clave.
            foreach (var other in Tables.Where(t => t != linked))
            {
                // Key-like names are preferred: a shared column ending in "id" or "codigo" or
                // starting with "cod", compared without case. Only if none matches is any shared
                // column taken. For example, a new table with ClienteId and an existing one with
                // clienteid gives the link "Existing.clienteid" = "New.ClienteId", using each
                // table's own casing.
                var common = columns.FirstOrDefault(c => other.Columns.Contains(c, StringComparer.OrdinalIgnoreCase)
                                                         && (c.EndsWith("id", StringComparison.OrdinalIgnoreCase)
                                                             || c.StartsWith("cod", StringComparison.OrdinalIgnoreCase)
                                                             || c.EndsWith("codigo", StringComparison.OrdinalIgnoreCase)))
                             ?? columns.FirstOrDefault(c => other.Columns.Contains(c, StringComparer.OrdinalIgnoreCase));
                if (common is null) continue;

                Links.Add(new TableLinkItem(this, $"{other.Table.Name}.{other.Columns.First(c => string.Equals(c, common, StringComparison.OrdinalIgnoreCase))}",
                                            $"{table.Name}.{common}"));
                // Only one link is suggested, to the first earlier table, in Tables order, that
                // shares a column.
                break;
            }

            // Only the first table names the data source; later tables keep whatever name is set.
            if (Tables.Count == 1) SourceName = ConnectionViewModel.SafeName(table.Name);
            BuildSql();
            Status = Links.Count > 0 || Tables.Count == 1
                ? L.F("Se agregó {0}.", table.Display)
                : L.F("Se agregó {0}. Falta vincularla con las otras.", table.Display);
            StatusIsError = false;
        });
    }

    [RelayCommand]
    private void RemoveTable()
    {
        if (SelectedTable is not { } table) return;

        Tables.Remove(table);
        // Columns and links are matched by the "Name." prefix, so every link touching the removed
        // table is dropped and no link can point to a missing table.
        AllColumns.RemoveAll(c => c.StartsWith(table.Table.Name + ".", StringComparison.Ordinal));
        foreach (var link in Links.Where(l => l.Left.StartsWith(table.Table.Name + ".", StringComparison.Ordinal)
                                              || l.Right.StartsWith(table.Table.Name + ".", StringComparison.Ordinal)).ToList())
            Links.Remove(link);
        BuildSql();
    }

    [RelayCommand]
    private void AddLink()
    {
        if (AllColumns.Count == 0) return;
        // The new link joins the first known column to the last one as a starting point that the
        // user then edits; with no tables there is nothing to link.
        Links.Add(new TableLinkItem(this, AllColumns[0], AllColumns[^1]));
        BuildSql();
    }

    internal void RemoveLink(TableLinkItem link)
    {
        Links.Remove(link);
        BuildSql();
    }

    // ---------------------------------------------------------------- construir el SQL

    private (string open, string close) Quotes()
    {
        var first = Tables.FirstOrDefault()?.From ?? string.Empty;
        // The quoting style follows the first character of the first table's From text.
        // "[dbo].[X]" gives brackets, "`x`" gives backticks, and a double-quoted name gives double
        // quotes. An unquoted name gives no quoting at all, and with no tables double quotes are
        // used.
        return first switch
        {
            _ when first.Length == 0 => ("\"", "\""),
            _ when first[0] == '[' => ("[", "]"),
            _ when first[0] == '`' => ("`", "`"),
            _ when first[0] == '"' => ("\"", "\""),
            _ => (string.Empty, string.Empty),
        };
    }

    private string Quote(string name)
    {
        var (open, close) = Quotes();
        return open + name + close;
    }

    internal void BuildSql()
    {
        if (Tables.Count == 0)
        {
            Sql = string.Empty;
            return;
        }

        var (open, close) = Quotes();

        // Todas las columnas, con alias si chocan entre dos tablas distintas.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var columns = new List<string>();
        foreach (var table in Tables)
        foreach (var column in table.Columns)
        {
            // The first column with a given name, compared without case, keeps its name. Later
            // ones get a table-prefixed alias: if t1 Clientes and t2 Pedidos both have Id, the
            // second becomes t2.[Id] AS [Pedidos_Id].
            columns.Add(seen.Add(column) ? $"{table.Alias}.{Quote(column)}" : $"{table.Alias}.{Quote(column)} AS {Quote(table.Table.Name + "_" + column)}");
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("SELECT ").AppendJoin(",\n       ", columns).Append('\n');
        sb.Append("FROM ").Append(Tables[0].From).Append(' ').Append(Tables[0].Alias);

        // Tables are joined in the order they were added, and a link is used only once both of its
        // tables are in the query. A link between the first and third table is therefore applied
        // when the third is joined.
        var joined = new List<LinkedTable> { Tables[0] };
        foreach (var table in Tables.Skip(1))
        {
            // Cada tabla nueva va unida a alguna ya seleccionada; si no se vincula, va como una tabla aparte.
            var linksToThis = Links.Where(l => (TableOf(l.Left) == table && joined.Contains(TableOf(l.Right)))
                                               || (TableOf(l.Right) == table && joined.Contains(TableOf(l.Left)))).ToList();

            // One link marked with JoinIndex 1 turns the whole join into a LEFT JOIN, and
            // otherwise it is an INNER JOIN.
            var join = linksToThis.Any(l => l.JoinIndex == 1) ? "LEFT JOIN" : "INNER JOIN";
            sb.Append('\n').Append(join).Append(' ').Append(table.From).Append(' ').Append(table.Alias);
            // A table with no link to an earlier one is joined on 1 = 1, which pairs every row
            // with every row joined so far.
            sb.Append(linksToThis.Count == 0
                ? " ON 1 = 1"
                : " ON " + string.Join(" AND ", linksToThis.Select(l => Qualified(l.Left) + " = " + Qualified(l.Right))));
            joined.Add(table);
        }

        Sql = sb.ToString();
    }

    private LinkedTable? TableOf(string column) => Tables.FirstOrDefault(t => column.StartsWith(t.Table.Name + ".", StringComparison.Ordinal));

    private string Qualified(string column)
    {
        var table = TableOf(column);
        // Text that matches no table's "Name." prefix is returned unchanged. Otherwise, with a
        // Clientes table aliased t1 and bracket quoting, "Clientes.Id" becomes t1.[Id].
        return table is null ? column : table.Alias + "." + Quote(column[(table.Table.Name.Length + 1)..]);
    }

    // ---------------------------------------------------------------- probar / aceptar

    [RelayCommand]
    private async Task TestAsync()
    {
        var connection = Connection;
        if (connection is null || string.IsNullOrWhiteSpace(Sql)) return;

        await RunAsync(async () =>
        {
            // At most 50 sample rows are requested, and only the field and row counts are
            // reported.
            var data = await DataProviders.For(connection).QueryAsync(connection, CredentialStore.Get(connection.Id), Sql, new Dictionary<string, object>(), maxRows: 50);
            Status = L.F("Consulta correcta · {0} campos · {1} fila(s) de muestra.", data.Columns.Count, data.Rows.Count);
            StatusIsError = false;
        });
    }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        var connection = Connection;
        if (connection is null || string.IsNullOrWhiteSpace(Sql))
        {
            Status = L.T("Agrega al menos una tabla.");
            StatusIsError = true;
            return;
        }

        await RunAsync(async () =>
        {
            // Sin LIMIT, el combinado manda el join entero; con 1 alcanza para saber qué campos salen.
            var data = await DataProviders.For(connection).QueryAsync(connection, CredentialStore.Get(connection.Id), Sql, new Dictionary<string, object>(), maxRows: 1);

            // A blank name falls back to "Datos"; SafeName is applied either way.
            var name = ConnectionViewModel.SafeName(string.IsNullOrWhiteSpace(SourceName) ? "Datos" : SourceName);
            // A data source with the same name, compared without case, is replaced rather than
            // duplicated. If the query above throws, this point is never reached, so the document
            // is left unchanged and the dialog stays open.
            _document.DataSources.RemoveAll(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            _document.DataSources.Add(new ReportDataSourceDef
            {
                Name = name,
                Connection = connection.Name,
                Query = Sql,
                Fields = data.Columns.Cast<System.Data.DataColumn>()
                    .Select(c => new ReportFieldDef { Name = c.ColumnName, Type = c.DataType.Name })
                    .ToList(),
            });
            // The main data source is set only when the document has none, so an existing choice
            // is kept.
            _document.MainDataSource ??= name;

            // The dialog is told to close only after the data source has been stored.
            CloseRequested?.Invoke(this, true);
        });
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    private async Task RunAsync(Func<Task> action)
    {
        // Exceptions are shown in Status and not rethrown, so callers continue as if the action
        // had finished.
        IsBusy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The innermost exception's message is shown, a database error's own message when it
            // is one. IsBusy is always cleared afterwards.
            Status = (ex as System.Data.Common.DbException ?? ex.GetBaseException()).Message;
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
