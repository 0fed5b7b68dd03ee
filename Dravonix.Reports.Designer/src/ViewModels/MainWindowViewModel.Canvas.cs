using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Reglas que usa el lienzo (<c>BandSurface</c>) al arrastrar y con las flechas.</summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Distancia (mm) a la que un borde arrastrado se pega a una guía.</summary>
    private const double GuideSnapMm = 1.5;

    /// <summary>Paso de las flechas: una celda de la cuadrícula, o medio milímetro sin ajuste.</summary>
    public double NudgeStepMm => SnapToGrid ? GridMm : 0.5;

    /// <summary>
    /// Dónde cae un control (o un borde, con <paramref name="sizeMm"/> 0) arrastrado a
    /// <paramref name="startMm"/>: con el ajuste a guías, su inicio, centro o final se pega a la guía
    /// más cercana a menos de 1,5 mm (las de la regla y los bordes y centros de los otros controles
    /// de la banda) y se devuelve esa línea para dibujarla; si no, se ajusta a la cuadrícula. Sin
    /// <paramref name="snap"/> (Alt al arrastrar) queda donde lo dejó el puntero.
    /// </summary>
    public (double Mm, double? Guide) SnapEdge(BandViewModel band, IReadOnlyCollection<ControlViewModel> moving,
        double startMm, double sizeMm, bool horizontal, bool snap = true)
    {
        if (!snap) return (Math.Round(startMm, 2), null);
        if (SnapToGuides)
        {
            var others = band.Controls.Where(c => !moving.Contains(c)).Select(c => c.Model);
            var lines = horizontal
                ? others.SelectMany(m => new[] { m.X, m.X + m.Width / 2, m.X + m.Width }).Concat(Document.DesignGuides)
                : others.SelectMany(m => new[] { m.Y, m.Y + m.Height / 2, m.Y + m.Height });
            double? guide = null, offset = null, best = GuideSnapMm;
            foreach (var line in lines)
                foreach (var part in new[] { 0, sizeMm / 2, sizeMm })
                    if (Math.Abs(startMm + part - line) < best)
                        (best, guide, offset) = (Math.Abs(startMm + part - line), line, part);
            if (guide is { } g) return (Math.Round(g - offset!.Value, 2), g);
        }
        return (Snap(startMm), null);
    }
}
