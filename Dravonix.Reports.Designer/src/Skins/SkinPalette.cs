namespace Dravonix.Reports.Designer.Skins;

/// <summary>
/// Conjunto de colores que define el aspecto del diseñador. El resto de la
/// interfaz los consume a través de <c>DynamicResource</c>, así que cambiar
/// la paleta recolorea toda la aplicación al instante, modales incluidos.
/// </summary>
/// <param name="Background">Fondo de las ventanas y áreas neutras.</param>
/// <param name="Panel">Fondo de paneles y tarjetas.</param>
/// <param name="Border">Borde sutil entre zonas.</param>
/// <param name="Text">Texto principal.</param>
/// <param name="TextMuted">Texto secundario: rótulos, pistas, cabeceras.</param>
/// <param name="Accent">Color de acento: selección de pestaña, foco, acciones primarias.</param>
/// <param name="OnAccent">Color del texto sobre el acento.</param>
/// <param name="Canvas">Fondo del lienzo de diseño donde se dibujan las bandas. Es más claro que
/// las ventanas para que el informe en edición resalte como superficie en donde se trabaja.</param>
/// <param name="Selection">Realce de la banda seleccionada: una tinta del acento, visible de un vistazo.</param>
/// <param name="BandHeader">Fondo de la cabecera de cada banda.</param>
/// <param name="BandHeaderText">Texto de la cabecera de la banda: contraste alto con su fondo oscuro.</param>
/// <param name="TitleBar">Fondo de la barra de título de la aplicación: la marca siempre es oscura
/// para identificar el producto aunque las ventanas sean claras.</param>
/// <param name="TitleBarText">Texto de la barra de título.</param>
public sealed record SkinPalette(
    string Background,
    string Panel,
    string Border,
    string Text,
    string TextMuted,
    string Accent,
    string OnAccent,
    string Canvas,
    string Selection,
    string BandHeader,
    string BandHeaderText,
    string TitleBar,
    string TitleBarText);
