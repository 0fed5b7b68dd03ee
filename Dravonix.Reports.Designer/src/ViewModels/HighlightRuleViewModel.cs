/*
 * Exposes one highlight rule of a data control to the UI and routes every edit through the owning
 * control. Each setter first normalizes the incoming value and compares it with the model, so a
 * value that doesn't change the model does nothing. Only when the values differ does it hand the
 * assignment to the owner and then raise the property notification. Blank text is stored as null
 * and an unchecked flag is stored as null, and the getters turn null back into an empty string or
 * false.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Una regla de resaltado de un control de datos, expuesta a la UI.</summary>
public partial class HighlightRuleViewModel : ObservableObject
{
    private readonly ControlViewModel _owner;

    public HighlightRuleViewModel(ControlViewModel owner, HighlightRule model)
    {
        _owner = owner;
        Model = model;
    }

    public HighlightRule Model { get; }

    /// <summary>
    /// The model is changed only inside the action given to the owner's EditHighlight, and the
    /// notification is raised after that call returns.
    /// </summary>
    private void Change(string property, Action apply)
    {
        _owner.EditHighlight(property, apply);
        OnPropertyChanged(property);
    }

    /// <summary>
    /// For example, "  red " becomes "red", and "   " or null becomes null.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public string Condition
    {
        get => Model.Condition;
        set
        {
            // Unlike the color properties, a null or blank condition is stored as an empty string,
            // not as null.
            var normalized = value?.Trim() ?? string.Empty;
            if (normalized != Model.Condition)
                Change(nameof(Condition), () => Model.Condition = normalized);
        }
    }

    public string FontColor
    {
        get => Model.FontColor ?? string.Empty;
        set
        {
            // The comparison uses the cleaned value, so entering "  " when the model already holds
            // null produces no edit and no notification.
            if (Clean(value) != Model.FontColor)
                Change(nameof(FontColor), () => Model.FontColor = Clean(value));
        }
    }

    public string Background
    {
        get => Model.Background ?? string.Empty;
        set
        {
            if (Clean(value) != Model.Background)
                Change(nameof(Background), () => Model.Background = Clean(value));
        }
    }

    public bool Bold
    {
        get => Model.Bold == true;
        set
        {
            // Unchecking stores null rather than false, so an unset flag and a cleared flag look
            // the same in the model.
            var next = value ? (bool?)true : null;
            if (next != Model.Bold)
                Change(nameof(Bold), () => Model.Bold = next);
        }
    }

    public bool Italic
    {
        get => Model.Italic == true;
        set
        {
            var next = value ? (bool?)true : null;
            if (next != Model.Italic)
                Change(nameof(Italic), () => Model.Italic = next);
        }
    }

    /// <summary>
    /// Both commands pass this wrapper to the owner, which does the removal or reordering itself.
    /// </summary>
    [RelayCommand] private void Remove() => _owner.RemoveHighlight(this);
    [RelayCommand] private void MoveUp() => _owner.MoveHighlightUp(this);
}
