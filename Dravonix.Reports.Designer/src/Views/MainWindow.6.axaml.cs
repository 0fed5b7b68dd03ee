/*
 * Builds, in code, the card that edits one summary total: a themed border holding a header row
 * with the name, insert and remove buttons, a line of description, and labelled inputs for the
 * field, function, evaluation moment and reset. Every input binds by member name to SummaryEditor,
 * so the card reads and writes through its data context. The two formula boxes appear only when
 * that context's Show flags are true. Tooltips go through Traducir, which binds or sets the
 * translated text depending on what the translation extension returns.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Designer.Models;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer;
using Dravonix.Licencias.Cliente;
using Dravonix.Reports.Data.Definition;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;
using Dravonix.Reports.Engine;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Export;
using Dravonix.Reports.Rendering;
using Dravonix.Reports.Updater;

namespace Dravonix.Reports.Designer.Views;
public partial class MainWindow : Avalonia.Controls.Window, Dravonix.Reports.Designer.Services.IDesignerDialogs
    {
        // --- Editor de un resumen (total) dentro de la banda ---

        private Border CrearEditorResumen()
        {
            // The background comes from a dynamic resource, so the card follows theme changes
            // without being rebuilt.
            var nivel = new Border
            {
                [!Border.BackgroundProperty] = new DynamicResourceExtension("Dravonix.Selection"),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6),
                Margin = new Thickness(0, 0, 0, 6), Child = new StackPanel { Spacing = 2 },
            };
            // Child is assigned in the initializer just above, so the cast and the null-forgiving
            // operator always hold.
            var root = (StackPanel)nivel.Child!;

            var insertar = new Button
            {
                Margin = new Thickness(4, 0),
                Content = new Image { Source = this.FindResource("Icon.Insert") as IImage, Width = 16, Height = 16 },
                [!Button.CommandProperty] = new Binding(nameof(SummaryEditor.InsertCommand)),
            };
            // The header grid is "*,Auto,Auto": the name box stays in column 0 and takes the
            // remaining width, and the two buttons keep their natural size in columns 1 and 2.
            Grid.SetColumn(insertar, 1);
            Traducir(insertar, ToolTip.TipProperty, "Poner en la banda seleccionada");

            var quitar = new Button
            {
                Content = "✕",
                [!Button.CommandProperty] = new Binding(nameof(SummaryEditor.RemoveCommand)),
            };
            Grid.SetColumn(quitar, 2);
            Traducir(quitar, ToolTip.TipProperty, "Quitar este total");

            // The grid is added first, so the header row sits above the description and the inputs
            // in the vertical stack.
            root.Children.Add(new Avalonia.Controls.Grid
            {
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto,Auto"),
                Children =
                {
                    new TextBox { FontWeight = FontWeight.SemiBold, [!TextBox.TextProperty] = new Binding(nameof(SummaryEditor.Name)) },
                    insertar,
                    quitar,
                },
            });

            var detalle = new TextBlock { FontSize = 11, [!TextBlock.TextProperty] = new Binding(nameof(SummaryEditor.Description)) };
            detalle.Classes.Add("label");
            root.Children.Add(detalle);

            // Campo, función, momento de evaluación y reinicio del resumen.
            root.Children.Add(Etiqueta("Campo a resumir"));
            // The watermark shows both a plain field path and a braced formula reference as valid
            // input.
            root.Children.Add(TB(Bindings.Path(nameof(SummaryEditor.Field)), "Venta.Monto o {@Neto}").Mono());
            root.Children.Add(Etiqueta("Resumen"));
            // The option texts are bound as text, so the choice travels as the visible string and
            // not as an index.
            root.Children.Add(Opciones(Bindings.Path(nameof(SummaryEditor.FunctionText)),
                "Suma", "Cantidad", "Cantidad distinta", "Promedio", "Máximo", "Mínimo"));
            root.Children.Add(Etiqueta("Evaluar"));
            root.Children.Add(Opciones(Bindings.Path(nameof(SummaryEditor.ScopeText)),
                "En cada registro", "Al cambiar un campo", "Cuando la fórmula da verdadero"));
            // This formula box shares the Evaluar section: its watermark comes from ConditionLabel
            // and its visibility from ShowCondition, so one box serves whichever option needs a
            // formula.
            root.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding(nameof(SummaryEditor.ConditionText)),
                [!TextBox.WatermarkProperty] = new Binding(nameof(SummaryEditor.ConditionLabel)),
                [!Visual.IsVisibleProperty] = new Binding(nameof(SummaryEditor.ShowCondition)),
            }.Mono());
            root.Children.Add(Etiqueta("Reiniciar"));
            root.Children.Add(Opciones(Bindings.Path(nameof(SummaryEditor.ResetLevelText)),
                "Nunca (todo el reporte)", "Al empezar cada grupo", "Al cambiar un campo", "Cuando la fórmula da verdadero"));
            // It mirrors the evaluation box for the reset choice and uses the ResetCondition
            // members instead.
            root.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding(nameof(SummaryEditor.ResetConditionText)),
                [!TextBox.WatermarkProperty] = new Binding(nameof(SummaryEditor.ResetConditionLabel)),
                [!Visual.IsVisibleProperty] = new Binding(nameof(SummaryEditor.ShowResetCondition)),
            }.Mono());

            return nivel;
        }

        // Asigna un texto traducido, sea un valor fijo o un enlace al idioma activo.
        private static void Traducir(AvaloniaObject destino, AvaloniaProperty propiedad, string texto)
        {
            // The extension is called with no service provider, and its result is either a binding
            // to the active language or a fixed value, so each case needs its own branch below.
            var valor = new TranslateExtension(texto).ProvideValue(null!);
            // A binding is attached with Bind so the text updates when the language changes; any
            // other value is set once with SetValue.
            if (valor is IBinding enlace)
                destino.Bind(propiedad, enlace);
            else
                destino.SetValue(propiedad, valor);
        }
    }
