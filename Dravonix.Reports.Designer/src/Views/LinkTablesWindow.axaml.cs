using System;
using Avalonia.Controls;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views;

/// <summary>
/// Crystal Database Expert in dialog form: connection and the real table/view names from the schema on the left,
/// the report's selected tables, the links (relations) between them and the resulting query on the right.
/// Closes with the boolean result raised through <see cref="LinkTablesViewModel.CloseRequested"/>.
/// </summary>
public partial class LinkTablesWindow : Window
{
    public LinkTablesWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The view model's boolean result becomes the dialog result returned to whoever awaited
        // ShowDialog.
        if (DataContext is LinkTablesViewModel vm)
            vm.CloseRequested += (_, result) => Close(result);
    }

}
