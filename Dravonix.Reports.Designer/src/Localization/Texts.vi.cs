using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

using Dravonix.Licencias.Cliente;

namespace Dravonix.Reports.Designer.Localization;

/// <summary>
/// <para>Español (ES-419) is the base language and the keys are the Spanish sentences themselves.
/// <c>Texts.Current["Licencia"]</c> therefore means just what it says: "Licencia". There is no
/// extra table for Spanish, translating this application to another language is a matter of
/// writing one more column, and a sentence missing from the table is shown in Spanish rather than
/// as an empty space.</para>
/// <para>The instance is observable. A header of the interface binds to it once and keeps working
/// when the language changes: the window is not rebuilt and the controls are not recreated.</para>
/// <para>Messages that are not looked up by their Spanish text (licence messages, status lines)
/// live in <see cref="Keyed"/> under a short key with their Spanish and English text;
/// <see cref="Get"/> looks there first.</para>
/// </summary>
public sealed partial class Texts : INotifyPropertyChanged
{
    /// <summary>The one instance. There is no other window whose language could differ from this.</summary>
    public static Texts Current { get; } = new Texts();

    AppLanguage _language;

    /// <summary>
    /// Ordinal: keys that differ only in case or accent form get separate entries. Entries are
    /// never removed, so each bound key lives as long as Current.
    /// </summary>
    readonly Dictionary<string, TextEntry> _bound = new(StringComparer.Ordinal);

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The language the interface is in.</summary>
    public AppLanguage Language => _language;

    /// <summary><c>true</c> when the interface is in English.</summary>
    public bool IsEnglish => _language == AppLanguage.English;

    /// <summary>The culture used to format numbers and words: <b>en-US</b> in English, <b>es-419</b> otherwise.</summary>
    public CultureInfo Culture => IsEnglish ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("es-419");

    /// <summary>The way a text is written in the current language.</summary>
    public string this[string key] => Get(key, _language);

    /// <summary>The message of a licence text, with its placeholders filled in.</summary>
    /// <param name="text">A sentence produced by the Licences component.</param>
    public string this[LicenseText? text] => text is null ? string.Empty : text.Fill(Get(text.Key, _language));

    /// <summary>Fills in a message written with <c>{0}</c>, <c>{1}</c>…, in the current language.</summary>
    public string Format(string key, params object?[] arguments) =>
        arguments is { Length: > 0 } ? string.Format(Culture, Get(key, _language), arguments) : Get(key, _language);

    /// <summary>Change the language. Every entry bound to this instance redraws itself.</summary>
    /// <returns><c>true</c> when the language changed; changing to the one already in use does nothing.</returns>
    public bool Use(AppLanguage language)
    {
        // Choosing the language already in use neither refreshes entries nor raises
        // PropertyChanged.
        if (_language == language)
        {
            return false;
        }

        // Assigned before any entry refreshes or any listener is notified, so the indexer and
        // Language already give the new language inside those callbacks.
        _language = language;

        foreach (var entry in _bound.Values)
        {
            entry.Refresh();
        }

        // Only Language is announced; IsEnglish and Culture change with it but raise no event of
        // their own.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        return true;
    }

    /// <summary>A live entry for a key, shared by everyone who asks for the same key.</summary>
    public TextEntry Bind(string key)
    {
        if (!_bound.TryGetValue(key, out var entry))
        {
            // Created once per key; later calls for that key return this same instance.
            entry = new TextEntry(this, key);
            _bound[key] = entry;
        }

        return entry;
    }

    /// <summary>The text for a key in a given language; missing from the table means Spanish.</summary>
    public static string Get(string key, AppLanguage language)
    {
        // Keyed wins over Literal and holds its own Spanish, so "Close" gives "Cerrar" in Spanish
        // rather than the key.
        if (Keyed.TryGetValue(key, out var texts))
        {
            return language == AppLanguage.English ? texts.English : texts.Spanish;
        }

        // Literal is only read in English. "Cerrar" gives "Close", and an untranslated sentence
        // falls through to itself.
        if (language == AppLanguage.English && Literal.TryGetValue(key, out var literal))
        {
            return literal;
        }

        // Spanish is the keys themselves: <c>Texts.Current["Licencia"]</c> is "Licencia", and a
        // sentence that was never translated stays in Spanish rather than turning into an empty
        // bar on the window.
        return key;
    }

    /// <summary>The Spanish sentences that have an English translation.</summary>
    public static IReadOnlyCollection<string> LiteralKeys => Literal.Keys;
}
