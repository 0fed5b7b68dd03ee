using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;
using Dravonix.Reports.Designer.Views;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Designer {
    /// <summary>
    /// Glues <see cref="UpdateChecker"/>/<see cref="UpdateDownloader"/> into the app: a silent
    /// check at startup (called from <see cref="App"/>), an on-demand check, and the
    /// prompt/download sequence that both share.
    /// </summary>
    internal static class UpdateFlow {
        /// <summary>
        /// One client shared by every check and download.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        private static HttpClient CreateHttpClient() {
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("SeldeRix/" + UpdateConfig.CurrentVersion.ToString(3));
            return client;
        }

        /// <summary>
        /// Called by <see cref="App"/> before the main window is created, so a user who
        /// skipped this exact version isn't prompted for it again.
        /// </summary>
        public static Task<UpdateInfo?> CheckSilentlyAsync(UserSettings settings) {
            return new UpdateChecker(Http, UpdateConfig.ManifestUri).CheckAsync(UpdateConfig.CurrentVersion, skippedVersion: settings.SkippedVersion);
        }

        /// <summary>
        /// Checks for a newer version without honoring a version the user skipped before.
        /// </summary>
        public static Task<UpdateInfo?> CheckNowAsync() {
            return new UpdateChecker(Http, UpdateConfig.ManifestUri).CheckAsync(UpdateConfig.CurrentVersion, skippedVersion: null);
        }

        /// <summary>
        /// Passes no skipped version, so a version skipped earlier is still offered here. A null
        /// result covers both "up to date" and "no connection", so the message says both.
        /// </summary>
        public static async Task CheckManuallyAsync(Window owner, UserSettings settings, MainWindowViewModel vm) {
            vm.StatusText = L.T("Buscando actualizaciones…");
            var info = await new UpdateChecker(Http, UpdateConfig.ManifestUri).CheckAsync(UpdateConfig.CurrentVersion, skippedVersion: null);
            if (info == null) {
                vm.StatusText = L.T("Ya tienes la versión más reciente, o no hay conexión a internet.");
                return;
            }
            vm.StatusText = L.F("Versión {0} disponible.", info.LatestVersion);
            await ShowDialogAsync(owner, info, settings);
        }

        /// <summary>
        /// The returned task completes when the dialog closes. The downloader shares the same
        /// HttpClient.
        /// </summary>
        public static Task ShowDialogAsync(Window owner, UpdateInfo info, UserSettings settings) {
            var dialogVm = new UpdateDialogViewModel(info, settings, new UpdateDownloader(Http));
            var dialog = new UpdateDialog { DataContext = dialogVm };
            return dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Runs the installer left pending in the settings, once; called on app shutdown
        /// (see <see cref="App"/>).
        /// </summary>
        public static void RunPendingInstaller(UserSettings settings) {
            var path = settings.PendingInstallerPath;
            if (string.IsNullOrEmpty(path)) return;
            // Cleared and saved before launching, so the installer starts at most once, even if
            // launching fails or the file is gone.
            settings.PendingInstallerPath = null;
            settings.Save();
            // A path whose file no longer exists is dropped without a launch.
            if (File.Exists(path)) LaunchInstaller(path);
        }

        /// <summary>
        /// Hands control off to the downloaded installer.
        /// </summary>
        public static bool LaunchInstaller(string path) {
            try {
                // Shell execute lets the OS open the path by its file association instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException or FileNotFoundException) {
                Trace.WriteLine("[Updater] No se pudo abrir el instalador: " + ex.Message);
                return false;
            }
        }
    }
}
