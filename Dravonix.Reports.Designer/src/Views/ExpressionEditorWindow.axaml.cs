/*
 * Connects the window to its ExpressionEditorViewModel: the model's close event closes the window
 * with its result, insert events splice text at the caret, and double-tapped list items go back to
 * the model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

public partial class ExpressionEditorWindow : Window
{
    public ExpressionEditorWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ExpressionEditorViewModel vm)
        {
            vm.CloseRequested += (_, result) => Close(result);
            vm.InsertRequested += (_, text) =>
            {
                var box = this.FindControl<TextBox>("ExpressionBox");
                if (box is null)
                {
                    return;
                }

                // Clamping keeps Insert from throwing when the caret lies past the text end.
                var caret = System.Math.Clamp(box.CaretIndex, 0, (box.Text ?? string.Empty).Length);
                box.Text = (box.Text ?? string.Empty).Insert(caret, text);
                // For "Sum()" (length 5) the caret advances 4, landing between the parentheses.
                box.CaretIndex = caret + (text.EndsWith("()", System.StringComparison.Ordinal) ? text.Length - 1 : text.Length);
                box.Focus();
            };
        }
    }

    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignored unless sent from a ListBox whose selection is an ExpressionItem.
        if (DataContext is ExpressionEditorViewModel vm && sender is ListBox lb && lb.SelectedItem is ExpressionItem item)
        {
            vm.Insert(item);
        }
    }
}
