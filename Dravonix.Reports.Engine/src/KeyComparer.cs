using System.Globalization;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Compara y agrupa claves heterogéneas (texto, números, fechas y nulos) reutilizando la comparación
/// de <see cref="Evaluator.Compare"/>.
/// </summary>
internal sealed class KeyComparer(CultureInfo culture) : IEqualityComparer<object?>, IComparer<object?>
{
    public bool Equals(object? x, object? y) => Evaluator.Compare(x, y, culture) == 0;

    /// <summary>
    /// Hashes the uppercased invariant text, so keys that differ only in letter case share a
    /// bucket; equality itself is decided by Evaluator.Compare.
    /// </summary>
    public int GetHashCode(object? obj)
        => ValueFormatter.ToText(ValueFormatter.Normalize(obj), null, CultureInfo.InvariantCulture)
            .ToUpperInvariant().GetHashCode(StringComparison.Ordinal);

    public int Compare(object? x, object? y) => Evaluator.Compare(x, y, culture);
}

/// <summary>
/// La misma igualdad que <see cref="KeyComparer"/>, pero admitiendo <c>null</c> como clave: los
/// diccionarios necesitan un comparador capaz de reconocer también la clave vacía.
/// </summary>
internal sealed class NullSafe(KeyComparer keys) : IEqualityComparer<object?>
{
    // Los diccionarios no aceptan una clave null, de modo que se sustituye por un centinela.
    private static readonly object NullKey = new();

    /// <summary>
    /// The sentinel stands in for null as a dictionary key; Unbox turns it back into null before
    /// comparing.
    /// </summary>
    public static object Box(object? value) => value ?? NullKey;

    public bool Equals(object? x, object? y) => keys.Equals(Unbox(x), Unbox(y));

    /// <summary>
    /// Unboxing first gives the sentinel the same hash as a null key under KeyComparer.
    /// </summary>
    public int GetHashCode(object? obj) => keys.GetHashCode(Unbox(obj));

    private static object? Unbox(object? o) => ReferenceEquals(o, NullKey) ? null : o;
}
