/*
 * Builds the whole connection dialog in code: window settings, shared styles, a footer with test,
 * cancel and add actions, a left list of engines, a scrolling detail form and a busy overlay. The
 * controls reach their data through bindings by property name against the window's DataContext.
 * The commands, flags and collections named here must therefore exist on whatever object is set
 * there. Colours come from theme resources through dynamic resource bindings and icons from a
 * one-time resource lookup. User-facing text comes from keys routed through Translated, which
 * either binds or sets each text property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Dravonix.Reports.Data;
using Dravonix.Reports.Designer.Controls;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class ConnectionWindow : Window
{
    /// <summary>
    /// Window properties and styles are set first, the four regions are built as locals, and
    /// Content is assigned last. The styles added to this window cascade to descendants, so they
    /// reach the controls created below and also the controls the item templates create later.
    /// </summary>
    private void BuildLayout()
    {
        // The avares URI names the assembly SeldeRix. If the asset isn't found in that assembly,
        // AssetLoader.Open throws and the window can't be built.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://SeldeRix/Assets/dravonix-logo.png")));
        // The title goes through the same translation path as every label here; the Spanish text
        // passed in is the lookup key given to TranslateExtension.
        Translated(this, TitleProperty, "Nueva conexión de datos");
        // The window opens at 1050×670 and can't be resized below 860×540. That minimum leaves at
        // least 860 − 290 = 570 pixels beside the fixed-width engine panel for the detail form.
        Width = 1050;
        Height = 670;
        MinWidth = 860;
        MinHeight = 540;
        // The window is kept out of the taskbar and centred over its owner. CenterOwner only has
        // something to centre on when the window is shown with an owner, for example through
        // ShowDialog(owner).
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The ! indexer creates a binding instead of assigning a value once, so background and
        // foreground follow these resource keys if the theme dictionary replaces them.
        this[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Dravonix.Background");
        this[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Dravonix.Text");

        // This style applies to every Button in the window, including the footer and query
        // buttons. It fixes their height at 36 pixels and centres the content vertically so icon
        // and text line up.
        Styles.Add(new Style(s => s.OfType<Button>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 36d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // These are class selectors: only TextBlocks that list "label" or "section" in Classes
        // pick them up. Labels get the muted colour with 8 pixels above and 3 below, which
        // separates each field caption from the input under it.
        Styles.Add(new Style(s => s.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Dravonix.TextMuted")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 3))
            }
        });
        // Section headings such as the engine list header and the report data header share this
        // small bold muted look.
        Styles.Add(new Style(s => s.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Dravonix.TextMuted"))
            }
        });

        // The footer is docked to the bottom and added to the DockPanel first, so it spans the
        // full width under both the engine list and the detail form. Its "*,Auto" columns give the
        // left status area all remaining width and the right-hand buttons only the width they
        // need.
        var footer = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Dravonix.Panel"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Dravonix.Border"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new Button
                            {
                                // The ! at the start of the path negates IsBusy, so the test
                                // button is disabled exactly while work is running. The check and
                                // cancel icons beside it show only when StatusIsOk or
                                // StatusIsError is true, and neither shows when both are false.
                                // The Status text wraps once it reaches 460 pixels.
                                [!Button.CommandProperty] = new Binding("TestCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new Image { Source = FindIcon("Icon.AddConnection"), Width = 20, Height = 20 },
                                        Translated(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Probar conexión")
                                    }
                                }
                            },
                            new Image
                            {
                                Source = FindIcon("Icon.Check"),
                                Width = 18,
                                Height = 18,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("StatusIsOk")
                            },
                            new Image
                            {
                                Source = FindIcon("Icon.Cancel"),
                                Width = 18,
                                Height = 18,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("StatusIsError")
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Status"),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 460
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                // Unlike the test and add buttons, Cancel has no IsBusy binding.
                                // IsCancel makes Escape invoke it as well as a click. The add
                                // button beside it is disabled while busy and carries the "accent"
                                // class.
                                [!Button.CommandProperty] = new Binding("CancelCommand"),
                                IsCancel = true,
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new Image { Source = FindIcon("Icon.Cancel"), Width = 18, Height = 18 },
                                        Translated(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Cancelar")
                                    }
                                }
                            },
                            new Button
                            {
                                Classes = { "accent" },
                                [!Button.CommandProperty] = new Binding("AddCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new Image { Source = FindIcon("Icon.Database"), Width = 18, Height = 18 },
                                        Translated(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Agregar al reporte")
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        // The engine panel is 290 pixels wide and docked left after the footer, so it runs from
        // the top of the window down to the footer. Inside it, the header is docked to the top and
        // the legal note to the bottom before the ListBox, which as last child fills the space
        // between them. SelectedItem binds two-way by default, so a click writes the chosen item
        // back to SelectedEngine. Every EngineItem row is built by BuildProviderItem.
        var enginesPanel = new Border
        {
            [DockPanel.DockProperty] = Dock.Left,
            Width = 290,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Dravonix.Panel"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Dravonix.Border"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The header has two lines: the section title and a muted subtitle, set 14
                        // pixels in from the panel edges.
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(14, 12, 14, 6),
                        Spacing = 2,
                        Children =
                        {
                            Translated(new TextBlock { Classes = { "section" } }, TextBlock.TextProperty, "MOTORES Y FUENTES"),
                            Translated(new TextBlock
                            {
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Dravonix.TextMuted")
                            }, TextBlock.TextProperty, "Los mismos de Dravonix Migrator")
                        }
                    },
                    new Border
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("Dravonix.Border"),
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Padding = new Thickness(14, 8, 14, 10),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Image
                                {
                                    // The icon is top-aligned with a 1-pixel nudge so it sits
                                    // beside the first line of the wrapped note. The note's
                                    // MaxWidth of 238 equals the 290-pixel panel width less 14 +
                                    // 14 padding, the 16-pixel icon and the 8-pixel spacing: 290 −
                                    // 28 − 16 − 8 = 238.
                                    Source = FindIcon("Icon.Info"),
                                    Width = 16,
                                    Height = 16,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(0, 1, 0, 0)
                                },
                                Translated(new TextBlock
                                {
                                    TextWrapping = TextWrapping.Wrap,
                                    FontSize = 11,
                                    MaxWidth = 238,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Dravonix.TextMuted")
                                }, TextBlock.TextProperty, "Todas las bases de datos y productos mencionados son marcas registradas de sus respectivos fabricantes. Dravonix Software Consulting no está afiliada a ellos.")
                            }
                        }
                    },
                    new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Engines"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedEngine"),
                        Background = Brushes.Transparent,
                        Margin = new Thickness(6, 0, 6, 0),
                        ItemTemplate = new FuncDataTemplate<EngineItem>((_, _) => BuildProviderItem())
                    }
                }
            }
        };

        // This panel is added last to the DockPanel and has no Dock set, so it fills whatever the
        // footer and engine list leave. The ScrollViewer lets the form scroll when the window is
        // shorter than its content. Fields renders one CreateFieldView per ConnectionField inside
        // the panel CreateFieldsPanel returns. The query box further down accepts line breaks and
        // keeps a fixed 110-pixel height. Its font list is a fallback chain, so the first
        // installed monospace face is used.
        var detailPanel = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(22, 16, 22, 16),
                Children =
                {
                    new TextBlock
                    {
                        // Title, description and note follow the selected engine through
                        // EngineTitle, ProviderText and EngineNote.
                        [!TextBlock.TextProperty] = new Binding("EngineTitle"),
                        FontSize = 20,
                        FontWeight = FontWeight.Bold
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ProviderText"),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Dravonix.TextMuted")
                    },
                    Translated(new TextBlock { Classes = { "label" } }, TextBlock.TextProperty, "Nombre de la conexión"),
                    new TextBox
                    {
                        [!TextBox.TextProperty] = new Binding("ConnectionName")
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Fields"),
                        ItemsPanel = new FuncTemplate<Panel?>(() => CreateFieldsPanel()),
                        ItemTemplate = new FuncDataTemplate<ConnectionField>((_, _) => CreateFieldView())
                    },
                    Translated(new CheckBox
                    {
                        [!ToggleButton.IsCheckedProperty] = new Binding("RememberPassword"),
                        Margin = new Thickness(0, 12, 0, 0)
                    }, ContentControl.ContentProperty, "Recordar la contraseña en este equipo (cifrada, nunca se guarda en el .orpt)"),
                    new Border
                    {
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("Dravonix.Selection"),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12, 10, 12, 10),
                        Margin = new Thickness(0, 12, 0, 0),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                new Image
                                {
                                    // The engine note box uses the selection colour as its
                                    // background. Its text wraps at 620 pixels, with the icon held
                                    // to the top beside the first line.
                                    Source = FindIcon("Icon.Info"),
                                    Width = 18,
                                    Height = 18,
                                    VerticalAlignment = VerticalAlignment.Top
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("EngineNote"),
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxWidth = 620
                                }
                            }
                        }
                    },
                    new Border
                    {
                        Height = 1,
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("Dravonix.Border"),
                        Margin = new Thickness(0, 18, 0, 8)
                    },
                    Translated(new TextBlock { Classes = { "section" } }, TextBlock.TextProperty, "DATOS DEL REPORTE"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                // The grid has two equal columns with a fixed 16-pixel gutter: the
                                // table picker sits in column 0, the source name in column 2, and
                                // column 1 stays empty. The ComboBox shows its placeholder while
                                // nothing is selected, which includes the state before Tables has
                                // any items. Each SchemaTable item is drawn by
                                // CreateTableItemView.
                                Children =
                                {
                                    Translated(new TextBlock { Classes = { "label" } }, TextBlock.TextProperty, "Tabla, vista u hoja"),
                                    Translated(new ComboBox
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Tables"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTable"),
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        MaxDropDownHeight = 400,
                                        ItemTemplate = new FuncDataTemplate<SchemaTable>((_, _) => CreateTableItemView())
                                    }, ComboBox.PlaceholderTextProperty, "Primero pulsa «Probar conexión» (abajo a la izquierda)")
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Children =
                                {
                                    Translated(new TextBlock { Classes = { "label" } }, TextBlock.TextProperty, "Nombre de la fuente de datos"),
                                    Translated(new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("SourceName")
                                    }, TextBox.WatermarkProperty, "Se llena solo con el nombre de la tabla"),
                                    Translated(new TextBlock
                                    {
                                        FontSize = 11,
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Dravonix.TextMuted"),
                                        Margin = new Thickness(0, 3, 0, 0)
                                    }, TextBlock.TextProperty, "Es el nombre con que el reporte llama a estos datos: los campos quedan como {Nombre.Campo}. Puedes dejar el de la tabla o poner uno más claro, por ejemplo Clientes.")
                                }
                            }
                        }
                    },
                    Translated(new TextBlock { Classes = { "label" } }, TextBlock.TextProperty, "Consulta SQL (los parámetros del reporte se escriben @Nombre). En Excel: nombre de la hoja."),
                    new TextBox
                    {
                        [!TextBox.TextProperty] = new Binding("Query"),
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        Height = 110,
                        FontFamily = new FontFamily("Consolas, Cascadia Mono, DejaVu Sans Mono, Liberation Mono")
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                // The query test goes through TryQueryCommand and is disabled
                                // while busy, like the connection test in the footer. FieldsText
                                // beside the button wraps at 560 pixels.
                                [!Button.CommandProperty] = new Binding("TryQueryCommand"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new Image { Source = FindIcon("Icon.Preview"), Width = 18, Height = 18 },
                                        Translated(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Probar consulta")
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("FieldsText"),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 560
                            }
                        }
                    }
                }
            }
        };

        // This is the second child of the root grid, so when visible it is drawn over the whole
        // DockPanel, footer included. Because it has a non-null background it is hit-testable, so
        // pointer input can't reach the controls beneath while IsBusy is true, and the wait cursor
        // shows across the window.
        var busyOverlay = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
            Background = new SolidColorBrush(Color.FromUInt32(0xB30B1F3A)),
            Cursor = new Cursor(StandardCursorType.Wait),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 22,
                Children =
                {
                    new DravonixLoader
                    {
                        // The loader has its own IsBusy binding as well as its parent's; both
                        // follow the same flag.
                        [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                        LoaderSize = 2.2,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    Translated(new TextBlock
                    {
                        Foreground = Brushes.White,
                        FontSize = 15,
                        FontWeight = FontWeight.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }, TextBlock.TextProperty, "Conectando y leyendo datos…")
                }
            }
        };

        // The root grid puts both children in its single cell, the DockPanel underneath and the
        // busy overlay on top.
        Content = new Grid
        {
            Children =
            {
                new DockPanel
                {
                    // Order matters here: DockPanel docks children in sequence and lets the last
                    // one fill the rest. If detailPanel were not last, its default Left dock would
                    // make it claim an edge instead. If enginesPanel came before footer, the
                    // footer would shrink to the area right of the engine list.
                    Children =
                    {
                        footer,
                        enginesPanel,
                        detailPanel
                    }
                },
                busyOverlay
            }
        };
    }

    /// <summary>
    /// The key is resolved once through the window's resource lookup and cast to IImage. A missing
    /// key, or a resource of another type, yields null, which leaves the Image empty instead of
    /// throwing. Source is assigned rather than bound, so replacing the resource later does not
    /// update these icons.
    /// </summary>
    private IImage? FindIcon(string key) => this.FindResource(key) as IImage;

    /// <summary>
    /// The helper returns the same target so it can be used inline inside object and collection
    /// initializers. The key is the Spanish text handed to TranslateExtension.
    /// </summary>
    private static T Translated<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // The extension is used outside markup here, so no service provider is passed. The result
        // is handled below either as a binding or as a plain value.
        object value = new TranslateExtension(key).ProvideValue(null!);
        // A binding is attached with Bind so later values it produces keep reaching the property.
        // Any other value is written once with SetValue, and nothing here updates it afterwards.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        // Returning the target lets callers wrap a control in place, for example Translated(new
        // TextBlock(...), TextBlock.TextProperty, key) inside a Children list.
        return target;
    }
}
