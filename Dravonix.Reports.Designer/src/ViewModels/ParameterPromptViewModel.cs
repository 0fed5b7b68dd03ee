/*
 * Builds one ParameterInput per report parameter and collects their values into a name-to-value
 * dictionary when the user accepts. Each input starts from the previous run's value, or else from
 * the parameter's parsed default. Lists that come from a query are loaded by LoadChoicesAsync:
 * once per input from LoadAsync, and again whenever an input changes whose name appears as an
 * @token in another input's query. Each load sends a snapshot of all current values as query
 * arguments, runs off the UI thread and drops its result if a newer load for the same input has
 * started. Accept closes only when every input parses; Cancel closes with null.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Pide los valores de los parámetros antes de ejecutar un informe.</summary>
public partial class ParameterPromptViewModel : ObservableObject
{
    private readonly ReportDocument _document;

    // The newest load started for each input; only that load may update the input.
    private readonly Dictionary<ParameterInput, int> _loadVersions = new();

    /// <summary>Inicializa una nueva instancia de la clase.</summary>
    public ParameterPromptViewModel(ReportDocument document, IReadOnlyDictionary<string, object?>? previous)
    {
        _document = document;
        foreach (ReportParameter parameter in document.Parameters)
        {
            // A name found in previous wins even when its stored value is null; the default is
            // parsed only for names absent from previous.
            object? initial = previous is not null && previous.TryGetValue(parameter.Name, out object? old)
                ? old
                : Engine.ParameterValues.ParseDefault(parameter);
            Inputs.Add(new ParameterInput(this, parameter, initial));
        }
    }

    /// <summary>Los valores escritos.</summary>
    public ObservableCollection<ParameterInput> Inputs { get; } = new();

    /// <summary>Se cierra.</summary>
    public event EventHandler<Dictionary<string, object?>?>? CloseRequested;

    /// <summary>Carga las listas que vienen de una consulta.</summary>
    public async Task LoadAsync()
    {
        foreach (ParameterInput input in Inputs.Where(i => !string.IsNullOrWhiteSpace(i.Model.OptionsQuery)))
        {
            // Awaited one after another, so lists load in parameter order and each later query
            // sees the choices already loaded by the earlier ones.
            await LoadChoicesAsync(input).ConfigureAwait(true);
        }
    }

    /// <summary>Avisa de que un valor ha cambiado, para recalcular las listas que dependen de él.</summary>
    internal void OnInputChanged(ParameterInput changed)
    {
        string token = "@" + changed.Model.Name;
        // The match is a substring test that ignores case, and an input never reloads its own list
        // from its own change.
        foreach (ParameterInput input in Inputs.Where(i => i != changed
            && i.Model.OptionsQuery is not null
            && i.Model.OptionsQuery.Contains(token, StringComparison.OrdinalIgnoreCase)))
        {
            // Not awaited, so reloads for the same input can overlap; the version counter in
            // LoadChoicesAsync decides which one applies.
            _ = LoadChoicesAsync(input);
        }
    }

    // Lo escrito hasta ahora, por si una lista depende de otro valor.
    private Dictionary<string, object?> CurrentValues()
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (ParameterInput input in Inputs)
        {
            try
            {
                object? value = input.GetValue();
                // A range parameter named Fecha yields Fecha_Desde and Fecha_Hasta, and plain
                // Fecha gets the From value.
                if (value is RangeValue range)
                {
                    // Quien quiere el rango entero lo lee con @Param_Desde y @Param_Hasta.
                    values[input.Model.Name + "_Desde"] = range.From;
                    values[input.Model.Name + "_Hasta"] = range.To;
                    value = range.From;
                }

                values[input.Model.Name] = value;
            }
            catch (FormatException)
            {
                // An input that does not parse yet sends null instead of stopping the load of
                // another list.
                values[input.Model.Name] = null;
            }
        }

        return values;
    }

    // Las opciones que vienen de una consulta, en el orden en que sale.
    private async Task LoadChoicesAsync(ParameterInput input)
    {
        ReportConnection? connection = _document.Connections.FirstOrDefault(
            c => string.Equals(c.Name, input.Model.OptionsConnection, StringComparison.OrdinalIgnoreCase));
        if (connection is null || string.IsNullOrWhiteSpace(input.Model.OptionsQuery))
        {
            return;
        }

        // Versions count up per input: 1, 2, 3 and so on; only the load holding the latest number
        // may touch the input.
        int version = _loadVersions.TryGetValue(input, out int last) ? last + 1 : 1;
        _loadVersions[input] = version;
        input.IsLoading = true;
        try
        {
            Dictionary<string, object?> values = CurrentValues();
            // The query runs on a pool thread, and resuming on the captured context lets
            // ReplaceChoices change the bound collection safely.
            DataTable table = await Task.Run(async () => await DataProviders.For(connection).QueryAsync(
                connection, CredentialStore.Get(connection.Id), input.Model.OptionsQuery!, values, 1000).ConfigureAwait(false)).ConfigureAwait(true);
            List<(object? Value, string Text)> items = table.Rows.Cast<DataRow>().Select(row =>
            {
                object? value = ValueFormatter.Normalize(row[0]);
                string text = ValueFormatter.ToText(value, culture: ValueFormatter.DefaultCulture);
                // With two or more columns the second becomes a description, so a row (3, "Norte")
                // shows as "3 — Norte"; columns after the second are ignored.
                if (table.Columns.Count > 1)
                {
                    text += " — " + ValueFormatter.ToText(ValueFormatter.Normalize(row[1]), culture: ValueFormatter.DefaultCulture);
                }

                return (value, text);
            }).ToList();
            // A newer load started while this query was running, so this result is dropped.
            if (_loadVersions[input] != version)
            {
                return;
            }

            input.ReplaceChoices(items);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or IOException or NotSupportedException or ArgumentException or TimeoutException)
        {
            if (_loadVersions[input] == version)
            {
                input.Error = L.T("No se pudo cargar la lista: ") + ex.Message;
            }
        }
        finally
        {
            // An older load finishing late must not clear the busy flag or set an error for a load
            // that is still running.
            if (_loadVersions[input] == version)
            {
                input.IsLoading = false;
            }
        }
    }

    /// <summary>Aceptar.</summary>
    [RelayCommand]
    private void Accept()
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        bool ok = true;
        // Every input is read, even after a failure, so each bad value gets its own error mark.
        foreach (ParameterInput input in Inputs)
        {
            try
            {
                values[input.Model.Name] = input.GetValue();
            }
            catch (FormatException ex)
            {
                input.Error = ex.Message;
                ok = false;
            }
        }

        if (!ok)
        {
            Message = L.T("Revisa los valores marcados en rojo.");
            return;
        }

        // Handlers receive the values dictionary on accept and null on cancel.
        CloseRequested?.Invoke(this, values);
    }

    /// <summary>Cancelar.</summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, null);

    /// <summary>Mensaje.</summary>
    [ObservableProperty]
    private string? _message;
}
