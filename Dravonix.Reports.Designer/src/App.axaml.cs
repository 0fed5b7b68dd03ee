using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.Skins;
using Dravonix.Reports.Designer.ViewModels;
using Dravonix.Reports.Designer.Views;

namespace Dravonix.Reports.Designer {
    /// <summary>
    /// Startup order matters here: settings load before the skin is applied, and the splash is the
    /// main window until the real one replaces it.
    /// </summary>
    public class App : Application {

        /// <summary>
        /// The splash stays on screen at least this long, even when the update check
        /// finishes sooner.
        /// </summary>
        private static readonly TimeSpan SplashMinimum = TimeSpan.FromMilliseconds(1800);

        /// <summary>User preferences, loaded before the main window exists.</summary>
        public static UserSettings Settings { get; private set; } = new UserSettings();

    public override void Initialize() {
            AvaloniaXamlLoader.Load(this);
            WindowFitter.Register();
        }

        public override void OnFrameworkInitializationCompleted() {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                // Loaded before any window is built, because the skin and every later step read
                // from it.
                Settings = UserSettings.Load();
                Texts.Current.Use(Settings.Language == "en" ? AppLanguage.English : AppLanguage.Spanish);
                SkinManager.Apply(SkinCatalog.Find(Settings.SkinId));
                var splash = new SplashWindow();
                // With this mode, closing whichever window is MainWindow ends the app, which is
                // why StartAsync swaps MainWindow before closing the splash.
                desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;
                desktop.MainWindow = splash;
                // Reads Settings when the app exits, so it sees an installer path recorded during
                // this session.
                desktop.Exit += (_, _) => UpdateFlow.RunPendingInstaller(Settings);
                splash.Opened += async (_, _) => {
                    await StartAsync(desktop, splash);
                };
            }
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Keeps the splash up until the update check has finished and the minimum display
        /// time has elapsed, then shows the main window and closes the splash.
        /// </summary>
        private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, Avalonia.Controls.Window splash) {
            // Started before the delay so the check and the minimum splash time overlap rather
            // than add up.
            var updateTask = UpdateFlow.CheckSilentlyAsync(Settings);
            await Task.WhenAll(updateTask, Task.Delay(SplashMinimum));

            var vm = new MainWindowViewModel(Settings);
            var main = new MainWindow { DataContext = vm };
            // Must happen before splash.Close(); otherwise closing the splash would shut the app
            // down.
            desktop.MainWindow = main;
            main.Show();
            // Not awaited, so opening a file and the update prompt don't wait on it.
            _ = vm.InitializeLicenseAsync();

            splash.Close();

            // A report file may arrive as a command-line argument.
            var fileArg = desktop.Args?.FirstOrDefault(a => a.EndsWith(".orpt", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(a));
            if (fileArg != null) {
                await vm.OpenPathAsync(fileArg);
            }

            // Already complete after WhenAll, so this only yields the result; the prompt comes
            // after any file has opened.
            var update = await updateTask;
            if (update != null) {
                await UpdateFlow.ShowDialogAsync(main, update, Settings);
            }
        }
    }
}
