/*
 * Edits a page setup for a dialog. The constructor copies a PageSettings into private millimetre
 * fields, and the text properties convert those values to and from the chosen unit for display and
 * editing. Accept validates the values and raises CloseRequested with a new PageSettings, while
 * Cancel raises it with null. Choosing a preset paper overwrites the size and margins from
 * PageSettings.For. Changing the unit only re-raises the text notifications. ParameterChoice is a
 * checkable option that reports each change of its check state to its owning ParameterInput.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class PageSetupViewModel : ObservableObject
{
    /// <summary>
    /// The order must match PaperNames entry by entry, because PaperIndex indexes both lists.
    /// </summary>
    private static readonly PaperKind[] PaperOrder =
    [
        PaperKind.Letter, PaperKind.Legal, PaperKind.A4, PaperKind.HalfLetter,
        PaperKind.Ticket80, PaperKind.Ticket58, PaperKind.Custom
    ];

    /// <summary>
    /// Size and margins are always stored in millimetres, whatever unit is selected; only the text
    /// properties convert them.
    /// </summary>
    private double _widthMm;
    private double _heightMm;
    private double _left;
    private double _top;
    private double _right;
    private double _bottom;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsCustom))] private int _paperIndex;
    [ObservableProperty] private int _unitIndex;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsPortrait))][NotifyPropertyChangedFor(nameof(SummaryText))] private bool _isLandscape;
    [ObservableProperty] private string? _watermark;
    [ObservableProperty] private string? _errorText;

    public IReadOnlyList<string> PaperNames { get; } =
    [
        "Carta (8.5 × 11 pulg)",
        "Oficio (8.5 × 14 pulg)",
        "A4 (210 × 297 mm)",
        "Media carta (5.5 × 8.5 pulg)",
        "Ticket 80 mm",
        "Ticket 58 mm",
        "Personalizado"
    ];

    public IReadOnlyList<string> UnitNames { get; } = [L.T("Milímetros (mm)"), L.T("Centímetros (cm)"), L.T("Pulgadas (pulg)")];

    public PageSetupViewModel(PageSettings page)
    {
        // IndexOf yields -1 for a paper kind missing from PaperOrder, which IsCustom,
        // OnPaperIndexChanged and Accept each guard against. Assigning the backing field skips
        // OnPaperIndexChanged, so the page's own size and margins are not replaced by preset
        // values.
        _paperIndex = System.Array.IndexOf(PaperOrder, page.Paper);
        // The unit index is the enum value cast to int, so UnitNames must list units in
        // MeasureUnit order.
        _unitIndex = (int)page.Unit;
        _isLandscape = page.Orientation == PageOrientation.Landscape;
        _watermark = page.Watermark ?? string.Empty;
        _widthMm = page.WidthMm;
        _heightMm = page.HeightMm;
        (_left, _top, _right, _bottom) = (page.Margins.Left, page.Margins.Top, page.Margins.Right, page.Margins.Bottom);
    }

    public event System.EventHandler<PageSettings?>? CloseRequested;

    public bool IsPortrait { get => !IsLandscape; set => IsLandscape = !value; }
    public bool IsCustom => PaperIndex >= 0 && PaperOrder[PaperIndex] == PaperKind.Custom;
    /// <summary>
    /// Clamps an index of -1 (no selection) to the first enum value.
    /// </summary>
    private MeasureUnit Unit => (MeasureUnit)System.Math.Max(0, UnitIndex);
    public string UnitSymbol => Units.Symbol(Unit);

    /// <summary>
    /// Text that fails to parse is ignored, leaving the stored value and ErrorText unchanged.
    /// </summary>
    public string WidthText { get => Show(_widthMm); set => Read(value, v => _widthMm = v); }
    public string HeightText { get => Show(_heightMm); set => Read(value, v => _heightMm = v); }
    public string LeftText { get => Show(_left); set => Read(value, v => _left = v); }
    public string TopText { get => Show(_top); set => Read(value, v => _top = v); }
    public string RightText { get => Show(_right); set => Read(value, v => _right = v); }
    public string BottomText { get => Show(_bottom); set => Read(value, v => _bottom = v); }

    public string SummaryText
    {
        get
        {
            // Landscape swaps the paper dimensions before the margins are subtracted. For example,
            // 216 × 279 mm with 10 mm on every side gives 259 × 196 mm in landscape.
            var width = (IsLandscape ? _heightMm : _widthMm) - _left - _right;
            var height = (IsLandscape ? _widthMm : _heightMm) - _top - _bottom;
            return L.F("Área de diseño: {0} × {1} {2}", Show(width), Show(height), UnitSymbol);
        }
    }

    [RelayCommand]
    private void Accept()
    {
        var paperWidth = IsLandscape ? _heightMm : _widthMm;
        var paperHeight = IsLandscape ? _widthMm : _heightMm;
        // The 20 mm minimum is checked on the raw dimensions, so orientation does not affect it.
        if (_widthMm < 20 || _heightMm < 20)
        {
            ErrorText = L.T("El papel debe medir al menos 20 mm de ancho y de alto.");
            return;
        }

        // Each margin pair must leave more than 10 mm of paper. For example, on a paper 80 mm
        // wide, left and right margins of 35 mm give 70 >= 70, which is rejected.
        if (_left < 0 || _top < 0 || _right < 0 || _bottom < 0
            || _left + _right >= paperWidth - 10 || _top + _bottom >= paperHeight - 10)
        {
            ErrorText = L.T("Los márgenes no dejan espacio para diseñar. Revisa que no sean negativos ni más grandes que el papel.");
            return;
        }

        // With no paper selected, the first kind in PaperOrder is used. A blank watermark is
        // stored as null and other watermarks are trimmed.
        CloseRequested?.Invoke(this, new PageSettings
        {
            Paper = PaperOrder[System.Math.Max(0, PaperIndex)],
            WidthMm = _widthMm,
            HeightMm = _heightMm,
            Orientation = IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait,
            Margins = new PageMargins(_left, _top, _right, _bottom),
            Unit = Unit,
            Watermark = string.IsNullOrWhiteSpace(Watermark) ? null : Watermark.Trim()
        });
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, null);

    /// <summary>
    /// Rounds to 2 decimals for millimetres and to 3 for other units.
    /// </summary>
    private string Show(double mm)
        => DesignScale.Format(System.Math.Round(Dravonix.Reports.Core.Units.FromMm(mm, Unit), Unit == MeasureUnit.Millimeters ? 2 : 3));

    private void Read(string text, System.Action<double> apply)
    {
        if (DesignScale.TryParse(text, out var value))
        {
            // The parsed number is in the current unit and is converted to millimetres before it
            // is stored.
            apply(Dravonix.Reports.Core.Units.ToMm(value, Unit));
            ErrorText = null;
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    /// <summary>
    /// Needed after a unit change or a preset load, because every displayed text is derived from
    /// the millimetre fields.
    /// </summary>
    private void RefreshTexts()
    {
        OnPropertyChanged(nameof(UnitSymbol));
        OnPropertyChanged(nameof(WidthText));
        OnPropertyChanged(nameof(HeightText));
        OnPropertyChanged(nameof(LeftText));
        OnPropertyChanged(nameof(TopText));
        OnPropertyChanged(nameof(RightText));
        OnPropertyChanged(nameof(BottomText));
        OnPropertyChanged(nameof(SummaryText));
    }

    partial void OnPaperIndexChanged(int value)
    {
        // Custom keeps the current size and margins, so editing starts from them.
        if (value < 0 || PaperOrder[value] == PaperKind.Custom)
        {
            return;
        }

        var page = PageSettings.For(PaperOrder[value]);
        _widthMm = page.WidthMm;
        _heightMm = page.HeightMm;
        (_left, _top, _right, _bottom) = (page.Margins.Left, page.Margins.Top, page.Margins.Right, page.Margins.Bottom);
        RefreshTexts();
    }

    /// <summary>
    /// Only the display changes, because the stored values stay in millimetres.
    /// </summary>
    partial void OnUnitIndexChanged(int value) => RefreshTexts();
}

public partial class ParameterChoice : ObservableObject
{
    private readonly ParameterInput _owner;

    public ParameterChoice(ParameterInput owner, object? value, string display)
    {
        _owner = owner;
        Value = value;
        Display = display;
    }

    public object? Value { get; }
    public string Display { get; }

    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// Each toggle, whether to checked or unchecked, calls the owner's NotifyChanged.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _owner.NotifyChanged();

    /// <summary>
    /// Controls that list the choice without a template show its Display label.
    /// </summary>
    public override string ToString() => Display;
}
