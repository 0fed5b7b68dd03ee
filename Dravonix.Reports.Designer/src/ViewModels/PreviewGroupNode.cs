using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Engine;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Un grupo del informe compilado en la vista previa — página «Grupos» (árbol de la izquierda), con su
/// nombre y su página. Un informe sin grupos muestra el árbol vacío.</summary>
public class PreviewGroupNode : ObservableObject
{
    public PreviewGroupNode(GroupBookmark bookmark)
    {
        Bookmark = bookmark;
    }

    public GroupBookmark Bookmark { get; }

    public ObservableCollection<PreviewGroupNode> Children { get; } = [];

    /// <summary>
    /// Blank or whitespace-only names show a placeholder, so the tree never has an empty label.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Bookmark.Name) ? L.T("(vacío)") : Bookmark.Name;

    /// <summary>
    /// PageIndex is zero-based and shown one-based, so index 0 reads "pág. 1".
    /// </summary>
    public string PageText => L.F("pág. {0}", Bookmark.PageIndex + 1);
}
