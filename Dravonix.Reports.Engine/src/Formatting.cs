/*
 * Turns field values into display text and computes a control's per-value text style. Dates,
 * booleans and numbers go through switch-based helpers, several with fixed Spanish wording.
 * Conditional styling runs two passes: attribute formulas over a clone of the base style, then
 * highlight rules painted over that result, so a matching highlight overrides formula output for
 * the attributes it sets. Both passes evaluate through a wrapper context that answers the
 * control's current value and the attribute's base value as special names and forwards every other
 * lookup to the report's context.
 */
using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>How dates, booleans and numbers written in a field are rendered.</summary>
internal static class Formatting
{
    /// <summary>
    /// The Spanish styles write a literal "de" but take month names from the given culture; the
    /// short one pads the day to two digits and strips a trailing dot from the abbreviated month.
    /// Unlisted styles use the culture's general format.
    /// </summary>
    public static string Date(DateTime value, DateStyle style, CultureInfo culture) => style switch
    {
        DateStyle.ShortCulture => value.ToString(culture.DateTimeFormat.ShortDatePattern, culture),
        DateStyle.LongCulture => value.ToString(culture.DateTimeFormat.LongDatePattern, culture),
        DateStyle.LongSpanish => $"{value.Day} de {culture.DateTimeFormat.GetMonthName(value.Month)} de {value.Year}",
        DateStyle.ShortSpanish => $"{value.Day:00}-{culture.DateTimeFormat.GetAbbreviatedMonthName(value.Month).TrimEnd('.')}-{value.Year}",
        DateStyle.MonthYearSpanish => $"{culture.DateTimeFormat.GetMonthName(value.Month)} de {value.Year}",
        DateStyle.IsoDate => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateStyle.ShortTime => value.ToString(culture.DateTimeFormat.ShortTimePattern, culture),
        DateStyle.LongTime => value.ToString(culture.DateTimeFormat.LongTimePattern, culture),
        DateStyle.ShortDateTime => value.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern, culture),
        DateStyle.LongDateTime => value.ToString(culture.DateTimeFormat.LongDatePattern + " " + culture.DateTimeFormat.LongTimePattern, culture),
        _ => value.ToString(culture),
    };

    /// <summary>
    /// False renders as an empty string for the two mark styles, leaving an unticked box blank.
    /// </summary>
    public static string Boolean(bool value, BooleanStyle style) => style switch
    {
        BooleanStyle.TrueFalseText => value ? "Sí" : "No",
        BooleanStyle.SingleLetterText => value ? "S" : "N",
        BooleanStyle.BinaryDigit => value ? "1" : "0",
        BooleanStyle.SquareCross => value ? "X" : string.Empty,
        BooleanStyle.SquareCheck => value ? "✔" : string.Empty,
        BooleanStyle.OnOffText => value ? "Activo" : "Inactivo",
        _ => value ? "Verdadero" : "Falso",
    };

    public static string Number(decimal value, NumberFormat nf, CultureInfo culture)
    {
        // An exact zero, including one stored with scale such as 0.00, takes the configured zero
        // text even when that text is empty.
        if (value == decimal.Zero && nf.ZeroText is not null)
            return nf.ZeroText;

        // The magnitude is formatted alone and the sign added last, so the negative style also
        // wraps the currency symbol.
        decimal abs = Math.Abs(value);
        string pattern = nf.ThousandsSeparator ? "#,##0" : "0";
        // With Decimals set, the count is fixed and capped at 10, and 0 means no decimal point;
        // without it, whole numbers show none and fractional ones show two to four places.
        // Example: 1234.5 with separators, no Decimals and the invariant culture gives "1,234.50".
        string core = abs.ToString(
            nf.Decimals is int decimals ? pattern + (decimals > 0 ? "." + new string('0', Math.Min(decimals, 10)) : string.Empty) : pattern + (abs == decimal.Truncate(abs) ? string.Empty : ".00##"),
            culture);

        if (!string.IsNullOrEmpty(nf.CurrencySymbol))
            core = nf.CurrencyAfter ? core + " " + nf.CurrencySymbol : nf.CurrencySymbol + core;

        if (value >= decimal.Zero)
            return core;

        // Example: -1234.5 with a leading "$" and parentheses becomes "($1,234.50)"; unlisted
        // styles use a leading minus.
        return nf.Negative switch
        {
            NegativeFormat.Parentheses => "(" + core + ")",
            NegativeFormat.TrailingSign => core + "-",
            _ => "-" + core,
        };
    }

    public static TextStyle Conditional(TextualControl control, TextStyle style, object? value, IEvaluationContext ctx)
        => Highlight(control, Formulas(control, style, value, ctx), value, ctx);

    /// <summary>
    /// Highlighting expert: the first <see cref="HighlightRule"/> whose formula holds paints its colours over the base
    /// style. Rules are evaluated in order; the first match wins.
    /// </summary>
    private static TextStyle Highlight(TextualControl control, TextStyle style, object? value, IEvaluationContext ctx)
    {
        // With no rules, the incoming style instance is returned as is, not a copy.
        if (control.Highlights is not { Count: > 0 } rules)
            return style;

        // Blank conditions are skipped; DefaultAttribute is null here because a rule has no single
        // target attribute.
        foreach (HighlightRule rule in rules.Where(r => !string.IsNullOrWhiteSpace(r.Condition)))
        {
            bool match;
            try
            {
                match = ValueFormatter.ToBool(Evaluator.Evaluate(rule.Condition!, new FormattingContext(ctx, value, null)));
            }
            catch (FormulaException ex)
            {
                // The error is rethrown naming the control, with the formula error kept as the
                // inner exception.
                throw new ReportException($"Error en una regla de resaltado del control '{control.Name}': {ex.Message}", ex);
            }

            if (match)
            {
                // Cloned so the incoming style is not mutated; only non-blank colours and flags
                // that are set replace its values.
                TextStyle result = style.Clone();
                result.Color = string.IsNullOrWhiteSpace(rule.FontColor) ? result.Color : rule.FontColor;
                result.Background = string.IsNullOrWhiteSpace(rule.Background) ? result.Background : rule.Background;
                result.Bold = rule.Bold ?? result.Bold;
                result.Italic = rule.Italic ?? result.Italic;
                return result;
            }
        }

        return style;
    }

    /// <summary>
    /// Conditional formatting formulas: each entry overrides one style attribute
    /// with the value of a formula evaluated against the control's current value.
    /// </summary>
    private static TextStyle Formulas(TextualControl control, TextStyle style, object? value, IEvaluationContext ctx)
    {
        if (control.FormatFormulas is not { Count: > 0 } formulas)
            return style;

        // One clone collects every override, while fallbacks are read from the incoming style, so
        // DefaultAttribute stays the pre-formula value even after an earlier entry changed the
        // clone.
        TextStyle result = style.Clone();
        foreach ((string attribute, string formula) in formulas)
        {
            if (string.IsNullOrWhiteSpace(formula))
                continue;

            // Names match case-insensitively; an unknown name throws before its formula is
            // evaluated.
            object? fallback = attribute.ToUpperInvariant() switch
            {
                "COLOR" => style.Color,
                "BACKGROUND" => style.Background,
                "BOLD" => style.Bold,
                "ITALIC" => style.Italic,
                "UNDERLINE" => style.Underline,
                "FONTSIZE" => (decimal)style.FontSizePt,
                "ALIGN" => style.Align.ToString(),
                _ => throw new ReportException($"El control '{control.Name}' tiene formato condicional para una propiedad desconocida: {attribute}.", null),
            };

            object? computed;
            try
            {
                computed = ValueFormatter.Normalize(Evaluator.Evaluate(formula, new FormattingContext(ctx, value, fallback)));
            }
            catch (FormulaException ex)
            {
                throw new ReportException($"Error en el formato condicional «{attribute}» del control '{control.Name}': {ex.Message}", ex);
            }

            switch (attribute.ToUpperInvariant())
            {
                case "COLOR": result.Color = computed as string is { Length: > 0 } color ? color : style.Color; break;
                // Unlike colour, an empty or non-string result clears the background to null
                // instead of keeping the base one.
                case "BACKGROUND": result.Background = computed as string is { Length: > 0 } bg ? bg : null; break;
                case "BOLD": result.Bold = ValueFormatter.ToBool(computed); break;
                case "ITALIC": result.Italic = ValueFormatter.ToBool(computed); break;
                case "UNDERLINE": result.Underline = ValueFormatter.ToBool(computed); break;
                // Non-positive sizes fall back to the base size.
                case "FONTSIZE": result.FontSizePt = (double)ValueFormatter.ToDecimal(computed, ctx.Culture) is > 0 and var size ? size : style.FontSizePt; break;
                // Numbers are truncated and clamped to 0–3, so 7 gives 3 and -1 gives 0; strings
                // parse as enum names ignoring case; anything else keeps the base alignment.
                case "ALIGN": result.Align = computed switch { decimal number => (TextAlign)Math.Clamp((int)number, 0, 3), string name when Enum.TryParse(name, true, out TextAlign parsed) => parsed, _ => style.Align }; break;
            }
        }

        return result;
    }
}

