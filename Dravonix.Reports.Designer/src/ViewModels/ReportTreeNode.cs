using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Un nodo del mapa del informe: el informe, una banda o un control.</summary>
public sealed class ReportTreeNode
{
    /// <summary>
    /// Nothing here requires either band or control to be set, so both may be null. The icon
    /// resolves to null with no running application, a missing key, or a resource that is not an
    /// image.
    /// </summary>
    public ReportTreeNode(string title, string iconKey, BandViewModel? band, ControlViewModel? control)
    {
        Title = title;
        Band = band;
        Control = control;

        // El icono del nodo: el mismo recurso que el de su banda o su control del lienzo, para ver al vuelo qué tipo es cada uno.
        Icon = Avalonia.Application.Current?.TryGetResource(iconKey, Avalonia.Styling.ThemeVariant.Default, out var icon) == true ? icon as IImage : null;
    }

    /// <summary>El texto del nodo.</summary>
    public string Title { get; }

    /// <summary>El icono del nodo, el de su banda o su control en el lienzo — <c>null</c> si no hay recurso.</summary>
    public IImage? Icon { get; }

    /// <summary>Los hijos del nodo — las bandas del informe, los controles de la banda, o los subnodos de un control;
    /// vacía si no tiene.</summary>
    public ObservableCollection<ReportTreeNode> Children { get; } = [];

    /// <summary>La banda del nodo, o <c>null</c> si es un control — al elegirlo el lienzo desciende hasta ella y la destaca.</summary>
    public BandViewModel? Band { get; }

    /// <summary>El control del nodo, o <c>null</c> si es una banda — al elegirlo el lienzo desciende hasta su banda y lo destaca.</summary>
    public ControlViewModel? Control { get; }
}
