/*
 * Builds in code the visuals for two kinds of list item: a one-line name, and an editable card for
 * a conditional format rule. Each builder takes a service provider and returns its root control as
 * object. The rule card binds to the item's Condition, Foreground, Background, Bold and Italic
 * values and to its MoveUpCommand and RemoveCommand. Every watermark, tooltip and label on the
 * card passes through ApplyTranslation, which turns a text key into either a binding or a fixed
 * value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dravonix.Reports.Designer.Controls;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
    /// <summary>
    /// Shows the item's Name on one line; text too wide for its space is cut and ends with an
    /// ellipsis.
    /// </summary>
    private static object BuildTrimmedTextItem(IServiceProvider serviceProvider)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        return textBlock;
    }

    private static object BuildConditionalFormatRule(IServiceProvider serviceProvider)
    {
        var border = new Border();
        // A dynamic resource reference, so the border colour follows later changes to the
        // "Dravonix.Border" resource rather than being read once.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Dravonix.Border"));
        border.BorderThickness = new Thickness(1, 1, 1, 1);
        border.CornerRadius = new CornerRadius(6, 6, 6, 6);
        border.Padding = new Thickness(6, 6, 6, 6);
        border.Margin = new Thickness(0, 0, 0, 4);

        var panel = new StackPanel { Spacing = 2 };
        border.Child = panel;

        // Condición con botones de prioridad y borrado
        var conditionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // Columns "*,Auto,Auto" give the condition box all width the two buttons, sized to their
        // content, leave free.
        panel.Children.Add(conditionRow);

        // With no column set, the box stays in column 0.
        var conditionBox = new TextBox();
        conditionRow.Children.Add(conditionBox);
        conditionBox.Bind(TextBox.TextProperty, new Binding("Condition"));
        // The watermark key is a sample condition expression, passed through translation like
        // every other key here.
        ApplyTranslation(conditionBox, TextBox.WatermarkProperty, "CurrentFieldValue > 1000", serviceProvider);
        // A list of font families; the first one installed is used.
        conditionBox.FontFamily = new FontFamily("Consolas, Liberation Mono, monospace");

        var moveUpButton = new Button();
        conditionRow.Children.Add(moveUpButton);
        Grid.SetColumn(moveUpButton, 1);
        moveUpButton.Margin = new Thickness(4, 0, 4, 0);
        moveUpButton.Content = "▲";
        moveUpButton.Bind(Button.CommandProperty, new Binding("MoveUpCommand"));
        ApplyTranslation(moveUpButton, ToolTip.TipProperty, "Subir prioridad", serviceProvider);

        var removeButton = new Button();
        conditionRow.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 2);
        removeButton.Content = "✕";
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ApplyTranslation(removeButton, ToolTip.TipProperty, "Quitar la regla", serviceProvider);

        // Colores de texto y fondo
        var colorRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*") };
        // Columns "*,6,*" split the row into two equal halves with a 6-pixel gap; foreground stays
        // in column 0 and background goes to column 2.
        panel.Children.Add(colorRow);

        var foregroundField = new ColorField();
        colorRow.Children.Add(foregroundField);
        foregroundField.Bind(ColorField.TextProperty, new Binding("Foreground"));
        // Lets the field accept empty text, as does the background field below.
        foregroundField.AllowEmpty = true;
        ApplyTranslation(foregroundField, ColorField.WatermarkProperty, "color texto", serviceProvider);

        var backgroundField = new ColorField();
        colorRow.Children.Add(backgroundField);
        Grid.SetColumn(backgroundField, 2);
        backgroundField.Bind(ColorField.TextProperty, new Binding("Background"));
        backgroundField.AllowEmpty = true;
        ApplyTranslation(backgroundField, ColorField.WatermarkProperty, "fondo", serviceProvider);

        // Estilo de fuente
        var styleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        panel.Children.Add(styleRow);

        var boldCheck = new CheckBox();
        styleRow.Children.Add(boldCheck);
        ApplyTranslation(boldCheck, ContentControl.ContentProperty, "Negrita", serviceProvider);
        boldCheck.Bind(CheckBox.IsCheckedProperty, new Binding("Bold"));

        var italicCheck = new CheckBox();
        styleRow.Children.Add(italicCheck);
        ApplyTranslation(italicCheck, ContentControl.ContentProperty, "Cursiva", serviceProvider);
        italicCheck.Bind(CheckBox.IsCheckedProperty, new Binding("Italic"));

        // The border is the card's root; all rows above hang off its StackPanel.
        return border;
    }

    /// <summary>
    /// Resolves the key with the caller's service provider. A binding result is attached so the
    /// property tracks it; any other result is stored once as a fixed value.
    /// </summary>
    private static void ApplyTranslation(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        object value = new TranslateExtension(key).ProvideValue(serviceProvider);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
