using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Guía de recuperación para reportes cuya base ya no coincide con el
/// documento: conectar la base, contrastar los campos y reemplazar con
/// los nombres reales.
/// </summary>
public partial class VerifyDatabaseViewModel : ObservableObject
{
    private readonly Func<ReportDocument, Task<IReadOnlyDictionary<string, IReadOnlyList<string>>>> _readSchema;
    private ReportDocument _working;
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _schema =
        new Dictionary<string, IReadOnlyList<string>>();

    public ObservableCollection<VerifyIssueItem> Issues { get; } = [];
    public ObservableCollection<ConnectionValueItem> ConnectionValues { get; } = [];

    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isBusy;

    public VerifyDatabaseViewModel(
        ReportDocument document,
        Func<ReportDocument, Task<IReadOnlyDictionary<string, IReadOnlyList<string>>>> readSchema)
    {
        _readSchema = readSchema;
        // Serializing and deserializing makes an independent working copy. Edits here only reach
        // the caller through ResultJson.
        _working = OrptSerializer.Deserialize(OrptSerializer.Serialize(document));

        // Cada parámetro de conexión (sin secretos) queda a la mano para corregirlo.
        foreach (var connection in _working.Connections)
        foreach (var key in connection.Values.Keys
                     .Where(k => !k.Contains("password", StringComparison.OrdinalIgnoreCase)
                              && !k.Contains("contraseña", StringComparison.OrdinalIgnoreCase)))
            ConnectionValues.Add(new ConnectionValueItem(connection, key));
    }

    /// <summary>Documento reparado que el llamador guarda al confirmar.</summary>
    public string? ResultJson { get; private set; }

    /// <summary>
    /// The argument is true when the changes were applied and false when cancelled.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    [RelayCommand]
    public async Task VerifyAsync()
    {
        IsBusy = true;
        StatusIsError = false;
        Status = L.T("Leyendo las columnas de cada fuente…");
        Issues.Clear();

        try
        {
            // The schema maps each source name to its columns. It is kept for Apply. It is read
            // from the working copy, so edited connection values take effect on the next check.
            _schema = await _readSchema(_working);
            var found = ReportVerifier.Verify(_working, _schema);
            foreach (var issue in found)
            {
                // Source names are matched ignoring case. A source missing from the schema gives
                // an empty column list, leaving only the "leave as is" choice.
                var columns = _schema.FirstOrDefault(p =>
                    string.Equals(p.Key, issue.Source, StringComparison.OrdinalIgnoreCase)).Value
                    ?? Array.Empty<string>();
                Issues.Add(new VerifyIssueItem(issue, columns));
            }

            var sources = string.Join(", ", _schema.Keys);
            Status = found.Count == 0
                ? L.F("Todo bien: los campos del reporte existen en la base ({0}).", sources)
                : L.F("{0} campo(s) ya no existen. Elige con qué reemplazarlos y pulsa «Aplicar».", found.Count);
        }
        catch (Exception e) when (e is ReportException or InvalidOperationException or System.IO.IOException)
        {
            StatusIsError = true;
            Status = L.T("No se pudo leer la base: ") + e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Apply()
    {
        // Las fuentes pasan a reflejar la base real de punta a cabo: se
        // conservan los campos encontrados con su tipo y desaparecen los
        // que ya no existen.
        foreach (var source in _working.DataSources)
        {
            var columns = _schema.FirstOrDefault(p =>
                    string.Equals(p.Key, source.Name, StringComparison.OrdinalIgnoreCase))
                .Value;
            // A source the schema does not list keeps its fields untouched.
            if (columns is null)
                continue;

            // Field names must be unique ignoring case, otherwise ToDictionary throws.
            var types = source.Fields.ToDictionary(f => f.Name, f => f.Type, StringComparer.OrdinalIgnoreCase);
            // Suppose the fields are Id:Int32 and Nombre:String, and the columns are [ID, Fecha].
            // The result is ID:Int32 and Fecha:Object, and Nombre is dropped.
            source.Fields = columns.Select(c => new ReportFieldDef
            {
                Name = c,
                Type = types.GetValueOrDefault(c) ?? "Object",
            }).ToList();
        }

        // Fields are rewritten before serializing, so the renames below run on JSON that already
        // reflects the real columns.
        var json = OrptSerializer.Serialize(_working);

        // Cada elección RENOMBRA la referencia en todo el documento.
        foreach (var item in Issues.Where(i => i.WillReplace))
            json = ReportVerifier.RenameField(json, item.Issue.Source, item.Issue.Field, item.Replacement);

        ResultJson = json;
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}

/// <summary>Un campo roto con el sustituto que se aplicará.</summary>
public partial class VerifyIssueItem : ObservableObject
{
    public VerifyIssueItem(VerifyIssue issue, IReadOnlyList<string> columns)
    {
        Issue = issue;
        // The localized "leave as is" entry always comes first, followed by the columns in schema
        // order.
        Choices = new[] { L.T("(dejar como está)") }.Concat(columns).ToArray();
        // The verifier's suggestion is preselected when there is one. Otherwise the default is to
        // leave the field unchanged.
        _replacement = issue.Suggestion ?? Choices[0];
    }

    public VerifyIssue Issue { get; }

    /// <summary>Sustituto elegido; el primero significa «no cambiar».</summary>
    [ObservableProperty] private string _replacement;

    /// <summary>Firma legible: dónde se usa y cuántas veces.</summary>
    public string Display => $"{Issue.Source}.{Issue.Field}  ·  {Issue.Uses} uso(s)";

    public IReadOnlyList<string> Choices { get; }

    public bool WillReplace => Replacement != Choices[0];
}

/// <summary>Un parámetro de conexión a la base (usuario, servidor, base) para fijarlo manualmente.</summary>
public partial class ConnectionValueItem : ObservableObject
{
    public ConnectionValueItem(ReportConnection connection, string key)
    {
        Connection = connection;
        Key = key;
        // A key missing from the connection starts as an empty string.
        _value = connection.Values.TryGetValue(key, out var value) ? value : string.Empty;
    }

    public ReportConnection Connection { get; }
    public string Key { get; }

    /// <summary>Nombre + clave, para distinguir varias conexiones en el diálogo.</summary>
    public string Label => $"{Connection.Name} · {Key}";

    /// <summary>
    /// Each edit is trimmed and written straight into the working connection. A null value is
    /// stored as an empty string.
    /// </summary>
    [ObservableProperty] private string _value;

    /// <summary>Escribe el valor en la conexión del documento de trabajo.</summary>
    partial void OnValueChanged(string value) => Connection.Values[Key] = value?.Trim() ?? string.Empty;
}
