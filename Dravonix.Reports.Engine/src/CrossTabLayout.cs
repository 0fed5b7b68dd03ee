/*
 * Builds a pivot table from the aggregate scope and returns it as positioned boxes and texts, plus
 * the height they use. Build parses the row, optional column and value expressions, then makes one
 * pass over the rows. In that pass it feeds each value into the accumulators for its cell, its row
 * total, its column total and the grand total. It then sorts the row and column keys and lays out
 * a header row, one line per row key and an optional totals row.
 */
using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Calcula una tabla cruzada (pivot) sobre las filas del ámbito de agregación y la convierte en una
/// rejilla <b>ya colocada</b> de <see cref="LayoutBox"/> y <see cref="LayoutText"/>.
/// </summary>
/// <remarks>
/// Es cálculo puro: no pinta nada. Devuelve también la altura consumida, para saber dónde colocar lo que
/// viene después.
/// </remarks>
internal static class CrossTabLayout
{
    public static (List<LayoutElement> Elements, double Height) Build(
        CrossTabControl c, IEvaluationContext ctx, CultureInfo culture, Func<string, Expr> parse)
    {
        Expr rowExpr = Parse(c.RowField, "filas", c, parse);
        // Without a column field, every row gets a null column key, so the grid has a single value
        // column headed by the value field's name.
        Expr? colExpr = string.IsNullOrWhiteSpace(c.ColumnField) ? null : Parse(c.ColumnField, "columnas", c, parse);
        Expr valueExpr = Parse(c.ValueField, "valor", c, parse);

        // Keys are matched with Evaluator.Compare under the culture, so values that compare equal
        // share one row or column.
        var keys = new KeyComparer(culture);
        var cells = new Dictionary<(object?, object?), Accumulator>(new PairComparer(keys));
        var rows = new List<object?>();
        var cols = new List<object?>();
        // The total maps are keyed by boxed values because a null key cannot go into a dictionary.
        // Cells need no boxing because the tuple key is a value type and is never null.
        var rowTotals = new Dictionary<object?, Accumulator>(new NullSafe(keys));
        var colTotals = new Dictionary<object?, Accumulator>(new NullSafe(keys));
        var grand = new Accumulator();

        // Recorre las filas del ámbito de agregación y acumula cada celda y sus totales.
        foreach (IEvaluationContext row in ctx.AggregateScope)
        {
            object? rv, cv, vv;
            try
            {
                rv = ValueFormatter.Normalize(Evaluator.Evaluate(rowExpr, row));
                cv = colExpr is null ? null : ValueFormatter.Normalize(Evaluator.Evaluate(colExpr, row));
                vv = Evaluator.Evaluate(valueExpr, row);
            }
            catch (FormulaException e)
            {
                throw new ReportException($"Error en la tabla cruzada '{c.Name}': {e.Message}", e);
            }
            // A linear search with the same comparer keeps one entry per distinct key.
            if (!rows.Contains(rv, keys))
            {
                rows.Add(rv);
            }
            if (!cols.Contains(cv, keys))
            {
                cols.Add(cv);
            }
            Get(cells, (rv, cv)).Add(vv, culture);
            Get(rowTotals, NullSafe.Box(rv)).Add(vv, culture);
            Get(colTotals, NullSafe.Box(cv)).Add(vv, culture);
            grand.Add(vv, culture);
        }
        // Sorting after the pass fixes the on-page order whatever order the rows arrive in.
        rows.Sort(keys);
        cols.Sort(keys);

        // Maquetación.
        var elements = new List<LayoutElement>();
        double h = c.CellHeightMm;
        var head = new TextStyle { FontSizePt = c.FontSizePt, Bold = true, Align = TextAlign.Center };
        var rowLabel = new TextStyle { FontSizePt = c.FontSizePt, Bold = true };
        var number = new TextStyle { FontSizePt = c.FontSizePt, Align = TextAlign.Right };
        var totalNumber = new TextStyle { FontSizePt = c.FontSizePt, Align = TextAlign.Right, Bold = true };

        // ShowColumnTotals adds the right-hand column of per-row totals, and ShowRowTotals adds
        // the bottom row of per-column totals. The right-hand column, including the grand-total
        // corner, appears only when a column field is set.
        bool hasColTotals = c.ShowColumnTotals && colExpr is not null;
        double top = c.Y;
        double left = c.X;
        double y = top;

        // Cabecera.
        Cell(left, y, c.RowHeaderWidthMm, string.Empty, head, c.HeaderBackground, h, c, elements);
        double x = left + c.RowHeaderWidthMm;
        foreach (object? col in cols)
        {
            Cell(x, y, c.CellWidthMm,
                colExpr is null ? NameOf(c.ValueField) : ValueFormatter.ToText(col, null, culture),
                head, c.HeaderBackground, h, c, elements);
            x += c.CellWidthMm;
        }
        if (hasColTotals)
        {
            Cell(x, y, c.CellWidthMm, c.TotalLabel, head, c.HeaderBackground, h, c, elements);
        }
        y += h;

        // Filas de datos.
        foreach (object? row in rows)
        {
            Cell(left, y, c.RowHeaderWidthMm, ValueFormatter.ToText(row, null, culture), rowLabel, c.HeaderBackground, h, c, elements);
            x = left + c.RowHeaderWidthMm;
            foreach (object? col in cols)
            {
                // A row and column pair that never occurred has no accumulator and renders as an
                // empty cell.
                cells.TryGetValue((row, col), out Accumulator? acc);
                Cell(x, y, c.CellWidthMm, Format(acc, c, culture), number, null, h, c, elements);
                x += c.CellWidthMm;
            }
            if (hasColTotals)
            {
                // Every row key was added to rowTotals during the pass, so the indexer always
                // finds it.
                Cell(x, y, c.CellWidthMm, Format(rowTotals[NullSafe.Box(row)], c, culture), totalNumber, c.HeaderBackground, h, c, elements);
            }
            y += h;
        }

        // Fila de totales.
        if (c.ShowRowTotals)
        {
            Cell(left, y, c.RowHeaderWidthMm, c.TotalLabel, rowLabel, c.HeaderBackground, h, c, elements);
            x = left + c.RowHeaderWidthMm;
            foreach (object? col in cols)
            {
                Cell(x, y, c.CellWidthMm, Format(colTotals[NullSafe.Box(col)], c, culture), totalNumber, c.HeaderBackground, h, c, elements);
                x += c.CellWidthMm;
            }
            if (hasColTotals)
            {
                Cell(x, y, c.CellWidthMm, Format(grand, c, culture), totalNumber, c.HeaderBackground, h, c, elements);
            }
            y += h;
        }

        // The height covers the header row, one line per row key and the optional totals row: 3
        // keys at 6 mm with totals give 5 × 6 = 30 mm.
        return (elements, y - top);
    }

