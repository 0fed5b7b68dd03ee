using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Skins;
using Dravonix.Reports.Designer.ViewModels;
using Dravonix.Reports.Rendering;

namespace Dravonix.Reports.Designer.Views;

public partial class AboutWindow : Window
{
    private const int FirstYear = 2026;

    private const string CodeSampleText =
        "// @TotalEnLetras\n" +
        "\"SON: \" &\n" +
        "NumeroALetras(\n" +
        "  Sum({Detalle.Monto}),\n" +
        "  \"dólares\")";

    /// <summary>
    /// Acts as a one-shot timer because its Tick handler stops it, so the label reverts once, two
    /// seconds after the latest copy.
    /// </summary>
    private readonly DispatcherTimer _copied = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly IReadOnlyList<SystemRow> _system;

    public AboutWindow()
    {
        InitializeComponent();

        VersionLine.Text = L.F("Versión {0} · .NET {1}", ProductVersion(), Environment.Version.Major);

        CodeSample.Text = CodeSampleText;
        CodeStatus.Text = "→ SON: VEINTE 40/100 DÓLARES";

        var year = DateTime.Now.Year;
        CopyrightLine.Text = year > FirstYear
            ? $"© {FirstYear}–{year} Dravonix Software Consulting"
            : $"© {FirstYear} Dravonix Software Consulting";

        // Computed once and kept so that the copied text matches exactly what the list shows.
        _system = SystemInformation();
        SystemRows.ItemsSource = _system;

        _copied.Tick += (_, _) =>
        {
            _copied.Stop();
            CopyText.Text = L.T("Copiar información");
        };
    }

    // Informational version (e.g. "1.0.1+abc1234") -> display form "1.0.1".
    private static string ProductVersion() =>
        Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? UpdateConfig.CurrentVersion.ToString(3);

    private static IReadOnlyList<SystemRow> SystemInformation() =>
    [
        new(L.T("Versión"), ProductVersion()),
        new(L.T("Runtime"), RuntimeInformation.FrameworkDescription),
        new(L.T("Interfaz"), "Avalonia " + (typeof(Avalonia.Application).Assembly.GetName().Version?.ToString(3) ?? "11")),
        new(L.T("Motor de reportes"), "Dravonix.Reports " + (typeof(DravonixReport).Assembly.GetName().Version?.ToString(3) ?? "1.0.0")),
        new(L.T("Sistema operativo"), $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})"),
        new(L.T("Skin"), L.T(SkinManager.Current.Name)),
        new(L.T("Configuración"), UserSettings.FilePath),
    ];

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnLicense(object? sender, RoutedEventArgs e)
    {
        // Acts only when the owner's DataContext is the main view model; the dialog closes first,
        // then the owner's command runs.
        if (Owner?.DataContext is MainWindowViewModel main)
        {
            Close();
            main.OpenLicenseCommand.Execute(null);
        }
    }

    private void OnLink(object? sender, RoutedEventArgs e)
    {
        // Launches only buttons whose Tag is a string that parses as an absolute URI; the launch
        // task is not awaited.
        if (sender is Button { Tag: string url } && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            _ = Launcher!.LaunchUriAsync(uri);
        }
    }

    // ---- update check (OPTIONAL: never runs on its own) ---------------------

    [SuppressMessage("AsyncUsage.CSharpSquid.AvoidAsyncVoid", "S3168:void methods should not be async",
        Justification = "Avalonia checked-event handler; CheckUpdatesAsync never throws.")]
    private void OnCheckUpdates(object? sender, RoutedEventArgs e)
        => CheckUpdatesAsync();

    [SuppressMessage("AsyncUsage.CSharpSquid.AvoidAsyncVoid", "S3168:void methods should not be async",
        Justification = "Avalonia checked-event handler; clipboard write.")]
    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        var clipboard = Clipboard;
        // With no clipboard available, the copy does nothing and the label stays unchanged.
        if (clipboard is null) return;

        // A fixed header line comes first, then one "Label: Value" line per system row, joined
        // with the platform newline.
        var text = string.Join(
            Environment.NewLine,
            new[] { "SeldeRix" }.Concat(
                _system.Select(r => r.Label + ": " + r.Value)));

        await clipboard.SetTextAsync(text);

        CopyText.Text = L.T("Copiado");
        // Stopping before starting restarts the countdown, so repeated copies keep the copied
        // label until two seconds after the last one.
        _copied.Stop();
        _copied.Start();
    }
}
