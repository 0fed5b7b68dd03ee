using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dravonix.Reports.Designer.Controls;

/// <summary>Insignia de tipo de archivo (PDF, XLSX, W…): cuadrito del color del formato con su
/// etiqueta en blanco; es el icono de las opciones de exportación en los menús.</summary>
public sealed class FileBadge : Border
{
    public FileBadge(string label, string color, double size = 18)
    {
        Width = size;
        Height = size;
        CornerRadius = new CornerRadius(3);
        Background = new SolidColorBrush(Color.Parse(color));
        // Longer labels get a smaller font so "XLSX" still fits: 18 px gives 7 pt for four letters.
        Child = new TextBlock
        {
            Text = label,
            FontSize = size * (label.Length > 3 ? 0.36 : 0.42),
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