    /// <summary>
    /// Throws ReportException both for a blank field and for a formula that fails to parse, naming
    /// the control and which field failed.
    /// </summary>
    internal static Expr Parse(string text, string what, ReportControl c, Func<string, Expr> parse)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ReportException($"Al control '{c.Name}' le falta el campo de {what}.", null);
        }
        try
        {
            return parse(text);
        }
        catch (FormulaException e)
        {
            throw new ReportException($"Error en el campo de {what} del control '{c.Name}': {e.Message}", e);
        }
    }

    /// <summary>
    /// Deja un campo listo para etiquetar una cabecera: sin llaves y sin lo que preceda al último punto;
    /// si no hay punto, sin el prefijo <c>@</c>.
    /// </summary>
    internal static string NameOf(string field)
    {
        // For example, "{Orders.Amount}" becomes "Amount" and "{@Total}" becomes "Total".
        string name = field.Trim().Trim('{', '}');
        int dot = name.LastIndexOf('.');
        return dot < 0 ? name.TrimStart('@') : name[(dot + 1)..];
    }

    /// <summary>
    /// Creates and stores the accumulator the first time a key is seen.
    /// </summary>
    private static Accumulator Get<TKey>(Dictionary<TKey, Accumulator> map, TKey key) where TKey : notnull
    {
        if (!map.TryGetValue(key, out Accumulator? acc))
        {
            acc = new Accumulator();
            map[key] = acc;
        }
        return acc;
    }

    private static void Cell(double x, double y, double w, string text, TextStyle style,
        string? fill, double h, CrossTabControl c, List<LayoutElement> list)
    {
        list.Add(new LayoutBox(x, y, w, h, 0, 0.15, c.BorderColor, fill));
        // Text is inset 0.8 mm on each side and 0.4 mm from the top, and its width never drops
        // below 1.
        list.Add(new LayoutText(x + 0.8, y + 0.4, Math.Max(1, w - 1.6), h - 0.4, text, style));
    }

    /// <summary>
    /// A missing combination gives empty text; otherwise the control's chosen summary is formatted
    /// with its value format.
    /// </summary>
    private static string Format(Accumulator? acc, CrossTabControl c, CultureInfo culture)
        => acc is null ? string.Empty : ValueFormatter.ToText(acc.Value(c.Summary), c.ValueFormat, culture);

    /// <summary>
    /// Igualdad de pares (fila, columna) con la comparación de <see cref="KeyComparer"/>.
    /// </summary>
    private sealed class PairComparer(KeyComparer keys) : IEqualityComparer<(object?, object?)>
    {
        public bool Equals((object?, object?) x, (object?, object?) y)
            => keys.Equals(x.Item1, y.Item1) && keys.Equals(x.Item2, y.Item2);

        /// <summary>
        /// Hashes both items through KeyComparer, so pairs that are equal here land in the same
        /// bucket.
        /// </summary>
        public int GetHashCode((object?, object?) obj)
            => HashCode.Combine(keys.GetHashCode(obj.Item1), keys.GetHashCode(obj.Item2));
    }
}
