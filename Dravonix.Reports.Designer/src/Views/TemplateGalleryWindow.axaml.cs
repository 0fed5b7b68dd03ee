/*
 * Lists the report templates with the first one preselected, then closes the window with the
 * chosen template's id as its result, or with null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Designer.Views;

public partial class TemplateGalleryWindow : Window
{
    public TemplateGalleryWindow()
    {
        InitializeComponent();
        var list = this.FindControl<ListBox>("Templates");
        if (list != null)
        {
            list.ItemsSource = ReportTemplates.List;
            list.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Yields null when nothing is selected, so Create and double tap then close the window just as
    /// Cancel does.
    /// </summary>
    private string? SelectedId =>
        (this.FindControl<ListBox>("Templates")?.SelectedItem as ReportTemplateInfo)?.Id;

    private void OnCreate(object? sender, RoutedEventArgs e) => Close(SelectedId);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
    private void OnDoubleTapped(object? sender, TappedEventArgs e) => Close(SelectedId);
}
