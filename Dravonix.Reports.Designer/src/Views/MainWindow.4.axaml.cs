/*
 * Builds, in code rather than markup, the visual entry shown for each style in the styles list,
 * and the action buttons inside it. Every binding uses a relative path, so the entry relies on the
 * DataContext it inherits from the list item. That item must expose Name, Description,
 * RemoveCommand, ApplyToSelectionCommand and TakeFromSelectionCommand. Tooltip and caption texts
 * go through SetTranslated with the service provider handed to the builder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
    #region Style entry template

    /// <summary>
    /// Builds one entry of the styles list: the editable style name with a remove
    /// button, its description and the buttons that apply the style to the
    /// selection or take it from the selection.
    /// </summary>
    private static Control BuildStyleEntry(IServiceProvider services)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // A dynamic resource lets the background follow resource or theme changes while the window
        // runs.
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Dravonix.Selection"));

        var content = new StackPanel { Spacing = 2 };
        border.Child = content;

        // With "*,Auto", the name box fills the leftover width and the remove button keeps its
        // natural size in the second column.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(header);

        var nameBox = new TextBox();
        header.Children.Add(nameBox);
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        nameBox.FontWeight = FontWeight.SemiBold;

        var removeButton = new Button();
        header.Children.Add(removeButton);
        // Without this call, both children would sit in column 0 and overlap.
        Grid.SetColumn(removeButton, 1);
        removeButton.Margin = new Thickness(4, 0, 0, 0);
        removeButton.Content = "✕";
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

        var description = new TextBlock();
        content.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.FontSize = 11;
        description.TextWrapping = TextWrapping.Wrap;
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Dravonix.TextMuted"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        content.Children.Add(actions);

        // These texts are passed as keys, not shown directly; SetTranslated resolves them.
        actions.Children.Add(CreateStyleAction(
            "ApplyToSelectionCommand",
            "Aplica este estilo a los controles seleccionados",
            "Aplicar a la selección",
            services));
        actions.Children.Add(CreateStyleAction(
            "TakeFromSelectionCommand",
            "Toma el formato del control seleccionado y lo pasa a todos los que usan el estilo",
            "Tomar de la selección",
            services));

        return border;
    }

    /// <summary>Creates a style action button bound to the given command, with translated tip and caption.</summary>
    private static Button CreateStyleAction(string commandPath, string tipKey, string textKey, IServiceProvider services)
    {
        var button = new Button();
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        SetTranslated(button, ToolTip.TipProperty, tipKey, services);

        // The caption goes in a separate TextBlock so that SetTranslated can target its Text
        // property, just as it targets the tooltip above.
        var label = new TextBlock();
        button.Content = label;
        SetTranslated(label, TextBlock.TextProperty, textKey, services);
        return button;
    }

    #endregion
}
