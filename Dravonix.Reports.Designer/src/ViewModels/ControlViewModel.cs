/*
 * Wraps one report control from the document model as the view model for its box on the design
 * canvas and for the property panel. Each getter reads the wrapped model by matching its concrete
 * type and returns an empty, zero or false value for types it does not apply to. Setters first
 * validate or normalize the typed text or index. They then route the change through one of two
 * helpers: EditAll applies it to every control the owner returns as an edit target, while Edit
 * applies it to this control only. Both helpers open an edit on the owner, mark the document
 * dirty, make the band fit the control and raise change notifications. Notifications are needed
 * because almost every property is computed from the model instead of being stored here.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class ControlViewModel(MainWindowViewModel owner, BandViewModel band, ReportControl model) : ObservableObject
{
    /// <summary>
    /// Owner window view model, used for sample values, the document's bands, the list of edit
    /// targets, edit bookkeeping and the commands that load images, PDFs and subreports.
    /// </summary>
    private readonly MainWindowViewModel _owner = owner;

    /// <summary>
    /// The toolkit generates a public IsSelected property with change notification from this field;
    /// nothing else in this class reads or writes it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Band view model that holds this control; IsCurrent checks that its Controls list still
    /// contains this instance, and Edit and EditAll pass it to EnsureBandFits.
    /// </summary>
    public BandViewModel Band { get; } = band;
    /// <summary>
    /// The report control being edited; every getter reads it and every setter writes to it, or to
    /// the same-typed models of the other selected controls.
    /// </summary>
    public ReportControl Model { get; } = model;

    // ---------- Representación visual (mm → píxeles con escala 3px/mm) ----------

    public Thickness Position => new(Model.X * DesignScale.PxPerMm, Model.Y * DesignScale.PxPerMm, 0, 0);

    /// <summary>
    /// Width and height are never less than 4 pixels, so a control with zero width or height, such
    /// as a 0 mm wide vertical line, still gets a 4 px box on the canvas.
    /// </summary>
    public double WidthPx => Math.Max(4, Model.Width * DesignScale.PxPerMm);
    public double HeightPx => Math.Max(4, Model.Height * DesignScale.PxPerMm);

    // Tamaño de la fuente en el editor, en mm reales (el diseñador escala 1 mm = 3 px).
    public double FontSizePx => Model is TextualControl t
        ? Math.Max(7, Units.PointsToMm(t.Style.FontSizePt) * DesignScale.PxPerMm) : 11;

    // Bold real en el diseñador.
    public bool IsBoldText => Model is TextualControl { Style.Bold: true };

    /// <summary>
    /// Localized kind name shown in tooltips and panels. Arms are tried in order, so the QR arm
    /// comes before the general barcode arm: a QR symbology gets its own name and every other
    /// symbology falls through to the next arm. Panels add their child count, for example "Panel
    /// (3)". Any type not listed gets the generic control name.
    /// </summary>
    public string KindText => Model switch
    {
        TextControl => Dravonix.Reports.Designer.Localization.L.T("Texto"),
        FieldControl => Dravonix.Reports.Designer.Localization.L.T("Campo de datos"),
        FormulaControl => Dravonix.Reports.Designer.Localization.L.T("Campo de fórmula"),
        SpecialFieldControl => Dravonix.Reports.Designer.Localization.L.T("Campo especial"),
        LineControl => Dravonix.Reports.Designer.Localization.L.T("Línea"),
        BoxControl => Dravonix.Reports.Designer.Localization.L.T("Rectángulo"),
        ImageControl => Dravonix.Reports.Designer.Localization.L.T("Imagen"),
        BarcodeControl { Symbology: BarcodeSymbology.QrCode } => Dravonix.Reports.Designer.Localization.L.T("Código QR"),
        BarcodeControl => Dravonix.Reports.Designer.Localization.L.T("Código de barras"),
        CheckBoxControl => Dravonix.Reports.Designer.Localization.L.T("Casilla"),
        CharacterCombControl => Dravonix.Reports.Designer.Localization.L.T("Peine de caracteres"),
        ShapeControl => Dravonix.Reports.Designer.Localization.L.T("Forma"),
        PageBreakControl => Dravonix.Reports.Designer.Localization.L.T("Salto de página"),
        SubreportControl => Dravonix.Reports.Designer.Localization.L.T("Subreporte"),
        CrossTabControl => Dravonix.Reports.Designer.Localization.L.T("Tabla cruzada"),
        ChartControl => Dravonix.Reports.Designer.Localization.L.T("Gráfico"),
        MapControl => Dravonix.Reports.Designer.Localization.L.T("Mapa"),
        GaugeControl => Dravonix.Reports.Designer.Localization.L.T("Medidor"),
        TableControl => Dravonix.Reports.Designer.Localization.L.T("Tabla"),
        TableOfContentsControl => Dravonix.Reports.Designer.Localization.L.T("Tabla de contenido"),
        PdfSignatureControl => "Firma PDF",
        PdfContentControl => "Contenido PDF",
        PanelControl panel => $"Panel ({panel.Controls.Count})",
        SparklineControl => Dravonix.Reports.Designer.Localization.L.T("Minigráfico"),
        _ => Dravonix.Reports.Designer.Localization.L.T("Control"),
    };

    public string Label => Model switch
    {
        TextControl text => text.Text,
        FieldControl @field when @field.Summary is { } s => $"[{SummaryLabel(s)}({ShortName(@field.Source)})]",
        FieldControl @field when _owner.SampleValue(@field.Source) is { } name => name,
        FieldControl @field => "[" + ShortName(@field.Source) + "]",
        FormulaControl formula when _owner.SampleFormula(formula.FormulaName) is { } fname => fname,
        FormulaControl formula => "[@" + formula.FormulaName + "]",
        SpecialFieldControl special => special.Field switch
        {
            SpecialField.PageNumber => Dravonix.Reports.Designer.Localization.L.T("[Página N]"),
            SpecialField.PageCount => Dravonix.Reports.Designer.Localization.L.T("[Total de páginas]"),
            SpecialField.PrintDate => Dravonix.Reports.Designer.Localization.L.T("[Fecha de impresión]"),
            _ => Dravonix.Reports.Designer.Localization.L.T("[Nombre del reporte]"),
        },
        CheckBoxControl cb => cb.Text,
        CharacterCombControl comb => string.IsNullOrWhiteSpace(comb.ValueExpression) ? comb.Text : ExpressionLabel(comb.ValueExpression),
        BarcodeControl barcode => string.IsNullOrWhiteSpace(barcode.ValueExpression) ? barcode.Value : ExpressionLabel(barcode.ValueExpression),
        ImageControl image => string.IsNullOrWhiteSpace(image.ImageExpression) ? string.Empty : ExpressionLabel(image.ImageExpression),
        _ => string.Empty,
    };

    /// <summary>
    /// Builds a short canvas label for a bound expression. A lone braced token such as
    /// "{Orders.Customer}" becomes "[Customer]". Anything more complex, like "{A} + {B}", becomes
    /// "[ƒ]".
    /// </summary>
    public static string ExpressionLabel(string expression)
    {
        // Trimmed first so that surrounding spaces do not stop the brace checks below from
        // matching.
        string text = expression.Trim();
        // Length above 2 rules out "{}". Requiring the first '}' to be the last character rejects
        // expressions that contain more than one token, such as "{A}+{B}".
        if (text.Length > 2 && text[0] == '{' && text[^1] == '}' && text.IndexOf('}') == text.Length - 1)
        {
            // The inner name without braces, for example "Orders.Customer" from
            // "{Orders.Customer}".
            var name = text[1..^1];
            var dot = name.LastIndexOf('.');
            // Only the part after the last dot is kept, so "Orders.Customer" gives "[Customer]".
            // Names starting with '@' or '?' are kept whole even when they contain dots, so
            // "{@Total}" gives "[@Total]".
            return "[" + (dot >= 0 && name[0] != '@' && name[0] != '?' ? name[(dot + 1)..] : name) + "]";
        }
        // Fallback for any expression that is not a single braced name.
        return "[ƒ]";
    }

    // ----------------------------- Datos enlazados ------------------------

    /// <summary>Controles que aceptan una etiqueta del árbol como expresión.</summary>
    public bool IsExpressionBindable => Model is ImageControl or BarcodeControl or CheckBoxControl or CharacterCombControl;

    /// <summary>
    /// Textual controls take a field or formula binding, and the four expression-bindable kinds
    /// take a tree label as an expression; every other type takes neither.
    /// </summary>
    public bool IsBindable => Model is TextualControl || IsExpressionBindable;

    /// <summary>
    /// Reads and writes through the owner's static GetExpression and SetExpression helpers. Blank
    /// text is stored as null and other text is trimmed. This setter uses Edit, so it changes only
    /// this control and never the rest of the selection.
    /// </summary>
    public string ExpressionText
    {
        // A null expression from the helper is shown as an empty text box.
        get => MainWindowViewModel.GetExpression(Model) ?? string.Empty;
        set => Edit(nameof(ExpressionText), () => MainWindowViewModel.SetExpression(
            Model, string.IsNullOrWhiteSpace(value) ? null : value.Trim()));
    }

    /// <summary>
    /// Type flags like these let the panel show only the sections that apply to the wrapped model.
    /// </summary>
    public bool IsImage => Model is ImageControl;
    public bool IsBarcode => Model is BarcodeControl;
    public bool IsCheckBox => Model is CheckBoxControl;
    public bool IsComb => Model is CharacterCombControl;
    public bool IsShapeControl => Model is ShapeControl;

    /// <summary>Reglas de resaltado condicional del control (solo texto).</summary>
    public ObservableCollection<HighlightRuleViewModel> Highlights
    {
        // Built lazily on first read from the model's rule list. After that it changes only
        // through AddHighlight, RemoveHighlight and MoveHighlightUp, which update the model list
        // and this collection together.
        get
        {
            // The null check makes the wrap run once per view model, so each rule keeps the same
            // HighlightRuleViewModel instance across reads.
            if (_highlights is null)
            {
                _highlights = [];
                // A non-textual control, or a textual one whose Highlights is null, leaves the
                // collection empty.
                if (Model is TextualControl textual && textual.Highlights is { } rules)
                    foreach (var rule in rules)
                        _highlights.Add(new HighlightRuleViewModel(this, rule));
            }
            // The same collection instance is returned every time, so bindings to it keep seeing
            // later additions and removals.
            return _highlights;
        }
    }
    /// <summary>
    /// Null until Highlights is first read.
    /// </summary>
    private ObservableCollection<HighlightRuleViewModel>? _highlights;

    /// <summary>Propaga un cambio hecho en el panel lateral de un resaltado.</summary>
    internal void EditHighlight(string property, Action apply) => Edit("highlight-" + property, apply);

    /// <summary>
    /// The toolkit generates AddHighlightCommand from this method. Non-textual controls are
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void AddHighlight()
    {
        // Only textual controls carry highlight rules, so other types leave both the model and the
        // collection untouched.
        if (Model is not TextualControl t) return;
        // Starter rule: negative values in dark red bold, which the user then edits in the side
        // panel.
        var rule = new HighlightRule { Condition = "CurrentFieldValue < 0", FontColor = "#C00000", Bold = true };
        // The model list is created inside the Edit call, so creating it and adding the rule
        // belong to the same edit.
        Edit("highlight-add", () =>
        {
            // Creates the list on first use, because a control without rules holds null rather
            // than an empty list.
            t.Highlights ??= [];
            t.Highlights.Add(rule);
        });
        // Added to the view collection after the model, in the same position, so both lists stay
        // in the same order.
        Highlights.Add(new HighlightRuleViewModel(this, rule));
    }

    /// <summary>
    /// Removes the rule from the model inside an edit, then removes its view model from the panel
    /// list.
    /// </summary>
    internal void RemoveHighlight(HighlightRuleViewModel item)
    {
        // Only textual controls have rules, so any other type returns before any edit is opened.
        if (Model is not TextualControl t) return;
        Edit("highlight-remove", () =>
        {
            t.Highlights?.Remove(item.Model);
            // An emptied list goes back to null, the same state as a control that never had rules,
            // which AddHighlight's ??= relies on.
            if (t.Highlights is { Count: 0 }) t.Highlights = null;
        });
        Highlights.Remove(item);
    }

    /// <summary>
    /// Swaps a rule with the one before it, in both the model list and the view collection.
    /// </summary>
    internal void MoveHighlightUp(HighlightRuleViewModel item)
    {
        // Uses the position in the view collection as the model index, which relies on both lists
        // having the same order.
        var index = Highlights.IndexOf(item);
        // Does nothing for the first rule (index 0), for an item not in the list (-1), or when the
        // model has no rule list.
        if (index <= 0 || Model is not TextualControl { Highlights: { } rules }) return;
        Edit("highlight-move", () =>
        {
            rules.RemoveAt(index);
            rules.Insert(index - 1, item.Model);
        });
        // Move keeps the same view model instance, so its panel bindings stay attached.
        Highlights.Move(index, index - 1);
    }

    /// <summary>
    /// Combo index cast directly to the TextFormat enum; non-textual controls read as 0.
    /// </summary>
    public int TextFormatIndex
    {
        get => Model is TextualControl t ? (int)t.TextFormat : 0;
        set
        {
            // Out-of-range indexes are clamped, for example 5 becomes 2 and -1 becomes 0.
            var format = (TextFormat)Math.Clamp(value, 0, 2);
            // EditAll applies the format to every selected textual control; other types in the
            // selection are skipped inside the lambda.
            EditAll(nameof(TextFormatIndex), m =>
            {
                if (m is TextualControl t) t.TextFormat = format;
            });
        }
    }

    // Función de agregación de un campo: abreviatura corta.
    private static string SummaryLabel(RunningSummary s) => s switch
    {
        RunningSummary.Sum => Dravonix.Reports.Designer.Localization.L.T("Suma"),
        RunningSummary.Count => Dravonix.Reports.Designer.Localization.L.T("Cant"),
        RunningSummary.DistinctCount => Dravonix.Reports.Designer.Localization.L.T("Dist"),
        RunningSummary.Average => Dravonix.Reports.Designer.Localization.L.T("Prom"),
        RunningSummary.Maximum => Dravonix.Reports.Designer.Localization.L.T("Máx"),
        _ => Dravonix.Reports.Designer.Localization.L.T("Mín"),
    };

    /// <summary>
    /// Index 0 means "no summary" and maps to null. Indexes 1 to 6 map to RunningSummary values 0
    /// to 5, shifted by one. For example, index 3 stores (RunningSummary)2 and reads back as 2 + 1
    /// = 3.
    /// </summary>
    public int FieldSummaryIndex
    {
        // A field with no summary, or any non-field control, reads as 0.
        get => Model is FieldControl { Summary: { } summary } ? (int)summary + 1 : 0;
        set => EditAll(nameof(FieldSummaryIndex), m =>
        {
            if (m is FieldControl @field)
                @field.Summary = value > 0 ? (RunningSummary)Math.Clamp(value - 1, 0, 5) : null;
        });
    }

    /// <summary>
    /// Clamped to 0..2 before the cast, so any combo index maps to a defined scope value.
    /// </summary>
    public int SummaryScopeIndex
    {
        get => Model is FieldControl @field ? (int)@field.SummaryScope : 0;
        set => EditAll(nameof(SummaryScopeIndex), m =>
        {
            if (m is FieldControl @field) @field.SummaryScope = (SummaryScope)Math.Clamp(value, 0, 2);
        });
    }

    /// <summary>
    /// Clamped to 0..10 before casting, so the stored date style is always within the eleven
    /// indexes the combo offers.
    /// </summary>
    public int DateStyleIndex
    {
        get => Model is TextualControl t ? (int)t.Style.DateStyle : 0;
        set
        {
            var style = (DateStyle)Math.Clamp(value, 0, 10);
            EditStyle(nameof(DateStyleIndex), s => s.DateStyle = style);
        }
    }

    /// <summary>
    /// Clamped to 0..6 before casting to BooleanStyle.
    /// </summary>
    public int BooleanStyleIndex
    {
        get => Model is TextualControl t ? (int)t.Style.BooleanStyle : 0;
        set
        {
            var style = (BooleanStyle)Math.Clamp(value, 0, 6);
            EditStyle(nameof(BooleanStyleIndex), s => s.BooleanStyle = style);
        }
    }

    // 0 = 0°, 1 = 90°, 2 = 180°, 3 = 270°.
    public int RotationIndex
    {
        // Normalizes any angle to 0..359 before dividing by 90, so negative angles work. For
        // example, -90 gives ((-90 % 360) + 360) % 360 = 270, which is index 3. Angles that are
        // not multiples of 90 round down, so 45 reads as 0.
        get => Model is TextualControl t ? ((t.Style.Rotation % 360) + 360) % 360 / 90 : 0;
        set
        {
            // Index clamped to 0..3, then multiplied by 90 to give 0, 90, 180 or 270 degrees.
            var degrees = Math.Clamp(value, 0, 3) * 90;
            EditStyle(nameof(RotationIndex), s => s.Rotation = degrees);
        }
    }

    /// <summary>
    /// Tests one side's flag, so other sides being set does not matter.
    /// </summary>
    private bool HasBorder(BorderSides side)
        => Model is TextualControl t && t.Style.Borders.HasFlag(side);

    /// <summary>
    /// Sets or clears a single side with OR or AND-NOT, keeping each control's other sides. For
    /// example, Left|Top with Top turned off becomes Left.
    /// </summary>
    private void SetBorder(BorderSides side, bool on, string property)
        => EditStyle(property, s => s.Borders = on ? s.Borders | side : s.Borders & ~side);

    public bool BorderLeft { get => HasBorder(BorderSides.Left); set => SetBorder(BorderSides.Left, value, nameof(BorderLeft)); }
    public bool BorderTop { get => HasBorder(BorderSides.Top); set => SetBorder(BorderSides.Top, value, nameof(BorderTop)); }
    public bool BorderRight { get => HasBorder(BorderSides.Right); set => SetBorder(BorderSides.Right, value, nameof(BorderRight)); }
    public bool BorderBottom { get => HasBorder(BorderSides.Bottom); set => SetBorder(BorderSides.Bottom, value, nameof(BorderBottom)); }

    /// <summary>
    /// Blank input is ignored rather than clearing the border color. Non-blank text is stored
    /// trimmed without the TryColor check used by the other color setters.
    /// </summary>
    public string TextBorderColor
    {
        get => Model is TextualControl t ? t.Style.BorderColor : string.Empty;
        set
        {
            if (!string.IsNullOrWhiteSpace(value)) EditStyle(nameof(TextBorderColor), s => s.BorderColor = value.Trim());
        }
    }

    public bool Shadow
    {
        get => Model is TextualControl { Style.Shadow: true };
        set => EditStyle(nameof(Shadow), s => s.Shadow = value);
    }

    /// <summary>
    /// HyperlinkFormula and TooltipFormula are on the base control, so these apply to every
    /// selected control of any type. Blank text clears them to null.
    /// </summary>
    public string HyperlinkText
    {
        get => Model.HyperlinkFormula ?? string.Empty;
        set => EditAll(nameof(HyperlinkText), m => m.HyperlinkFormula = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string TooltipText
    {
        get => Model.TooltipFormula ?? string.Empty;
        set => EditAll(nameof(TooltipText), m => m.TooltipFormula = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>Líneas y rectángulos pueden estirarse hasta otra sección del reporte.</summary>
    public bool CanSpanSections => Model is LineControl or BoxControl;

    /// <summary>Bandas disponibles como destino al estirar un control a otra sección.</summary>
    public IReadOnlyList<string> SpanBandChoices
    {
        // Rebuilt on every read: the sentinel text for "same band" first, then every band name in
        // the document.
        get
        {
            // This sentinel string is also what EndBandText shows and what its setter turns into
            // null, so the three must stay identical.
            var list = new List<string> { "(esta misma banda)" };
            list.AddRange(_owner.Document.Bands.Select(b => b.Name));
            return list;
        }
    }

    /// <summary>
    /// Shows the sentinel text when the line or box ends in its own band; for any other control
    /// type it shows only the sentinel.
    /// </summary>
    public string EndBandText
    {
        get => Model switch
        {
            LineControl line => line.EndBand ?? "(esta misma banda)",
            BoxControl box => box.EndBand ?? "(esta misma banda)",
            _ => "(esta misma banda)",
        };
        set
        {
            // The sentinel, null and this control's own band name all store null, so choosing the
            // current band is the same as not spanning.
            var band = value is null || value == "(esta misma banda)" || value == Band.Model.Name ? null : value;
            EditAll(nameof(EndBandText), m =>
            {
                if (m is LineControl line) line.EndBand = band;
                else if (m is BoxControl box) box.EndBand = band;
            });
            // Raised explicitly because the stored value can differ from the chosen one; picking
            // the own band name must redisplay the sentinel. RefreshVisual does not include this
            // property.
            OnPropertyChanged(nameof(EndBandText));
        }
    }

    /// <summary>
    /// Shows the end position of a line or box that spans into another band, formatted in the
    /// designer's length unit.
    /// </summary>
    public string EndYText
    {
        get => Model switch
        {
            LineControl line => DesignScale.FormatLength(line.EndY),
            BoxControl box => DesignScale.FormatLength(box.EndY),
            _ => string.Empty,
        };
        set
        {
            // Text that does not parse, or a negative length, is ignored and leaves the model
            // unchanged.
            if (!DesignScale.TryParseLength(value, out var mm) || mm < 0) return;
            EditAll(nameof(EndYText), m =>
            {
                if (m is LineControl line) line.EndY = mm;
                else if (m is BoxControl box) box.EndY = mm;
            });
        }
    }

    /// <summary>
    /// Style edits go through EditAll, so they reach every selected textual control and skip any
    /// other type in the selection.
    /// </summary>
    private void EditStyle(string property, Action<TextStyle> apply)
        => EditAll(property, m => { if (m is TextualControl t) apply(t.Style); });

    /// <summary>
    /// Parsed in the current culture, so "1,5" is read as 1.5 where the comma is the decimal
    /// separator. Values outside 0.5 to 5 inclusive are ignored.
    /// </summary>
    public string LineSpacingText
    {
        get => Model is TextualControl t ? t.Style.LineSpacing.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        set
        {
            if (!double.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var v)) return;
            if (v < 0.5 || v > 5) return;
            EditStyle(nameof(LineSpacingText), s => s.LineSpacing = v);
        }
    }

    /// <summary>
    /// Indents are parsed in the designer's length unit; negative values or text that does not
    /// parse are ignored, so zero is the smallest accepted indent.
    /// </summary>
    public string IndentLeftText
    {
        get => Model is TextualControl t ? DesignScale.FormatLength(t.Style.IndentLeftMm) : string.Empty;
        set
        {
            if (DesignScale.TryParseLength(value, out var v) && v >= 0) EditStyle(nameof(IndentLeftText), s => s.IndentLeftMm = v);
        }
    }

    public string IndentRightText
    {
        get => Model is TextualControl t ? DesignScale.FormatLength(t.Style.IndentRightMm) : string.Empty;
        set
        {
            if (DesignScale.TryParseLength(value, out var v) && v >= 0) EditStyle(nameof(IndentRightText), s => s.IndentRightMm = v);
        }
    }

    public string FirstLineIndentText
    {
        get => Model is TextualControl t ? DesignScale.FormatLength(t.Style.FirstLineIndentMm) : string.Empty;
        set
        {
            if (DesignScale.TryParseLength(value, out var v) && v >= 0) EditStyle(nameof(FirstLineIndentText), s => s.FirstLineIndentMm = v);
        }
    }

    /// <summary>
    /// Clamped to 0..2 before casting to VerticalAlign.
    /// </summary>
    public int VerticalAlignIndex
    {
        get => Model is TextualControl t ? (int)t.Style.VerticalAlign : 0;
        set
        {
            var align = (VerticalAlign)Math.Clamp(value, 0, 2);
            EditStyle(nameof(VerticalAlignIndex), s => s.VerticalAlign = align);
        }
    }

    public bool IsCrossTab => Model is CrossTabControl;
    public bool IsChart => Model is ChartControl;
    public bool IsPdfContent => Model is PdfContentControl;

    /// <summary>
    /// Estimates the embedded PDF's size from the base64 length. Every 4 characters encode 3 bytes,
    /// and integer division gives whole KB. For example, 4096 characters give 4096 * 3 / 4 = 3072
    /// bytes, which is 3 KB. Fewer than about 1366 characters show 0 KB.
    /// </summary>
    public string PdfInfoText => Model is not PdfContentControl pdf
        ? string.Empty
        : pdf.PdfBase64 is { Length: > 0 } base64
            ? $"PDF incluido ({base64.Length * 3 / 4 / 1024} KB)."
            : "Sin PDF incluido.";

    /// <summary>
    /// Blank text clears the source expression to null; other text is stored trimmed.
    /// </summary>
    public string PdfSourceText
    {
        get => Model is PdfContentControl p ? p.SourceExpression ?? string.Empty : string.Empty;
        set => EditAll(nameof(PdfSourceText), m =>
        {
            if (m is PdfContentControl p) p.SourceExpression = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        });
    }

    /// <summary>
    /// Shows the page expression when one is set, else the fixed page number.
    /// </summary>
    public string PdfPageText
    {
        get => Model is PdfContentControl p
            ? p.PageExpression ?? p.PageNumber.ToString(System.Globalization.CultureInfo.CurrentCulture)
            : string.Empty;
        set => EditAll(nameof(PdfPageText), m =>
        {
            if (m is not PdfContentControl p) return;
            // An integer of 1 or more sets a fixed page and clears any expression. Other non-blank
            // text, including "0" or "-2", is stored as the page expression and keeps the previous
            // PageNumber. Blank input changes neither.
            if (int.TryParse(value, out var page) && page >= 1)
            {
                p.PageNumber = page;
                p.PageExpression = null;
            }
            else if (!string.IsNullOrWhiteSpace(value))
                p.PageExpression = value.Trim();
        });
    }

    public bool PdfShowBorder
    {
        get => Model is PdfContentControl { ShowBorder: true };
        set => EditAll(nameof(PdfShowBorder), m => { if (m is PdfContentControl p) p.ShowBorder = value; });
    }

    public bool IsPdfSignature => Model is PdfSignatureControl;

    /// <summary>
    /// Only letters, digits, '-' and '_' are kept, so "Firma 1!" becomes "Firma1". If nothing is
    /// left, the edit is skipped and the old field name stays.
    /// </summary>
    public string SignatureFieldText
    {
        get => Model is PdfSignatureControl s ? s.FieldName : string.Empty;
        set
        {
            var name = new string((value ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
            if (name.Length > 0) EditAll(nameof(SignatureFieldText), m => { if (m is PdfSignatureControl s) s.FieldName = name; });
        }
    }

    public string SignatureCaptionText
    {
        get => Model is PdfSignatureControl s ? s.Caption ?? string.Empty : string.Empty;
        set => EditAll(nameof(SignatureCaptionText), m => { if (m is PdfSignatureControl s) s.Caption = string.IsNullOrWhiteSpace(value) ? null : value; });
    }

    public bool IsToc => Model is TableOfContentsControl;

    public string TocTitleText
    {
        get => Model is TableOfContentsControl toc ? toc.Title ?? string.Empty : string.Empty;
        set => EditAll(nameof(TocTitleText), m => { if (m is TableOfContentsControl toc) toc.Title = string.IsNullOrWhiteSpace(value) ? null : value; });
    }

    /// <summary>
    /// Only whole numbers from 1 to 9 are accepted; anything else is ignored.
    /// </summary>
    public string TocLevelsText
    {
        get => Model is TableOfContentsControl toc ? toc.MaxLevel.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        set
        {
            if (int.TryParse(value, out var levels) && levels is >= 1 and <= 9)
                EditAll(nameof(TocLevelsText), m => { if (m is TableOfContentsControl toc) toc.MaxLevel = levels; });
        }
    }

    public bool IsTable => Model is TableControl;

    /// <summary>
    /// Runs a table change, then makes sure the control is at least as tall as its rows. For
    /// example, rows of 6, 6 and 8 mm in a 15 mm control raise its height to 20 mm. This step never
    /// lowers the height.
    /// </summary>
    private void EditTable(string property, Action<TableControl> apply)
        => EditAll(property, m =>
        {
            if (m is TableControl t)
            {
                apply(t);
                t.Height = Math.Max(t.Height, t.Rows.Sum(r => r.HeightMm));
            }
        });

    /// <summary>
    /// Column widths are shown and edited as a '|'-separated list in the current culture, for
    /// example "30 | 40 | 25".
    /// </summary>
    public string TableColumnsText
    {
        get => Model is TableControl t ? string.Join(" | ",
            t.ColumnWidths.Select(w => w.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture))) : string.Empty;
        set
        {
            // Empty segments are dropped, so "30||40" gives two columns. Any segment that fails to
            // parse becomes -1 so the check below rejects it.
            var widths = (value ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => double.TryParse(p, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out var w) ? w : -1).ToList();
            // A single invalid, zero or negative width rejects the whole input, as does an input
            // with no widths.
            if (widths.Count <= 0 || widths.Any(w => w <= 0)) return;
            EditTable(nameof(TableColumnsText), t =>
            {
                t.ColumnWidths = widths;
                // The control width becomes the sum of the columns, so "30 | 40 | 25" sets it to
                // 95.
                t.Width = widths.Sum();
            });
        }
    }

    /// <summary>Texto de celdas: filas por línea, columnas por «|».</summary>
    public string TableCellsText
    {
        // Each text line becomes a row and each '|' a cell boundary. Cells are not dropped when
        // empty, so "a||b" gives three cells with an empty middle one.
        get => Model is TableControl t ? string.Join(Environment.NewLine, t.Rows.Select(r => string.Join(" | ", r.Cells))) : string.Empty;
        set => EditTable(nameof(TableCellsText), t =>
        {
            // Carriage returns are removed so that both "\r\n" and "\n" line endings split the
            // same way. Empty text still gives one row with one empty cell.
            var lines = (value ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            // Default height for added rows is the first existing row's height, or 6 mm if the
            // table has no rows.
            var height = t.Rows.FirstOrDefault()?.HeightMm ?? 6;
            // The Select reads the old t.Rows while building the list, because ToList runs before
            // the assignment. Row i keeps its previous height and background, and rows beyond the
            // old count get the default height and no background.
            t.Rows = lines.Select((line, i) => new TableRowDef
            {
                HeightMm = i < t.Rows.Count ? t.Rows[i].HeightMm : height,
                Background = i < t.Rows.Count ? t.Rows[i].Background : null,
                Cells = line.Split('|').Select(c => c.Trim()).ToList(),
            }).ToList();
        });
    }

    /// <summary>
    /// Reads the first row's height as representative; a table with no rows shows an empty box.
    /// </summary>
    public string TableRowHeightText
    {
        get => Model is TableControl { Rows.Count: > 0 } t ? t.Rows[0].HeightMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        set
        {
            // Heights below 2, or text that does not parse in the current culture, are ignored.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var h) || h < 2) return;
            EditTable(nameof(TableRowHeightText), t =>
            {
                // Every row gets the same height. The control height is then set to their exact
                // sum, which can be lower than before. EditTable's Max then keeps that sum.
                foreach (var r in t.Rows) r.HeightMm = h;
                t.Height = t.Rows.Sum(r => r.HeightMm);
            });
        }
    }

    public string TableFontSizeText
    {
        get => Model is TableControl t ? t.Style.FontSizePt.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        set
        {
            // Sizes outside 4 to 72 points are rejected, not clamped, so the old size stays.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var size) || size < 4 || size > 72) return;
            EditTable(nameof(TableFontSizeText), t => t.Style.FontSizePt = size);
        }
    }

    public bool TableHeaderRow
    {
        get => Model is TableControl { HeaderRow: true };
        set => EditTable(nameof(TableHeaderRow), t => t.HeaderRow = value);
    }

    public bool TableRowsCanGrow
    {
        get => Model is TableControl { RowsCanGrow: true };
        set => EditTable(nameof(TableRowsCanGrow), t => t.RowsCanGrow = value);
    }

    public string TableBorderText
    {
        get => Model is TableControl t ? t.BorderColor ?? string.Empty : string.Empty;
        set => EditTable(nameof(TableBorderText), t => t.BorderColor = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string TableHeaderBackgroundText
    {
        get => Model is TableControl t ? t.HeaderBackground : string.Empty;
        // Blank text restores this default header color instead of clearing it.
        set => EditTable(nameof(TableHeaderBackgroundText), t => t.HeaderBackground = string.IsNullOrWhiteSpace(value) ? "#DDE7F3" : value.Trim());
    }

    public bool IsGauge => Model is GaugeControl;
    public bool IsSparkline => Model is SparklineControl;

    private void EditGauge(string property, Action<GaugeControl> apply)
        => EditAll(property, m => { if (m is GaugeControl g) apply(g); });

    private void EditSparkline(string property, Action<SparklineControl> apply)
        => EditAll(property, m => { if (m is SparklineControl s) apply(s); });

    /// <summary>
    /// Clamped to 0..1, the two gauge kinds the combo offers.
    /// </summary>
    public int GaugeKindIndex
    {
        get => Model is GaugeControl g ? (int)g.Kind : 0;
        set => EditGauge(nameof(GaugeKindIndex), g => g.Kind = (GaugeKind)Math.Clamp(value, 0, 1));
    }

    public string GaugeValueText
    {
        get => Model is GaugeControl g ? g.ValueExpression : string.Empty;
        // Null input is stored as an empty expression instead of null.
        set => EditGauge(nameof(GaugeValueText), g => g.ValueExpression = value?.Trim() ?? string.Empty);
    }

    public string GaugeTargetText
    {
        get => Model is GaugeControl g ? g.TargetExpression ?? string.Empty : string.Empty;
        set => EditGauge(nameof(GaugeTargetText), g => g.TargetExpression = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string GaugeMinText
    {
        get => Model is GaugeControl g ? g.Minimum.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        // Parsed as decimal in the current culture. Text that does not parse is ignored. Minimum
        // and maximum are set independently of each other.
        set { if (decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var v)) EditGauge(nameof(GaugeMinText), g => g.Minimum = v); }
    }

    public string GaugeMaxText
    {
        get => Model is GaugeControl g ? g.Maximum.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        set { if (decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var v)) EditGauge(nameof(GaugeMaxText), g => g.Maximum = v); }
    }

    /// <summary>
    /// Shared by gauges and sparklines: each target is updated according to its own type. Blank
    /// text restores a default color, and other text is stored trimmed without TryColor.
    /// </summary>
    public string GaugeColorText
    {
        get => Model switch { GaugeControl g => g.Color, SparklineControl s => s.Color, _ => string.Empty };
        set
        {
            var color = string.IsNullOrWhiteSpace(value) ? "#2E75B6" : value.Trim();
            EditAll(nameof(GaugeColorText), m =>
            {
                if (m is GaugeControl g) g.Color = color;
                else if (m is SparklineControl s) s.Color = color;
            });
        }
    }

    public bool GaugeShowValue
    {
        get => Model is GaugeControl { ShowValue: true };
        set => EditGauge(nameof(GaugeShowValue), g => g.ShowValue = value);
    }

    public int SparklineKindIndex
    {
        get => Model is SparklineControl s ? (int)s.Kind : 0;
        // Clamped to 0..3 before casting to SparklineKind.
        set => EditSparkline(nameof(SparklineKindIndex), s => s.Kind = (SparklineKind)Math.Clamp(value, 0, 3));
    }

    public string SparklineValueText
    {
        get => Model is SparklineControl s ? s.ValueField : string.Empty;
        // The sparkline's value field; null input is stored as an empty string.
        set => EditSparkline(nameof(SparklineValueText), s => s.ValueField = value?.Trim() ?? string.Empty);
    }

    public bool SparklineHighlight
    {
        get => Model is SparklineControl { HighlightMaxMin: true };
        set => EditSparkline(nameof(SparklineHighlight), s => s.HighlightMaxMin = value);
    }

    public bool IsMap => Model is MapControl;

    private void EditMap(string property, Action<MapControl> apply)
        => EditAll(property, m => { if (m is MapControl map) apply(map); });

    /// <summary>Catálogo de mapas vectoriales incluidos en el motor (índice de la lista).</summary>
    public static IReadOnlyList<string> MapNames { get; } = Dravonix.Reports.Engine.MapCatalog.Names;

    /// <summary>
    /// Finds the map's name in the catalog while ignoring case. A name not in the catalog shows
    /// index 0, because FindIndex returns -1 and Math.Max lifts it to 0.
    /// </summary>
    public int MapNameIndex
    {
        get => Model is MapControl map ? Math.Max(0, MapNames.ToList().FindIndex(n =>
            string.Equals(n, map.MapName, StringComparison.OrdinalIgnoreCase))) : 0;
        set
        {
            // Indexes outside the catalog, such as -1 from a combo with no selection, are ignored.
            if (value >= 0 && value < MapNames.Count)
            {
                var name = MapNames[value];
                EditMap(nameof(MapNameIndex), m => m.MapName = name);
            }
        }
    }

    public string MapRegionText
    {
        get => Model is MapControl map ? map.RegionField : string.Empty;
        set => EditMap(nameof(MapRegionText), m => m.RegionField = value?.Trim() ?? string.Empty);
    }

    public string MapValueText
    {
        get => Model is MapControl map ? map.ValueField : string.Empty;
        set => EditMap(nameof(MapValueText), m => m.ValueField = value?.Trim() ?? string.Empty);
    }

    public int MapSummaryIndex
    {
        get => Model is MapControl map ? (int)map.Summary : 0;
        set
        {
            // Clamped to 0..5. Unlike FieldSummaryIndex there is no "none" entry, so index 0 is
            // the first summary value itself.
            var summary = (RunningSummary)Math.Clamp(value, 0, 5);
            EditMap(nameof(MapSummaryIndex), m => m.Summary = summary);
        }
    }

    public string MapTitleText
    {
        get => Model is MapControl map ? map.Title ?? string.Empty : string.Empty;
        set => EditMap(nameof(MapTitleText), m => m.Title = string.IsNullOrWhiteSpace(value) ? null : value);
    }

    public bool MapShowLegend
    {
        get => Model is MapControl map && map.ShowLegend;
        set => EditMap(nameof(MapShowLegend), m => m.ShowLegend = value);
    }

    public bool MapShowLabels
    {
        get => Model is MapControl map && map.ShowLabels;
        set => EditMap(nameof(MapShowLabels), m => m.ShowLabels = value);
    }

    public string MapLowColorText
    {
        get => Model is MapControl map ? map.LowColor : string.Empty;
        // Blank low and high colors fall back to fixed defaults rather than clearing.
        set => EditMap(nameof(MapLowColorText), m => m.LowColor = string.IsNullOrWhiteSpace(value) ? "#DEEBF7" : value.Trim());
    }

    public string MapHighColorText
    {
        get => Model is MapControl map ? map.HighColor : string.Empty;
        set => EditMap(nameof(MapHighColorText), m => m.HighColor = string.IsNullOrWhiteSpace(value) ? "#08519C" : value.Trim());
    }

    public string MapFormatText
    {
        get => Model is MapControl map ? map.ValueFormat ?? string.Empty : string.Empty;
        set => EditMap(nameof(MapFormatText), m => m.ValueFormat = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>Los controles de resumen (tabla cruzada, gráfico) llevan propiedades comunes.</summary>
    public bool IsSummaryControl => Model is CrossTabControl or ChartControl;

    /// <summary>
    /// Routes one property to cross-tabs and charts with a separate action for each. Passing a
    /// no-op for one type limits the property to the other. Because WouldChange runs the same
    /// dispatch on clones, targets that only get the no-op never count as changed.
    /// </summary>
    private void EditSummary(string property, Action<CrossTabControl> crossTab, Action<ChartControl> chart)
        => EditAll(property, m =>
        {
            if (m is CrossTabControl c) crossTab(c);
            else if (m is ChartControl g) chart(g);
        });

    /// <summary>Campo del eje de filas (tabla cruzada) / categoría (gráfico).</summary>
    public string RowFieldText
    {
        // The same box edits a cross-tab's row field or a chart's category field, depending on the
        // model type.
        get => Model switch { CrossTabControl c => c.RowField, ChartControl g => g.CategoryField, _ => string.Empty };
        set => EditSummary(nameof(RowFieldText),
            c => c.RowField = value?.Trim() ?? string.Empty,
            g => g.CategoryField = value?.Trim() ?? string.Empty);
    }

    /// <summary>Campo del eje de columnas / la serie del gráfico. Opcional.</summary>
    public string ColumnFieldText
    {
        // Optional on both types: blank text stores null through Clean.
        get => Model switch { CrossTabControl c => c.ColumnField ?? string.Empty, ChartControl g => g.SeriesField ?? string.Empty, _ => string.Empty };
        set => EditSummary(nameof(ColumnFieldText),
            c => c.ColumnField = Clean(value),
            g => g.SeriesField = Clean(value));
    }

    /// <summary>Campo del tamaño de las burbujas (solo gráfico).</summary>
    public string SizeFieldText
    {
        get => Model is ChartControl g ? g.SizeField ?? string.Empty : string.Empty;
        // Only charts have a size field; cross-tabs in the selection receive the no-op.
        set => EditSummary(nameof(SizeFieldText), _ => { }, g => g.SizeField = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string ValueFieldText
    {
        get => Model switch { CrossTabControl c => c.ValueField, ChartControl g => g.ValueField, _ => string.Empty };
        set => EditSummary(nameof(ValueFieldText),
            c => c.ValueField = value?.Trim() ?? string.Empty,
            g => g.ValueField = value?.Trim() ?? string.Empty);
    }

    public int SummaryIndex
    {
        get => Model switch { CrossTabControl c => (int)c.Summary, ChartControl g => (int)g.Summary, _ => 0 };
        set
        {
            // Clamped to 0..5; both cross-tabs and charts store the same RunningSummary.
            var summary = (RunningSummary)Math.Clamp(value, 0, 5);
            EditSummary(nameof(SummaryIndex), c => c.Summary = summary, g => g.Summary = summary);
        }
    }

    public string ValueFormatText
    {
        get => Model switch { CrossTabControl c => c.ValueFormat ?? string.Empty, ChartControl g => g.ValueFormat ?? string.Empty, _ => string.Empty };
        set => EditSummary(nameof(ValueFormatText),
            c => c.ValueFormat = Clean(value),
            g => g.ValueFormat = Clean(value));
    }

    public bool ShowRowTotals
    {
        get => Model is CrossTabControl { ShowRowTotals: true };
        // Row and column totals apply only to cross-tabs; charts in the selection are left as they
        // are.
        set => EditSummary(nameof(ShowRowTotals), c => c.ShowRowTotals = value, _ => { });
    }

    public bool ShowColumnTotals
    {
        get => Model is CrossTabControl { ShowColumnTotals: true };
        set => EditSummary(nameof(ShowColumnTotals), c => c.ShowColumnTotals = value, _ => { });
    }

    public string CellWidthMmText
    {
        get => Model is CrossTabControl c ? DesignScale.FormatLength(c.CellWidthMm) : string.Empty;
        // Widths must be strictly greater than 2; smaller values or unparsable text are ignored.
        set { if (DesignScale.TryParseLength(value, out var v) && v > 2) EditSummary(nameof(CellWidthMmText), c => c.CellWidthMm = v, _ => { }); }
    }

    public string RowHeaderWidthText
    {
        get => Model is CrossTabControl c ? DesignScale.FormatLength(c.RowHeaderWidthMm) : string.Empty;
        set { if (DesignScale.TryParseLength(value, out var v) && v > 2) EditSummary(nameof(RowHeaderWidthText), c => c.RowHeaderWidthMm = v, _ => { }); }
    }

    public int ChartTypeIndex
    {
        get => Model is ChartControl g ? (int)g.ChartType : 0;
        set
        {
            // Clamped to 0..7 before casting to ChartType.
            var type = (ChartType)Math.Clamp(value, 0, 7);
            EditSummary(nameof(ChartTypeIndex), _ => { }, g => g.ChartType = type);
        }
    }

    public string ChartTitleText
    {
        get => Model is ChartControl g ? g.Title ?? string.Empty : string.Empty;
        set => EditSummary(nameof(ChartTitleText), _ => { }, g => g.Title = Clean(value));
    }

    public bool ShowLegend
    {
        get => Model is ChartControl { ShowLegend: true };
        set => EditSummary(nameof(ShowLegend), _ => { }, g => g.ShowLegend = value);
    }

    public bool ShowValues
    {
        get => Model is ChartControl { ShowValues: true };
        set => EditSummary(nameof(ShowValues), _ => { }, g => g.ShowValues = value);
    }

    public bool SortByValue
    {
        get => Model is ChartControl { SortByValue: true };
        set => EditSummary(nameof(SortByValue), _ => { }, g => g.SortByValue = value);
    }

    public string ChartTopNText
    {
        // Only a positive TopN is shown; 0 shows as an empty box.
        get => Model is ChartControl { TopN: > 0 } g ? g.TopN.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        set
        {
            // Empty, non-numeric or non-positive input stores 0, so clearing the box resets TopN
            // to 0.
            var n = int.TryParse(value?.Trim(), out var v) && v > 0 ? v : 0;
            EditSummary(nameof(ChartTopNText), _ => { }, g => g.TopN = n);
        }
    }

    /// <summary>
    /// Blank text becomes null and any other text is trimmed; used for the optional summary and
    /// chart settings.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public bool IsSubreport => Model is SubreportControl;

    /// <summary>Enlaces main→subreport, uno por línea (Campo = Campo).</summary>
    public string SubreportLinksText
    {
        // Shows one "MainField = SubreportField" pair per line.
        get => Model is SubreportControl s
            ? string.Join(Environment.NewLine, s.Links.Select(l => l.MainField + " = " + l.SubreportField))
            : string.Empty;
        set
        {
            // Skips the edit when the text equals the current rendering, so writing back unchanged
            // text opens no edit. Only this control is changed, through Edit.
            if (Model is not SubreportControl s || value == SubreportLinksText) return;
            // Lines without '=' are dropped and each line splits at its first '='. For example,
            // "OrderId = Order.Id" gives MainField "OrderId" and SubreportField "Order.Id", while
            // "a=b=c" gives "a" and "b=c". The link list is replaced as a whole.
            Edit(nameof(SubreportLinksText), () => s.Links =
                (value ?? string.Empty).Split('\n')
                    .Select(line => line.Trim('\r', ' '))
                    .Where(line => line.Contains('='))
                    .Select(line => new SubreportLink
                    {
                        MainField = line[..line.IndexOf('=')].Trim(),
                        SubreportField = line[(line.IndexOf('=') + 1)..].Trim(),
                    })
                    .ToList());
        }
    }

    public bool SuppressIfBlank
    {
        get => Model is SubreportControl { SuppressIfBlank: true };
        // SuppressIfBlank and OnDemand are set only on subreports among the selected controls.
        set => EditAll(nameof(SuppressIfBlank), m => { if (m is SubreportControl s) s.SuppressIfBlank = value; });
    }

    public bool OnDemand
    {
        get => Model is SubreportControl { OnDemand: true };
        set => EditAll(nameof(OnDemand), m => { if (m is SubreportControl s) s.OnDemand = value; });
    }

    public string OnDemandCaptionText
    {
        get => Model is SubreportControl s ? s.OnDemandCaption ?? string.Empty : string.Empty;
        set => EditAll(nameof(OnDemandCaptionText), m => { if (m is SubreportControl s) s.OnDemandCaption = string.IsNullOrWhiteSpace(value) ? null : value; });
    }

    /// <summary>Resumen del subreporte ya resuelto por el motor.</summary>
    public string SubreportInfo => Model is SubreportControl sub
        ? L.F("«{0}»: {1} fuente(s) ({2}), {3} bandas.", sub.Report.Name, sub.Report.DataSources.Count,
            string.Join(", ", sub.Report.DataSources.Select(d => d.Name)), sub.Report.Bands.Count)
          + (sub.SourcePath is null ? string.Empty : " Archivo: " + sub.SourcePath)
        : string.Empty;

    /// <summary>
    /// The toolkit generates ReloadSubreportCommand; the reload itself is done by the owner for
    /// this view model.
    /// </summary>
    [RelayCommand]
    private Task ReloadSubreportAsync() => _owner.ReloadSubreportAsync(this);

    /// <summary>Rectángulos y formas llevan color de relleno.</summary>
    public bool HasFill => Model is BoxControl or ShapeControl;

    /// <summary>
    /// True only when the image holds non-empty base64 data; null or empty data reads as false.
    /// </summary>
    public bool HasImage => Model is ImageControl { ImageBase64.Length: > 0 };

    /// <summary>
    /// Negative indexes, such as -1 from a combo with no selection, are ignored; other values are
    /// cast directly to the symbology enum.
    /// </summary>
    public int SymbologyIndex
    {
        get => Model is BarcodeControl b ? (int)b.Symbology : 0;
        set => EditAll(nameof(SymbologyIndex), m =>
        {
            if (m is BarcodeControl b && value >= 0) b.Symbology = (BarcodeSymbology)value;
        });
    }

    public bool ShowBarcodeText
    {
        get => Model is BarcodeControl b && b.ShowText;
        set => EditAll(nameof(ShowBarcodeText), m => { if (m is BarcodeControl b) b.ShowText = value; });
    }

    public bool CheckedFixed
    {
        get => Model is CheckBoxControl c && c.Checked;
        set => EditAll(nameof(CheckedFixed), m => { if (m is CheckBoxControl c) c.Checked = value; });
    }

    /// <summary>
    /// Widths below 1 or text that does not parse are ignored; values above 50 are stored as 50.
    /// </summary>
    public string CellWidthText
    {
        get => Model is CharacterCombControl comb ? DesignScale.Format(comb.CellWidthMm) : string.Empty;
        set
        {
            if (!DesignScale.TryParse(value, out var v) || v < 1) return;
            EditAll(nameof(CellWidthText), m =>
            {
                if (m is CharacterCombControl comb) comb.CellWidthMm = Math.Min(v, 50);
            });
        }
    }

    /// <summary>
    /// Negative combo indexes are ignored; any other value is cast directly to ShapeKind.
    /// </summary>
    public int ShapeKindIndex
    {
        get => Model is ShapeControl s ? (int)s.Kind : 0;
        set => EditAll(nameof(ShapeKindIndex), m =>
        {
            if (m is ShapeControl s && value >= 0) s.Kind = (ShapeKind)value;
        });
    }

    public int ImageModeIndex
    {
        get => Model is ImageControl i ? (int)i.SizeMode : 0;
        set => EditAll(nameof(ImageModeIndex), m =>
        {
            if (m is ImageControl i && value >= 0) i.SizeMode = (ImageSizeMode)value;
        });
    }

    /// <summary>
    /// Toolbar shortcut that writes a preset format through FormatText. The explicit notification
    /// is needed because Edit's RefreshVisual does not raise FormatText.
    /// </summary>
    [RelayCommand]
    private void SetFormat(string? format)
    {
        FormatText = format ?? string.Empty;
        OnPropertyChanged(nameof(FormatText));
    }

    /// <summary>
    /// The alignment arrives as a string command parameter; non-numeric parameters are ignored.
    /// AlignIndex is then raised so the panel combo follows.
    /// </summary>
    [RelayCommand]
    private void SetAlign(string? index)
    {
        if (int.TryParse(index, out var value)) { AlignIndex = value; OnPropertyChanged(nameof(AlignIndex)); }
    }

    /// <summary>
    /// Delegates to the owner to bring up the full properties panel.
    /// </summary>
    [RelayCommand]
    private void ShowMoreProperties() => _owner.ShowPropertiesPanel();

    /// <summary>
    /// The owner loads the file and writes it into this control's model.
    /// </summary>
    [RelayCommand]
    private Task LoadImageAsync() => _owner.LoadImageAsync(this);

    [RelayCommand]
    private Task LoadPdfAsync() => _owner.LoadPdfContentAsync(this);

    [RelayCommand]
    private Task EditSubreportAsync() => _owner.EditSubreportAsync(this);

    /// <summary>
    /// Clears the embedded image through Edit and raises HasImage inside the edit, since
    /// RefreshVisual does not include it. This runs even when there is no image to clear.
    /// </summary>
    [RelayCommand]
    private void ClearImage() => Edit(nameof(HasImage), () =>
    {
        if (Model is ImageControl image) image.ImageBase64 = null;
        OnPropertyChanged(nameof(HasImage));
    });

    /// <summary>
    /// Clears the embedded PDF and raises PdfInfoText so the panel text changes to the "no PDF"
    /// message.
    /// </summary>
    [RelayCommand]
    private void ClearPdf() => Edit(nameof(PdfInfoText), () =>
    {
        if (Model is PdfContentControl pdf) pdf.PdfBase64 = null;
        OnPropertyChanged(nameof(PdfInfoText));
    });

    public string Tip => Model switch
    {
        FieldControl @field => KindText + ": {" + @field.Source + "}",
        FormulaControl formula => KindText + ": {@" + formula.FormulaName + "}",
        _ => KindText + " «" + Model.Name + "»",
    };

    /// <summary>
    /// Returns the part after the last dot: "Orders.Amount" gives "Amount". Names without a dot, or
    /// ending in a dot such as "Orders.", are returned unchanged.
    /// </summary>
    private static string ShortName(string source)
    {
        var dot = source.LastIndexOf('.');
        return dot < 0 || dot == source.Length - 1 ? source : source[(dot + 1)..];
    }

    public bool IsText => Model is TextControl;
    public bool IsLine => Model is LineControl;
    public bool IsBox => Model is BoxControl;
    /// <summary>
    /// Groups the drawn kinds, including character combs, that share the stroke color and width
    /// settings.
    /// </summary>
    public bool IsShape => Model is LineControl or BoxControl or ShapeControl or CharacterCombControl;
    public bool IsField => Model is FieldControl;
    public bool IsFormula => Model is FormulaControl;
    public bool IsSpecial => Model is SpecialFieldControl;
    public bool IsTextual => Model is TextualControl;

    /// <summary>Controles con dato enlazado (campo, fórmula o campo especial).</summary>
    public bool IsData => Model is FieldControl or FormulaControl or SpecialFieldControl;

    /// <summary>
    /// Renames only this control, through Edit; null is stored as an empty name.
    /// </summary>
    public string NameText
    {
        get => Model.Name;
        set => Edit(nameof(NameText), () => Model.Name = value ?? string.Empty);
    }

    public string ContentText
    {
        // The main content box: literal text, field source, formula name or barcode value,
        // depending on type. Other types show an empty box.
        get => Model switch
        {
            TextControl t => t.Text,
            FieldControl f => f.Source,
            FormulaControl f => f.FormulaName,
            CheckBoxControl c => c.Text,
            CharacterCombControl comb => comb.Text,
            BarcodeControl b => b.Value,
            _ => string.Empty,
        };
        // Uses Edit, so only this control's content changes even when several controls are
        // selected.
        set => Edit(nameof(ContentText), () =>
        {
            switch (Model)
            {
                case TextControl t: t.Text = value ?? string.Empty; break;
                // Braces typed around a field are removed, so "{Orders.Amount}" stores
                // "Orders.Amount".
                case FieldControl f: f.Source = (value ?? string.Empty).Trim().Trim('{', '}'); break;
                // Leading '{' and '@' characters and trailing '}' are removed, so "{@Total}"
                // stores "Total".
                case FormulaControl f: f.FormulaName = (value ?? string.Empty).Trim().TrimStart('{', '@').TrimEnd('}'); break;
                case CheckBoxControl c: c.Text = value ?? string.Empty; break;
                case CharacterCombControl comb: comb.Text = value ?? string.Empty; break;
                // Barcode values are trimmed, while text, checkbox and comb text keep their
                // spaces.
                case BarcodeControl b: b.Value = (value ?? string.Empty).Trim(); break;
            }
        });
    }

    /// <summary>
    /// Negative indexes are ignored; other values are cast directly to SpecialField.
    /// </summary>
    public int SpecialIndex
    {
        get => Model is SpecialFieldControl s ? (int)s.Field : 0;
        set => EditAll(nameof(SpecialIndex), m =>
        {
            if (m is SpecialFieldControl s && value >= 0) s.Field = (SpecialField)value;
        });
    }

    // Las medidas leídas y escritas respetan la unidad elegida para el diseñador.

    public string XText
    {
        // Position and size go through EditLength and affect only this control. Text that does not
        // parse is ignored.
        get => DesignScale.FormatLength(Model.X);
        // Negative positions are stored as 0, so typing -5 for X gives 0.
        set => EditLength(nameof(XText), value, v => Model.X = Math.Max(0, v));
    }

    public string YText
    {
        get => DesignScale.FormatLength(Model.Y);
        set => EditLength(nameof(YText), value, v => Model.Y = Math.Max(0, v));
    }

    public string WidthText
    {
        get => DesignScale.FormatLength(Model.Width);
        // Width is at least 1, while height may be 0, as for a horizontal line.
        set => EditLength(nameof(WidthText), value, v => Model.Width = Math.Max(1, v));
    }

    public string HeightText
    {
        get => DesignScale.FormatLength(Model.Height);
        set => EditLength(nameof(HeightText), value, v => Model.Height = Math.Max(0, v));
    }

    public string FontSizeText
    {
        // The font size is formatted with DesignScale.Format, not FormatLength, so it is shown as
        // a plain number of points.
        get => Model is TextualControl t ? DesignScale.Format(t.Style.FontSizePt) : string.Empty;
        set
        {
            if (!DesignScale.TryParse(value, out var v)) return;
            EditAll(nameof(FontSizeText), m =>
            {
                // Clamped to 4..96, so 200 stores 96. Table fonts instead reject values outside
                // 4..72.
                if (m is TextualControl t) t.Style.FontSizePt = Math.Clamp(v, 4, 96);
            });
        }
    }

    public bool Bold
    {
        get => Model is TextualControl { Style.Bold: true };
        set => EditAll(nameof(Bold), m => { if (m is TextualControl t) t.Style.Bold = value; });
    }

    // Capacidad de crecer / recortar del control (para encajar textos largos).
    public bool CanGrow
    {
        // CanGrow and CanShrink are on the base control, so they apply to every selected control
        // of any type.
        get => Model.CanGrow;
        set => EditAll(nameof(CanGrow), m => m.CanGrow = value);
    }

    public bool CanShrink
    {
        get => Model.CanShrink;
        set => EditAll(nameof(CanShrink), m => m.CanShrink = value);
    }

    // ----------------------------- Número -----------------------------

    private Core.NumberFormat? Number => (Model as TextualControl)?.Style.Number;

    /// <summary>
    /// Starts from the control's number format, or a new one if it has none, and applies the
    /// change. If every option then matches IsDefault, it stores null, so a control whose options
    /// are all back at the defaults holds no NumberFormat.
    /// </summary>
    private void EditNumber(string property, Action<NumberFormat> apply)
        => EditAll(property, m =>
        {
            if (m is not TextualControl t) return;
            var nf = t.Style.Number ?? new NumberFormat();
            apply(nf);
            t.Style.Number = IsDefault(nf) ? null : nf;
        });

    /// <summary>
    /// The option values treated as "no custom format": no fixed decimals, thousands separator on,
    /// no currency symbol, symbol not after the number, plain minus sign, negatives not red, no
    /// zero text, zeros not suppressed.
    /// </summary>
    private static bool IsDefault(NumberFormat nf)
        => nf.Decimals is null && nf.ThousandsSeparator && string.IsNullOrEmpty(nf.CurrencySymbol)
           && !nf.CurrencyAfter && nf.Negative == NegativeFormat.Minus && !nf.NegativeInRed
           && nf.ZeroText is null && !nf.SuppressIfZero;

    public bool SuppressIfDuplicated
    {
        get => Model is TextualControl { SuppressIfDuplicated: true };
        set => EditAll(nameof(SuppressIfDuplicated), m => { if (m is TextualControl t) t.SuppressIfDuplicated = value; });
    }

    public string NumberDecimalsText
    {
        // With no number format this reads as empty, meaning no fixed number of decimals.
        get => Number?.Decimals?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        set
        {
            // Non-numeric or negative input stores null; values above 10 are capped, so "12"
            // stores 10.
            int? decimals = int.TryParse(value?.Trim(), out var d) && d >= 0 ? Math.Min(d, 10) : null;
            EditNumber(nameof(NumberDecimalsText), nf => nf.Decimals = decimals);
        }
    }

    public bool ThousandsSeparator
    {
        // Defaults to true when no format exists, matching the value IsDefault expects.
        get => Number?.ThousandsSeparator ?? true;
        set => EditNumber(nameof(ThousandsSeparator), nf => nf.ThousandsSeparator = value);
    }

    public string CurrencySymbolText
    {
        get => Number?.CurrencySymbol ?? string.Empty;
        set => EditNumber(nameof(CurrencySymbolText), nf => nf.CurrencySymbol = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public bool CurrencyAfter
    {
        get => Number?.CurrencyAfter ?? false;
        set => EditNumber(nameof(CurrencyAfter), nf => nf.CurrencyAfter = value);
    }

    public int NegativeIndex
    {
        get => Number is { } nf ? (int)nf.Negative : 0;
        set
        {
            // Clamped to 0..2 before casting to NegativeFormat.
            var format = (NegativeFormat)Math.Clamp(value, 0, 2);
            EditNumber(nameof(NegativeIndex), nf => nf.Negative = format);
        }
    }

    public bool NegativeInRed
    {
        get => Number?.NegativeInRed ?? false;
        set => EditNumber(nameof(NegativeInRed), nf => nf.NegativeInRed = value);
    }

    public string ZeroText
    {
        get => Number?.ZeroText ?? string.Empty;
        // Only an empty string clears it; whitespace-only text such as " " is kept as the zero
        // text.
        set => EditNumber(nameof(ZeroText), nf => nf.ZeroText = string.IsNullOrEmpty(value) ? null : value);
    }

    public bool SuppressIfZero
    {
        get => Number?.SuppressIfZero ?? false;
        set => EditNumber(nameof(SuppressIfZero), nf => nf.SuppressIfZero = value);
    }

    // ---------------------- Formato condicional ----------------------

    private string GetFormatFormula(string key) => (Model as TextualControl)?.FormatFormulas is { } map
        && map.TryGetValue(key, out var v) ? v : string.Empty;

    /// <summary>
    /// Blank text removes the key, and a dictionary left empty goes back to null. Other text is
    /// stored trimmed. A new dictionary ignores case in its keys, so "color" and "Color" name the
    /// same entry.
    /// </summary>
    private void SetFormatFormula(string key, string? value, string property)
        => EditAll(property, m =>
        {
            if (m is not TextualControl t) return;
            if (string.IsNullOrWhiteSpace(value))
            {
                t.FormatFormulas?.Remove(key);
                if (t.FormatFormulas is { Count: 0 }) t.FormatFormulas = null;
            }
            else
                (t.FormatFormulas ??= new(StringComparer.OrdinalIgnoreCase))[key] = value.Trim();
        });

    /// <summary>
    /// Each conditional property maps to a fixed key in the control's format-formula dictionary:
    /// Color, Background, Bold, Italic, Underline and FontSize.
    /// </summary>
    public string ConditionalColor
    {
        get => GetFormatFormula("Color");
        set => SetFormatFormula("Color", value, nameof(ConditionalColor));
    }

    public string ConditionalBackground
    {
        get => GetFormatFormula("Background");
        set => SetFormatFormula("Background", value, nameof(ConditionalBackground));
    }

    public string ConditionalBold
    {
        get => GetFormatFormula("Bold");
        set => SetFormatFormula("Bold", value, nameof(ConditionalBold));
    }

    public string ConditionalItalic
    {
        get => GetFormatFormula("Italic");
        set => SetFormatFormula("Italic", value, nameof(ConditionalItalic));
    }

    public string ConditionalUnderline
    {
        get => GetFormatFormula("Underline");
        set => SetFormatFormula("Underline", value, nameof(ConditionalUnderline));
    }

    public string ConditionalFontSize
    {
        get => GetFormatFormula("FontSize");
        set => SetFormatFormula("FontSize", value, nameof(ConditionalFontSize));
    }

    /// <summary>
    /// Negative indexes are ignored; any other value is cast directly to TextAlign.
    /// </summary>
    public int AlignIndex
    {
        get => Model is TextualControl t ? (int)t.Style.Align : 0;
        set => EditAll(nameof(AlignIndex), m =>
        {
            if (m is TextualControl t && value >= 0) t.Style.Align = (TextAlign)value;
        });
    }

    /// <summary>
    /// Changes only this control through Edit. Blank text clears the format to null; other text is
    /// stored as typed, without trimming.
    /// </summary>
    public string FormatText
    {
        get => Model is TextualControl t ? t.Style.Format ?? string.Empty : string.Empty;
        set => Edit(nameof(FormatText), () =>
        {
            if (Model is TextualControl t) t.Style.Format = string.IsNullOrWhiteSpace(value) ? null : value;
        });
    }

    /// <summary>Campos/fórmulas del árbol que el control puede enlazar.</summary>
    public IReadOnlyList<BindingOption> BindingOptions => _owner.BindingOptions;

    /// <summary>Campo o fórmula enlazada actualmente.</summary>
    public BindingOption? SelectedBinding => MainWindowViewModel.BindingOf(Model);

    /// <summary>Aplica el combo en un momento donde el despachador acepte actualizar paneles.</summary>
    public void ApplyBinding(BindingOption? value)
    {
        // Ignores a null choice, a control that is no longer current, or a binding it already has.
        // The bind is posted to the UI dispatcher instead of run now, as the summary above says.
        if (value is null || !IsCurrent || MainWindowViewModel.BindingOf(Model) == value) return;
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Checked again because the selection or the band's controls may change before the
            // posted action runs.
            if (IsCurrent) _owner.Bind(this, value);
        });
    }

    /// <summary>
    /// True only while this view model is still in its band and is the owner's selected control.
    /// </summary>
    private bool IsCurrent => Band.Controls.Contains(this) && ReferenceEquals(_owner.Selected, this);

    public string VisibleFormulaText
    {
        get => Model.VisibleFormula ?? string.Empty;
        // Only this control's visibility formula changes, through Edit; blank text clears it to
        // null and other text is stored trimmed.
        set => Edit(nameof(VisibleFormulaText), () =>
            Model.VisibleFormula = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string FontFamilyText
    {
        get => Model is TextualControl t ? t.Style.FontFamily : string.Empty;
        set
        {
            // Blank font names are ignored, so the family cannot be cleared; other names,
            // including ones not in CommonFonts, are stored trimmed.
            if (string.IsNullOrWhiteSpace(value)) return;
            EditAll(nameof(FontFamilyText), m =>
            {
                if (m is TextualControl t) t.Style.FontFamily = value.Trim();
            });
        }
    }

    /// <summary>Familias más comunes (el combo acepta además cualquiera escrita a mano).</summary>
    public static IReadOnlyList<string> CommonFonts { get; } =
        ["Arial", "Calibri", "Tahoma", "Verdana", "Segoe UI", "Times New Roman", "Georgia", "Courier New", "Consolas"];

    public bool Italic
    {
        get => Model is TextualControl { Style.Italic: true };
        set => EditAll(nameof(Italic), m => { if (m is TextualControl t) t.Style.Italic = value; });
    }

    public bool Underline
    {
        get => Model is TextualControl { Style.Underline: true };
        set => EditAll(nameof(Underline), m => { if (m is TextualControl t) t.Style.Underline = value; });
    }

    public string ColorText
    {
        get => Model is TextualControl t ? t.Style.Color : string.Empty;
        set
        {
            // The text color is required: TryColor's "empty" result (true with null) is rejected
            // here, while BackgroundText below accepts it to clear the background.
            if (!TryColor(value, out var hex) || hex is null) return;
            EditAll(nameof(ColorText), m =>
            {
                if (m is TextualControl t) t.Style.Color = hex;
            });
        }
    }

    public string BackgroundText
    {
        get => Model is TextualControl t ? t.Style.Background ?? string.Empty : string.Empty;
        set
        {
            // An empty entry stores null, which removes the background.
            if (!TryColor(value, out var hex)) return;
            EditAll(nameof(BackgroundText), m =>
            {
                if (m is TextualControl t) t.Style.Background = hex;
            });
        }
    }

    /// <summary>
    /// One stroke color box that maps to the line color, the border color of boxes, shapes and
    /// combs, or the barcode color.
    /// </summary>
    public string StrokeColorText
    {
        get => Model switch
        {
            LineControl l => l.Color,
            BoxControl b => b.BorderColor,
            ShapeControl s => s.BorderColor,
            CharacterCombControl comb => comb.BorderColor,
            BarcodeControl bc => bc.Color,
            _ => string.Empty,
        };
        set
        {
            // Like the text color, the stroke color cannot be cleared: empty input is ignored.
            if (!TryColor(value, out var hex) || hex is null) return;
            EditAll(nameof(StrokeColorText), m =>
            {
                switch (m)
                {
                    case LineControl l: l.Color = hex; break;
                    case BoxControl b: b.BorderColor = hex; break;
                    case ShapeControl s: s.BorderColor = hex; break;
                    case CharacterCombControl comb: comb.BorderColor = hex; break;
                    case BarcodeControl bc: bc.Color = hex; break;
                }
            });
        }
    }

    public string StrokeWidthText
    {
        get => Model switch
        {
            LineControl l => DesignScale.Format(l.StrokeWidthMm),
            BoxControl b => DesignScale.Format(b.BorderWidthMm),
            ShapeControl s => DesignScale.Format(s.BorderWidthMm),
            CharacterCombControl comb => DesignScale.Format(comb.BorderWidthMm),
            _ => string.Empty,
        };
        set
        {
            if (!DesignScale.TryParse(value, out var v)) return;
            // Clamped to 0..10 once, before the lambda, so every target receives the same width.
            // Barcodes have no width case and are left unchanged.
            v = Math.Clamp(v, 0, 10);
            EditAll(nameof(StrokeWidthText), m =>
            {
                switch (m)
                {
                    case LineControl l: l.StrokeWidthMm = v; break;
                    case BoxControl b: b.BorderWidthMm = v; break;
                    case ShapeControl s: s.BorderWidthMm = v; break;
                    case CharacterCombControl comb: comb.BorderWidthMm = v; break;
                }
            });
        }
    }

    public string FillText
    {
        get => Model switch
        {
            BoxControl b => b.FillColor ?? string.Empty,
            ShapeControl s => s.FillColor ?? string.Empty,
            _ => string.Empty,
        };
        set
        {
            // An empty entry clears the fill to null for boxes and shapes; invalid colors are
            // ignored.
            if (!TryColor(value, out var hex)) return;
            EditAll(nameof(FillText), m =>
            {
                switch (m)
                {
                    case BoxControl b: b.FillColor = hex; break;
                    case ShapeControl s: s.FillColor = hex; break;
                }
            });
        }
    }

    public string CornerRadiusText
    {
        get => Model is BoxControl b ? DesignScale.Format(b.CornerRadiusMm) : string.Empty;
        set
        {
            if (!DesignScale.TryParse(value, out var v)) return;
            EditAll(nameof(CornerRadiusText), m =>
            {
                // Corner radius applies only to boxes and is clamped to 0..50.
                if (m is BoxControl b) b.CornerRadiusMm = Math.Clamp(v, 0, 50);
            });
        }
    }

    /// <summary>Acepta vacío (sin relleno) o #RGB/#RRGGBB/#AARRGGBB.</summary>
    private static bool TryColor(string? text, out string? hex)
    {
        // Empty or null input counts as valid and yields a null hex, which callers treat as
        // "clear" or reject as they need.
        hex = null;
        var s = (text ?? string.Empty).Trim();
        if (s.Length == 0) return true;
        // The '#' is optional: "1e90ff" is handled as "#1e90ff".
        if (!s.StartsWith('#')) s = "#" + s;
        // Must parse as an Avalonia color and have 4, 7 or 9 characters including '#'. Inputs that
        // parse but have other lengths are rejected.
        if (Avalonia.Media.Color.TryParse(s, out _) && s.Length is 4 or 7 or 9)
        {
            // Stored in upper case, so "#1e90ff" becomes "#1E90FF".
            hex = s.ToUpperInvariant();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Selecting is done by the owner, which tracks the current control.
    /// </summary>
    [RelayCommand]
    private void Select() => _owner.SelectControl(this);

    /// <summary>
    /// Text that does not parse opens no edit. Otherwise the value from DesignScale.TryParseLength
    /// is applied to this control only, through Edit.
    /// </summary>
    private void EditLength(string property, string? text, Action<double> apply)
    {
        if (!DesignScale.TryParseLength(text, out var mm)) return;
        Edit(property, () => apply(mm));
    }

    public string UnitSymbol => DesignScale.UnitSymbol;

    /// <summary>Relee todo en cambio de unidad de medida.</summary>
    public void RefreshAll()
    {
        // Raises the unit-based properties first, then a broad set of content, style and shape
        // properties, and finally the canvas properties. EditAll calls this for the other selected
        // controls after changing them. Properties not listed here, such as the table, map and
        // chart ones, are not raised.
        RefreshUnit();
        OnPropertyChanged(nameof(ContentText));
        OnPropertyChanged(nameof(FontSizeText));
        OnPropertyChanged(nameof(FontFamilyText));
        OnPropertyChanged(nameof(Bold));
        OnPropertyChanged(nameof(Italic));
        OnPropertyChanged(nameof(Underline));
        OnPropertyChanged(nameof(ColorText));
        OnPropertyChanged(nameof(BackgroundText));
        OnPropertyChanged(nameof(AlignIndex));
        OnPropertyChanged(nameof(CanGrow));
        OnPropertyChanged(nameof(CanShrink));
        OnPropertyChanged(nameof(StrokeColorText));
        OnPropertyChanged(nameof(StrokeWidthText));
        OnPropertyChanged(nameof(FillText));
        OnPropertyChanged(nameof(CornerRadiusText));
        OnPropertyChanged(nameof(ExpressionText));
        OnPropertyChanged(nameof(SelectedBinding));
        OnPropertyChanged(nameof(SymbologyIndex));
        OnPropertyChanged(nameof(ShowBarcodeText));
        OnPropertyChanged(nameof(CheckedFixed));
        OnPropertyChanged(nameof(CellWidthText));
        OnPropertyChanged(nameof(ShapeKindIndex));
        OnPropertyChanged(nameof(ImageModeIndex));
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(KindText));
        RefreshVisual();
    }

    /// <summary>
    /// Raises every property whose text depends on the designer's length unit, so changing the unit
    /// redisplays the same millimetre values in the new unit.
    /// </summary>
    public void RefreshUnit()
    {
        OnPropertyChanged(nameof(UnitSymbol));
        OnPropertyChanged(nameof(XText));
        OnPropertyChanged(nameof(YText));
        OnPropertyChanged(nameof(WidthText));
        OnPropertyChanged(nameof(HeightText));
        OnPropertyChanged(nameof(EndYText));
        OnPropertyChanged(nameof(IndentLeftText));
        OnPropertyChanged(nameof(IndentRightText));
        OnPropertyChanged(nameof(FirstLineIndentText));
        OnPropertyChanged(nameof(CellWidthMmText));
        OnPropertyChanged(nameof(RowHeaderWidthText));
    }

    /// <summary>
    /// Clona el control por serialización, aplica el cambio sobre el clon y compara
    /// los JSON resultantes. define si editar tendría efecto real.
    /// No depende de campos concretos: cualquier propiedad nueva queda cubierta.
    /// </summary>
    private static bool WouldChange(ReportControl model, Action<ReportControl> apply)
    {
        // The same serializer options are used for all three steps, so before and after are
        // comparable text.
        var options = OrptSerializer.Options;
        var before = JsonSerializer.Serialize(model, typeof(ReportControl), options);
        // If the round trip does not yield a control, the change is assumed to have an effect.
        // Otherwise the change runs on the clone and the two JSON texts are compared. Every apply
        // passed to EditAll must therefore touch only its argument, since it also runs on these
        // clones.
        if (JsonSerializer.Deserialize(before, typeof(ReportControl), options) is not ReportControl clone) return true;
        apply(clone);
        var after = JsonSerializer.Serialize(clone, typeof(ReportControl), options);
        return after != before;
    }

    /// <summary>
    /// Aplica un cambio a todos los controles seleccionados (lista extendida con
    /// Ctrl + clic). Si el cambio no alteraría ninguno de ellos, no se edita nada.
    /// </summary>
    private void EditAll(string property, Action<ReportControl> apply)
    {
        // The owner decides which controls are edited together; the Any check skips the whole edit
        // when the change would alter none of them. Once one would change, the change is applied
        // to every target, including ones it leaves as they were.
        var targets = _owner.EditTargets(this);
        if (!targets.Any(t => WouldChange(t.Model, apply))) return;
        // The edit key joins the property name with the hash codes of all target models, so the
        // same property on a different selection gives a different key.
        _owner.BeginEdit("all:" + property + ":" + string.Join(',', targets.Select(t => t.Model.GetHashCode())));
        foreach (var target in targets)
        {
            apply(target.Model);
            _owner.EnsureBandFits(target.Band, target.Model);
            // This control gets only the canvas refresh; every other target gets RefreshAll.
            if (ReferenceEquals(target, this)) target.RefreshVisual();
            else target.RefreshAll();
        }
        // Marked dirty once, after all targets have been changed and fitted.
        _owner.MarkDirty();
    }

    private void Edit(string property, Action apply)
    {
        // Unlike EditAll, this has no WouldChange check: the edit is opened and the document
        // marked dirty even when the value does not change. The key is this model's hash code plus
        // the property name.
        _owner.BeginEdit($"{Model.GetHashCode()}:{property}");
        apply();
        _owner.MarkDirty();
        _owner.EnsureBandFits(Band, Model);
        RefreshVisual();
    }

    /// <summary>
    /// Raises the computed properties the canvas draws from the model, then asks the owner to
    /// update the ruler marks.
    /// </summary>
    public void RefreshVisual()
    {
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(WidthPx));
        OnPropertyChanged(nameof(HeightPx));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(FontSizePx));
        OnPropertyChanged(nameof(IsBoldText));
        OnPropertyChanged(nameof(Tip));
        OnPropertyChanged(nameof(PdfInfoText));
        OnPropertyChanged(nameof(SubreportInfo));
        _owner.UpdateRulerMarks();
    }
}
