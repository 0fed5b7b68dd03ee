namespace Dravonix.Reports.Engine;

/// <summary>Una región de un mapa: su clave, sus nombres y sus contornos.</summary>
public sealed record MapRegion(string Key, IReadOnlyList<string> Names, IReadOnlyList<double[]> Rings);

/// <summary>Un mapa vectorial: su título y sus regiones.</summary>
public sealed record MapShape(string Name, string Title, IReadOnlyList<MapRegion> Regions);

/// <summary>
/// Catálogo de mapas incluido como recurso comprimido en Maps/maps.json.gz.
/// </summary>
public static class MapCatalog
{
    /// <summary>
    /// Load runs once on first use, even under concurrent access; an exception it throws is cached
    /// and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, MapShape>> Maps =
        new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Nombres de los mapas disponibles.</summary>
    public static IReadOnlyList<string> Names => Maps.Value.Keys.ToList();

    /// <summary>Mapa por nombre, sin distinguir acentos, signos ni mayúsculas.</summary>
    public static MapShape? Find(string name) =>
        name is null ? null : Maps.Value.Values.FirstOrDefault(m => Normalize(m.Name) == Normalize(name));

    /// <summary>Normaliza un texto: quita acentos y signos y lo pasa a minúsculas.</summary>
    public static string Normalize(string text)
    {
        // FormD splits "ú" into "u" plus a combining mark, which the filter below drops, so "Perú"
        // gives "peru".
        var normalizado = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalizado.Length);
        foreach (var c in normalizado)
        {
            // Spaces and punctuation go too: "Costa Rica" gives "costarica".
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    private static Dictionary<string, MapShape> Load()
    {
        using var stream = typeof(MapCatalog).Assembly.GetManifestResourceStream("Dravonix.Reports.Engine.Maps.maps.json.gz")
            ?? throw new InvalidOperationException("No se encontraron los mapas incluidos.");
        using var gz = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
        using var doc = System.Text.Json.JsonDocument.Parse(gz);
        var shapes = new Dictionary<string, MapShape>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            var regions = new List<MapRegion>();
            foreach (var r in prop.Value.GetProperty("regions").EnumerateArray())
            {
                var names = r.GetProperty("n").EnumerateArray().Select(n => n.GetString()!).ToList();
                var rings = r.GetProperty("p").EnumerateArray()
                    .Select(ring => ring.EnumerateArray().Select(v => v.GetDouble()).ToArray()).ToList();
                regions.Add(new MapRegion(r.GetProperty("k").GetString()!, names, rings));
            }
            // Keys ignore case, so a later name differing only in case overwrites the earlier map.
            shapes[prop.Name] = new MapShape(prop.Name, prop.Value.GetProperty("title").GetString() ?? prop.Name, regions);
        }
        return shapes;
    }
}
