using Avalonia.Controls;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Screens;

/// <summary>
/// Editor of a new connection: engine, connection data, table or sheet and the query that
/// declares the data source. The window closes when the view model asks for it.
/// </summary>
public partial class ConnectionEditorWindow : Window
{
    public ConnectionEditorWindow(MainViewModel app)
    {
        InitializeComponent();
        ViewModel = new ConnectionViewModel(app.Document);
        DataContext = ViewModel;

        // Closes on both Add and Cancel; whether the connection was added is not passed to Close.
        ViewModel.CloseRequested += (_, _) => Close();
    }

    public ConnectionViewModel ViewModel { get; }
}
