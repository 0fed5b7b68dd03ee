/*
 * Inserts and pastes controls into report bands, binds data fields, formulas, parameters and page
 * info to controls, copies and pastes text formatting, and loads subreports, PDFs and images from
 * disk. Each change that alters the document calls PushUndo before changing anything and MarkDirty
 * afterwards, then reports its result through StatusText. BindingOf, BindingFromExpression,
 * GetExpression and SetExpression translate between a control's stored binding and the
 * BindingOption values that BindingOptions lists and Bind consumes. The disk-loading methods do
 * nothing when no Dialogs service is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Inserta/pega controles en una banda. Si alguno coincide en posición con uno ya colocado en ella,
    /// los desplaza una celda de la rejilla para no apilarlos, y los recorta al ancho de la banda.
    /// La banda se agranda si hace falta.
    /// </summary>
    private void PasteControls(List<ReportControl> controls, string verb, BandViewModel? into = null)
    {
        // The target band falls back from the explicit argument to the selected band, then to the
        // first Detail band, then to any first band.
        var band = into ?? SelectedBand
                        ?? Bands.FirstOrDefault(b => b.Model.Kind == BandKind.Detail)
                        ?? Bands.FirstOrDefault();
        // With no bands at all, nothing is pasted and no undo step is recorded.
        if (band is null) return;
        PushUndo();
        // If even one incoming control sits within 0.01 of an existing control's X and Y, every
        // clone shifts by one grid step, so the pasted group keeps its own layout. For example,
        // with GridMm 2, a clashing control at (10, 5) lands at (12, 7).
        var overlaps = controls.Any(n => band.Model.Controls.Any(
            e => Math.Abs(e.X - n.X) < 0.01 && Math.Abs(e.Y - n.Y) < 0.01));
        var delta = overlaps ? GridMm : 0d;
        var added = new List<ControlViewModel>();
        // The set is case-insensitive, so a missing formula used by several clones is named only
        // once in the warning.
        var newFormulaNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var clone in controls)
        {
            // Every clone gets a fresh name built from its prefix, even if its old name was free.
            clone.Name = UniqueName(PrefixOf(clone));
            // The upper bound is floored at 0 because Math.Clamp throws when min exceeds max, so a
            // control wider than the band lands at X = 0. Example: content width 190, width 50 and
            // X 170 give 140.
            clone.X = Math.Clamp(clone.X + delta, 0, Math.Max(0, band.ContentWidthMm - clone.Width));
            // Y is only kept non-negative. Height overflow is left to EnsureBandFits, which runs
            // for each clone in turn.
            clone.Y = Math.Max(0, clone.Y + delta);
            // Se avisa de las fórmulas que usan los controles y que el informe no tiene.
            if (clone is FormulaControl fc && !Document.Formulas.Any(
                    x => string.Equals(x.Name, fc.FormulaName, StringComparison.OrdinalIgnoreCase)))
                newFormulaNames.Add(fc.FormulaName);
            // The model list and the view-model list are both updated, which Bind later checks
            // before it replaces a control.
            band.Model.Controls.Add(clone);
            var vm = new ControlViewModel(this, band, clone);
            band.Controls.Add(vm);
            EnsureBandFits(band, clone);
            added.Add(vm);
        }
        // The band is expanded so the pasted controls are visible once they are selected.
        band.IsCollapsed = false;
        SelectControls(added, additive: false, band: band);
        MarkDirty();
        SelectedTabIndex = 0;
        StatusText = L.F("{0}: {1} control(es) en {2}.", verb, added.Count, band.Title)
                   + (newFormulaNames.Count > 0
                       ? L.F(" Ojo: este reporte no tiene la(s) fórmula(s) {0}.", string.Join(", ", newFormulaNames))
                       : string.Empty);
    }

    /// <summary>
    /// Replaces the selection with every control of the selected band, or of the first band when
    /// none is selected. ToList takes a snapshot of the collection.
    /// </summary>
    [RelayCommand]
    private void SelectAll()
    {
        var band = SelectedBand ?? Bands.FirstOrDefault();
        if (band is not null) SelectControls(band.Controls.ToList(), false, band);
    }

    [RelayCommand]
    private void Escape()
    {
        // A first Escape only drops the active tool. Once no tool is active, it re-selects the
        // current band through SelectBand.
        if (ActiveTool is not null) { ActiveTool = null; StatusText = L.T("Puntero."); return; }
        if (SelectedBand is { } band) SelectBand(band);
    }

    public IReadOnlyList<BindingOption> BindingOptions
    {
        get
        {
            // The list is rebuilt on every read, so it always reflects the document's current
            // sources, formulas and parameters. Order: fixed text, fields as "Source.Field"
            // carrying their type, then "@" formulas, "?" parameters and four page-info entries.
            var options = new List<BindingOption> { BindingOption.FixedText };
            foreach (var ds in Document.DataSources)
                options.AddRange(ds.Fields.Select(f => new BindingOption(
                    ds.Name + "." + f.Name, ExplorerNodeKind.Field, ds.Name + "." + f.Name, f.Type)));
            options.AddRange(Document.Formulas.Select(f => new BindingOption("@" + f.Name, ExplorerNodeKind.Formula, f.Name, L.T("fórmula"))));
            options.AddRange(Document.Parameters.Select(p => new BindingOption("?" + p.Name, ExplorerNodeKind.Parameter, p.Name, L.T("parámetro"))));
            options.Add(new BindingOption(L.T("Página N"), ExplorerNodeKind.Special, nameof(SpecialField.PageNumber), L.T("info de página")));
            options.Add(new BindingOption(L.T("Total de páginas"), ExplorerNodeKind.Special, nameof(SpecialField.TotalPages), L.T("info de página")));
            options.Add(new BindingOption(L.T("Fecha de impresión"), ExplorerNodeKind.Special, nameof(SpecialField.PrintDate), L.T("info de página")));
            options.Add(new BindingOption(L.T("Nombre del reporte"), ExplorerNodeKind.Special, nameof(SpecialField.ReportName), L.T("info de página")));
            return options;
        }
    }

    /// <summary>
    /// Only these four control types store their binding as an expression string. Every other type
    /// yields null.
    /// </summary>
    public static string? GetExpression(ReportControl control) => control switch
    {
        ImageControl image => image.ImageExpression,
        BarcodeControl barcode => barcode.ValueExpression,
        CheckBoxControl check => check.CheckedExpression,
        CharacterCombControl comb => comb.ValueExpression,
        _ => null,
    };

    /// <summary>
    /// Types without an expression are ignored silently, which mirrors GetExpression.
    /// </summary>
    public static void SetExpression(ReportControl control, string? expression)
    {
        switch (control)
        {
            case ImageControl image: image.ImageExpression = expression; break;
            case BarcodeControl barcode: barcode.ValueExpression = expression; break;
            case CheckBoxControl check: check.CheckedExpression = expression; break;
            case CharacterCombControl comb: comb.ValueExpression = expression; break;
        }
    }

    public static BindingOption BindingOf(ReportControl control)
    {
        switch (control)
        {
            // Expression-bound controls are decoded from their expression text rather than from a
            // typed property.
            case ImageControl or BarcodeControl or CheckBoxControl or CharacterCombControl:
                return BindingFromExpression(GetExpression(control));
            case FieldControl field:
                return new BindingOption(field.Source, ExplorerNodeKind.Field, field.Source);
            case FormulaControl formula:
                return new BindingOption("@" + formula.FormulaName, ExplorerNodeKind.Formula, formula.FormulaName);
            case SpecialFieldControl special:
                // Any SpecialField value not listed here falls through to the report-name label.
                var label = special.Field switch
                {
                    SpecialField.PageNumber => L.T("Página N"),
                    SpecialField.TotalPages => L.T("Total de páginas"),
                    SpecialField.PrintDate => L.T("Fecha de impresión"),
                    _ => L.T("Nombre del reporte"),
                };
                return new BindingOption(label, ExplorerNodeKind.Special, special.Field.ToString());
            default:
                return BindingOption.FixedText;
        }
    }

    /// <summary>Decodifica una expresión de enlace en un BindingOption legible.</summary>
    private static BindingOption BindingFromExpression(string? expression)
    {
        // A blank or missing expression means the control uses its fixed value.
        if (string.IsNullOrWhiteSpace(expression)) return BindingOption.FixedText;
        var trimmed = expression.Trim();
        // Only a single braced token counts as a plain binding. For "{A} + {B}" the first '}' is
        // not the last character, so it is rejected. Length > 2 guarantees a non-empty body, so
        // body[0] cannot fail. Example: "{?Year}" becomes Parameter "Year", shown as "?Year".
        if (trimmed.Length > 2 && trimmed[0] == '{' && trimmed[^1] == '}' && trimmed.IndexOf('}') == trimmed.Length - 1)
        {
            var body = trimmed[1..^1];
            return body[0] switch
            {
                '?' => new BindingOption("?" + body[1..], ExplorerNodeKind.Parameter, body[1..]),
                '@' => new BindingOption("@" + body[1..], ExplorerNodeKind.Formula, body[1..]),
                _ => new BindingOption(body, ExplorerNodeKind.Field, body),
            };
        }
        // Any other text is a free expression, shown with an "ƒ " prefix under the Folder kind.
        return new BindingOption("ƒ " + trimmed, ExplorerNodeKind.Folder, trimmed);
    }

    /// <summary>Enlaza a un control el dato arrastrado desde el explorador.</summary>
    public void BindControl(ControlViewModel control, ExplorerNode node)
    {
        // Explorer nodes with no value, or that cannot be inserted, are ignored.
        if (node.Value is null || !node.IsInsertable) return;
        Bind(control, new BindingOption(node.Title, node.Kind, node.Value));
    }

    /// <summary>
    /// Enlaza un dato a un control del diseño. Para los controles con expresión (imagen, código de
    /// barras…) se cambia esa expresión; para los de texto se sustituye el control por uno del tipo
    /// enlazado, con su mismo nombre, posición y estilo.
    /// </summary>
    public void Bind(ControlViewModel control, BindingOption option)
    {
        // Re-binding to the same option does nothing, so no empty undo step is recorded.
        if (BindingOf(control.Model) == option) return;
        // Solo se enlaza un control que sigue en su banda, tanto en la vista como en el modelo.
        if (!control.Band.Controls.Contains(control) || !control.Band.Model.Controls.Contains(control.Model)) return;

        if (control.IsExpressionBindable)
        {
            // Fields become "{Orders.Total}", formulas "{@Name}" and parameters "{?Name}". Info
            // clears the binding. Any other kind, such as fixed text, keeps the current
            // expression.
            var expression = option.Kind switch
            {
                ExplorerNodeKind.Field => "{" + option.Value + "}",
                ExplorerNodeKind.Formula => "{@" + option.Value + "}",
                ExplorerNodeKind.Parameter => "{?" + option.Value + "}",
                ExplorerNodeKind.Info => null, // quitar el enlace
                _ => GetExpression(control.Model), // Texto fijo: se conserva la expresión
            };
            // This is checked after the switch but before PushUndo, so a rejected page-info
            // binding leaves no undo step.
            if (option.Kind == ExplorerNodeKind.Special)
            {
                StatusText = L.F("«{0}» no se puede enlazar a la info de página; usa una fórmula.", control.KindText);
                return;
            }
            PushUndo();
            SetExpression(control.Model, expression);
            control.RefreshAll();
            MarkDirty();
            StatusText = expression is null
                ? L.F("«{0}» ya no está enlazado: usa su valor fijo.", control.Model.Name)
                : L.F("«{0}» enlazado a {1}: en la vista previa saca el dato de la conexión.", control.Model.Name, option.Display);
            return;
        }

        // Controls that are neither expression-bound nor textual return before PushUndo, so the
        // undo history is left untouched.
        if (control.Model is not TextualControl textual) return; // los demás controles no se enlazan así
        PushUndo();
        // Fixed text, Info and special names that fail to parse all fall through to a TextControl.
        // It keeps the existing text, or the display label with its square brackets trimmed.
        TextualControl replacement = option.Kind switch
        {
            ExplorerNodeKind.Field when option.Value is not null => new FieldControl { Source = option.Value },
            ExplorerNodeKind.Formula when option.Value is not null => new FormulaControl { FormulaName = option.Value },
            ExplorerNodeKind.Parameter when option.Value is not null => BindParameter(option.Value),
            ExplorerNodeKind.Special when Enum.TryParse<SpecialField>(option.Value, out var special) => new SpecialFieldControl { Field = special },
            _ => new TextControl { Text = textual is TextControl text ? text.Text : control.Label.Trim('[', ']') },
        };
        // Enlazar un parámetro usa la fórmula P_<nombre>, que se crea si el reporte aún no la tiene.
        TextualControl BindParameter(string parameterName)
        {
            // The existence check ignores case, so a formula named "p_year" is reused for
            // parameter "Year" rather than duplicated. RebuildExplorer makes a newly added formula
            // appear in the explorer.
            var formulaName = "P_" + parameterName;
            if (!Document.Formulas.Any(f => string.Equals(f.Name, formulaName, StringComparison.OrdinalIgnoreCase)))
            {
                Document.Formulas.Add(new ReportFormula { Name = formulaName, Expression = "{?" + parameterName + "}" });
                RebuildExplorer();
            }
            return new FormulaControl { FormulaName = formulaName };
        }
        // Name, geometry, growth flags, visibility formula and style are carried over, so the
        // replacement keeps the same place and look.
        replacement.Name = textual.Name;
        replacement.X = textual.X;
        replacement.Y = textual.Y;
        replacement.Width = textual.Width;
        replacement.Height = textual.Height;
        replacement.CanGrow = textual.CanGrow;
        replacement.CanShrink = textual.CanShrink;
        replacement.VisibleFormula = textual.VisibleFormula;
        replacement.Style = textual.Style;
        // A format is guessed only when fixed text becomes a field, has no format yet, and the
        // option carries a detail such as the field type from BindingOptions. Alignment changes
        // only when a format was actually guessed.
        if (replacement is FieldControl && textual is TextControl && string.IsNullOrEmpty(textual.Style.Format) && option.Detail is { } detail)
        {
            var (align, format) = GuessLayout(detail);
            replacement.Style.Format = format;
            if (format is not null) replacement.Style.Align = align;
        }

        var band = control.Band;
        // The replacement takes the old control's index in both lists, keeping its position in the
        // collections. The Contains checks above ensure neither IndexOf returns -1.
        var index = band.Model.Controls.IndexOf(textual);
        band.Model.Controls[index] = replacement;

        var viewModel = new ControlViewModel(this, band, replacement);
        band.Controls[band.Controls.IndexOf(control)] = viewModel;
        // The old view model is gone, so selection moves to the new one.
        SelectControl(viewModel);
        MarkDirty();
        StatusText = option.Kind == ExplorerNodeKind.Info
            ? L.F("«{0}» ahora es texto fijo.", replacement.Name)
            : L.F("«{0}» enlazado a {1}: en la vista previa saca el dato de la conexión.", replacement.Name, option.Display);
    }

    [RelayCommand]
    private void CopyFormat()
    {
        if (Selected?.Model is not TextualControl textual)
        {
            StatusText = L.T("Selecciona un control de texto para copiar su formato.");
            return;
        }
        // The format is stored as JSON text so that each later paste can deserialize its own
        // independent objects.
        _copiedFormat = JsonSerializer.Serialize(
            new CopiedFormat(textual.Style, textual.FormatFormulas, textual.Highlights, textual.SuppressIfDuplicated),
            OrptSerializer.Options);
        StatusText = L.T("Formato copiado. Selecciona otros controles y usa «Pegar formato» (Ctrl+Shift+V).");
    }

    [RelayCommand]
    private void PasteFormat()
    {
        var targets = SelectedControls.Where(c => c.Model is TextualControl).ToList();
        if (_copiedFormat is null || targets.Count == 0)
        {
            StatusText = _copiedFormat is null
                ? L.T("Primero copia un formato (Ctrl+Shift+C).")
                : L.T("Selecciona controles de texto.");
            return;
        }
        PushUndo();
        foreach (var target in targets)
        {
            // Deserializing inside the loop gives every target its own style, formulas and
            // highlights instead of shared instances.
            var format = JsonSerializer.Deserialize<CopiedFormat>(_copiedFormat, OrptSerializer.Options);
            if (format is null || target.Model is not TextualControl textual) continue;
            textual.Style = format.Style;
            textual.FormatFormulas = format.FormatFormulas;
            textual.Highlights = format.Highlights;
            textual.SuppressIfDuplicated = format.SuppressIfDuplicated;
            target.RefreshVisual();
        }
        MarkDirty();
        StatusText = L.F("Formato pegado en {0} control(es).", targets.Count);
    }

    /// <summary>Recarga un subreporte desde su .orpt en disco, o pide la ruta si no la tiene
    /// o el archivo ya no existe.</summary>
    public async Task ReloadSubreportAsync(ControlViewModel control)
    {
        if (Dialogs is null || control.Model is not SubreportControl sub) return;
        // A stored path is used only while the file still exists. Otherwise the user picks a file,
        // and cancelling returns null and stops here.
        var path = sub.SourcePath is { } stored && File.Exists(stored)
            ? stored
            : await Dialogs.PickOpenFileAsync(L.T("Elegir el archivo del subreporte"), "Reporte Dravonix (*.orpt)", "*.orpt");
        if (path is null) return;
        try
        {
            await using var stream = File.OpenRead(path);
            // The report is loaded before PushUndo, so a failed read records no undo step and
            // changes nothing.
            var loaded = await OrptSerializer.DeserializeAsync(stream);
            PushUndo();
            sub.Report = loaded;
            sub.SourcePath = path;
            MarkDirty();
            control.RefreshVisual();
            StatusText = L.F("Subreporte «{0}» actualizado desde {1}.", loaded.Name, Path.GetFileName(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or JsonException or NotSupportedException or InvalidDataException)
        {
            // Only the listed I/O, access and format exceptions become a warning dialog. Any other
            // exception propagates.
            await Dialogs.ShowMessageAsync(L.T("No se pudo abrir el subreporte"), exception.Message, MessageKind.Warning);
        }
    }

    /// <summary>Abre una copia del subreporte para editarla y aplica el resultado al aceptar.</summary>
    public async Task EditSubreportAsync(ControlViewModel control)
    {
        if (Dialogs is null || control.Model is not SubreportControl sub) return;
        // Se edita una copia; si el subreporte no tiene conexiones propias, usa las del reporte.
        var workingCopy = OrptSerializer.Deserialize(OrptSerializer.Serialize(sub.Report));
        if (workingCopy.Connections.Count == 0)
            workingCopy.Connections = Document.Connections.ToList();
        // The callback receives the edited report, records undo, swaps it into the subreport and
        // refreshes the control.
        await Dialogs.EditEmbeddedReportAsync(workingCopy, edited =>
        {
            PushUndo();
            sub.Report = edited;
            control.RefreshAll();
            control.RefreshVisual();
            MarkDirty();
            StatusText = L.F("Subreporte «{0}» actualizado.", edited.Name);
        });
    }

    /// <summary>Elige un PDF de disco y lo incluye en el reporte.</summary>
    public async Task LoadPdfContentAsync(ControlViewModel control)
    {
        if (Dialogs is null || control.Model is not PdfContentControl content) return;
        // Cancelling the picker returns null and stops the method.
        var path = await Dialogs.PickOpenFileAsync("Elegir PDF", "Documentos PDF", "*.pdf");
        if (path is null) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            // El PDF va como texto base64 dentro del reporte: tope de 20 MB.
            const int maxPdfBytes = 20 * 1024 * 1024;
            // The whole file is read before this check. The limit is 20 × 1024 × 1024 = 20,971,520
            // bytes, and base64 then grows the text by about a third.
            if (bytes.Length > maxPdfBytes)
            {
                await Dialogs.ShowMessageAsync("PDF muy grande",
                    L.T("El PDF pesa más de 20 MB. Para documentos grandes, entrégalo desde un campo (bytes o base64)."),
                    MessageKind.Warning);
                return;
            }
            PushUndo();
            content.PdfBase64 = Convert.ToBase64String(bytes);
            control.RefreshAll();
            MarkDirty();
            // The size uses integer division, so 1,536 bytes shows as 1 KB.
            StatusText = L.F("PDF «{0}» incluido en el reporte ({1} KB).", Path.GetFileName(path), bytes.Length / 1024);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(L.T("No se pudo leer el PDF"), exception.Message, MessageKind.Error);
        }
    }

    /// <summary>Elige una imagen de disco y la embebe en el control (va en el reporte, no es ruta).</summary>
    public async Task LoadImageAsync(ControlViewModel control)
    {
        if (Dialogs is null || control.Model is not ImageControl image) return;
        var path = await Dialogs.PickOpenFileAsync(L.T("Elegir imagen"), L.T("Imágenes"),
            "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp");
        if (path is null) return;
        try
        {
            // Unlike the PDF path, the size is read from FileInfo before any bytes are loaded. The
            // limit is 5,242,880 bytes.
            var info = new FileInfo(path);
            // La imagen va como base64 dentro del reporte: tope de 5 MB.
            if (info.Length > 5 * 1024 * 1024)
            {
                await Dialogs.ShowMessageAsync(L.T("Imagen muy grande"),
                    L.T("La imagen pesa más de 5 MB. Redúcela antes de usarla en el reporte (para un logo bastan unos cientos de KB)."),
                    MessageKind.Warning);
                return;
            }
            var bytes = await File.ReadAllBytesAsync(path);
            PushUndo();
            image.ImageBase64 = Convert.ToBase64String(bytes);
            // Si el control está enlazado a datos, la imagen fija solo se ve en el diseño: se avisa.
            if (image.ImageExpression is null)
                StatusText = L.F("Imagen «{0}» embebida en el reporte ({1} KB).", Path.GetFileName(path), bytes.Length / 1024);
            else
                StatusText = L.T("Imagen embebida; como el control está enlazado a datos, la fija solo se ve en el diseño.");
            // The control is refreshed whether or not it is bound to data, so the embedded image
            // shows in the designer either way.
            control.RefreshAll();
            MarkDirty();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(L.T("No se pudo leer la imagen"), exception.Message, MessageKind.Error);
        }
    }
}
