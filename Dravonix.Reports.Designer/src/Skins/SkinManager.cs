using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Dravonix.Reports.Designer.Skins;

/// <summary>
/// Aplica la paleta de una piel. Los controles toman el color por referencia
/// dinámica: cambiar el valor de un recurso basta para recolorear la ventana,
/// sin volver a construirla ni perder el estado (pestañas abiertas, selección,
/// datos cargados).
/// </summary>
public static class SkinManager
{
    /// <summary>Piel actualmente aplicada.</summary>
    public static Skin Current { get; private set; } = SkinCatalog.Find(SkinCatalog.DefaultId);

    /// <summary>Se produce tras aplicar una piel distinta.</summary>
    public static event EventHandler<Skin>? SkinChanged;

    /// <summary>
    /// Cambia la variante base de Avalonia —la que siguen los controles sin
    /// plantilla propia y las barras de desplazamiento— y actualiza los colores
    /// de los recursos personalizados que consumen las ventanas del diseñador.
    /// </summary>
    public static void Apply(Skin skin)
    {
        ArgumentNullException.ThrowIfNull(skin);

        // The resources live on the Application, so this cannot run before Avalonia has created
        // it, for example from a static initialiser.
        var app = Application.Current
                  ?? throw new InvalidOperationException("La aplicación no está inicializada.");

        app.RequestedThemeVariant = skin.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

        var p = skin.Palette;
        Set(app, "Dravonix.Background", p.Background);
        Set(app, "Dravonix.Panel", p.Panel);
        Set(app, "Dravonix.Border", p.Border);
        Set(app, "Dravonix.Text", p.Text);
        Set(app, "Dravonix.TextMuted", p.TextMuted);
        Set(app, "Dravonix.Accent", p.Accent);
        Set(app, "Dravonix.OnAccent", p.OnAccent);
        Set(app, "Dravonix.Canvas", p.Canvas);
        Set(app, "Dravonix.Selection", p.Selection);
        Set(app, "Dravonix.BandHeader", p.BandHeader);
        Set(app, "Dravonix.BandHeaderText", p.BandHeaderText);
        Set(app, "Dravonix.TitleBar", p.TitleBar);
        Set(app, "Dravonix.TitleBarText", p.TitleBarText);

        // El acento del sistema alinea con la piel los controles de Avalonia
        // que no consumen los recursos propios del diseñador.
        app.Resources["SystemAccentColor"] = Color.Parse(p.Accent);

        // Current is updated only after every resource is replaced. If a colour fails to parse,
        // the exception leaves the earlier resources changed while Current still names the
        // previous skin.
        Current = skin;
        SkinChanged?.Invoke(null, skin);
    }

    /// <summary>
    /// A new brush replaces the resource instead of the old one being changed. DynamicResource
    /// bindings resolve the key again and pick it up.
    /// </summary>
    private static void Set(Application app, string key, string hex)
        => app.Resources[key] = new SolidColorBrush(Color.Parse(hex));
}
