/*
 * Drives the File menu commands of MainWindowViewModel through a UserDialogs object whose queues,
 * Answers and Files, reply to confirmation prompts and file pickers in call order. Its Template,
 * Wizard and Page properties give the choice for the matching dialog. Each test gets its own
 * temporary directory, which Dispose deletes with its contents. Json serializes the current
 * document so that a state can be captured as text and compared after an edit and its undo.
 * InsertTextCommand serves as the simplest edit that makes the report dirty.
 */
using System.Text;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>The File menu's jobs, with dialogs that answer as a user would.</summary>
public sealed class FileMenuTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named directory, so tests can reuse file names
    /// without clashing.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("file-menu-tests");
    private readonly UserDialogs _user = new();
    private readonly MainWindowViewModel _vm;

    /// <summary>
    /// The dialogs are set once; every command below gets its input from them.
    /// </summary>
    public FileMenuTests() => _vm = new MainWindowViewModel(new UserSettings()) { Dialogs = _user };

    public void Dispose() => _dir.Delete(true);

    private string PathOf(string name) => Path.Combine(_dir.FullName, name);

    /// <summary>
    /// Comparing serialized text compares whole documents without depending on object identity.
    /// </summary>
    private string Json => OrptSerializer.Serialize(_vm.Document);

    [Fact]
    public async Task New_asks_about_unsaved_changes_cancel_keeps_them_and_yes_saves_first()
    {
        _vm.InsertTextCommand.Execute(null);
        var edited = _vm.Document;

        // A null answer means cancel: the edited document is kept and stays dirty.
        _user.Answers.Enqueue(null);
        await _vm.NewCommand.ExecuteAsync(null);
        Assert.Same(edited, _vm.Document);
        Assert.True(_vm.IsDirty);

        // Yes saves first; with no path yet, Save asks for a file and takes the next queued path.
        _user.Answers.Enqueue(true);
        _user.Files.Enqueue(PathOf("antes.orpt"));
        await _vm.NewCommand.ExecuteAsync(null);
        Assert.Single(OrptSerializer.Deserialize(File.ReadAllText(PathOf("antes.orpt"))).Bands.SelectMany(b => b.Controls));
        Assert.NotSame(edited, _vm.Document);
        Assert.Empty(_vm.Document.Bands.SelectMany(b => b.Controls));
        // The fresh report is clean and has no path; its status goes through L.T, so it matches
        // whichever language is active.
        Assert.Equal((false, (string?)null, L.T("Reporte nuevo.")), (_vm.IsDirty, _vm.FilePath, _vm.StatusText));
    }

    [Fact]
    public async Task Exit_closes_the_window_whose_question_discards_on_no_and_stays_on_cancel()
    {
        // Nothing has been edited, so Exit closes without asking.
        _vm.ExitCommand.Execute(null);
        Assert.True(_user.Closed);

        _vm.InsertTextCommand.Execute(null);
        _user.Answers.Enqueue(null);
        // Cancel returns false, meaning stay; no returns true and discards without saving, so no
        // file is ever written.
        Assert.False(await _vm.ConfirmDiscardAsync());
        _user.Answers.Enqueue(false);
        Assert.True(await _vm.ConfirmDiscardAsync());
        Assert.Empty(_dir.GetFiles());
    }

    [Fact]
    public async Task A_template_becomes_a_new_unsaved_report_and_the_status_names_its_source()
    {
        _user.Template = "lc";
        await _vm.NewFromTemplateCommand.ExecuteAsync(null);

        // The document must equal what ReportTemplates builds for the same code, and the band view
        // models are rebuilt to match it.
        Assert.Equal(OrptSerializer.Serialize(ReportTemplates.Create("lc")), Json);
        Assert.Equal(_vm.Document.Bands.Count, _vm.Bands.Count);
        Assert.Null(_vm.FilePath);
        // The status names the template's first data source in «» quotes.
        Assert.Contains($"«{_vm.Document.DataSources[0].Name}»", _vm.StatusText);
    }

    [Fact]
    public async Task The_wizard_replaces_a_layout_only_when_confirmed_and_undoes_in_one_step()
    {
        _user.Template = "lvcf";
        await _vm.NewFromTemplateCommand.ExecuteAsync(null);
        var template = Json;
        var source = _vm.Document.DataSources[0];
        _user.Wizard = new ReportWizardOptions { Source = source.Name, Fields = [source.Fields[0].Name], Title = "Resumen" };

        // The wizard asks before replacing the layout; no leaves the document exactly as it was.
        _user.Answers.Enqueue(false);
        await _vm.ReportWizardCommand.ExecuteAsync(null);
        Assert.Equal(template, Json);

        _user.Answers.Enqueue(true);
        await _vm.ReportWizardCommand.ExecuteAsync(null);
        Assert.Equal("Resumen", _vm.Document.Name);
        Assert.Equal(_vm.Document.Bands.Count, _vm.Bands.Count);
        Assert.True(_vm.IsDirty);

        // One undo restores the whole template, so the wizard's replacement is a single step.
        _vm.UndoCommand.Execute(null);
        Assert.Equal(template, Json);
    }

    [Fact]
    public async Task A_style_is_applied_and_undone()
    {
        _user.Template = "lvcf";
        await _vm.NewFromTemplateCommand.ExecuteAsync(null);
        var before = Json;

        // The style is passed as the command's parameter.
        _vm.ApplyReportStyleCommand.Execute(ReportStyle.Minimal);
        Assert.NotEqual(before, Json);
        Assert.Equal(L.T("Estilo aplicado."), _vm.StatusText);

        _vm.UndoCommand.Execute(null);
        Assert.Equal(before, Json);
    }

    [Fact]
    public async Task Opening_a_garbled_file_from_the_menu_says_so_and_keeps_the_report()
    {
        // The content isn't a report, so opening it must fail.
        File.WriteAllText(PathOf("roto.orpt"), "PK\u0003\u0004 no es un reporte");
        var current = _vm.Document;
        _user.Files.Enqueue(PathOf("roto.orpt"));

        await _vm.OpenCommand.ExecuteAsync(null);

        // One message with the open-failure title, and the very same document object stays loaded.
        Assert.Equal([L.T("No se pudo abrir el reporte")], _user.Messages.Select(m => m.Title));
        Assert.Same(current, _vm.Document);
    }

    [Fact]
    public async Task Save_writes_the_orpt_the_title_follows_and_save_as_picks_a_new_file()
    {
        _vm.InsertTextCommand.Execute(null);
        // An unsaved edit puts an asterisk after the report's name in the title, ahead of the
        // application name.
        Assert.EndsWith("* — SeldeRix", _vm.WindowTitle);
        _user.Files.Enqueue(PathOf("ventas.orpt"));

        await _vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Json, File.ReadAllText(PathOf("ventas.orpt")));
        // After saving, the title uses the file name without its extension and drops the asterisk.
        Assert.Equal("ventas — SeldeRix", _vm.WindowTitle);

        // A file already chosen is saved again without asking.
        _vm.InsertTextCommand.Execute(null);
        await _vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Json, File.ReadAllText(PathOf("ventas.orpt")));

        _user.Files.Enqueue(PathOf("copia.orpt"));
        // Save As always asks, moves FilePath to the new file and clears the dirty flag.
        await _vm.SaveAsCommand.ExecuteAsync(null);
        Assert.Equal((PathOf("copia.orpt"), false), (_vm.FilePath, _vm.IsDirty));
        Assert.True(File.Exists(PathOf("copia.orpt")));
    }

    [Fact]
    public async Task Saving_an_embedded_subreport_hands_it_back_without_a_file()
    {
        ReportDocument? handedBack = null;
        // The embedded report comes with a callback; Save calls it instead of writing a file.
        _vm.LoadEmbedded(ReportTemplates.Create("ticket"), d => handedBack = d);
        _vm.InsertTextCommand.Execute(null);

        await _vm.SaveCommand.ExecuteAsync(null);

        Assert.Equal(Json, OrptSerializer.Serialize(handedBack!));
        // The callback gets an equal but separate document, so later edits in the designer don't
        // reach it.
        Assert.NotSame(_vm.Document, handedBack);
        Assert.False(_vm.IsDirty);
        Assert.Empty(_dir.GetFiles());
    }

    [Fact]
    public async Task A_crystal_xml_is_imported_unsaved_and_its_warnings_are_shown()
    {
        // A minimal Crystal XML export with one table alias and one detail section holding one
        // field; "Ventas.rpt" becomes the report name "Ventas".
        File.WriteAllText(PathOf("ventas.xml"), """
            <Report Name="Ventas.rpt">
              <Database><Tables><Table Alias="Ventas" /></Tables></Database>
              <Areas><Area Kind="Detail"><Sections><Section Name="D" Height="340"><ReportObjects>
                <FieldObject Name="Monto" DataSource="{Ventas.Monto}" />
              </ReportObjects></Section></Sections></Area></Areas>
            </Report>
            """, Encoding.UTF8);
        _user.Files.Enqueue(PathOf("ventas.xml"));

        await _vm.ImportCrystalCommand.ExecuteAsync(null);

        Assert.Equal("Ventas", _vm.Document.Name);
        Assert.Single(_vm.Bands);
        Assert.True(_vm.IsDirty);
        // One section, no formulas and no parameters, formatted through L.F.
        Assert.Equal(L.F("Importado de Crystal: {0} secciones, {1} fórmulas, {2} parámetros.", 1, 0, 0), _vm.StatusText);
        // The import warnings are shown together in a single message.
        Assert.Equal([L.T("Importado con observaciones")], _user.Messages.Select(m => m.Title));
    }

    [Fact]
    public async Task Page_setup_applies_legal_landscape_and_the_watermark_to_the_bands()
    {
        var page = PageSettings.For(PaperKind.Legal);
        page.Orientation = PageOrientation.Landscape;
        // The landscape content width is the legal page's HeightMm minus the left and right
        // margins, HeightMm − 20, compared to three decimal places.
        page.Margins = new PageMargins(10, 10, 10, 10);
        page.Watermark = "COPIA";
        _user.Page = page;

        await _vm.PageSetupCommand.ExecuteAsync(null);

        Assert.Same(page, _vm.Document.Page);
        Assert.All(_vm.Bands, b => Assert.Equal(page.HeightMm - 20, b.ContentWidthMm, 3));
        Assert.Equal("COPIA", _vm.WatermarkText);
        // The paper text joins the localized paper name and orientation with a comma.
        Assert.Contains(L.T("Oficio") + ", " + L.T("Horizontal"), _vm.PaperText);
        Assert.True(_vm.IsDirty);
    }
}
