/*
 * Shows a modal, themed message window built in code: an icon docked left of a bold title and a
 * wrapped message, above a right-aligned row of buttons. Each button is described by a tuple of
 * caption, icon key, result and default flag; clicking one stores its result and closes the
 * window. ShowAsync offers a single accept button, and AskYesNoCancelAsync awaits the dialog and
 * returns true, false or null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Views;

/// <summary>Diálogo modal propio: barra de título del tema, los textos con saltos de línea y botones con icono.</summary>
public sealed class MessageDialog : Window
{
    /// <summary>
    /// Stays null unless a button is clicked, so closing through the title bar reads the same as
    /// Cancel.
    /// </summary>
    private bool? _result;

    private MessageDialog(string title, string message, string iconKey,
        IReadOnlyList<(string Text, string IconKey, bool? Result, bool IsDefault)> buttons)
    {
        Title = title;
        Width = 480;
        // Width is fixed at 480 and only the height follows the content, so long messages make the
        // window taller, not wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource gives null for a missing key, so these brushes can stay unset instead of
        // throwing.
        Background = Resource("Dravonix.Panel") as IBrush;
        Foreground = Resource("Dravonix.Text") as IBrush;

        var icon = new Image
        {
            Width = 40, Height = 40,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 16, 0),
            Source = Resource(iconKey) as IImage,
        };

        var textos = new StackPanel { Spacing = 8 };
        textos.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        textos.Children.Add(new TextBlock
        {
            Text = message, FontSize = 13.5, LineHeight = 20, TextWrapping = TextWrapping.Wrap,
        });

        var cuerpo = new DockPanel { Margin = new Thickness(22, 20, 22, 8) };
        DockPanel.SetDock(icon, Dock.Left);
        cuerpo.Children.Add(icon);
        cuerpo.Children.Add(textos);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 12, 22, 18),
        };
        foreach (var (text, key, result, isDefault) in buttons)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // A button whose icon key does not resolve to an IImage shows its caption only.
            if (Resource(key) is IImage glyph)
            {
                content.Children.Add(new Image { Source = glyph, Width = 18, Height = 18 });
            }

            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

            // Escape presses the IsCancel button. In the three-button form only Cancel, with
            // result null, has it; a lone button has it too, so Escape in ShowAsync acts as Accept
            // with result true.
            var boton = new Button { Content = content, MinWidth = 96, Height = 36, IsDefault = isDefault, IsCancel = result == null || buttons.Count == 1 };
            if (isDefault)
            {
                boton.Classes.Add("accent");
            }

            boton.Click += (_, _) =>
            {
                _result = result;
                Close();
            };
            botones.Children.Add(boton);
        }

        Content = new StackPanel { Children = { cuerpo, botones } };
    }

    private static object? Resource(string key)
        => Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value : null;

    public static Task ShowAsync(Window? owner, string title, string message, MessageKind kind)
    {
        // Warning and Error get their own icon keys; any other kind falls back to Icon.Info.
        var icon = kind switch
        {
            MessageKind.Warning => "Icon.Later",
            MessageKind.Error => "Icon.Cancel",
            _ => "Icon.Info",
        };

        var dialog = new MessageDialog(title, message, icon, new[]
        {
            (L.T("Aceptar"), "Icon.Check", (bool?)true, true),
        });
        return dialog.ShowDialog(owner);
    }

    public static async Task<bool?> AskYesNoCancelAsync(Window? owner, string title, string message)
    {
        var dialog = new MessageDialog(title, message, "Icon.Help", new[]
        {
            (L.T("Sí"), "Icon.Save", (bool?)true, true),
            (L.T("No"), "Icon.Delete", (bool?)false, false),
            (L.T("Cancelar"), "Icon.Cancel", (bool?)null, false),
        });

        await dialog.ShowDialog(owner);
        // Read after the dialog closes: true for Sí, false for No, and null for Cancel, Escape or
        // closing the window.
        return dialog._result;
    }
}
