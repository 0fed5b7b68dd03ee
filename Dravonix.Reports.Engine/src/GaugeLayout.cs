// File: src/Dravonix.Reports.Engine/GaugeLayout.cs
using System.Globalization;
using System.Linq;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Turns a gauge or sparkline control into positioned layout primitives (boxes, lines, polygons,
/// shapes and text). Both public methods return a fresh list, which can be empty when there is
/// nothing to draw.
/// </summary>
internal static class GaugeLayout
{
    public static List<LayoutElement> Gauge(GaugeControl c, IEvaluationContext ctx, CultureInfo culture, Func<string, Expr> parse)
    {
        // Normalizes the evaluated result and treats anything that is not a decimal as 0, so a
        // non-numeric expression draws at zero instead of failing.
        decimal Eval(string text)
        {
            object? value = ValueFormatter.Normalize(Evaluator.Evaluate(parse(text), ctx));
            return value is decimal d ? d : 0m;
        }
        decimal value;
        decimal? targetValue = null;
        try
        {
            // An empty value expression puts the bar or needle at Minimum, which is fraction 0.
            value = string.IsNullOrWhiteSpace(c.ValueExpression) ? c.Minimum : Eval(c.ValueExpression);
            if (!string.IsNullOrWhiteSpace(c.TargetExpression)) targetValue = Eval(c.TargetExpression);
        }
        catch (FormulaException ex)
        {
            // Formula errors are rethrown as a ReportException that names the gauge and keeps the
            // original as the inner exception.
            throw new ReportException($"Error en el medidor '{c.Name}': {ex.Message}", ex);
        }

        // Equal Minimum and Maximum would divide by zero, so the range falls back to 1.
        decimal range = c.Maximum == c.Minimum ? 1m : c.Maximum - c.Minimum;
        // Maps a value onto 0..1 of the scale and clamps it. With Minimum 0 and Maximum 200, a
        // value of 50 gives 0.25, 250 gives 1 and -10 gives 0.
        double Fraction(decimal by) => Math.Clamp((double)((by - c.Minimum) / range), 0, 1);
        var elements = new List<LayoutElement>();
        // Without a ValueFormat, "N0" prints the number in the given culture with group separators
        // and no decimals.
        string text = value.ToString(c.ValueFormat ?? "N0", culture);
        var scaleStyle = new TextStyle { FontSizePt = 6, Color = "#595959", Align = TextAlign.Center };

        if (c.Kind == GaugeKind.Bar)
        {
            // The track is 45% of the control height, at least 2, and centered vertically. With
            // Height 10, h is 4.5 and y is Y + 2.75. The corner radius h/2 rounds its ends.
            double h = Math.Max(2, c.Height * 0.45);
            double y = c.Y + (c.Height - h) / 2;
            elements.Add(new LayoutBox(c.X, y, c.Width, h, h / 2, 0, "#00000000", "#E7E6E6"));
            // The fill width has a floor of 0.01, so a value at Minimum still produces a box.
            elements.Add(new LayoutBox(c.X, y, Math.Max(0.01, c.Width * Fraction(value)), h, h / 2, 0, "#00000000", c.Color));
            if (targetValue is { } target2)
            {
                // The target marker is a red vertical line that reaches 1 unit above and below the
                // track.
                double tx = c.X + c.Width * Fraction(target2);
                elements.Add(new LayoutLine(tx, y - 1, 0, h + 2, 0.5, "#C00000"));
            }
            if (c.ShowValue)
                elements.Add(new LayoutText(c.X, y, c.Width, h, text, new TextStyle { FontSizePt = Math.Clamp(h * 1.6, 6, 11), Bold = true, Color = "#FFFFFF", Align = TextAlign.Center, VerticalAlign = VerticalAlign.Middle }));
            return elements;
        }

        // The dial is a half circle. Its radius is limited by half the width and by the height
        // minus 4, which leaves room for the labels under the center. Width 40 and Height 30 give
        // min(20, 26) - 0.5 = 19.5.
        double radius = Math.Min(c.Width / 2, c.Height - 4) - 0.5;
        if (radius <= 1) return elements;
        // The center sits on the arc's flat side, so the top of the arc lands at Y + 0.5.
        double cx = c.X + c.Width / 2, cy = c.Y + radius + 0.5;
        double thickness = radius * 0.28;
        // The grey full track is added first and the colored arc up to the value's fraction
        // follows it in the list.
        elements.Add(Arc(cx, cy, radius, thickness, 0, 1, "#E7E6E6"));
        elements.Add(Arc(cx, cy, radius, thickness, 0, Fraction(value), c.Color));
        if (targetValue is { } target)
        {
            // The angle is π(1 + fraction): 0 points left, 0.5 points straight up from the center
            // and 1 points right.
            double tAngle = Math.PI * (1 + Fraction(target));
            // The tick starts 0.5 inside the ring's inner edge and is thickness + 1 long, so it
            // crosses the ring and ends at radius + 0.5.
            elements.Add(new LayoutLine(cx + (radius - thickness - 0.5) * Math.Cos(tAngle), cy + (radius - thickness - 0.5) * Math.Sin(tAngle),
                (thickness + 1) * Math.Cos(tAngle), (thickness + 1) * Math.Sin(tAngle), 0.5, "#C00000"));
        }
        double angle = Math.PI * (1 + Fraction(value));
        // The needle runs from the center to the middle of the ring's thickness at the value's
        // angle.
        elements.Add(new LayoutLine(cx, cy, (radius - thickness / 2) * Math.Cos(angle), (radius - thickness / 2) * Math.Sin(angle), 0.45, "#404040"));
        elements.Add(new LayoutShape(cx - 1, cy - 1, 2, 2, ShapeKind.Ellipse, 0, "#404040", "#404040"));
        if (c.ShowValue)
            elements.Add(new LayoutText(c.X, cy + 1, c.Width, Math.Max(3, c.Y + c.Height - cy - 1), text,
                new TextStyle { FontSizePt = Math.Clamp(radius * 0.8, 7, 16), Bold = true, Align = TextAlign.Center }));
        // The Minimum and Maximum labels sit just below the center line, one at each edge, each 14
        // wide and 3 tall.
        elements.Add(new LayoutText(c.X, cy + 1, 14, 3, c.Minimum.ToString(c.ValueFormat ?? "N0", culture), scaleStyle));
        elements.Add(new LayoutText(c.X + c.Width - 14, cy + 1, 14, 3, c.Maximum.ToString(c.ValueFormat ?? "N0", culture), scaleStyle));
        return elements;
    }

    // Arco anular de `from` a `to` (fracciones angulares) como polígono.
    private static LayoutPolygon Arc(double cx, double cy, double r, double thickness, double from, double to, string color)
    {
        var points = new List<(double, double)>();
        // Uses about 60 segments per full half circle, with at least 2. A span of 0.25 gives 15
        // steps, so each edge has 16 points.
        int steps = Math.Max(2, (int)Math.Ceiling((to - from) * 60));
        for (int i = 0; i <= steps; i++)
        {
            double angle = Math.PI * (1 + from + (to - from) * i / steps);
            // Points are relative to the polygon's box, whose top-left corner is (cx - r, cy - r),
            // hence the r offset.
            points.Add((r + r * Math.Cos(angle), r + r * Math.Sin(angle)));
        }
        // The inner edge is walked in reverse, so the outline runs out along one edge and back
        // along the other without crossing itself.
        for (int i = steps; i >= 0; i--)
        {
            double angle = Math.PI * (1 + from + (to - from) * i / steps);
            points.Add((r + (r - thickness) * Math.Cos(angle), r + (r - thickness) * Math.Sin(angle)));
        }
        return new LayoutPolygon(cx - r, cy - r, 2 * r, 2 * r, points, color, null, 0);
    }

    // ---- Minigráfico -------------------------------------------------------
    public static List<LayoutElement> Sparkline(SparklineControl c, IEvaluationContext ctx, CultureInfo culture, Func<string, Expr> parse)
    {
        // Evaluates the value expression once per row of the aggregate scope, in row order.
        var scope = ctx.AggregateScope;
        var expr = CrossTabLayout.Parse(c.ValueField, "valor", c, parse);
        var values = new List<decimal>();
        foreach (var row in scope)
        {
            // A result that is not a decimal counts as 0.
            try { values.Add(ValueFormatter.Normalize(Evaluator.Evaluate(expr, row)) is decimal d ? d : 0m); }
            catch (FormulaException ex) { throw new ReportException($"Error en el minigráfico '{c.Name}': {ex.Message}", ex); }
        }
        var elements = new List<LayoutElement>();
        if (values.Count == 0) return elements;
        // Insets the plot area by 0.5 on every side.
        double x = c.X + 0.5, y = c.Y + 0.5, w = c.Width - 1, h = c.Height - 1;
        int n = values.Count;

        if (c.Kind == SparklineKind.WinLoss)
        {
            // Each value gets a cell of width w/n, and its bar is 80% of the cell. Positive bars
            // fill the upper half and negative bars fill the lower half in red. Zero values leave
            // the cell empty.
            double cell = w / n;
            for (int i = 0; i < n; i++)
                if (values[i] != 0)
                {
                    bool positive = values[i] > 0;
                    elements.Add(new LayoutBox(x + i * cell + cell * 0.1, positive ? y : y + h / 2, cell * 0.8,
                        h / 2, 0, 0, "#00000000", positive ? c.Color : "#C00000"));
                }
            return elements;
        }

        // The scale always includes zero, so columns have a baseline. Values 3, 5 and 8 give a
        // scale of 0..8. All zeros would give max == min, so max is bumped to 1.
        decimal min = Math.Min(0m, values.Min()), max = Math.Max(0m, values.Max());
        if (max == min) max = min + 1;
        // With a scale of 0..8, the value 4 maps to y + h/2.
        double Py(decimal v) => y + h - (double)((v - min) / (max - min)) * h;
        // A single point is centered. Otherwise the first and last points sit on the left and
        // right edges.
        double Px(int i) => n == 1 ? x + w / 2 : x + w * i / (n - 1);

        if (c.Kind == SparklineKind.Column)
        {
            // Columns grow up or down from the zero line, with a minimum height of 0.05.
            double cell = w / n, baseline = Py(0);
            for (int i = 0; i < n; i++)
            {
                double yv = Py(values[i]);
                elements.Add(new LayoutBox(x + i * cell + cell * 0.1, Math.Min(yv, baseline), cell * 0.8,
                    Math.Max(0.05, Math.Abs(baseline - yv)), 0, 0, "#00000000", c.Color));
            }
            return elements;
        }

        if (c.Kind == SparklineKind.Area)
        {
            // The area polygon uses coordinates relative to the control's origin and is closed
            // down to the bottom edge at both ends.
            var points = new List<(double, double)> { (Px(0) - c.X, y + h - c.Y) };
            points.AddRange(values.Select((v, i) => (Px(i) - c.X, Py(v) - c.Y)));
            points.Add((Px(n - 1) - c.X, y + h - c.Y));
            // Prefixes the hex byte 60 to the color's digits, giving the eight-digit form also
            // used by "#00000000" in this file.
            elements.Add(new LayoutPolygon(c.X, c.Y, c.Width, c.Height, points, "#60" + c.Color.TrimStart('#'), null, 0));
        }
        // Every kind other than WinLoss and Column gets the connecting polyline.
        for (int i = 1; i < n; i++)
            elements.Add(new LayoutLine(Px(i - 1), Py(values[i - 1]), Px(i) - Px(i - 1), Py(values[i]) - Py(values[i - 1]), 0.3, c.Color));
        if (c.HighlightMaxMin && n > 1)
        {
            // When the maximum or minimum repeats, IndexOf marks its first occurrence. Markers use
            // the actual values, not the zero-extended scale.
            int iMax = values.IndexOf(values.Max()), iMin = values.IndexOf(values.Min());
            elements.Add(new LayoutShape(Px(iMax) - 0.6, Py(values[iMax]) - 0.6, 1.2, 1.2, ShapeKind.Ellipse, 0, "#2E7D32", "#2E7D32"));
            elements.Add(new LayoutShape(Px(iMin) - 0.6, Py(values[iMin]) - 0.6, 1.2, 1.2, ShapeKind.Ellipse, 0, "#C00000", "#C00000"));
        }
        return elements;
    }
}
