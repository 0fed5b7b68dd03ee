/*
 * Exposes one key's translation from a Texts instance as a bindable property that Refresh marks as
 * changed.
 */
using System.ComponentModel;

namespace Dravonix.Reports.Designer.Localization;

public sealed class TextEntry : INotifyPropertyChanged
{
    private readonly Texts texts;
    private readonly string key;

    public TextEntry(Texts texts, string key)
    {
        this.texts = texts;
        this.key = key;
    }

    /// <summary>
    /// Re-read from the dictionary on every get, never cached here.
    /// </summary>
    public string Value => texts[key];

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}
