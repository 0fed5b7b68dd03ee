/*
 * Plays the designer's dialog service in tests so that view-model commands run without any window.
 * Picker and question calls take the next queued entry, and Queue.Dequeue throws on an empty
 * queue. The template gallery, wizard and page setup return whatever the test put in their fields.
 * Every dialog no test drives throws NotSupportedException, so reaching one fails the test.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>
/// The designer's dialogs answered as a user would: pickers and questions take the answers queued
/// for them, in the order they are asked (a question nobody queued an answer for fails the test);
/// the verify dialog is run and its one issue replaced by <see cref="Replacement"/>; messages are kept.
/// </summary>
internal sealed class UserDialogs : IDesignerDialogs
{
    /// <summary>
    /// Both file pickers draw from this one queue, so answers must be queued in the order the code
    /// asks for them.
    /// </summary>
    public Queue<string?> Files { get; } = new();
    public Queue<bool?> Answers { get; } = new();
    public string? Template;
    public ReportWizardOptions? Wizard;
    public PageSettings? Page;
    public string Replacement = string.Empty;
    public VerifyDatabaseViewModel? Verified;
    public List<(string Title, string Text)> Messages { get; } = [];
    /// <summary>
    /// Set when the view model asks to close the main window, so a test can check that it did.
    /// </summary>
    public bool Closed;

    public Task<string?> PickOpenFileAsync(string title, string filterName, params string[] patterns) => Task.FromResult(Files.Dequeue());
    public Task<string?> PickSaveFileAsync(string title, string suggestedName, string defaultExtension, params (string name, string pattern)[] types) => Task.FromResult(Files.Dequeue());
    public Task ShowMessageAsync(string title, string message, MessageKind kind = MessageKind.Info) { Messages.Add((title, message)); return Task.CompletedTask; }
    public Task<bool?> AskYesNoCancelAsync(string title, string message) => Task.FromResult(Answers.Dequeue());
    public Task<string?> ShowTemplateGalleryAsync() => Task.FromResult(Template);
    public Task<ReportWizardOptions?> ShowReportWizardAsync(ReportDocument document) => Task.FromResult(Wizard);
    public Task<PageSettings?> ShowPageSetupAsync(PageSettings current) => Task.FromResult(Page);
    public void CloseMainWindow() => Closed = true;

    /// <summary>
    /// Keeps the model for later checks and runs the real verification. On an error status it
    /// returns null, as a dismissed dialog would.
    /// </summary>
    public async Task<string?> ShowVerifyDatabaseAsync(VerifyDatabaseViewModel model)
    {
        Verified = model;
        await model.VerifyAsync();
        if (model.StatusIsError) return null;
        // Single throws unless verification found exactly one issue.
        model.Issues.Single().Replacement = Replacement;
        model.ApplyCommand.Execute(null);
        // The JSON is read only after the replacement has been applied.
        return model.ResultJson;
    }

    public Task OpenWithSystemAsync(string path) => throw new NotSupportedException();
    public Task ShowFormulasAsync() => throw new NotSupportedException();
    public Task<bool> ShowConnectionAsync(ReportDocument document) => throw new NotSupportedException();
    public Task<Dictionary<string, object?>?> PromptParametersAsync(ReportDocument document, IReadOnlyDictionary<string, object?> previous) => throw new NotSupportedException();
    public Task<bool> ShowLinkTablesAsync(ReportDocument document) => throw new NotSupportedException();
    public Task EditEmbeddedReportAsync(ReportDocument report, Action<ReportDocument> save) => throw new NotSupportedException();
    public Task ShowParametersAsync() => throw new NotSupportedException();
    public Task ShowAboutAsync() => throw new NotSupportedException();
    public Task SetClipboardTextAsync(string text) => throw new NotSupportedException();
    public Task<string?> GetClipboardTextAsync() => throw new NotSupportedException();
}
