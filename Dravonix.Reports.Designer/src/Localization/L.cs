/*
 * Shortcuts that look up or format a Spanish key string in Texts.Current.
 */
namespace Dravonix.Reports.Designer.Localization;

public static class L
{
    public static string T(string spanish) => Texts.Current[spanish];

    public static string F(string spanish, params object[] arguments) =>
        Texts.Current.Format(spanish, arguments);
}
