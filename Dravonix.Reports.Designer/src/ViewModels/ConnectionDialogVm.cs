/*
 * Supplies the item types for the connection dialog. EngineItem wraps a database engine
 * description with display text, a color brush and a logo image that is decoded lazily.
 * ConnectionField holds one editable connection setting whose flags choose the editor the view
 * shows.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

public sealed class EngineItem
{
    public EngineItem(DbEngineInfo info, string color)
    {
        Info = info; Color = color;
    }

    public DbEngineInfo Info { get; }
    public string Name => Info.DisplayName;
    public string Badge => Info.Badge;
    public string Color { get; }
    public string Sub => Info.IsFileOrObject ? L.T("Archivo") : Info.SuggestedProvider;

    private IImage? _logo;
    private bool _logoLoaded;
    /// <summary>
    /// When loading yields null, ??= calls LoadLogo again on every read, so the _logoLoaded flag
    /// makes later attempts return null without touching the assets.
    /// </summary>
    public IImage? Logo => _logo ??= LoadLogo();
    public bool HasLogo => Logo is not null;
    public bool HasNoLogo => Logo is null;

    // Decodifica Assets/Engines/<engine>.png (uri del proyecto Avalonia) si existe
    private IImage? LoadLogo()
    {
        if (_logoLoaded) return null;
        _logoLoaded = true;
        // The asset file name is the engine's enum name in lower case.
        var uri = new Uri($"avares://SeldeRix/Assets/Engines/{Info.Engine.ToString().ToLowerInvariant()}.png");
        try
        {
            if (AssetLoader.Exists(uri))
            {
                using var s = AssetLoader.Open(uri);
                return new Bitmap(s);
            }
        }
        catch (Exception ex)
        {
            // A read or decode failure is traced and leaves the item without a logo.
            Trace.WriteLine($"[Logo {Info.Engine}] {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// A new brush is built on every read, and a Color string that Color.Parse rejects throws here.
    /// </summary>
    public IBrush ColorBrush => new SolidColorBrush(Avalonia.Media.Color.Parse(Color));
}

/// <summary>Un campo de la conexión (UID / PWD / Password) editable en la ventana Conexión.</summary>
public partial class ConnectionField : ObservableObject
{
    public ConnectionField(string key, string label, string value, bool isPassword = false, bool isFile = false, string? hint = null, IReadOnlyList<string>? options = null)
    {
        // Null options become an empty list, so the field is edited as a text box.
        Options = options ?? Array.Empty<string>();
        Key = key; Label = label; _value = value; IsPassword = isPassword; IsFile = isFile; Hint = hint ?? string.Empty;
    }
    public string Key { get; }
    public string Label { get; }
    public bool IsPassword { get; }
    public bool IsFile { get; }
    public IReadOnlyList<string> Options { get; }            // valores predefinidos (puede no haber)
    public bool HasOptions => Options.Count > 0;
    /// <summary>
    /// IsText excludes password and file fields, whereas IsTextBox includes them whenever there are
    /// no options.
    /// </summary>
    public bool IsText => !IsPassword && !IsFile && !HasOptions;
    public bool IsTextBox => !HasOptions;                    // se edita con texto (incluye selector de carpeta)
    public string Hint { get; }                              // texto de ayuda al lado del campo
    public char PasswordChar => IsPassword ? '•' : '\0';

    /// <summary>
    /// The constructor assigns the backing field directly, so no change notification fires during
    /// construction.
    /// </summary>
    [ObservableProperty]
    private string _value;
}
