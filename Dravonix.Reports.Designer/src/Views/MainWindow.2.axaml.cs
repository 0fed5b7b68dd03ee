/*
 * Builds pieces of the main window in code instead of markup. The export handler factory returns
 * click handlers that pass a fixed export choice to the view model's export command. The two
 * builders return controls whose content comes entirely from bindings to an inherited data
 * context, and whose pointer and menu events go back to the window's own handlers. The toolbox
 * item expects to sit inside an ItemsControl, because its command comes from that control's data
 * context.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
    /// <summary>
    /// Each call captures its own choice, so one factory can back several export menu entries. A
    /// click before ViewModel is set does nothing.
    /// </summary>
    private EventHandler<RoutedEventArgs> CreateExportHandler(ExportChoice choice) =>
        async (_, _) =>
        {
            if (ViewModel is { } viewModel)
            {
                await viewModel.ExportAsCommand.ExecuteAsync(choice);
            }
        };

    private Control BuildToolboxItem()
    {
        var button = new Button();
        button.Classes.Add("toolboxItem");
        // Toggles the "active" style class as IsActive changes, so styles can highlight the
        // current item.
        button.BindClass("active", new Binding("IsActive"), null);
        button.Bind(ToolTip.TipProperty, new Binding("Description"));
        button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
        // The item's own data context is a single entry, so the command comes from the nearest
        // ItemsControl ancestor's data context. Outside an ItemsControl the binding finds no
        // source and the button has no command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenDataSourceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the item's whole data context as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.DoubleTapped += OnToolboxDoubleTapped;

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        button.Content = panel;
        // Opacity follows the negation of IsBusy, dimming the item's content while it is busy.
        panel.Bind(Visual.OpacityProperty, new Binding("!IsBusy"));

        var icon = new Image();
        panel.Children.Add(icon);
        icon.Bind(Image.SourceProperty, new Binding("Definition"));

        var text = new TextBlock();
        panel.Children.Add(text);
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        text.VerticalAlignment = VerticalAlignment.Center;

        return button;
    }

    private Control BuildDataSourceStatus()
    {
        // The non-null background lets the panel's empty space take pointer input, so the tooltip
        // and context menu work between the icon and the text.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        panel.Bind(ToolTip.TipProperty, new Binding("ToggleStatusTooltip"));

        var contextMenu = new ContextMenu();
        panel.ContextMenu = contextMenu;
        contextMenu.Bind(Visual.IsVisibleProperty, new Binding("CanRemoveDataSource"));

        var removeItem = new MenuItem();
        contextMenu.Items.Add(removeItem);
        // The localization extension may return either a binding or a plain value, so both cases
        // are handled below.
        var header = new TranslateExtension("Quitar fuente de datos").ProvideValue(null!);
        if (header is IBinding headerBinding)
        {
            removeItem.Bind(MenuItem.HeaderProperty, headerBinding);
        }
        else
        {
            removeItem.Header = header;
        }
        removeItem.Click += OnRemoveSource;

        var removeIcon = new Image();
        removeItem.Icon = removeIcon;
        // If the resource is missing or is not an IImage, the cast yields null and the menu item
        // shows no icon.
        removeIcon.Source = this.FindResource("Icon.Delete") as IImage;

        var healthIcon = new Image();
        panel.Children.Add(healthIcon);
        healthIcon.Bind(Image.SourceProperty, new Binding("HealthIconKey"));

        var healthText = new TextBlock();
        panel.Children.Add(healthText);
        healthText.Bind(TextBlock.TextProperty, new Binding("HealthStatus"));
        healthText.VerticalAlignment = VerticalAlignment.Center;

        return panel;
    }
}
