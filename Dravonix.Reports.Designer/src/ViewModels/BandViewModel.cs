/*
 * Wraps one report Band for the designer, exposing its settings as bindable properties and its
 * controls as ControlViewModel children built once in the constructor. Getters read the Band
 * directly. Most setters go through SetPaging, which ignores writes equal to the current value,
 * calls the owner's BeginEdit with a per-property key, changes the model, raises notifications and
 * calls MarkDirty. Text editors normalise input first: blank text becomes null, numbers are
 * clamped or rejected. Display values such as the title with its section letter, the hint, the
 * colour and the pixel height come from the band kind and the owner's Document.Bands list.
 */
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class BandViewModel : ObservableObject
{
    /// <summary>
    /// Gives access to the document, edit tracking and the band-level actions (insert, delete,
    /// select) that this view model forwards to.
    /// </summary>
    private readonly MainWindowViewModel _owner;

    /// <summary>
    /// One ControlViewModel per control in Model.Controls, in the same order, created in the
    /// constructor. Later changes to Model.Controls are not mirrored here by this class.
    /// </summary>
    public ObservableCollection<ControlViewModel> Controls { get; } = new();

    /// <summary>
    /// The generated IsCollapsed property also raises a change for ChevronText, so the arrow glyph
    /// follows the collapse state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChevronText))]
    private bool _isCollapsed;

    /// <summary>Inicio (mm) de la franja marcada en la sección. Negativo = sin marca.</summary>
    [ObservableProperty] private double _markStartMm = -1;

    /// <summary>Alto (mm) de esa franja.</summary>
    [ObservableProperty] private double _markLengthMm;

    /// <summary>
    /// The generated IsSelected property is only stored here. SelectBand on the owner is what the
    /// Select command calls.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// The width arrives in millimetres and is kept both as given and converted to pixels with
    /// DesignScale.PxPerMm. Each child control receives the owner and this band as its parent.
    /// </summary>
    public BandViewModel(MainWindowViewModel owner, Band band, double contentWidthMm)
    {
        _owner = owner;
        Model = band;
        ContentWidthMm = contentWidthMm;
        ContentWidth = contentWidthMm * DesignScale.PxPerMm;
        foreach (var ctrl in band.Controls)
        {
            Controls.Add(new ControlViewModel(owner, this, ctrl));
        }
    }

    public Band Model { get; }

    public MainWindowViewModel Owner => _owner;

    public double ContentWidth { get; }

    public double ContentWidthMm { get; }

    /// <summary>
    /// Like the other [RelayCommand] methods, this produces a generated ToggleCollapsedCommand
    /// property for binding.
    /// </summary>
    [RelayCommand]
    private void ToggleCollapsed() => IsCollapsed = !IsCollapsed;

    /// <summary>Texto de ayuda de la franja: cuándo se imprime y sus condiciones de salto.</summary>
    public string HintText
    {
        get
        {
            // The hint is the kind's description plus the paging tags. For example, a Detail band
            // with NewPageAfterRecords 10 shows the detail text followed by a "⤓"-marked "10 por
            // página" tag.
            return BaseHint + PagingHint;
        }
    }

    /// <summary>Condiciones de salto o repetición que el motor aplica al renderizar.</summary>
    private string PagingHint
    {
        get
        {
            // A flag counts as active either when its boolean is set or when its formula has
            // non-blank text, so a formula alone is enough to add the tag.
            var tags = new System.Collections.Generic.List<string>();
            if (Model.NewPageBefore || !string.IsNullOrWhiteSpace(Model.NewPageBeforeFormula)) tags.Add("salto antes");
            if (Model.NewPageAfter || !string.IsNullOrWhiteSpace(Model.NewPageAfterFormula)) tags.Add(L.T("salto después"));
            if (Model.NewPageAfterRecords > 0) tags.Add(L.F("{0} por página", Model.NewPageAfterRecords));
            if (Model.ResetPageNumberAfter || !string.IsNullOrWhiteSpace(Model.ResetPageNumberAfterFormula)) tags.Add(L.T("reinicia nº de página"));
            if (Model.PrintAtBottomOfPage) tags.Add(L.T("al pie de la página"));
            if (Model.KeepGroupTogether) tags.Add("grupo junto");
            if (Model.RepeatGroupHeader) tags.Add(L.T("se repite en cada página"));
            // With no tags the suffix is empty. Otherwise it starts with two spaces and the tags
            // are joined with " · ".
            return tags.Count == 0 ? string.Empty : "  ⤓ " + string.Join(" · ", tags);
        }
    }

    private string BaseHint
    {
        get
        {
            // Group headers name their GroupBy field when one is set. Kinds not listed produce no
            // text.
            return Model.Kind switch
            {
                BandKind.ReportHeader => L.T("[una vez, al inicio del reporte]"),
                BandKind.ReportFooter => L.T("[una vez, al final del reporte]"),
                BandKind.PageHeader or BandKind.PageFooter => L.T("[una por página]"),
                BandKind.GroupHeader => string.IsNullOrWhiteSpace(Model.GroupBy)
                    ? L.T("[al iniciar cada grupo]")
                    : L.F("[por {0}]", Model.GroupBy!),
                BandKind.GroupFooter => L.T("[al cerrar cada grupo]"),
                BandKind.Detail => L.T("[una por registro]"),
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// Bands are coloured in pairs (report, page, group). Detail and any other kind fall to the
    /// last case. KindBrush parses this string on every read.
    /// </summary>
    public string KindColor => Model.Kind switch
    {
        BandKind.ReportHeader or BandKind.ReportFooter => "#7A4BD6",
        BandKind.PageHeader or BandKind.PageFooter => "#2F6FED",
        BandKind.GroupHeader or BandKind.GroupFooter => "#F28C28",
        _ => "#1F9D57",
    };

    public IBrush KindBrush => new SolidColorBrush(Avalonia.Media.Color.Parse(KindColor));

    public string ChevronText => IsCollapsed ? "►" : "▼";

    /// <summary>
    /// The pixel height has a floor of 12, so even a tiny band stays visible and clickable on the
    /// canvas.
    /// </summary>
    public double HeightPx => System.Math.Max(12, Model.HeightMm * DesignScale.PxPerMm);

    public MeasureUnit Unit => DesignScale.Unit;

    public string UnitSymbol => DesignScale.UnitSymbol;

    /// <summary>
    /// Example: when a report has two Detail sections, the second one's title gets " b" appended to
    /// the Detail label. A lone section gets no suffix.
    /// </summary>
    public string Title => BaseTitle + SectionSuffix;

    /// <summary>Secciones hermanas: mismo tipo (y mismo grupo, tratándose de encabezados /
    /// pies de grupo), en el orden en que el motor las ejecuta.</summary>
    private System.Collections.Generic.List<Dravonix.Reports.Core.Band> Siblings =>
        _owner.Document.Bands
            .Where(b => b.Kind == Model.Kind
                && (Model.Kind is not (BandKind.GroupHeader or BandKind.GroupFooter) || b.GroupLevel == Model.GroupLevel))
            .ToList();

    /// <summary>" a", " b"… — se añade solo cuando hay más de una sección.</summary>
    private string SectionSuffix
    {
        get
        {
            // Siblings is rebuilt from Document.Bands on every read, so the letter reflects the
            // current order of bands in the document.
            var siblings = Siblings;
            int index = siblings.IndexOf(Model);
            // Letters only cover the first 26 positions ('a' to 'z'). A band not found in the
            // list, or beyond 'z', gets no suffix.
            return siblings.Count > 1 && index >= 0 && index < 26
                ? " " + (char)('a' + index)
                : string.Empty;
        }
    }

    /// <summary>No se borra la última sección del tipo.</summary>
    public bool CanDeleteSection => Siblings.Count > 1;

    /// <summary>
    /// These three commands only forward to the owner, which carries out the structural change on
    /// the document.
    /// </summary>
    [RelayCommand] private void InsertSectionBelow() => _owner.InsertSectionBelow(this);
    [RelayCommand] private void DeleteSection() => _owner.DeleteSection(this);
    [RelayCommand] private void DeleteGroup() => _owner.DeleteGroup(this);

    /// <summary>
    /// Group titles include the GroupLevel number. An unknown kind falls back to the band's Name.
    /// </summary>
    private string BaseTitle => Model.Kind switch
    {
        BandKind.ReportHeader => L.T("Encabezado del reporte"),
        BandKind.ReportFooter => L.T("Pie del reporte"),
        BandKind.PageHeader => L.T("Encabezado de página"),
        BandKind.PageFooter => L.T("Pie de página"),
        BandKind.GroupHeader => L.F("Encabezado de grupo {0}", Model.GroupLevel),
        BandKind.GroupFooter => L.F("Pie de grupo {0}", Model.GroupLevel),
        BandKind.Detail => L.T("Detalle"),
        _ => Model.Name,
    };

    public string HeightText
    {
        // The height is shown in the current design unit, not necessarily millimetres.
        get => DesignScale.FormatLength(Model.HeightMm);
        set
        {
            // The setter ignores unparseable text, heights under 1 mm and changes of 0.001 mm or
            // less. In those cases no notification is raised.
            if (DesignScale.TryParseLength(value, out var mm) && mm >= 1 && System.Math.Abs(mm - Model.HeightMm) > 0.001)
            {
                // BeginEdit runs before the model changes and is keyed by the band's Name, so the
                // height edit is recorded against this band.
                _owner.BeginEdit("band-height:" + Model.Name);
                Model.HeightMm = mm;
                OnPropertyChanged(nameof(HeightText));
                // HeightPx is derived from HeightMm, so it must be notified as well or the canvas
                // would keep the old height.
                OnPropertyChanged(nameof(HeightPx));
                _owner.MarkDirty();
            }
        }
    }

    [RelayCommand]
    private void Select() => _owner.SelectBand(this);

    public bool IsBodyBand => Model.Kind is not (BandKind.PageHeader or BandKind.PageFooter);

    public bool IsDetail => Model.Kind == BandKind.Detail;

    public bool IsPageBand => Model.Kind is BandKind.PageHeader or BandKind.PageFooter;

    /// <summary>En qué página se imprime la cabecera/pie de página.</summary>
    public int PrintOnIndex
    {
        // The enum value is exposed as an integer index for a selector.
        get => (int)Model.PrintOn;
        set
        {
            // Out-of-range indices are clamped into 0–2 before the cast. For example, 5 becomes 2
            // and -1 becomes 0.
            var mode = (PagePrintOn)System.Math.Clamp(value, 0, 2);
            SetPaging(Model.PrintOn, mode, () => Model.PrintOn = mode);
        }
    }

    public bool IsGroupHeader => Model.Kind == BandKind.GroupHeader;

    public bool IsGroupBand => Model.Kind is BandKind.GroupHeader or BandKind.GroupFooter;

    /// <summary>
    /// Only Detail, GroupFooter and ReportFooter bands allow the print-at-bottom option.
    /// </summary>
    public bool CanPrintAtBottom => Model.Kind is BandKind.Detail or BandKind.GroupFooter or BandKind.ReportFooter;

    /// <summary>Ciclo de una condición de salto o de página: rehace el texto del
    /// escenario, repinta los badges del banner y marca el documento.</summary>
    private void SetPaging<T>(T current, T value, System.Action apply,
        [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        // The default equality comparer is used, so for formula strings null equals null. Example:
        // typing "   " into an empty formula box normalises to null and returns here with no edit
        // recorded.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, value)) return;
        // The CallerMemberName argument is the name of the calling property (for example
        // "NewPageBefore"). It is used both in the edit key and in the change notification below.
        _owner.BeginEdit("band-" + property + ":" + Model.Name);
        apply();
        OnPropertyChanged(property);
        // HintText is refreshed after every change, even for properties that do not appear in the
        // hint, because it depends on several of them.
        OnPropertyChanged(nameof(HintText));
        _owner.MarkDirty();
    }

    /// <summary>
    /// Blank formula text is stored as null, and other text is trimmed. The getters turn null back
    /// into an empty string for the editor.
    /// </summary>
    private static string? Formula(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public bool NewPageBefore
    {
        get => Model.NewPageBefore;
        set => SetPaging(Model.NewPageBefore, value, () => Model.NewPageBefore = value);
    }

    public string NewPageBeforeFormula
    {
        get => Model.NewPageBeforeFormula ?? string.Empty;
        // Formula(value) is computed twice, once for the comparison and once inside the apply
        // action. Both calls yield the same result.
        set => SetPaging(Model.NewPageBeforeFormula, Formula(value), () => Model.NewPageBeforeFormula = Formula(value));
    }

    public bool NewPageAfter
    {
        get => Model.NewPageAfter;
        set => SetPaging(Model.NewPageAfter, value, () => Model.NewPageAfter = value);
    }

    public string NewPageAfterFormula
    {
        get => Model.NewPageAfterFormula ?? string.Empty;
        set => SetPaging(Model.NewPageAfterFormula, Formula(value), () => Model.NewPageAfterFormula = Formula(value));
    }

    public bool ResetPageNumberAfter
    {
        get => Model.ResetPageNumberAfter;
        set => SetPaging(Model.ResetPageNumberAfter, value, () => Model.ResetPageNumberAfter = value);
    }

    public string ResetPageNumberAfterFormula
    {
        get => Model.ResetPageNumberAfterFormula ?? string.Empty;
        set => SetPaging(Model.ResetPageNumberAfterFormula, Formula(value),
            () => Model.ResetPageNumberAfterFormula = Formula(value));
    }

    public bool PrintAtBottomOfPage
    {
        get => Model.PrintAtBottomOfPage;
        set => SetPaging(Model.PrintAtBottomOfPage, value, () => Model.PrintAtBottomOfPage = value);
    }

    public string NewPageAfterRecordsText
    {
        // A zero or negative count is shown as an empty box rather than "0".
        get => Model.NewPageAfterRecords <= 0
            ? string.Empty
            : Model.NewPageAfterRecords.ToString(System.Globalization.CultureInfo.CurrentCulture);
        set
        {
            // Unparseable, zero or negative input is stored as 0, which the getter then shows as
            // empty. Example: "-3" is stored as 0.
            var n = int.TryParse(value?.Trim(), out var v) && v > 0 ? v : 0;
            SetPaging(Model.NewPageAfterRecords, n, () => Model.NewPageAfterRecords = n);
        }
    }

    public bool CanGrow
    {
        get => Model.CanGrow;
        set => SetPaging(Model.CanGrow, value, () => Model.CanGrow = value);
    }

    public bool CanShrink
    {
        get => Model.CanShrink;
        set => SetPaging(Model.CanShrink, value, () => Model.CanShrink = value);
    }

    public bool SuppressIfEmpty
    {
        get => Model.SuppressIfEmpty;
        set => SetPaging(Model.SuppressIfEmpty, value, () => Model.SuppressIfEmpty = value);
    }

    public string SuppressFormula
    {
        get => Model.SuppressFormula ?? string.Empty;
        set => SetPaging(Model.SuppressFormula, Formula(value), () => Model.SuppressFormula = Formula(value));
    }

    public bool KeepGroupTogether
    {
        get => Model.KeepGroupTogether;
        set => SetPaging(Model.KeepGroupTogether, value, () => Model.KeepGroupTogether = value);
    }

    public bool RepeatGroupHeader
    {
        get => Model.RepeatGroupHeader;
        set => SetPaging(Model.RepeatGroupHeader, value, () => Model.RepeatGroupHeader = value);
    }

    public string GroupByText
    {
        get => Model.GroupBy ?? string.Empty;
        set
        {
            // Unlike the formula setters, GroupBy stores an empty string instead of null. The
            // comparison also treats a null GroupBy as empty, so clearing an already-null field
            // records nothing.
            var v = Formula(value) ?? string.Empty;
            SetPaging(Model.GroupBy ?? string.Empty, v, () => Model.GroupBy = v);
        }
    }

    public int GroupOrderIndex
    {
        get => (int)Model.GroupOrder;
        set
        {
            // The group order index is clamped to 0–2 before the cast.
            var order = (GroupOrder)System.Math.Clamp(value, 0, 2);
            SetPaging(Model.GroupOrder, order, () => Model.GroupOrder = order);
        }
    }

    public int DateGroupingIndex
    {
        get => (int)Model.DateGrouping;
        set
        {
            // The date grouping index is clamped to 0–7 before the cast.
            var grouping = (DateGrouping)System.Math.Clamp(value, 0, 7);
            SetPaging(Model.DateGrouping, grouping, () => Model.DateGrouping = grouping);
        }
    }

    /// <summary>
    /// Same normalisation as Formula: blank text becomes null, other text is trimmed.
    /// </summary>
    private static string? Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public string BackgroundColorText
    {
        get => Model.BackgroundColor ?? string.Empty;
        set
        {
            SetPaging(Model.BackgroundColor, Clean(value),
                () => Model.BackgroundColor = Clean(value));
        }
    }

    public string BackgroundFormulaText
    {
        get => Model.BackgroundFormula ?? string.Empty;
        set
        {
            SetPaging(Model.BackgroundFormula, Clean(value),
                () => Model.BackgroundFormula = Clean(value));
        }
    }

    public bool Underlay
    {
        get => Model.Underlay;
        set => SetPaging(Model.Underlay, value, () => Model.Underlay = value);
    }

    public bool HideForDrillDown
    {
        get => Model.HideForDrillDown;
        set => SetPaging(Model.HideForDrillDown, value, () => Model.HideForDrillDown = value);
    }

    /// <summary>Columnas de cuerpo: 1 es una banda normal; más reparte los
    /// registros en renglones de este número de casillas con el mismo formato.</summary>
    public string ColumnsText
    {
        get => Model.Columns.ToString(System.Globalization.CultureInfo.CurrentCulture);
        set
        {
            // Non-numeric text becomes 1, and numbers are clamped into 1–20. Examples: "0" is
            // stored as 1, "35" as 20, "abc" as 1.
            var n = int.TryParse(value?.Trim(), out var v) ? System.Math.Clamp(v, 1, 20) : 1;
            SetPaging(Model.Columns, n, () => Model.Columns = n);
        }
    }

    public string ColumnGapText
    {
        get => DesignScale.FormatLength(Model.ColumnGapMm);
        set
        {
            // Negative or unparseable gaps are ignored, leaving the model unchanged. Zero is
            // allowed.
            if (DesignScale.TryParseLength(value, out var mm) && mm >= 0)
            {
                SetPaging(Model.ColumnGapMm, mm, () => Model.ColumnGapMm = mm);
            }
        }
    }

    /// <summary>Campo de padre: el registro indenta según su profundidad en el árbol.</summary>
    public string HierarchyParentText
    {
        get => Model.HierarchyParentField ?? string.Empty;
        set
        {
            SetPaging(Model.HierarchyParentField, Clean(value),
                () => Model.HierarchyParentField = Clean(value));
        }
    }

    public string HierarchyIndentText
    {
        get => DesignScale.FormatLength(Model.HierarchyIndentMm);
        set
        {
            // Negative or unparseable indents are ignored in the same way. A zero indent is
            // accepted.
            if (DesignScale.TryParseLength(value, out var mm) && mm >= 0)
            {
                SetPaging(Model.HierarchyIndentMm, mm, () => Model.HierarchyIndentMm = mm);
            }
        }
    }

    /// <summary>Fórmula del nombre del grupo; vacío deriva uno del valor del campo.</summary>
    public string GroupNameFormulaText
    {
        get => Model.GroupNameFormula ?? string.Empty;
        set
        {
            SetPaging(Model.GroupNameFormula, Clean(value),
                () => Model.GroupNameFormula = Clean(value));
        }
    }

    /// <summary>Orden de los grupos o Top N.</summary>
    public int GroupSortIndex
    {
        get => (int)Model.GroupSort;
        set
        {
            // The sort mode index is clamped to 0–4 before the cast.
            var mode = (GroupSortMode)System.Math.Clamp(value, 0, 4);
            SetPaging(Model.GroupSort, mode, () =>
            {
                Model.GroupSort = mode;
                // Choosing any sort mode other than None while the sort formula is blank fills it
                // with "Count()". This happens inside the same edit as the mode change.
                if (mode != GroupSortMode.None && string.IsNullOrWhiteSpace(Model.GroupSortFormula))
                    Model.GroupSortFormula = "Count()";
            });
            // These notifications are raised even when SetPaging skipped an unchanged value. They
            // keep the visibility of the sort editors and the possibly defaulted formula text in
            // step with the mode.
            OnPropertyChanged(nameof(HasGroupSort));
            OnPropertyChanged(nameof(HasTopN));
            OnPropertyChanged(nameof(GroupSortFormulaText));
        }
    }

    public bool HasGroupSort => Model.GroupSort != GroupSortMode.None;
    public bool HasTopN => Model.GroupSort is GroupSortMode.TopN or GroupSortMode.BottomN;

    public string GroupSortFormulaText
    {
        get => Model.GroupSortFormula ?? string.Empty;
        set => SetPaging(Model.GroupSortFormula, Clean(value),
            () => Model.GroupSortFormula = Clean(value));
    }

    public string TopNText
    {
        get => Model.TopN.ToString(System.Globalization.CultureInfo.CurrentCulture);
        set
        {
            // Counts below 1 and unparseable text are ignored, leaving TopN unchanged.
            if (int.TryParse(value?.Trim(), out var n) && n >= 1)
            {
                SetPaging(Model.TopN, n, () => Model.TopN = n);
            }
        }
    }

    public bool IncludeOthers
    {
        get => Model.IncludeOthers;
        set => SetPaging(Model.IncludeOthers, value, () => Model.IncludeOthers = value);
    }

    public string OthersNameText
    {
        get => Model.OthersName;
        set
        {
            // A blank name falls back to the fixed default "Otros" instead of being stored empty.
            var name = string.IsNullOrWhiteSpace(value) ? "Otros" : value.Trim();
            SetPaging(Model.OthersName, name, () => Model.OthersName = name);
        }
    }

    /// <summary>Salto y renumeración al final del grupo — con eso cada grupo arranca en página 1.</summary>
    [RelayCommand]
    private void OneGroupPerPage()
    {
        // Each assignment goes through its own setter, so this produces two separate SetPaging
        // cycles with two BeginEdit calls, and a value already true is skipped.
        NewPageAfter = true;
        ResetPageNumberAfter = true;
    }

    /// <summary>Alto mínimo de la franja: lo bastante para no tapar sus controles. Lo usa el
    /// redimensionado manual (<c>ReportDesignerView</c>).</summary>
    public double MinHeightMm
    {
        get
        {
            // A band with no controls has a minimum height of 2.
            if (Model.Controls.Count == 0) return 2;
            // Otherwise the minimum is the lowest control bottom, with control heights taken as at
            // least 0.3, and never less than 2. Example: a control at Y 5 with Height 0 gives 5.3.
            return System.Math.Max(2, Model.Controls.Max(c => c.Y + System.Math.Max(c.Height, 0.3)));
        }
    }

    /// <summary>Fija el alto de la sección (clampado a su mínimo) y refresca sus métricas
    /// derivadas.</summary>
    public void ResizeTo(double heightMm)
    {
        // The height is raised to the minimum first and then rounded to two decimals. Example:
        // 15.678 becomes 15.68, while 1.5 with a minimum of 2 becomes 2.
        var mm = System.Math.Round(System.Math.Max(MinHeightMm, heightMm), 2);
        // Changes of 0.001 or less are skipped. Unlike the HeightText setter, this path does not
        // call BeginEdit or MarkDirty; it only updates the model and the height notifications.
        if (System.Math.Abs(mm - Model.HeightMm) <= 0.001) return;
        Model.HeightMm = mm;
        RefreshHeight();
    }

    /// <summary>Recalcula las métricas derivadas de la altura para que el ruler y los
    /// controles de detalle sigan al modelo tras una operación masiva (auto-fit).</summary>
    public void RefreshHeight()
    {
        // Only notifications are raised here, so callers must have already written Model.HeightMm.
        OnPropertyChanged(nameof(HeightPx));
        OnPropertyChanged(nameof(HeightText));
    }

    /// <summary>Regenera todas las cadenas derivadas de la unidad (rejilla de cada sección y
    /// editores de cada control) cuando el usuario la cambia.</summary>
    public void RefreshUnit()
    {
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(UnitSymbol));
        // The texts notified here are the ones formatted through DesignScale, so they must be
        // reformatted when the unit changes. Each child control then refreshes its own
        // unit-dependent texts.
        OnPropertyChanged(nameof(HeightText));
        OnPropertyChanged(nameof(ColumnGapText));
        OnPropertyChanged(nameof(HierarchyIndentText));
        foreach (var control in Controls) control.RefreshUnit();
    }
}
