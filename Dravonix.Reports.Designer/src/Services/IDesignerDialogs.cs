using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Services;

/// <summary>Tipo de mensaje: decide el icono del diálogo.</summary>
public enum MessageKind
{
    Info,
    Warning,
    Error,
}

/// <summary>
/// Lo que el modelo de la ventana principal pide a su ventana: elegir archivos, mensajes, los
/// diálogos del diseñador y el portapapeles. La implementa <c>Views.MainWindow</c>.
/// </summary>
public interface IDesignerDialogs
{
    Task<string?> PickOpenFileAsync(string title, string filterName, params string[] patterns);
    Task<string?> PickSaveFileAsync(string title, string suggestedName, string defaultExtension, params (string name, string pattern)[] types);
    Task ShowMessageAsync(string title, string message, MessageKind kind = MessageKind.Info);
    Task<bool?> AskYesNoCancelAsync(string title, string message);
    Task OpenWithSystemAsync(string path);
    Task ShowFormulasAsync();
    Task<bool> ShowConnectionAsync(ReportDocument document);
    Task<PageSettings?> ShowPageSetupAsync(PageSettings current);
    Task<Dictionary<string, object?>?> PromptParametersAsync(ReportDocument document, IReadOnlyDictionary<string, object?> previous);
    Task<bool> ShowLinkTablesAsync(ReportDocument document);
    Task EditEmbeddedReportAsync(ReportDocument report, Action<ReportDocument> save);
    Task<string?> ShowTemplateGalleryAsync();
    Task<string?> ShowVerifyDatabaseAsync(VerifyDatabaseViewModel model);
    Task<ReportWizardOptions?> ShowReportWizardAsync(ReportDocument document);
    Task ShowParametersAsync();
    Task ShowAboutAsync();
    Task SetClipboardTextAsync(string text);
    Task<string?> GetClipboardTextAsync();
    void CloseMainWindow();
}
