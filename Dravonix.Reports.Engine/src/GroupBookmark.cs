namespace Dravonix.Reports.Engine;

/// <summary>Marcador de un grupo: nivel, ruta de claves y posición en la página.</summary>
public sealed record GroupBookmark(
    int Level, string Name, IReadOnlyList<string> KeyPath, int PageIndex, double Y, bool HasHiddenSections);
