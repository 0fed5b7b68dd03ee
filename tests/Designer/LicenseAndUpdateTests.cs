using Dravonix.Licencias.Cliente;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.Licensing;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;
using Dravonix.Reports.Tests.Updater;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>
/// The designer's licence window, its update checks against a manifest served on 127.0.0.1, and
/// the language switch.
/// </summary>
public sealed class LicenseAndUpdateTests : IDisposable
{
    /// <summary>
    /// The exact bytes the server serves; the downloaded file must equal them.
    /// </summary>
    private static readonly byte[] Package = "instalador de prueba"u8.ToArray();
    /// <summary>
    /// A random name keeps the downloaded file in the temp folder from clashing with other runs,
    /// and it can be checked and deleted afterwards.
    /// </summary>
    private readonly string _packageName = Guid.NewGuid().ToString("N") + ".bin";
    private readonly LocalUpdateServer _server;
    private readonly HttpClient _http = new();

    public LicenseAndUpdateTests()
    {
        _server = new LocalUpdateServer("9.0.0", Package, _packageName);
        // The setting that points the designer's checks at this server instead of the fixed address.
        App.Settings.UpdateManifestUrl = _server.Root + "manifest.json";
    }

    public void Dispose()
    {
        // App.Settings is shared by all tests, so the override is cleared before the server stops.
        App.Settings.UpdateManifestUrl = null;
        _server.Dispose();
        _http.Dispose();
    }

    private static string T(string key) => Texts.Current.Format(key);

    [Fact]
    public async Task Licence_commands_check_their_fields_then_show_the_servers_refusal()
    {
        var vm = new LicenseViewModel();
        Assert.Equal(T("LicStatusNone"), vm.StatusText);
        Assert.Equal(T("LicReasonNotActivated"), vm.BlockReason);

        // Each command checks its fields before anything else: a trial needs an email and a name,
        // and activation needs a key and then a holder.
        await vm.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal(T("LicTrialNeedsEmailAndName"), vm.Status);
        vm.Email = "ana@empresa.example";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(T("LicTypeTheKey"), vm.Status);
        vm.Key = "ORIONREP-AB12C-DE34F-GH56J-KL78M";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(T("LicActivateNeedsHolder"), vm.Status);

        vm.Name = "Ana";
        // With the fields filled in, all three commands end on the same text, looked up through
        // the LicNoServer key.
        var refusal = Texts.Current[new LicenseText("LicNoServer")];
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(refusal, vm.Status);
        await vm.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal(refusal, vm.Status);
        await vm.RevalidateCommand.ExecuteAsync(null);
        Assert.Equal(refusal, vm.Status);
        // A key and a holder still don't pass the check.
        Assert.Equal(LicenseStatus.NotActivated, vm.State.Status);
        Assert.False(vm.CanUse);
    }

    [Fact]
    public async Task Newer_version_found_at_start_is_downloaded_and_verified()
    {
        // The manifest's 9.0.0 is newer than the running version, and new settings skip nothing,
        // so the silent check returns the update.
        var info = await UpdateFlow.CheckSilentlyAsync(new UserSettings());
        Assert.NotNull(info);
        Assert.Equal(new Version(9, 0, 0), info.LatestVersion);

        var dialog = new UpdateDialogViewModel(info, new UserSettings(), new UpdateDownloader(_http));
        // IsReady requires the download and its hash check to pass; ErrorText is the failure
        // message if they don't.
        await dialog.UpdateNowCommand.ExecuteAsync(null);
        Assert.True(dialog.IsReady, dialog.ErrorText);
        var path = Path.Combine(Path.GetTempPath(), _packageName);
        Assert.Equal(Package, await File.ReadAllBytesAsync(path));
        // Dispose doesn't remove the downloaded package, so it is deleted here.
        File.Delete(path);
    }

    [Fact]
    public async Task Later_with_dont_remind_skips_that_version_at_start_only()
    {
        var settings = new UserSettings();
        // Later with DontRemind records the offered version in SkippedVersion.
        var dialog = new UpdateDialogViewModel((await UpdateFlow.CheckNowAsync())!, settings, new UpdateDownloader(_http)) { DontRemind = true };
        dialog.LaterCommand.Execute(null);

        Assert.Equal("9.0.0", settings.SkippedVersion);
        // The silent start-up check now returns null for that version, while the manual check
        // ignores the skip.
        Assert.Null(await UpdateFlow.CheckSilentlyAsync(settings));
        // Help › Check for updates still offers it.
        Assert.NotNull(await UpdateFlow.CheckNowAsync());
    }

    [Fact]
    public async Task A_package_with_the_wrong_hash_is_reported_and_removed()
    {
        var info = (await UpdateFlow.CheckNowAsync())!;
        // The with expressions copy the info and change only the expected hash, so the same file
        // downloads but fails verification.
        var wrong = info with { Package = info.Package with { Sha256 = new string('0', 64) } };
        var dialog = new UpdateDialogViewModel(wrong, new UserSettings(), new UpdateDownloader(_http));

        await dialog.UpdateNowCommand.ExecuteAsync(null);

        Assert.Equal(L.T("El archivo descargado no pasó la verificación. Intenta de nuevo más tarde."), dialog.ErrorText);
        Assert.True(dialog.IsIdle);
        // The failed file is removed, and the dialog returns to idle.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), _packageName)));
    }

    [Fact]
    public void Switching_the_language_changes_bound_texts_and_is_kept_in_the_settings()
    {
        var settings = new UserSettings();
        var vm = new MainWindowViewModel(settings);
        // Bind returns a value that follows the current language.
        var fileMenu = Texts.Current.Bind("_Archivo");
        try
        {
            vm.SetLanguageCommand.Execute("en");
            Assert.Equal("_File", fileMenu.Value);
            Assert.Equal("Pointer", vm.Toolbox[0].Title);
            Assert.True(vm.IsEnglish);
            Assert.Equal("en", settings.Language);
        }
        finally
        {
            // Texts.Current is shared, so Spanish is restored even if an assertion above fails.
            vm.SetLanguageCommand.Execute("es");
        }
        Assert.Equal("_Archivo", fileMenu.Value);
    }
}
