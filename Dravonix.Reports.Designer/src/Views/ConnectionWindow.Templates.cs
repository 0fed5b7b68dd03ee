/*
 * Builds in code the controls that show each field and each table of the connection dialog. Every
 * control binds by property name to the item it renders. The window is also wired to its
 * ConnectionViewModel once that becomes the DataContext. The view model then asks the window to
 * close, or to pick a file, through the callback and event set here, so it never touches Avalonia
 * itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

/// <summary>Plantillas de los campos y tablas del diálogo de conexión, y su enlace con el modelo.</summary>
public partial class ConnectionWindow
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Returns without wiring anything when the DataContext is null or is any other type.
        if (DataContext is not ConnectionViewModel vm) return;
        // Agregar devuelve true al que espera el diálogo; Cancelar, false.
        vm.CloseRequested += (_, added) => Close(added);
        vm.PickFile = async title =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title });
            // The first chosen file's local path is returned. The result is null when the picker
            // is cancelled, or when that file has no local path.
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        };
    }

    private static Panel CreateFieldsPanel() => new StackPanel { Spacing = 2 };

    /// <summary>Etiqueta y editor de un campo: lista de opciones, o texto (con «…» si es un archivo).</summary>
    private static Control CreateFieldView()
    {
        var label = new TextBlock { Classes = { "label" } };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var options = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The list and the text box both bind Value. The list shows only when the field has
        // options, and the text row shows only for IsTextBox.
        options.Bind(Visual.IsVisibleProperty, new Binding("HasOptions"));
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        options.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("Value"));

        var text = new TextBox();
        text.Bind(TextBox.TextProperty, new Binding("Value"));
        text.Bind(TextBox.PasswordCharProperty, new Binding("PasswordChar"));
        text.Bind(TextBox.WatermarkProperty, new Binding("Hint"));

        var browse = new Button { Content = "…", Margin = new Thickness(6, 0, 0, 0) };
        browse.Bind(Visual.IsVisibleProperty, new Binding("IsFile"));
        // Inside the template the DataContext is the field item, not the dialog. So the command is
        // looked up on the window's view model, and the field itself is passed as the parameter
        // through the empty Binding.
        browse.Bind(Button.CommandProperty, new Binding("DataContext.BrowseCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        browse.Bind(Button.CommandParameterProperty, new Binding());

        var editor = new DockPanel { Children = { browse, text } };
        // The button is docked right, so the text box, as the last child, fills the rest of the
        // row.
        DockPanel.SetDock(browse, Dock.Right);
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsTextBox"));

        return new StackPanel { Children = { label, options, editor } };
    }

    private static Control CreateTableItemView()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Display"));
        return text;
    }
}
