namespace Dravonix.Reports.Designer.Localization;

/// <summary>Idiomas de la interfaz; el español es el de base.</summary>
public enum AppLanguage
{
    Spanish,
    English,
}
