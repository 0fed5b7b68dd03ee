using Avalonia.Controls;

namespace Dravonix.Reports.Designer.Controls;

/// <summary>Indicador de trabajo en curso: una barra indeterminada cuyo tamaño escala con <see cref="LoaderSize"/>.</summary>
public sealed class DravonixLoader : ProgressBar
{
    private double _loaderSize = 1;

    public DravonixLoader()
    {
        IsIndeterminate = true;
        LoaderSize = 1;
    }

    /// <summary>Escala: 1 es una barra de 80 × 4 píxeles.</summary>
    public double LoaderSize
    {
        get => _loaderSize;
        set
        {
            _loaderSize = value;
            Width = 80 * value;
            Height = MinHeight = 4 * value;
        }
    }
}
