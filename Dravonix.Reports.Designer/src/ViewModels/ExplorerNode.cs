using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Dravonix.Reports.Core;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.Views;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;

using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>
/// Un ítem del árbol del Explorador de datos. La piedra angular del diseñador moderno:
/// en vez de que el usuario escriba <c>{Clientes.Nombre}</c> a mano, elige el campo en
/// este árbol y lo inserta directamente en la banda seleccionada.
/// </summary>
public sealed class ExplorerNode
{
    public ExplorerNode(string title, string iconKey, ExplorerNodeKind kind, string? value = null, string? detail = null)
    {
        Title = title;
        Kind = kind;
        Value = value;
        Detail = detail ?? string.Empty;
        // Icon stays null when no application is running, the key is not found, or the resource is
        // not an IImage. The lookup uses the default theme variant.
        var app = Avalonia.Application.Current;
        Icon = app is not null && app.TryGetResource(iconKey, ThemeVariant.Default, out var res)
            ? res as IImage : null;
    }

    public string Title { get; }
    public string Detail { get; }
    public IImage? Icon { get; }
    public ExplorerNodeKind Kind { get; }

    /// <summary>Texto que se inserta al usarlo, p.ej. <c>Clientes.Nombre</c> o <c>?Desde</c>.</summary>
    public string? Value { get; }
    /// <summary>
    /// Only these four kinds insert text. Tip and the double-click hint depend on this list.
    /// </summary>
    public bool IsInsertable => Kind is ExplorerNodeKind.Field or ExplorerNodeKind.Parameter or ExplorerNodeKind.Formula or ExplorerNodeKind.RunningTotal;

    /// <summary>Es el nodo posicionado de una fuente (para el menú "Establecer ubicación").</summary>
    public bool IsSource => Kind == ExplorerNodeKind.Source && Value is not null;

    public ObservableCollection<ExplorerNode> Children { get; } = new();
    /// <summary>
    /// New nodes start expanded, so the tree opens fully unfolded.
    /// </summary>
    public bool IsExpanded { get; set; } = true;

    public string Tip => IsInsertable ? L.T("Doble clic para insertarlo en la banda seleccionada")
                                      : Detail;
}
