/*
 * Drives the update dialog. It shows the offered version, downloads the installer package into the
 * temp folder while reporting progress, and then either launches the installer and shuts the
 * desktop app down, or saves the installer's path in user settings. The IsIdle, IsDownloading and
 * IsReady flags move from idle to downloading to ready, and drop back to idle on cancellation or a
 * handled failure. The path recorded after a successful download is what RestartNow and
 * InstallOnExit act on.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Diálogo auto-contenido: descarga el instalador, verifica el archivo y
/// ofrece reiniciar o instalar al cerrar. Muestra la actualización como
/// una decisión (versión, fecha, tamaño, notas).
/// </summary>
public partial class UpdateDialogViewModel : ObservableObject
{
    private readonly UpdateInfo _info;
    private readonly UserSettings _settings;
    private readonly UpdateDownloader _downloader;
    private string? _downloadedPath;

    /// <summary>
    /// Only one of these three phase flags is meant to be true at a time, and UpdateNowAsync is
    /// what switches between them.
    /// </summary>
    [ObservableProperty] private bool _isIdle = true;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _dontRemind;
    /// <summary>
    /// HasError is derived from this value, so it is re-notified whenever ErrorText changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;

    public event EventHandler? CloseRequested;

    public UpdateDialogViewModel(UpdateInfo info, UserSettings settings, UpdateDownloader downloader)
    {
        _info = info;
        _settings = settings;
        _downloader = downloader;
    }

    public string CurrentVersion => _info.CurrentVersion.ToString(3);
    public string LatestVersion => _info.LatestVersion.ToString(3);
    public string DateText => _info.Date?.ToString("dd/MM/yyyy") ?? "—";
    /// <summary>
    /// Shows bytes as mebibytes with one decimal: 5,242,880 bytes is 5,242,880 / 1024 / 1024 = 5.0,
    /// shown as "5.0 MB".
    /// </summary>
    public string SizeText => $"{_info.Package.SizeBytes / 1024.0 / 1024.0:N1} MB";
    public string Notes =>
        string.IsNullOrWhiteSpace(_info.Notes)
            ? L.T("Sin notas para esta versión.")
            : _info.Notes!;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command that signals this token.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task UpdateNowAsync(CancellationToken cancellationToken)
    {
        ErrorText = null;
        IsIdle = false;
        IsDownloading = true;
        Progress = 0;

        string destination = Path.Combine(Path.GetTempPath(), InstallerFileName());
        try
        {
            await _downloader.DownloadAsync(
                _info.Package,
                destination,
                new Progress<double>(p => Progress = p * 100),
                cancellationToken);

            // The path is set only after a completed download, so it stays null until then.
            _downloadedPath = destination;
            IsDownloading = false;
            IsReady = true;
        }
        catch (OperationCanceledException)
        {
            IsDownloading = false;
            IsIdle = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A failed file check gets its own message, and the other listed failures share a
            // connection message. Any other exception type propagates.
            ErrorText = ex is InvalidDataException
                ? L.T("El archivo descargado no pasó la verificación. Intenta de nuevo más tarde.")
                : L.T("No se pudo descargar la actualización. Revisa tu conexión e intenta más tarde.");
            IsDownloading = false;
            IsIdle = true;
        }
    }

    [RelayCommand]
    private void Later()
    {
        if (DontRemind)
        {
            // The skipped version is saved in the same three-part form as LatestVersion.
            _settings.SkippedVersion = LatestVersion;
            _settings.Save();
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RestartNow()
    {
        // The app is shut down only when there is a downloaded file and the launch succeeds.
        // Otherwise the dialog stays open and shows the error.
        if (_downloadedPath is null || !UpdateFlow.LaunchInstaller(_downloadedPath))
        {
            ErrorText = L.T("No se pudo abrir el instalador.");
            return;
        }

        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    [RelayCommand]
    private void InstallOnExit()
    {
        // Only records the path and closes the dialog. The installer is not started here.
        _settings.PendingInstallerPath = _downloadedPath;
        _settings.Save();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Nombre de archivo derivado de la URL del paquete.</summary>
    private string InstallerFileName()
    {
        // The file name is the last segment of the URL path. For example, ".../files/setup.exe"
        // gives "setup.exe". An unusable URL falls back to a name such as "SeldeRix-2.4.1-update".
        var name = Uri.TryCreate(_info.Package.Url, UriKind.Absolute, out var uri)
            ? Path.GetFileName(uri.LocalPath)
            : null;
        return string.IsNullOrWhiteSpace(name) ? $"SeldeRix-{LatestVersion}-update" : name;
    }
}
