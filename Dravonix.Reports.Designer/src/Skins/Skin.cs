using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Dravonix.Reports.Designer.Skins;

/// <summary>
/// Un tema completo del diseñador: la paleta, si la pieza de Avalonia que no es
/// el color —los controles sin plantilla propia, los diálogos del sistema, las
/// barras de desplazamiento— sigue un catálogo claro u oscuro, y cómo se presenta
/// en el selector.
/// </summary>
/// <param name="Id">Identificador estable, el que se guarda en la configuración.</param>
/// <param name="Name">Nombre visible.</param>
/// <param name="IsDark">Si la piel toma como base la variante oscura de Avalonia.</param>
/// <param name="Palette">Colores.</param>
public sealed record Skin(string Id, string Name, bool IsDark, SkinPalette Palette);

/// <summary>
/// Catálogo de pieles. Cada una cambia, además del acento, el tono de los
/// fondos —azulados, cálidos, fríos, verdosos, rojizos o neutros—, para que la
/// diferencia entre temas se vea y no se deduzca.
/// </summary>
public static class SkinCatalog
{
    /// <summary>Piel que se aplica la primera vez y cuando la configuración no indica ninguna.</summary>
    public const string DefaultId = "dravonix-claro";

    /// <summary>
    /// Each Id is what the configuration stores, so renaming one sends users who chose it back to
    /// the default skin. Ids must stay unique ignoring case. Find compares with OrdinalIgnoreCase
    /// and returns the first match, so a later entry differing only in case could never be
    /// selected.
    /// </summary>
    public static IReadOnlyList<Skin> All { get; } =
    [
        // Azulados tenues: el tema por defecto. Los fondos se desplazan muy
        // ligeramente hacia el azul, de modo que incluso las piezas neutras
        // reconocen el tono y dan una impresión sobria y descansada.
        new(DefaultId, "Dravonix Claro", IsDark: false, new(
            Background: "#EEF1F6", Panel: "#FFFFFF", Border: "#DCE1EA",
            Text: "#1B2433", TextMuted: "#5B6577", Accent: "#2457D6", OnAccent: "#FFFFFF",
            Canvas: "#E4E8EF", Selection: "#E3EBFB",
            BandHeader: "#2D3B55", BandHeaderText: "#FFFFFF",
            TitleBar: "#13233F", TitleBarText: "#E8EEF8")),

        // Versión oscura de la misma familia azul: fondos profundos y azulados,
        // con el azul suavizado para no cansar.
        new("dravonix-oscuro", "Dravonix Oscuro", IsDark: true, new(
            Background: "#151B26", Panel: "#1D2533", Border: "#2E3A4E",
            Text: "#E6EBF3", TextMuted: "#A3AFC2", Accent: "#4A86FF", OnAccent: "#0B1220",
            Canvas: "#10151E", Selection: "#24365A",
            BandHeader: "#2E4A78", BandHeaderText: "#FFFFFF",
            TitleBar: "#0B1220", TitleBarText: "#E8EEF8")),

        new("medianoche", "Medianoche", IsDark: true, new(
            Background: "#0B1320", Panel: "#111C2E", Border: "#1F2F48",
            Text: "#E3ECF7", TextMuted: "#9FB2CC", Accent: "#22C1DC", OnAccent: "#06121C",
            Canvas: "#08101B", Selection: "#123A4A",
            BandHeader: "#14506A", BandHeaderText: "#FFFFFF",
            TitleBar: "#060C16", TitleBarText: "#D6E4F5")),

        // Grafitos cálidos y ámbar: la temperatura opuesta al azul grisáceo
        // de «Oscuro».
        new("grafito", "Grafito", IsDark: true, new(
            Background: "#1E1F22", Panel: "#2B2D31", Border: "#3D4046",
            Text: "#ECECEC", TextMuted: "#B0B3B8", Accent: "#F28C28", OnAccent: "#1A1A1A",
            Canvas: "#18191B", Selection: "#4A3B2A",
            BandHeader: "#4A4D55", BandHeaderText: "#FFFFFF",
            TitleBar: "#141517", TitleBarText: "#ECECEC")),

        new("oceano", "Océano", IsDark: false, new(
            Background: "#EAF4F8", Panel: "#FFFFFF", Border: "#CFE2EA",
            Text: "#10303D", TextMuted: "#4C6772", Accent: "#0B7A99", OnAccent: "#FFFFFF",
            Canvas: "#DCEBF1", Selection: "#D3EEF5",
            BandHeader: "#0F5468", BandHeaderText: "#FFFFFF",
            TitleBar: "#0B3F4F", TitleBarText: "#E6F4F8")),

        new("esmeralda", "Esmeralda", IsDark: false, new(
            Background: "#EDF5F0", Panel: "#FFFFFF", Border: "#D2E5D9",
            Text: "#13291D", TextMuted: "#4F6858", Accent: "#1D7A46", OnAccent: "#FFFFFF",
            Canvas: "#E0EDE5", Selection: "#D8EFE1",
            BandHeader: "#1F4D33", BandHeaderText: "#FFFFFF",
            TitleBar: "#173B27", TitleBarText: "#E8F3EC")),

        new("vino", "Vino", IsDark: false, new(
            Background: "#F7EEF0", Panel: "#FFFFFF", Border: "#EAD6DB",
            Text: "#2E141B", TextMuted: "#6E4F57", Accent: "#8E2A43", OnAccent: "#FFFFFF",
            Canvas: "#EFE2E5", Selection: "#F3DCE2",
            BandHeader: "#5C1E2E", BandHeaderText: "#FFFFFF",
            TitleBar: "#4A1825", TitleBarText: "#F7E9EC")),

        // Cálido y claro, pensado para leer informes un rato sin fatiga.
        // El acento es terracota y la cara de selección, crema: las dos
        // piezas que mejor expresan el tono.
        new("arena", "Arena", IsDark: false, new(
            Background: "#F6F1E8", Panel: "#FFFDF8", Border: "#E6DCC8",
            Text: "#2E2618", TextMuted: "#6B5F4A", Accent: "#9A5B13", OnAccent: "#FFFFFF",
            Canvas: "#EDE5D6", Selection: "#F2E4CC",
            BandHeader: "#5E4A2C", BandHeaderText: "#FFFFFF",
            TitleBar: "#4A3A22", TitleBarText: "#F8F1E4")),

        // Apariencia clásica de Windows: neutros planos y azul de barra clásico.
        // Apta para instalaciones donde hace falta expresamente el aspecto
        // sin matiz Dravonix.
        new("clasico", "Clásico", IsDark: false, new(
            Background: "#F0F0F0", Panel: "#FFFFFF", Border: "#C8C8C8",
            Text: "#1A1A1A", TextMuted: "#555555", Accent: "#0063B1", OnAccent: "#FFFFFF",
            Canvas: "#D9D9D9", Selection: "#CCE4F7",
            BandHeader: "#5A5A5A", BandHeaderText: "#FFFFFF",
            TitleBar: "#2B2B2B", TitleBarText: "#FFFFFF")),

        // De accesibilidad: acento amarillo sobre negro, igual que el tema
        // de alto contraste del propio Windows.
        new("alto-contraste", "Alto contraste", IsDark: true, new(
            Background: "#000000", Panel: "#000000", Border: "#FFFFFF",
            Text: "#FFFFFF", TextMuted: "#E0E0E0", Accent: "#FFE500", OnAccent: "#000000",
            Canvas: "#000000", Selection: "#3A3A00",
            BandHeader: "#FFFFFF", BandHeaderText: "#000000",
            TitleBar: "#000000", TitleBarText: "#FFE500")),
    ];

    /// <summary>
    /// Busca una piel por su identificador. Cuando no la encuentra devuelve la
    /// predeterminada, de modo que una configuración escrita a mano o de una
    /// versión anterior nunca deja la interfaz sin tema.
    /// </summary>
    public static Skin Find(string? id)
        => All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
           ?? All.First(s => s.Id == DefaultId);
}
