/*
 * Turns a chart control plus the rows of the evaluation scope into a flat list of positioned
 * layout elements (boxes, lines, polygons, ellipses and text) inside the control's rectangle.
 * Build hands scatter and bubble charts to BuildScatter. Every other type groups rows by category
 * and series into accumulators, orders the categories and may fold extras into "Otros", then draws
 * the resulting category-by-series matrix as pie or donut slices, bars, or lines and areas over
 * axes sized by Scale. Both paths first reserve room for the title and legend by shrinking y0, h
 * and w. They return only those elements when there is nothing to plot or the remaining area is
 * under 10 units.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;
using System.Globalization;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Motor de renderizado de gráficos (Chart) [T9.13/T9.16].
///
/// El gráfico se DIBUJA como geometría vectorial — líneas, cuadrados,
/// polígonos y elipses — con ejes, cuadrícula, valores y etiquetas agrupadas
/// por categoría como texto, y se calcula con el mismo motor de expresiones
/// que el resto de controles.
///
/// Barras, líneas, área y circular comparten la misma ordenación
/// (SortByValue / TopN agrupan en "Otros") y el cálculo de ejes; dispersión y
/// burbujas usan ejes lineales propios.
/// </summary>
internal static class ChartLayout
{
    /// <summary>
    /// Default colours, used when the control defines no Colors of its own; PaletteColor picks
    /// entries by index modulo 12, so the thirteenth series reuses the first colour.
    /// </summary>
    private static readonly string[] Palette = ["#2E75B6", "#ED7D31", "#70AD47",
        "#FFC000", "#5B9BD5", "#A5A5A5", "#9E480E", "#264478", "#43682B",
        "#997300", "#7030A0", "#C00000"];

    public static List<LayoutElement> Build(ChartControl c,
        IEvaluationContext ctx, CultureInfo culture, Func<string, Expr> parse)
    {
        // Scatter and bubble read numeric X/Y pairs per row and never use the category aggregation
        // below.
        if (c.ChartType is ChartType.Scatter or ChartType.Bubble)
            return BuildScatter(c, ctx, culture, parse);

        var cat = CrossTabLayout.Parse(c.CategoryField, "categorías", c, parse);
        var val = CrossTabLayout.Parse(c.ValueField, "valor", c, parse);
        // Pie and donut ignore SeriesField, so serVal stays null for every row, series holds a
        // single null entry and each matrix row has exactly one column.
        var pieLike = c.ChartType is ChartType.Pie or ChartType.Donut;
        var ser = pieLike || string.IsNullOrWhiteSpace(c.SeriesField)
            ? null : CrossTabLayout.Parse(c.SeriesField, "series", c, parse);

        var comparer = new KeyComparer(culture);
        var cats = new List<object>();
        var series = new List<object>();
        // (categoría, serie) → acumulador MISMO agregado CONFIGURABLE [P13]:
        // Sum/Count/Avg/Min/Max coinciden con la ventana de preview.
        var data = new Dictionary<object, Dictionary<object, Accumulator>>(
            new NullSafe(comparer));
        // Per-category total across all series, kept only to rank categories when SortByValue or
        // TopN is set.
        var categoryTotals = new Dictionary<object, Accumulator>(new NullSafe(comparer));
        foreach (var row in ctx.AggregateScope)
        {
            object catVal, serVal;
            object? raw;
            try
            {
                catVal = ValueFormatter.Normalize(Evaluator.Evaluate(cat, row));
                serVal = ser is null ? null
                    : ValueFormatter.Normalize(Evaluator.Evaluate(ser, row));
                raw = Evaluator.Evaluate(val, row);
            }
            catch (FormulaException ex)
            {
                throw new ReportException(
                    $"Error en el gráfico '{c.Name}': {ex.Message}", ex);
            }
            // Categories and series are deduplicated with the culture comparer in first-seen order
            // by a linear Contains, so the cost grows with distinct values times rows.
            if (!cats.Contains(catVal, comparer)) cats.Add(catVal);
            if (!series.Contains(serVal, comparer)) series.Add(serVal);
            if (!data.TryGetValue(NullSafe.Box(catVal), out var bySeries))
                data[NullSafe.Box(catVal)] = bySeries = new Dictionary<object, Accumulator>(new NullSafe(comparer));
            if (!bySeries.TryGetValue(NullSafe.Box(serVal), out var acc))
                bySeries[NullSafe.Box(serVal)] = acc = new Accumulator();
            // Each raw value feeds both its (category, series) cell and the category total, so the
            // two can differ only by how Summary combines them.
            acc.Add(raw, culture);
            if (!categoryTotals.TryGetValue(NullSafe.Box(catVal), out var total))
                categoryTotals[NullSafe.Box(catVal)] = total = new Accumulator();
            total.Add(raw, culture);
        }
        // Sorting fixes column order, legend order and colour index to the comparer's order rather
        // than to the order rows appear.
        series.Sort(comparer);

        // Missing (category, series) combinations count as 0, and Num turns any non-decimal
        // summary result into 0 as well.
        decimal SeriesSum(object category, object serie)
        {
            if (!data.TryGetValue(NullSafe.Box(category), out var byCategory)
                || !byCategory.TryGetValue(NullSafe.Box(serie), out var cell))
                return 0m;
            return Num(cell.Value(c.Summary));
        }

        // Ordenación por total desc o etiqueta asc (como la ventana) +
        // TopN + agrupación "Otros" [T9.24].
        var ordered = c.SortByValue || c.TopN > 0
            ? cats.OrderByDescending(x => categoryTotals.TryGetValue(NullSafe.Box(x), out var total)
                ? Num(total.Value(c.Summary)) : 0m).ToList()
            : cats.OrderBy(x => x, comparer).ToList();
        // "Otros" adds up each folded category's summarized value per series, so with Avg or Max
        // it is a sum of those results, not a re-aggregation of the folded rows.
        var others = new Dictionary<object, decimal>(new NullSafe(comparer));
        var hasOthers = false;
        // Example: TopN = 3 and five categories ranked by total; the last two are folded into one
        // extra row, leaving four matrix rows. When TopN is not below the count nothing folds, but
        // the order is still by value.
        if (c.TopN > 0 && ordered.Count > c.TopN)
        {
            foreach (var extra in ordered.Skip(c.TopN))
                foreach (var s in series)
                    others[NullSafe.Box(s)] = (others.TryGetValue(NullSafe.Box(s), out var o) ? o : 0m)
                        + SeriesSum(extra, s);
            ordered = ordered.Take(c.TopN).ToList();
            hasOthers = true;
        }

        // Labels are formatted with no format string, in the same order as the matrix rows.
        var catNames = ordered.Select(x => ValueFormatter.ToText(x, null, culture)).ToList();
        // matrix[i][s]
        var matrix = ordered.Select(x => series.Select(s => SeriesSum(x, s)).ToArray())
            .ToList();
        if (hasOthers)
        {
            catNames.Add("Otros");
            // The "Otros" row follows series order so its columns line up with the other rows.
            matrix.Add(series.Select(s => others.TryGetValue(NullSafe.Box(s), out var o) ? o : 0m)
                .ToArray());
        }
        var serNames = series.Select(s => ValueFormatter.ToText(s, null, culture))
            .ToList();

        var el = new List<LayoutElement>();
        // All coordinates are in the control's own units; w and h shrink as the title and legend
        // take space.
        double x0 = c.X, y0 = c.Y, w = c.Width, h = c.Height;
        var small = new TextStyle { FontSizePt = 6.5, Color = "#404040",
            Align = TextAlign.Center };
        var axis = new TextStyle { FontSizePt = 6.5, Color = "#404040" };
        var axisR = new TextStyle { FontSizePt = 6.5, Color = "#404040",
            Align = TextAlign.Right };

        if (!string.IsNullOrWhiteSpace(c.Title))
        {
            el.Add(new LayoutText(x0, y0, w, 5, c.Title!,
                new TextStyle { FontSizePt = 9, Bold = true, Align = TextAlign.Center }));
            // The title takes a 5-unit line plus a 1-unit gap off the top.
            y0 += 6; h -= 6;
        }
        // Pie legends list categories (one colour per slice); others list series, and with no
        // series field there is no legend.
        var legendEntries = pieLike ? catNames : (ser is not null ? serNames : []);
        // Example: w = 100 gives a 30-wide legend column. Entries sit 4 units apart and stop once
        // the next one would pass the bottom, so extra entries are not drawn.
        if (c.ShowLegend && legendEntries.Count > 0 && w > 40)
        {
            // Leyenda a la derecha: cuadrado de color + texto [T9.16].
            var lw = Math.Min(40, w * 0.3);
            var ly = y0 + 1;
            for (var i = 0; i < legendEntries.Count && ly + 3.5 <= y0 + h; i++, ly += 4)
            {
                el.Add(new LayoutBox(x0 + w - lw, ly + 0.4, 2.6, 2.6, 0, 0,
                    "#00000000", PaletteColor(c, i)));
                el.Add(new LayoutText(x0 + w - lw + 3.6, ly, lw - 3.6, 3.6,
                    legendEntries[i], axis));
            }
            // The plot loses the legend width plus a 2-unit gap.
            w -= lw + 2;
        }
        // With no categories or less than 10×10 left, only the title and legend are returned.
        if (catNames.Count == 0 || w < 10 || h < 10) return el;

        if (pieLike)
        {
            // Circular por polígonos (celdas `polygon`) aproximado en 5°; donut = mismo
            // polígono con agujero blanco encima [T9.16].
            var sums = matrix.Select(m => Math.Max(0m, m.Sum())).ToList();
            var total = sums.Sum();
            var rMax = Math.Min(w, h) / 2 - 1;
            var cx = x0 + w / 2; var cy = y0 + h / 2;
            // Slices start at the top (−π/2) and advance clockwise, because y grows downward in
            // these coordinates.
            var a0 = -Math.PI / 2;
            for (var i = 0; i < sums.Count; i++)
            {
                // A zero or negative total draws no slices.
                if (total <= 0) break;
                var sweep = (double)(sums[i] / total) * 2 * Math.PI;
                if (sweep <= 0) continue;
                // Polygon points are relative to the slice's bounding box at (cx − rMax, cy −
                // rMax), so (rMax, rMax) is the centre.
                var pts = new List<(double, double)> { (rMax, rMax) }; // centro
                // The arc is split into 5° steps, never fewer than 2. Example: a 25% slice sweeps
                // 90°, giving 18 segments, 19 arc points plus the centre.
                var segments = Math.Max(2, (int)Math.Ceiling(sweep / (5 * Math.PI / 180)));
                for (var k = 0; k <= segments; k++)
                {
                    var ang = a0 + sweep * k / segments;
                    pts.Add((rMax + rMax * Math.Cos(ang), rMax + rMax * Math.Sin(ang)));
                }
                el.Add(new LayoutPolygon(cx - rMax, cy - rMax, 2 * rMax, 2 * rMax,
                    pts, PaletteColor(c, i), "#FFFFFF", 0.25));
                if (c.ShowValues)
                {
                    var mid = a0 + sweep / 2;
                    // Donut labels sit further out (0.78 r) so they clear the hole, which reaches
                    // 0.5 r.
                    var lr = c.ChartType == ChartType.Donut ? rMax * 0.78 : rMax * 0.62;
                    el.Add(new LayoutText(cx + lr * Math.Cos(mid) - 6,
                        cy + lr * Math.Sin(mid) - 1.8, 12, 3.6,
                        ((double)(sums[i] / total)).ToString("P0", culture),
                        new TextStyle { FontSizePt = 6.5, Bold = true, Color = "#FFFFFF",
                            Align = TextAlign.Center }));
                }
                a0 += sweep;
            }
            // The hole is a white ellipse of diameter rMax added after every slice and label, so
            // it covers the inner half of each slice.
            if (c.ChartType == ChartType.Donut)
                el.Add(new LayoutShape(cx - rMax * 0.5, cy - rMax * 0.5, rMax, rMax,
                    ShapeKind.Ellipse, 0, "#FFFFFF", "#FFFFFF"));
            return el;
        }

        // ---- Ejes (barras/líneas/área/stacked) ----
        var all = matrix.SelectMany(m => m).ToList();
        // An empty matrix falls back to 0..1; Scale widens the range to include zero.
        var (min, max, step) = Scale(all.Count == 0 ? 0 : all.Min(),
            all.Count == 0 ? 1 : all.Max());
        var horizontal = c.ChartType == ChartType.BarH;
        // Horizontal bars need room for category names on the left (up to 30); vertical charts
        // keep 12 for value labels.
        var ax = horizontal ? Math.Min(30, w * 0.3) : 12; // reservado eje valor
        var catAxis = horizontal ? 5 : 6; // reservado eje categorías
        var px = x0 + ax; var py = y0 + 1;
        var pw = w - ax - 1; var ph = h - catAxis - 1;
        // Linear map from value to position. Vertical is inverted: with min 0, max 100, py 1 and
        // ph 50, v = 25 maps to 1 + 50 − 12.5 = 38.5.
        double ValPos(decimal v) => horizontal
            ? px + (double)((v - min) / (max - min)) * pw
            : py + ph - (double)((v - min) / (max - min)) * ph;

        // The small tolerance lets the tick exactly at max through the loop test.
        for (var v = min; v <= max + step / 1000; v += step)
        {
            var vt = v.ToString(c.ValueFormat ?? "N0", culture);
            if (horizontal)
            {
                var vx = ValPos(v);
                el.Add(new LayoutLine(vx, py, 0, ph, 0.1, "#D9D9D9"));
                el.Add(new LayoutText(Math.Clamp(vx - 8, x0, x0 + w - 16), py + ph + 0.5,
                    16, 3.5, vt, small));
            }
            else
            {
                var vy = ValPos(v);
                el.Add(new LayoutLine(px, vy, pw, 0, 0.1, "#D9D9D9"));
                // Value labels are right-aligned in the reserved strip, centred on the grid line.
                el.Add(new LayoutText(x0, vy - 1.8, ax - 1, 3.6, vt, axisR));
            }
        }

        var n = catNames.Count; var ns = Math.Max(1, series.Count);
        var band = (horizontal ? ph : pw) / n;
        // Position of zero; the clamp keeps the baseline inside the plot if zero were ever outside
        // the scale.
        var baseline = ValPos(Math.Clamp(0, min, max)); // posición valor 0

        if (c.ChartType is ChartType.Bar or ChartType.BarH)
        {
            // Each band keeps 15% padding on both sides and splits the middle 70% among the
            // series.
            var bw = band * 0.7 / ns;
            for (var i = 0; i < n; i++)
                for (var s = 0; s < ns; s++)
                {
                    // matrix fila = categoría plegada + "Otros" (T9.28).
                    var v = matrix[i].Length > s ? matrix[i][s] : 0m;
                    // Example: band 20 with two series gives bw = 7; series 0 starts at 3, series
                    // 1 at 10 within the band.
                    var off = i * band + band * 0.15 + s * bw;
                    var vp = ValPos(v);
                    if (horizontal)
                    {
                        // Bars run from the baseline toward the value, so negative values extend
                        // left of or below zero.
                        var x = Math.Min(baseline, vp);
                        el.Add(new LayoutBox(x, py + off, Math.Abs(vp - baseline), bw,
                            0, 0, "#00000000", PaletteColor(c, s)));
                        // The label is clamped so it never runs past the right edge of the chart.
                        if (c.ShowValues)
                            el.Add(new LayoutText(Math.Min(Math.Max(baseline, vp) + 0.5,
                                x0 + w - 18), py + off + bw / 2 - 1.8, 18, 3.6,
                                v.ToString(c.ValueFormat ?? "N0", culture), axis));
                    }
                    else
                    {
                        var y = Math.Min(baseline, vp);
                        el.Add(new LayoutBox(px + off, y, bw, Math.Abs(vp - baseline),
                            0, 0, "#00000000", PaletteColor(c, s)));
                        if (c.ShowValues)
                            el.Add(new LayoutText(px + off + bw / 2 - 9, y - 3.8, 18, 3.6,
                                v.ToString(c.ValueFormat ?? "N0", culture), small));
                    }
                }
        }
        else
        {
            // Líneas/área: un vértice por categoría en el centro de banda; área
            // sobreponiendo un polígono (cierra contra el eje, base de través).
            for (var s = 0; s < ns; s++)
            {
                // One vertex per category, at the centre of its band.
                var pts = Enumerable.Range(0, n).Select(i =>
                {
                    var v = matrix[i].Length > s ? matrix[i][s] : 0m;
                    return (px + i * band + band / 2, ValPos(v));
                }).ToList();
                if (c.ChartType == ChartType.Area)
                {
                    // Area points are relative to the plot origin; the shape closes down to the
                    // baseline below the first and last vertices.
                    var poly = new List<(double, double)> { (pts[0].Item1 - px, baseline - py) };
                    poly.AddRange(pts.Select(p => (p.Item1 - px, p.Item2 - py)));
                    poly.Add((pts[^1].Item1 - px, baseline - py));
                    // The fill prefixes B0 to the palette hex digits, giving an eight-digit colour
                    // in the same form as the box outlines above.
                    el.Add(new LayoutPolygon(px, py, pw, ph, poly,
                        "#B0" + PaletteColor(c, s).TrimStart('#'),
                        PaletteColor(c, s), 0.3));
                }
                // Consecutive vertices are joined; a single category draws only its marker.
                for (var i = 1; i < pts.Count; i++)
                    el.Add(new LayoutLine(pts[i - 1].Item1, pts[i - 1].Item2,
                        pts[i].Item1 - pts[i - 1].Item1, pts[i].Item2 - pts[i - 1].Item2,
                        0.45, PaletteColor(c, s)));
                // Markers and labels are added after the segments, so they sit over the line.
                foreach (var (i, p) in pts.Select((p, i) => (i, p)))
                {
                    el.Add(new LayoutShape(p.Item1 - 0.8, p.Item2 - 0.8, 1.6, 1.6,
                        ShapeKind.Ellipse, 0, PaletteColor(c, s), PaletteColor(c, s)));
                    if (c.ShowValues)
                    {
                        var v = matrix[i].Length > s ? matrix[i][s] : 0m;
                        el.Add(new LayoutText(p.Item1 - 9, p.Item2 - 4.2, 18, 3.6,
                            v.ToString(c.ValueFormat ?? "N0", culture), small));
                    }
                }
            }
        }
        // Ejes dibujados AL FINAL para que las líneas/barras que cruzan la cero
        // no los tapen; eje de valores (izq. o inferior) + eje de categorías +
        // baseline 0 [T9.16].
        if (horizontal)
        {
            // Horizontal charts draw the zero line vertically and centre category names on each
            // band in the left strip.
            el.Add(new LayoutLine(baseline, py, 0, ph, 0.25, "#595959"));
            for (var i = 0; i < n; i++)
                el.Add(new LayoutText(x0, py + i * band + band / 2 - 1.8, ax - 1, 3.6,
                    catNames[i], axisR));
        }
        else
        {
            // Vertical charts draw the zero line horizontally and put category names under each
            // band.
            el.Add(new LayoutLine(px, baseline, pw, 0, 0.25, "#595959"));
            for (var i = 0; i < n; i++)
                el.Add(new LayoutText(px + i * band, py + ph + 0.8, band, 3.6,
                    catNames[i], small));
        }
        return el;
    }

    /// <summary>
    /// Any value that does not normalize to a decimal counts as 0.
    /// </summary>
    private static decimal Num(object? value)
    {
        var v = ValueFormatter.Normalize(value);
        return v is decimal d ? d : 0m;
    }

    /// <summary>
    /// Dispersión / burbujas (paridad con la ventana de preview [P12]): eje X
    /// y eje Y lineales con sus propios mínimo/máximo, serie = color, tamaño
    /// opcional; los puntos se dibujan del mayor al menor para que un círculo
    /// pequeño no quede escondido detrás de uno grande.
    /// </summary>
    private static List<LayoutElement> BuildScatter(ChartControl c,
        IEvaluationContext ctx, CultureInfo culture, Func<string, Expr> parse)
    {
        // CategoryField serves as the numeric X axis here.
        var xExpr = CrossTabLayout.Parse(c.CategoryField, "eje X", c, parse);
        var yExpr = CrossTabLayout.Parse(c.ValueField, "valor", c, parse);
        var serExpr = string.IsNullOrWhiteSpace(c.SeriesField)
            ? null : CrossTabLayout.Parse(c.SeriesField, "series", c, parse);
        var sizeExpr = c.ChartType == ChartType.Bubble
            && !string.IsNullOrWhiteSpace(c.SizeField)
                ? CrossTabLayout.Parse(c.SizeField, "tamaño", c, parse) : null;
        var keys = new KeyComparer(culture);

        var points = new List<(decimal X, decimal Y, decimal Size, object series)>();
        var series = new List<object>();
        foreach (var row in ctx.AggregateScope)
        {
            try
            {
                // Rows whose X or Y does not normalize to a decimal are skipped silently, not
                // reported.
                if (!(ValueFormatter.Normalize(Evaluator.Evaluate(xExpr, row)) is decimal x
                        && ValueFormatter.Normalize(Evaluator.Evaluate(yExpr, row)) is
                        decimal y)) continue;
                var sv = serExpr is null ? null
                    : ValueFormatter.Normalize(Evaluator.Evaluate(serExpr, row));
                // Size defaults to 1 when no size field is set; non-numeric sizes become 0.
                var size = sizeExpr is null ? 1m
                    : Num(Evaluator.Evaluate(sizeExpr, row));
                // Series indices come from the sorted list, so legend and point colours match.
                if (!series.Contains(sv, keys)) series.Add(sv);
                points.Add((x, y, size, sv));
            }
            catch (FormulaException ex)
            {
                throw new ReportException(
                    $"Error en el gráfico '{c.Name}': {ex.Message}", ex);
            }
        }
        series.Sort(keys);

        var el = new List<LayoutElement>();
        double x0 = c.X, y0 = c.Y, w = c.Width, h = c.Height;
        var small = new TextStyle { FontSizePt = 6.5, Color = "#404040",
            Align = TextAlign.Center };
        var axis = new TextStyle { FontSizePt = 6.5, Color = "#404040" };
        var axisR = new TextStyle { FontSizePt = 6.5, Color = "#404040",
            Align = TextAlign.Right };
        if (!string.IsNullOrWhiteSpace(c.Title))
        {
            el.Add(new LayoutText(x0, y0, w, 5, c.Title!,
                new TextStyle { FontSizePt = 9, Bold = true, Align = TextAlign.Center }));
            y0 += 6; h -= 6;
        }
        if (c.ShowLegend && serExpr is not null && w > 40)
        {
            var lw = Math.Min(40, w * 0.3);
            var ly = y0 + 1;
            for (var i = 0; i < series.Count && ly + 3.5 <= y0 + h; i++, ly += 4)
            {
                el.Add(new LayoutShape(x0 + w - lw, ly + 0.4, 2.6, 2.6,
                    ShapeKind.Ellipse, 0, SeriesColor(c, i), SeriesColor(c, i)));
                el.Add(new LayoutText(x0 + w - lw + 3.6, ly, lw - 3.6, 3.6,
                    ValueFormatter.ToText(series[i], null, culture), axis));
            }
            w -= lw + 2;
        }
        // No points, or less than 10×10 left after title and legend, returns only those.
        if (points.Count == 0 || w < 10 || h < 10) return el;

        // Each axis fits its own data range without forcing zero; equal minimum and maximum are
        // widened by Scale to a range of 1.
        var (xmin, xmax, xstep) = Scale(points.Min(p => p.X), points.Max(p => p.X), false);
        var (ymin, ymax, ystep) = Scale(points.Min(p => p.Y), points.Max(p => p.Y), false);
        const double axisW = 12; // reservado eje Y
        var px0 = x0 + axisW; var py0 = y0 + 1;
        // The right margin of 8 keeps the label of the highest X tick inside the control.
        var pw = w - axisW - 8; // margen derecho para etiqueta del X máximo
        var ph = h - 5 - 1;     // reservado eje X (etiquetas + título inferior)
        double MapX(decimal v) => px0 + (double)((v - xmin) / (xmax - xmin)) * pw;
        double MapY(decimal v) => py0 + ph - (double)((v - ymin) / (ymax - ymin)) * ph;

        var vfmt = c.ValueFormat ?? "N0";
        for (var v = ymin; v <= ymax + ystep / 1000; v += ystep)
        {
            el.Add(new LayoutLine(px0, MapY(v), pw, 0, 0.1, "#D9D9D9"));
            el.Add(new LayoutText(x0, MapY(v) - 1.8, axisW - 1, 3.6,
                v.ToString(vfmt, culture), axisR));
        }
        for (var v = xmin; v <= xmax + xstep / 1000; v += xstep)
        {
            el.Add(new LayoutLine(MapX(v), py0, 0, ph, 0.1, "#D9D9D9"));
            // X tick labels always use the general format; ValueFormat applies only to Y.
            el.Add(new LayoutText(MapX(v) - 8, py0 + ph + 0.5, 16, 3.5,
                v.ToString("G", culture), small));
        }
        el.Add(new LayoutLine(px0, py0 + ph, pw, 0, 0.25, "#595959"));
        el.Add(new LayoutLine(px0, py0, 0, ph, 0.25, "#595959"));

        // Absolute size is used, so negative sizes still draw bubbles.
        var maxSize = points.Max(p => Math.Abs(p.Size));
        // Radius grows with the square root of size, so area tracks size. Example: maxR 5 and a
        // point at a quarter of the largest size gives r = 2.5; the floor is 0.6.
        var maxR = Math.Min(pw, ph) / 16; // burbuja mayor ≈ ocupa 1/16 del más corto
        // Del mayor al menor: la burbuja pequeña queda ENCIMA.
        foreach (var p in points.OrderByDescending(p => Math.Abs(p.Size)))
        {
            // Index of the point's series in the sorted list, which picks its colour.
            var si = Math.Max(0, series.FindIndex(s => keys.Compare(s, p.series) == 0));
            var r = c.ChartType == ChartType.Bubble && maxSize > 0
                ? Math.Max(0.6, maxR * Math.Sqrt((double)(Math.Abs(p.Size) / maxSize)))
                : 0.9; // dispersión: marca fija
            var fill = SeriesColor(c, si);
            // Bubble borders prefix A0 to the fill's hex digits; scatter points use the fill for
            // both.
            var border = c.ChartType == ChartType.Bubble
                ? "#A0" + fill.TrimStart('#') : fill;
            el.Add(new LayoutShape(MapX(p.X) - r, MapY(p.Y) - r, 2 * r, 2 * r,
                ShapeKind.Ellipse, 0.15, fill, border));
            if (c.ShowValues)
                el.Add(new LayoutText(MapX(p.X) - 9, MapY(p.Y) - r - 3.8, 18, 3.6,
                    p.Y.ToString(vfmt, culture), small));
        }
        return el;
    }

    /// <summary>
    /// Escala con pasos "redondos" (1/2/2.5/5/10 × 10^n) y ~4 divisiones;
    /// <paramref name="includeZero"/>=false para ejes de dispersión (rango
    /// propio alrededor de los datos).
    /// </summary>
    internal static (decimal Min, decimal Max, decimal Step) Scale(decimal min,
        decimal max, bool includeZero = true)
    {
        // Bar, line and area axes always span zero so bars grow from a real baseline.
        if (includeZero)
        {
            min = Math.Min(0, min);
            max = Math.Max(0, max);
        }
        // An empty range is widened by 1, which keeps the division by max − min in the mapping
        // functions non-zero.
        if (max == min) max = min + 1;
        var raw = (double)(max - min) / 4;
        // Example: 0..87 gives raw 21.75, magnitude 10 and candidates 10, 20, 25, so the step is
        // 25; lo 0, hi ceil(87/25) × 25 = 100, ticks 0, 25, 50, 75, 100.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var mantissas = new[] { 1.0, 2.0, 2.5, 5.0, 10.0 };
        var step = (decimal)mantissas.Select(f => f * magnitude).First(s => s >= raw);
        // With zero included and no negatives the axis starts at 0; otherwise it floors to a step.
        // Example: −13..40 gives step 20, lo −20, hi 40.
        var lo = min < 0 || !includeZero ? Math.Floor(min / step) * step : 0m;
        var hi = Math.Ceiling(max / step) * step;
        return (lo, hi, step);
    }

    /// <summary>
    /// The control's own Colors take priority and cycle by index; otherwise the built-in palette
    /// cycles.
    /// </summary>
    private static string PaletteColor(ChartControl c, int i) => c.Colors.Count > 0
        ? c.Colors[i % c.Colors.Count] : Palette[i % Palette.Length];

    /// <summary>Color de la SERIE <paramref name="i"/> en gráficos de dispersión:
    /// mismo criterio que <see cref="PaletteColor"/>.</summary>
    private static string SeriesColor(ChartControl c, int i) =>
        PaletteColor(c, i);
}
