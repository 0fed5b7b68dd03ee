/*
 * Builds, in code, the card used to edit one derived field: a bordered panel with a name box and
 * remove button in a two-column header, then labelled boxes for comma-separated parameters and a
 * multi-line formula body. The editors bind by path to Name, Arguments, Body and RemoveCommand, so
 * the card needs a DataContext exposing those members. Every caption and watermark goes through
 * SetTranslated, which resolves a localization key with the caller's service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Views
{
    public partial class MainWindow : Window, IDesignerDialogs
    {
        /// <summary>Tarjeta de edición de un campo derivado: nombre, parámetros y cuerpo.</summary>
        private static Control BuildDerivedFieldItem(IServiceProvider services)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // A dynamic resource is looked up at runtime, so the background follows later changes
            // to the resource.
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Dravonix.Selection"));

            var panel = new StackPanel { Spacing = 2 };
            border.Child = panel;

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            panel.Children.Add(header);

            var nameBox = new TextBox { FontWeight = FontWeight.SemiBold };
            header.Children.Add(nameBox);
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            SetTranslated(nameBox, TextBox.WatermarkProperty, "ConIva", services);

            var removeButton = new Button
            {
                Margin = new Thickness(4, 0, 0, 0),
                Content = "✕"
            };
            header.Children.Add(removeButton);
            // Column 1 is the Auto column, so the button takes only its own width while the name
            // box fills the star column.
            Grid.SetColumn(removeButton, 1);
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

            var argumentsLabel = new TextBlock();
            panel.Children.Add(argumentsLabel);
            argumentsLabel.Classes.Add("label");
            SetTranslated(argumentsLabel, TextBlock.TextProperty, "Parámetros (separados por coma)", services);

            var argumentsBox = new TextBox();
            panel.Children.Add(argumentsBox);
            argumentsBox.Bind(TextBox.TextProperty, new Binding("Arguments"));
            SetTranslated(argumentsBox, TextBox.WatermarkProperty, "monto, tasa", services);
            // The family string lists fallbacks in order; the first one installed is used.
            argumentsBox.FontFamily = new FontFamily("Consolas, Liberation Mono, monospace");

            var bodyLabel = new TextBlock();
            panel.Children.Add(bodyLabel);
            bodyLabel.Classes.Add("label");
            SetTranslated(bodyLabel, TextBlock.TextProperty, "Cuerpo (sintaxis de fórmulas)", services);

            var bodyBox = new TextBox();
            panel.Children.Add(bodyBox);
            bodyBox.Bind(TextBox.TextProperty, new Binding("Body"));
            // Enter inserts a line break instead of being left unhandled, letting formula bodies
            // span lines.
            bodyBox.AcceptsReturn = true;
            bodyBox.TextWrapping = TextWrapping.Wrap;
            bodyBox.MinHeight = 44;
            SetTranslated(bodyBox, TextBox.WatermarkProperty, "Round(monto * (1 + tasa), 2)", services);
            bodyBox.FontFamily = new FontFamily("Consolas, Liberation Mono, monospace");

            return border;
        }

        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            // TranslateExtension may return a binding or a plain value, so both cases are handled.
            object value = new TranslateExtension(key).ProvideValue(services);
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                // A plain value is set once and is not updated later.
                target.SetValue(property, value);
            }
        }
    }
}
