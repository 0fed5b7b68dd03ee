/*
 * Builds two item templates in code: a horizontal data-source entry with an icon and a name, and a
 * sort row with an expression box, a descending checkbox and a remove button. Each control binds
 * by property name to the item it shows, so that item must expose Icon and Name, or Expression,
 * Descending and RemoveCommand. Visible text goes through SetTranslated, which passes each
 * builder's service provider to TranslateExtension.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
    private partial class XamlClosure_8
    {
        // Elemento de fuente de datos: icono y nombre en horizontal.
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var icon = new Image();
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            panel.Children.Add(icon);

            // CharacterEllipsis cuts a name that doesn't fit the available width to an ellipsis
            // instead of wrapping it.
            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(name);

            return panel;
        }

        // Fila de orden: expresión, casilla descendente y botón para quitarla.
        public static object Build_4(IServiceProvider serviceProvider)
        {
            // The star column gives the expression box all the width left after the checkbox and
            // button take their natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var expression = new TextBox
            {
                FontFamily = new FontFamily("Consolas, Liberation Mono, monospace")
            };
            expression.Bind(TextBox.TextProperty, new Binding("Expression"));
            // The watermark key shows both accepted forms of a sort expression, a field path or a
            // braced parameter.
            SetTranslated(expression, TextBox.WatermarkProperty, "Venta.Fecha o {@Total}", serviceProvider);
            grid.Children.Add(expression);

            var descending = new CheckBox
            {
                Margin = new Thickness(6, 0, 6, 0)
            };
            Grid.SetColumn(descending, 1);
            SetTranslated(descending, ContentControl.ContentProperty, "Desc.", serviceProvider);
            descending.Bind(ToggleButton.IsCheckedProperty, new Binding("Descending"));
            SetTranslated(descending, ToolTip.TipProperty, "Descendente (mayor primero)", serviceProvider);
            grid.Children.Add(descending);

            var remove = new Button
            {
                Content = "✕"
            };
            Grid.SetColumn(remove, 2);
            // The button has no click handler; pressing it runs the RemoveCommand of the row's
            // item.
            remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            SetTranslated(remove, ToolTip.TipProperty, "Quitar este orden", serviceProvider);
            grid.Children.Add(remove);

            return grid;
        }

        /// <summary>
        /// TranslateExtension may return a binding or a plain value; a binding is attached with
        /// Bind so later changes reach the property, while anything else is set once with SetValue.
        /// </summary>
        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new TranslateExtension(key).ProvideValue(serviceProvider);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
