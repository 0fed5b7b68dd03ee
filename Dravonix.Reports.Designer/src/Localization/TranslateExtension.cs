using System;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace Dravonix.Reports.Designer.Localization;

/// <summary>
/// Traduce una cadena en español mediante el diccionario al idioma activo.
/// Uso: <c>Text="{loc:T Miembros}"</c>.
///
/// Al ser un enlace unidireccional con notificación de cambio, la cadena se
/// redibuja sola cuando el usuario cambia de idioma, sin reiniciar.
/// </summary>
public sealed class TranslateExtension : MarkupExtension
{
    public TranslateExtension(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        Key = key;
    }

    public string Key { get; set; }

    /// <summary>
    /// Key is read only here, so setting Key after the binding is provided has no effect on it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new TextObservable(Texts.Current.Bind(Key)).ToBinding();
}