/// <summary>
/// Context wrapper used while computing conditional formats, so a formula can ask for the control's current value
/// (CurrentFieldValue) — and use its fallback value (DefaultAttribute) — without leaking those specials globally.
/// </summary>
internal sealed class FormattingContext(IEvaluationContext inner, object? currentValue, object? defaultAttribute) : IEvaluationContext
{
    public IEnumerable<IEvaluationContext> AggregateScope => inner.AggregateScope;

    public System.Globalization.CultureInfo Culture => inner.Culture;

    public DateTime Now => inner.Now;

    public IEvaluationContext? Next => inner.Next;

    public IEvaluationContext? Previous => inner.Previous;

    public IEnumerable<IEvaluationContext> ReportScope => inner.ReportScope;

    public object? GetField(string? source, string field) => inner.GetField(source, field);

    public object? GetParameter(string name) => inner.GetParameter(name);

    public object? GetFormula(string name) => inner.GetFormula(name);

    public IDictionary<string, object?> GetVariables(VariableScope scope) => inner.GetVariables(scope);

    public IEnumerable<IEvaluationContext> GroupScope(string? source, string field) => inner.GroupScope(source, field);

    public bool TryGetRunningTotal(string name, out object? value) => inner.TryGetRunningTotal(name, out value);

    public bool TryCallFunction(string name, IReadOnlyList<object?> arguments, out object? result) => inner.TryCallFunction(name, arguments, out result);

    /// <summary>
    /// Only these two names are intercepted, ignoring case, and they shadow any inner special of
    /// the same name; every other member forwards unchanged.
    /// </summary>
    public bool TryGetSpecial(string name, out object? value)
    {
        if (string.Equals(name, "CurrentFieldValue", StringComparison.OrdinalIgnoreCase))
        {
            value = currentValue;
            return true;
        }

        if (string.Equals(name, "DefaultAttribute", StringComparison.OrdinalIgnoreCase))
        {
            value = defaultAttribute;
            return true;
        }

        return inner.TryGetSpecial(name, out value);
    }
}
