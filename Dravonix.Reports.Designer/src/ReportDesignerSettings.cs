namespace Dravonix.Reports.Designer;

/// <summary>Valores de partida del lienzo: los mismos que trae <see cref="UserSettings"/> para un usuario nuevo.</summary>
public static class ReportDesignerSettings
{
    public const double DefaultZoom = 1.0;
    public const bool DefaultShowGrid = true;
    public const bool DefaultSnapToGrid = true;
    public const bool DefaultDesignWithData = false;
    public const bool DefaultSnapToGuides = true;
}
