/*
 * Drives the designer's Preview tab, search, export and saved-data paths through
 * MainWindowViewModel over a real SQLite sales database created in a per-test temporary directory,
 * and also checks parameter prompt inputs. DesignerWith serializes a report to ventas.orpt and
 * opens it with OpenPathAsync, with the scripted UserDialogs injected, so every test starts from a
 * loaded file. PreviewedSales also runs a preview. xUnit builds a new instance for each test, so
 * the directory and the dialog queues are never shared, and Dispose deletes the directory.
 */
using Avalonia.Skia;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.ViewModels;
using Dravonix.Reports.Tests.Rendering;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>The designer's Preview tab through its view model, over the SQLite sales report (grouped by region,
/// grand total on a page of its own).</summary>
public sealed class PreviewTests : IDisposable
{
    // Preview pages are Avalonia bitmaps: they need a renderer, not an application.
    static PreviewTests() => SkiaPlatform.Initialize();

    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("preview-tests");
    /// <summary>
    /// Tests queue picker answers here and read back the messages the view model shows.
    /// </summary>
    private readonly UserDialogs _user = new();

    public void Dispose() => _dir.Delete(true);

    private string PathOf(string name) => Path.Combine(_dir.FullName, name);

    private async Task<MainWindowViewModel> DesignerWith(ReportDocument report)
    {
        await File.WriteAllTextAsync(PathOf("ventas.orpt"), OrptSerializer.Serialize(report));
        var vm = new MainWindowViewModel(new UserSettings()) { Dialogs = _user };
        // Loads from disk, as opening a file does, so FilePath is set and a later Save writes back
        // to this same ventas.orpt.
        await vm.OpenPathAsync(PathOf("ventas.orpt"));
        return vm;
    }

    private async Task<MainWindowViewModel> PreviewedSales()
    {
        var vm = await DesignerWith(SampleReport.Create(SampleReport.CreateDatabase(_dir.FullName)));
        await vm.RefreshPreviewCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task A_preview_run_shows_its_pages_and_groups()
    {
        var vm = await PreviewedSales();

        Assert.Equal(2, vm.PreviewPages.Count);
        Assert.Equal(["Centro", "Norte", "Sur"], vm.PreviewGroups.Select(g => g.Name));
    }

    [Fact]
    public async Task A_search_finds_a_text_and_scrolls_to_its_page()
    {
        var vm = await PreviewedSales();
        int? scrolledTo = null;
        vm.ScrollToPageRequested += (_, page) => scrolledTo = page;
        // Spaces around the text and a different letter case still match the grand total label.
        vm.PreviewSearchText = " total GENERAL ";
        vm.FindInPreviewCommand.Execute(null);

        // The grand total sits alone on the second page, index 1, and the scroll request carries
        // that same index.
        Assert.Equal(1, Assert.Single(vm.SearchResults).PageIndex);
        Assert.Equal(1, scrolledTo);
    }

    [Theory]
    [InlineData("Excel (XLSX)", "informe.xlsx", "PK")]
    [InlineData(null, "informe.html", "<!DOCTYPE html>")]
    public async Task Export_writes_the_chosen_format_or_the_one_of_the_file_name(string? choice, string file, string start)
    {
        var vm = await DesignerWith(SampleReport.Create(SampleReport.CreateDatabase(_dir.FullName)));
        // The export's save picker dequeues this path.
        _user.Files.Enqueue(PathOf(file));

        // With a null title no choice matches, so the command receives null and the format has to
        // come from the file's extension.
        await vm.ExportCommand.ExecuteAsync(MainWindowViewModel.ExportChoices.FirstOrDefault(c => c.Title == choice));

        // An XLSX file is a ZIP archive, which starts with the letters PK. The HTML export starts
        // with its doctype.
        Assert.StartsWith(start, await File.ReadAllTextAsync(PathOf(file)), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(PathOf(file), vm.StatusText);
    }

    [Fact]
    public async Task Export_failure_shows_its_message()
    {
        // No database file exists at this path, so fetching the Ventas rows fails during export.
        var vm = await DesignerWith(SampleReport.Create(PathOf("no-existe.db")));
        _user.Files.Enqueue(PathOf("informe.pdf"));

        await vm.ExportCommand.ExecuteAsync(MainWindowViewModel.ExportChoices[0]);

        // The failure arrives as exactly one message, and its text names the failing source.
        Assert.Contains("Ventas", Assert.Single(_user.Messages).Text);
    }

    [Fact]
    public async Task Saved_with_data_the_report_previews_without_its_database()
    {
        var db = SampleReport.CreateDatabase(_dir.FullName);
        var report = SampleReport.Create(db);
        // With this flag set, the rows fetched for the preview are written into the .orpt on save.
        report.SaveDataWithReport = true;
        var vm = await DesignerWith(report);
        await vm.RefreshPreviewCommand.ExecuteAsync(null);
        await vm.SaveCommand.ExecuteAsync(null);
        // The database is gone, so the reopened report can only preview from the rows stored in
        // the file.
        File.Delete(db);

        var reopened = await DesignerWith(OrptSerializer.Deserialize(await File.ReadAllTextAsync(PathOf("ventas.orpt"))));
        Assert.True(reopened.HasSavedData);
        // Setting the flag starts a preview on its own; the loop below polls IsPreviewBusy every
        // 20 ms until that run ends.
        reopened.UseSavedDataInPreview = true;
        while (reopened.IsPreviewBusy) await Task.Delay(20);
        Assert.Equal(2, reopened.PreviewPages.Count);
        // A preview from the saved rows brought none from the database: saving again keeps them.
        await reopened.SaveCommand.ExecuteAsync(null);
        // Saved rows are stored per source name, and all the sample rows survive the second save.
        Assert.Equal(SampleReport.Rows.Length, OrptSerializer.Deserialize(await File.ReadAllTextAsync(PathOf("ventas.orpt"))).SavedData!["Ventas"].GetArrayLength());
    }

    [Fact]
    public void A_default_set_before_the_list_arrives_does_not_override_a_pick_from_the_list()
    {
        var report = ReportDocument.CreateBlank("Prueba", PaperKind.Letter);
        var region = new ReportParameter { Name = "Region", DefaultValue = "Norte", LimitToList = true };
        report.Parameters.Add(region);
        // No previous values are passed, so the single input starts from the parameter's default.
        var input = new ParameterPromptViewModel(report, null).Inputs.Single();

        input.ReplaceChoices([("Norte", "Norte"), ("Sur", "Sur")]);
        // The default set before the list arrived is matched to its entry once the choices come
        // in.
        Assert.Equal("Norte", input.GetValue());
        input.SelectedChoice = input.Choices[1];
        // A later pick from the list replaces the default.
        Assert.Equal("Sur", input.GetValue());
    }

    [Fact]
    public void Ticked_report_options_stay_ticked_when_the_query_list_arrives()
    {
        var report = ReportDocument.CreateBlank("Prueba", PaperKind.Letter);
        report.Parameters.Add(new ReportParameter { Name = "Region", AllowMultiple = true, DefaultValue = "Norte", Options = [new ParameterOption { Value = "Norte" }] });
        var input = new ParameterPromptViewModel(report, null).Inputs.Single();

        // The query list holds only Sur, yet the ticked static option Norte stays in the value.
        // The value comes back as a list because the parameter allows several values.
        input.ReplaceChoices([("Sur", "Sur")]);
        Assert.Equal(["Norte"], (List<object?>)input.GetValue()!);
    }

}
