using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravonix.Reports.Designer.Views;

namespace Dravonix.Reports.Designer.Services;

/// <summary>
/// Ajusta cada ventana del diseñador a la pantalla en la que se abre.
/// </summary>
/// <remarks>
/// Las ventanas se definen con un tamaño «a ojo» pensado para una pantalla
/// grande, por ejemplo 1080&#160;px de alto para la ventana principal. En un
/// equipo de 1920&#215;1080 con la barra de tareas y los bordes, la zona
/// realmente disponible es más baja: la ventana mide más que el escritorio, el
/// título queda fuera del área visible y no se puede mover ni cerrar hasta
/// recolocarla con otra aplicación.
///
/// Se actúa solo cuando falta espacio. Una ventana cuyo tamaño ya cabe se deja
/// intacta, así que en pantallas grandes el comportamiento no cambia. La ventana
/// principal se maximiza cuando ni aun así cabe; las modales se acercan a su
/// <c>MinWidth</c>/<c>MinHeight</c>, que nunca pasa de ~900&#215;600, tamaño que
/// cabe hasta en un escritorio de 1024&#215;768.
/// </remarks>
public static class WindowFitter
{
    /// <summary>
    /// Engancha el ajuste a todas las ventanas de la aplicación. Debe llamarse
    /// una vez, antes de mostrar cualquier ventana.
    /// </summary>
    public static void Register()
        => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => OnOpened(w));

    // Carga diferida: el icono lo usan muchas ventanas y no merece la pena
    // abrir el flujo del icono más de una vez.
    private static WindowIcon? _icon;

    /// <summary>
    /// Icono de la aplicación, que se asigna a cada ventana al abrirse. En
    /// Windows se carga el .ico; en el resto de sistemas, el .png.
    /// </summary>
    public static WindowIcon? AppIcon
    {
        get
        {
            if (_icon is null)
            {
                // Windows carga el .ico, que es la familia en la que confía
                // la barra de tareas y el selector de tareas.
                var file = OperatingSystem.IsWindows() ? "dravonix-logo.ico" : "dravonix-logo.png";
                try
                {
                    using var stream = Avalonia.Platform.AssetLoader.Open(
                        new Uri($"avares://{typeof(WindowFitter).Assembly.GetName().Name}/Assets/{file}"));

                    _icon = new WindowIcon(stream);
                }
                catch (Exception ex) when (ex is FileNotFoundException or IOException
                                                or ArgumentException or InvalidOperationException)
                {
                    // Si el recurso faltara no hay nada útil que hacer; la
                    // aplicación arranca igual con el icono por defecto.
                    System.Diagnostics.Trace.WriteLine($"[Icono] {ex.Message}");
                }
            }
            // If loading failed, _icon stays null and the next access tries the asset again.
            return _icon;
        }
    }

    /// <summary>
    /// Reduce el tamaño de <paramref name="window"/> antes de que se muestre,
    /// para ventanas que se abren como diálogo. Las ventanas que no son diálogo
    /// cubren su tamaño inicial con <see cref="Window.WindowOpenedEvent"/>, pero
    /// eso ocurre tras abrirse y un diálogo ya habría quedado centrado de más.
    /// Llamar a esto justo antes de la línea que muestra el diálogo.
    /// </summary>
    public static void FitBeforeShow(Window window, bool maximizeIfTooBig)
    {
        // Only the primary screen is consulted here, unlike OnOpened, which looks for the screen
        // the window lies on.
        var screen = window.Screens.Primary;
        if (screen is null) return;

        // Example: a 1920×1040 working area at scaling 1.25 is 1536×832 logical, so the limit is
        // 1520×816.
        var scale = screen.Scaling;
        var area = screen.WorkingArea;

        // Físico a lógico, y dejando un margen para no tocar los bordes.
        var maxWidth = area.Width / scale - 16;
        var maxHeight = area.Height / scale - 16;

        // An unset (NaN) size counts as exactly the limit. A dialog with neither size set is
        // therefore left unchanged. A dialog with only the other size too big gets the limit
        // assigned explicitly.
        var wantWidth = double.IsNaN(window.Width) ? maxWidth : window.Width;
        var wantHeight = double.IsNaN(window.Height) ? maxHeight : window.Height;

        // Ya cabe: no tocarla. En un equipo grande no cambia nada.
        if (wantWidth <= maxWidth && wantHeight <= maxHeight) return;

        window.Width = Math.Min(wantWidth, maxWidth);
        window.Height = Math.Min(wantHeight, maxHeight);

        // El mínimo no puede pasar del nuevo tamaño, o Avalonia lo recorta solo
        // y el reparto se descoloca.
        window.MinWidth = Math.Min(window.MinWidth, window.Width);
        window.MinHeight = Math.Min(window.MinHeight, window.Height);

        // Como es diálogo se centra sobre su propietario, que ya está dentro de
        // pantalla; no hace falta recolocarla a mano.
        if (maximizeIfTooBig)
            window.WindowState = WindowState.Maximized;
    }

    private static void OnOpened(Window window)
    {
        // Todas las ventanas del diseñador se reparten el mismo icono. Se
        // toma del recurso de aplicación (assets/dravonix-logo…) en vez de
        // embeberse en cada ventana.
        if (AppIcon is { } icon)
            window.Icon = icon;

        // Maximized, minimized and full-screen windows are left as they are.
        if (window.WindowState != WindowState.Normal) return;

        // Sobre qué monitor cae la ventana, y no siempre el primario: en
        // configuraciones de varios monitores las ventanas pueden abrir en
        // el secundario y el área de trabajo que manda es la de ese.
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null) return;

        // El área de trabajo (pantalla completa menos la barra de tareas), en
        // píxeles físicos, y la escala del monitor.
        var scale = screen.Scaling;
        var area = screen.WorkingArea;

        // Pasado a lógico y dejando un margen para no tocar los bordes.
        var maxWidth = area.Width / scale - 16;
        var maxHeight = area.Height / scale - 16;

        // Bounds is the laid-out size in logical units. The half-unit tolerance below keeps
        // rounding from counting a window that already fits as too big.
        var targetWidth = Math.Min(window.Bounds.Width, maxWidth);
        var targetHeight = Math.Min(window.Bounds.Height, maxHeight);

        // Ya cabe: no se toca nada.
        if (targetWidth >= window.Bounds.Width - 0.5
            && targetHeight >= window.Bounds.Height - 0.5)
            return;

        // La ventana principal es la que recoge el hueco que falta: se
        // maximiza, que en un escritorio pequeño equivale a ocupar la pantalla.
        if (window is MainWindow)
        {
            // The main window is maximized rather than resized, so its position and minimum size
            // are not touched.
            window.WindowState = WindowState.Maximized;
            return;
        }

        // Las modales se ajustan en vez de esconderse. Antes de reducir el
        // tamaño se rebaja también el mínimo: si no, Avalonia lo subiría de
        // nuevo y el reparto de los controles quedaría dentro de un recuadro
        // más grande de lo que se ve.
        window.MinWidth = Math.Min(window.MinWidth, targetWidth);
        window.MinHeight = Math.Min(window.MinHeight, targetHeight);
        window.Width = targetWidth;
        window.Height = targetHeight;

        // Centring is done in physical pixels, so the logical size is scaled back. Example: an
        // area width of 1920 and a target of 1520 at scaling 1.25 give 1900 pixels, so x is area.X
        // + 10.
        var x = area.X + (int)((area.Width - targetWidth * scale) / 2);
        var y = area.Y + (int)((area.Height - targetHeight * scale) / 2);
        // This keeps the top-left corner inside the working area, so the title bar stays
        // reachable.
        window.Position = new PixelPoint(Math.Max(area.X, x), Math.Max(area.Y, y));
    }
}
