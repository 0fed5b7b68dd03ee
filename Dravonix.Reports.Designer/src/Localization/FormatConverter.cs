using System.Globalization;
using Avalonia.Data.Converters;

namespace Dravonix.Reports.Designer.Localization;

/// <summary>
/// Formatea el valor enlazado con la plantilla localizada cuya clave llega como
/// parámetro. Sin clave, devuelve el texto del propio valor.
/// </summary>
public sealed class FormatConverter : IValueConverter
{
    public static FormatConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-string parameter skips formatting, and a null value then yields null.
        if (parameter is not string key) return value?.ToString();
        return L.F(key, value);
    }

    /// <summary>
    /// This converter is one-way only: a binding that writes back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
