/*
 * Declares an immutable pair of label and value strings, which records compare by value.
 */
using Avalonia.Controls;
using Dravonix.Licencias.Cliente;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Views {
    public sealed record SystemRow(string Label, string Value);
}
