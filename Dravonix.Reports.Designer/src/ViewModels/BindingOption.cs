using System;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Una opción del selector de enlace de una propiedad: una expresión nombrada del selector o un campo
/// del explorador. Equality <em>por valor</em> (no por referencia): el selector se vacía y se rellena en cada
/// apertura, así que dos enlaces a <c>(Convocados.IdEmpresa)</c> de aperturas distintas deben ser la MISMA opción —
/// si no, el <c>SelectedItem</c> del ComboBox se perdía y el editor abría en blanco.</summary>
public sealed record BindingOption(string Display, ExplorerNodeKind Kind, string? Value, string? Detail = null)
{
    /// <summary>Lo que ve la desplegable.</summary>
    public string Text => Detail is null ? Display : Display + "   ·  " + Detail;

    /// <summary>La opción «Texto fijo»: quita el enlace. Es una única instancia compartida, sin valor.</summary>
    public static BindingOption FixedText { get; } = new(L.T("(texto fijo, sin enlace)"), ExplorerNodeKind.Info, null);

    /// <summary>Dos opciones son iguales si tienen el mismo tipo y el mismo valor, sin distinguir mayúsculas.</summary>
    public bool Equals(BindingOption? other) => other is not null && Kind == other.Kind
        && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The value is upper-cased to match the case-insensitive Equals, so equal options hash alike.
    /// Display and Detail are ignored, so options with different text but the same kind and value
    /// are equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Value?.ToUpperInvariant());
}
