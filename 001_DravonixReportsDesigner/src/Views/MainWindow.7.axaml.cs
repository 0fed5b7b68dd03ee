using Avalonia.Controls;
using Dravonix.Reports.Designer.Services;

namespace Dravonix.Reports.Designer.Views;

public partial class MainWindow : Window, IDesignerDialogs
{
}
