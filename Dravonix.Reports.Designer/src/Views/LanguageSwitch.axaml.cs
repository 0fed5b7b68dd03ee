/*
 * Code-behind for a user control whose content comes from markup.
 */
using Avalonia.Controls;

namespace Dravonix.Reports.Designer.Views;

public partial class LanguageSwitch : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired AXAML layout; without it the control renders empty.
    /// </summary>
    public LanguageSwitch() { InitializeComponent(); }
}
