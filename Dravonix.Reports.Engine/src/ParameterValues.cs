using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Conversión entre los valores por defecto del esquema (texto, o <c>a;b</c> para un
/// rango o una lista) y los valores de ejecución del motor.
/// </summary>
public static class ParameterValues
{
    /// <summary>Construye el valor de ejecución a partir del valor por defecto del esquema.</summary>
    public static object? ParseDefault(ReportParameter parameter)
    {
        // A null default gives null for every kind of parameter.
        ArgumentNullException.ThrowIfNull(parameter);
        if (parameter.DefaultValue is null)
        {
            return null;
        }

        if (parameter.IsRange)
        {
            // "a;b" gives a range from a to b, inclusive at both ends. A blank side is an open
            // end: "1;" gives 1 to null.
            string[] parts = parameter.DefaultValue.Split(';');
            return new RangeValue(
                Parse(parameter.Type, NullIfEmpty(parts[0])),
                Parse(parameter.Type, parts.Length > 1 ? NullIfEmpty(parts[1]) : null),
                true, true);
        }
        if (parameter.AllowMultiple)
        {
            // Blank items are dropped: "a; ;b" gives [a, b].
            return parameter.DefaultValue.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(v => Parse(parameter.Type, v)).ToList();
        }
        return Parse(parameter.Type, parameter.DefaultValue);
    }

    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Convierte la respuesta tecleada del cuadro de petición: números y fechas en la
    /// cultura indicada o, si no, en la invariante; <c>Sí</c>/<c>No</c> además de
    /// <c>true</c>/<c>false</c>. Lanza <see cref="FormatException"/> con mensaje
    /// presentable si no se puede interpretar.
    /// </summary>
    public static object? ParseInput(ParameterType type, string? text, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null; // un dato no informado se considera nulo
        }
        text = text.Trim();
        switch (type)
        {
            case ParameterType.Integer:
            case ParameterType.Float:
                // The report culture is tried first, so with es-ES "1.234" reads as 1234. The
                // invariant culture is only the fallback.
                if (decimal.TryParse(text, NumberStyles.Number, culture, out decimal number) ||
                    decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                {
                    // Integer truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
                    return type == ParameterType.Integer ? decimal.Truncate(number) : number;
                }
                throw new FormatException($"«{text}» no es un número.");
            case ParameterType.Date:
                if (DateTime.TryParse(text, culture, DateTimeStyles.None, out DateTime date) ||
                    DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return date;
                }
                throw new FormatException($"«{text}» no es una fecha (dd/MM/yyyy).");
            case ParameterType.Bool:
                // Upper-casing with the invariant culture lets "sí" and "Sí" both match "SÍ".
                return text.ToUpperInvariant() switch
                {
                    "TRUE" or "SI" or "SÍ" or "VERDADERO" or "1" => true,
                    "NO" or "FALSE" or "FALSO" or "0" => false,
                    _ => throw new FormatException($"«{text}» no es Sí o No.")
                };
            default:
                // Other types return the trimmed text.
                return text;
        }
    }

    /// <summary>Interpreta un texto (valor por defecto del esquema) según el tipo del parámetro.</summary>
    public static object? Parse(ParameterType type, string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        CultureInfo invariant = CultureInfo.InvariantCulture;
        switch (type)
        {
            case ParameterType.Integer:
            case ParameterType.Float:
                // A comma is read as the decimal point, so "1,5" gives 1.5. "1,234.5" becomes
                // "1.234.5", fails, and returns the raw text. The fraction is kept for Integer
                // too.
                if (decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Number, invariant, out decimal number))
                {
                    return number;
                }
                break;
            case ParameterType.Date:
                if (DateTime.TryParseExact(raw, "d/M/yyyy", invariant, DateTimeStyles.None, out DateTime date))
                {
                    return date;
                }
                // The invariant parse reads month first, so it applies only when the exact
                // d/M/yyyy form does not match, for example for ISO dates.
                if (DateTime.TryParse(raw, invariant, DateTimeStyles.None, out date))
                {
                    return date;
                }
                break;
            case ParameterType.Bool:
                if (bool.TryParse(raw, out bool flag))
                {
                    return flag;
                }
                break;
        }
        // Unparseable text is returned as a string, not as an error.
        return raw;
    }
}
