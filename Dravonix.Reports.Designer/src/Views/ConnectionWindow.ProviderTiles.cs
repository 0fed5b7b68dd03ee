/*
 * Builds in code the visual tree for each entry in the connection window's provider list: a
 * two-column grid as the items panel, and an item template that places an icon area beside a name
 * and subtitle. Each item binds by name to its data context's HasLogo, HasNoLogo, Logo,
 * ColorBrush, Badge, Name and Sub properties. The icon area overlays a white logo card and a drawn
 * fallback glyph, and the two flags decide which one shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Path = Avalonia.Controls.Shapes.Path;

namespace Dravonix.Reports.Designer.Views;

public partial class ConnectionWindow : Window
{
    public ConnectionWindow()
    {
        BuildLayout();
    }

    private static FuncDataTemplate<object> CreateProviderItemTemplate()
    {
        // Both the data item and the namescope argument are ignored, so every item gets the same
        // control tree, and its content comes only from bindings to its DataContext.
        return new FuncDataTemplate<object>((_, _) => BuildProviderItem());
    }

    private static FuncTemplate<Panel?> CreateProviderPanelTemplate()
    {
        // Items fill each row left to right, two per row; for example, five providers give three
        // rows with the last cell empty.
        return new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });
    }

    private static Control BuildProviderItem()
    {
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 3, 0, 3)
        };

        // A Panel stacks its children in one cell, so the logo card and the fallback overlap
        // unless the HasLogo and HasNoLogo flags keep exactly one of them visible.
        var iconHost = new Panel
        {
            Width = 54,
            Height = 44,
            VerticalAlignment = VerticalAlignment.Center
        };
        root.Children.Add(iconHost);

        var logoBorder = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(2),
            Width = 44,
            Height = 44,
            BorderThickness = new Thickness(1)
        };
        logoBorder.Bind(Visual.IsVisibleProperty, new Binding("HasLogo"));
        // A dynamic resource lets the border brush follow theme changes at runtime instead of
        // being fixed when the item is built.
        logoBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Dravonix.Border"));
        iconHost.Children.Add(logoBorder);

        var logo = new Image { Stretch = Stretch.Uniform };
        logo.Bind(Image.SourceProperty, new Binding("Logo"));
        // The image fits in 44 minus 2×1 border minus 2×2 padding, which is 38 pixels square, so
        // most logos are scaled down; high-quality interpolation keeps them smooth.
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        logoBorder.Child = logo;

        var fallback = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        fallback.Bind(Visual.IsVisibleProperty, new Binding("HasNoLogo"));
        iconHost.Children.Add(fallback);

        var iconBox = new Viewbox
        {
            Width = 26,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        fallback.Children.Add(iconBox);

        // The canvas matches the 0–24 coordinate space of the path data, and the Viewbox scales it
        // to 26 pixels.
        var canvas = new Canvas { Width = 24, Height = 24 };
        iconBox.Child = canvas;

        // The shape is a cylinder: curved ends between x 4 and 20, with straight sides from y 5
        // down to 19.
        var cylinder = new Path
        {
            Data = Geometry.Parse("M4,5 C4,2.8 20,2.8 20,5 V19 C20,21.2 4,21.2 4,19 Z")
        };
        cylinder.Bind(Shape.FillProperty, new Binding("ColorBrush"));
        canvas.Children.Add(cylinder);

        // Three semi-transparent white arcs at y 5, 10 and 15 are drawn over the filled cylinder
        // as band lines.
        var rings = new Path
        {
            Stroke = Brushes.White,
            StrokeThickness = 1.3,
            Opacity = 0.85,
            Data = Geometry.Parse("M4,5 C4,7.2 20,7.2 20,5 M4,10 C4,12.2 20,12.2 20,10 M4,15 C4,17.2 20,17.2 20,15")
        };
        canvas.Children.Add(rings);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 0, 3, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The badge uses the same ColorBrush as the cylinder, so the glyph and its label share one
        // colour per provider.
        badge.Bind(Border.BackgroundProperty, new Binding("ColorBrush"));
        fallback.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badge.Child = badgeText;

        var texts = new StackPanel();
        root.Children.Add(texts);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(title);

        var description = new TextBlock { FontSize = 11 };
        description.Bind(TextBlock.TextProperty, new Binding("Sub"));
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Dravonix.TextMuted"));
        texts.Children.Add(description);

        return root;
    }
}
