/*
 * Drives navigation in the report preview: sorting by a field of the main data source, hit-testing
 * links, a group tree built from the rendered report's bookmarks, text search across rendered
 * pages, and drilling into a group. BuildGroupTree sets _lastRendered and ClearPreviewNavigation
 * clears it, and LinkAt, PreviewPageSizeMm and FindInPreview all read it. While it is null, they
 * return null or ask for a preview first. Sorting and drill-down store their choice in
 * _previewSort or _drillPath and then call RefreshPreviewAsync, so the setting takes effect on the
 * next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>Campos de la fuente principal del informe, para el desplegable de orden.</summary>
    public IReadOnlyList<string> PreviewSortChoices => new List<string> { "(orden del diseño)" }
        .Concat((Document.DataSources.FirstOrDefault(d => d.Name == Document.MainDataSource)
                 ?? Document.DataSources.FirstOrDefault())?.Fields
                    .Select(f => f.Name) ?? Array.Empty<string>())
        .ToList();

    /// <summary>Aplica el orden elegido a la vista previa.</summary>
    private void ApplyPreviewSort()
    {
        // The main source is the one named by MainDataSource, or the first source when none
        // matches, the same rule PreviewSortChoices uses to list fields.
        var source = Document.DataSources.FirstOrDefault(d => d.Name == Document.MainDataSource)
                     ?? Document.DataSources.FirstOrDefault();
        // The key is qualified as "Source.Field", so source "Ventas" with field "Total" gives
        // ("Ventas.Total", PreviewSortDescending). The placeholder entry, no selection or no
        // sources at all clear the sort.
        _previewSort = PreviewSortField is not (null or "(orden del diseño)") && source != null
            ? (source.Name + "." + PreviewSortField, PreviewSortDescending)
            : null;
        // Re-renders only when a preview already exists, so a sort picked before the first render
        // is just stored for later.
        if (PreviewPages.Count > 0 || _lastRendered != null)
        {
            // The refresh is started without awaiting it, so this method returns before the new
            // render finishes.
            RefreshPreviewAsync();
        }
    }

    /// <summary>Enlace de un elemento del informe (su hipervínculo) o null.</summary>
    public string? LinkAt(int pageIndex, double xMm, double yMm)
    {
        // No render or a page index outside the rendered pages yields null rather than an
        // exception.
        if (_lastRendered == null || pageIndex < 0 || pageIndex >= _lastRendered.Pages.Count)
        {
            return null;
        }

        // El último dibujado encima manda, como en el visor.
        var elements = _lastRendered.Pages[pageIndex].Elements;
        // Walks back to front so the element drawn last, the topmost one, wins where elements
        // overlap.
        for (var i = elements.Count - 1; i >= 0; i--)
        {
            var element = elements[i];
            // Bounds are inclusive and the height counts as at least 3 mm, so a zero-height
            // element at Y=10 still catches clicks for y from 10 to 13.
            if (!string.IsNullOrWhiteSpace(element.Link) &&
                xMm >= element.X && xMm <= element.X + element.Width &&
                yMm >= element.Y && yMm <= element.Y + Math.Max(element.Height, 3))
            {
                return element.Link;
            }
        }

        return null;
    }

    /// <summary>Tamaño de hoja de la vista previa (mm), para dimensionar el lienzo.</summary>
    public (double WidthMm, double HeightMm)? PreviewPageSizeMm =>
        _lastRendered == null
            ? null
            : (_lastRendered.Page.EffectiveWidthMm, _lastRendered.Page.EffectiveHeightMm);

    /// <summary>Pide a la vista que abra una URL.</summary>
    public event EventHandler<string>? OpenUrlRequested;

    /// <summary>Página de la vista previa a la que desplazarse (índice base cero).</summary>
    public event EventHandler<int>? ScrollToPageRequested;

    /// <summary>True si el informe tiene grupos que navegar.</summary>
    public bool HasPreviewGroups => PreviewGroups.Count > 0;
    /// <summary>
    /// The sidebar shows only when it is toggled open and has something to list: groups, more than
    /// one page, or search hits.
    /// </summary>
    public bool ShowPreviewSidebar => (HasPreviewGroups || PreviewPages.Count > 1 || SearchResults.Count > 0) && IsPreviewSidebarOpen;

    [RelayCommand]
    private void TogglePreviewSidebar() => IsPreviewSidebarOpen = !IsPreviewSidebarOpen;

    /// <summary>
    /// Turns the flat bookmark list into a tree using each bookmark's Level. The stack holds the
    /// current chain of ancestors, so for levels 0, 1, 1, 0 the first node is a root, the next two
    /// become its children, and the fourth pops both and becomes a new root.
    /// </summary>
    private void BuildGroupTree(RenderedReport rendered)
    {
        _lastRendered = rendered;
        PreviewGroups.Clear();
        var stack = new List<PreviewGroupNode>();
        foreach (var bookmark in rendered.Groups)
        {
            var node = new PreviewGroupNode(bookmark);
            // Popping down to Level entries leaves the parent at stack[^1]; if a level jumps by
            // more than one, the node attaches to the deepest node on the stack.
            while (stack.Count > bookmark.Level)
            {
                stack.RemoveAt(stack.Count - 1);
            }
            if (stack.Count == 0)
            {
                PreviewGroups.Add(node);
            }
            else
            {
                stack[^1].Children.Add(node);
            }
            stack.Add(node);
        }
        // Both properties are computed from PreviewGroups, so the view is told they may have
        // changed.
        OnPropertyChanged(nameof(HasPreviewGroups));
        OnPropertyChanged(nameof(ShowPreviewSidebar));
    }

    private void ClearPreviewNavigation()
    {
        _lastRendered = null;
        PreviewGroups.Clear();
        SearchResults.Clear();
        SearchStatus = null;
        OnPropertyChanged(nameof(HasPreviewGroups));
        OnPropertyChanged(nameof(ShowPreviewSidebar));
    }

    [RelayCommand]
    private void FindInPreview()
    {
        // Hits are cleared first so an empty search or a missing render leaves no stale results.
        SearchResults.Clear();
        var needle = PreviewSearchText.Trim();
        if (_lastRendered == null || needle.Length == 0)
        {
            // With no render the user is asked to generate the preview; blank search text just
            // clears the status.
            SearchStatus = _lastRendered == null ? L.T("Primero genera la vista previa.") : null;
            return;
        }
        // Culture-aware matching that ignores case and diacritics, so "informacion" finds
        // "Información".
        var comparer = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        for (var p = 0; p < _lastRendered.Pages.Count; p++)
        {
            // Only LayoutText elements are searched; p is kept as the zero-based page index of
            // each hit.
            foreach (var text in _lastRendered.Pages[p].Elements.OfType<LayoutText>())
            {
                if (comparer.IndexOf(text.Text, needle, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)
                {
                    // The snippet is cut to 60 characters plus an ellipsis, so a 75-character text
                    // shows its first 60.
                    SearchResults.Add(new PreviewSearchHit(p, text.Text.Length > 60 ? text.Text[..60] + "…" : text.Text));
                    // Stops scanning the current page once 500 hits have been collected.
                    if (SearchResults.Count >= 500)
                    {
                        break;
                    }
                }
            }
        }
        SearchStatus = SearchResults.Count == 0 ? L.F("No se encontró «{0}».", needle) : $"{SearchResults.Count} resultado(s).";
        OnPropertyChanged(nameof(ShowPreviewSidebar));
        // Preselects the first hit, or null when nothing matched.
        SelectedSearchHit = SearchResults.FirstOrDefault();
    }

    [RelayCommand]
    private async Task DrillDownAsync(PreviewGroupNode? node)
    {
        if (node == null)
        {
            return;
        }
        // Stores the group's key path and its title, then re-renders with that path set.
        _drillPath = node.Bookmark.KeyPath;
        DrillTitle = L.F("Profundizando en: {0}", node.Name);
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task BackFromDrillAsync()
    {
        // Clears the drill path, the on-demand link and the title together before re-rendering.
        _drillPath = null;
        _onDemandLink = null;
        DrillTitle = null;
        await RefreshPreviewAsync();
    }
}
