using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Un resultado de Buscar en la vista previa (página «Navegación» / «Buscar»).</summary>
public sealed record PreviewSearchHit(int PageIndex, string Text)
{
    /// <summary>Lo que muestra la lista de resultados: la página y el texto encontrado.</summary>
    public string Title => L.F("Pág. {0} · {1}", PageIndex + 1, Text);
}
