using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Un elemento de la caja de controles: un tipo que añadir, identificado por su <see cref="Kind"/>.</summary>
public sealed partial class ToolboxItem : ObservableObject
{
    public ToolboxItem(ToolKind kind, string title, string iconKey, bool isAvailable, string tip)
    {
        Kind = kind;
        Title = title;
        IsAvailable = isAvailable;
        // The usage hint is added only for available controls. An unavailable one shows the given
        // tip unchanged.
        Tip = isAvailable
            ? L.F("{0}\nClic y luego clic o arrastre en una banda · o arrástralo al lienzo · doble clic: insertar", tip)
            : tip;

        // The icon comes from the Default theme variant. It stays null with no running
        // application, a missing key, or a resource that is not an image.
        Icon = Avalonia.Application.Current?.TryGetResource(iconKey, Avalonia.Styling.ThemeVariant.Default, out var icon) == true ? icon as IImage : null;
    }

    /// <summary>El tipo que añade.</summary>
    public ToolKind Kind { get; }

    public string Title { get; }

    public string Tip { get; }

    /// <summary>Si el control está implementado; el resto sale <em>atenuado</em> y no
    /// responde al clic.</summary>
    public bool IsAvailable { get; }

    /// <summary>Opacidad del icono — algo bajada cuando el control no está disponible.</summary>
    public double IconOpacity => IsAvailable ? 1.0 : 0.45;

    public IImage? Icon { get; }

    /// <summary>Alterna el pulsado entre los controles de la caja: el que está resaltado es el que se añade con el siguiente clic.</summary>
    [ObservableProperty]
    private bool _isActive;
}
