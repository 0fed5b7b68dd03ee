/*
 * Supplies shared pieces for the designer's main view model: a fixed list of export choices, zoom
 * levels, a numeric-type check on schema type names, tests for whether a data source is the
 * document's main one, and an evaluation context over sample values. SampleContext reads fields
 * from a flat dictionary, gives parameters their parsed defaults, and evaluates formulas against
 * itself.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Export;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Canvas-based designer: Toolbox, surface, live preview with pagination/thumbnails, fields panel, undo/redo, clipboard, zoom.</summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Ten entries in fixed order, each pairing an ExportFormat with two texts, a hex colour and a
    /// file extension; a few first texts go through L.T, the rest are literal.
    /// </summary>
    public static IReadOnlyList<ExportChoice> ExportChoices { get; } =
    [
        new(ExportFormat.Pdf, "PDF", "PDF", "#E32B2B", ".pdf"),
        new(ExportFormat.Xlsx, "Excel (XLSX)", "XLSX", "#1D7044", ".xlsx"),
        new(ExportFormat.Xls, "Excel 97-2003 (XLS)", "XLS", "#20944F", ".xls"),
        new(ExportFormat.Csv, "CSV", "CSV", "#6B7280", ".csv"),
        new(ExportFormat.Rtf, "RTF", "RTF", "#1F5BC4", ".rtf"),
        new(ExportFormat.Docx, "Word (DOCX)", "W", "#1D5DC7", ".docx"),
        new(ExportFormat.Mht, L.T("MHT (página web de un archivo)"), "MHT", "#F07818", ".mht"),
        new(ExportFormat.Html, "HTML", "HTML", "#F07818", ".html"),
        new(ExportFormat.Txt, L.T("Texto (TXT)"), "TXT", "#64748B", ".txt"),
        new(ExportFormat.Image, L.T("Imagen (PNG, todas las páginas)"), "IMG", "#EF4444", ".png"),
    ];

    /// <summary>
    /// Forwards to the overload with the current SelectedBand, so the generated command takes no
    /// argument.
    /// </summary>
    [RelayCommand] private Task InsertSubreportAsync() => InsertSubreportAsync(SelectedBand);

    /// <summary>
    /// Ascending factors where 1.0 is actual size, so 0.5 is 50% and 4.0 is 400%.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0, 4.0];

    /// <summary>True when the .NET value type (as stored in the schema JSON) is a numeric type.</summary>
    internal static bool IsNumericType(string type) => type.Contains("decimal", StringComparison.OrdinalIgnoreCase)
        || type.Contains("double", StringComparison.OrdinalIgnoreCase) || type.Contains("int", StringComparison.OrdinalIgnoreCase)
        || type.Contains("number", StringComparison.OrdinalIgnoreCase) || type.Contains("single", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All three tests compare by ordinal, case-sensitive name equality with
    /// Document.MainDataSource.
    /// </summary>
    private bool IsMainSource(ReportDataSourceDef d) => d.Name == Document.MainDataSource;

    private bool IsMainDataSource(ReportDataSourceDef d) => d.Name == Document.MainDataSource;

    private bool IsPrimarySource(ReportDataSourceDef d) => d.Name == Document.MainDataSource;

    /// <summary>Expression evaluation context over sample values, used to render the sample preview.</summary>
    private sealed class SampleContext : Dravonix.Reports.Expressions.IEvaluationContext
    {
        /// <summary>
        /// Keys take the form "source.field", for example "Orders.Total".
        /// </summary>
        private readonly Dictionary<string, object?> _sample;
        private readonly ReportDocument _document;

        public SampleContext(Dictionary<string, object?> sample, ReportDocument document)
        {
            _sample = sample; _document = document;
        }

        /// <summary>
        /// A key absent from the sample yields null rather than throwing.
        /// </summary>
        public object? GetField(string source, string field) =>
            _sample.GetValueOrDefault(source + "." + field);

        public object? GetParameter(string name)
        {
            // Names match case-insensitively and the first match wins; an unknown name gives null.
            var p = _document.Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            return p is null ? null : ParameterValues.ParseDefault(p);
        }

        public object? GetFormula(string name)
        {
            // Evaluating with this context lets formulas reference other formulas, parameters and
            // sample fields.
            var f = _document.Formulas.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            return f is null ? null : Dravonix.Reports.Expressions.Evaluator.Evaluate(f.Expression, this);
        }

        /// <summary>
        /// Aggregates over the sample see a single row, this context itself.
        /// </summary>
        public IEnumerable<Dravonix.Reports.Expressions.IEvaluationContext> AggregateScope => [this];

        public System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.CurrentCulture;
        public System.DateTime Now => System.DateTime.Now;
    }

    /// <summary>Format-painter snapshot (Style + FormatFormulas + Highlights + SuppressIfDuplicated).</summary>
    private sealed record CopiedFormat(TextStyle Style, Dictionary<string, string> FormatFormulas, List<HighlightRule> Highlights, bool SuppressIfDuplicated);
}
