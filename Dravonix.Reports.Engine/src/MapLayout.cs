using System.Globalization;
using Dravonix.Reports.Core;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Engine;

/// <summary>
/// Mapa estadístico: cada región del registro se localiza en el catálogo normalizado
/// (<see cref="MapCatalog"/>) y se colorea por una escala lineal que interpola entre
/// <see cref="MapControl.LowColor"/> y <see cref="MapControl.HighColor"/> según su valor.
///
/// <para>Los anillos vienen en lon/lat; se proyectan con un factor coseno que corrige el
/// estiramiento horizontal y se ajustan al marco del control conservando la relación de
/// aspecto.</para>
/// </summary>
internal static class MapLayout
{
    /// <summary>
    /// Returns every region polygon first and every label after them, so labels draw on top. Throws
    /// ReportException for an unknown map name or a failing formula.
    /// </summary>
    public static List<LayoutElement> Build(MapControl c, IEvaluationContext ctx,
        System.Globalization.CultureInfo culture, Func<string, Expr> parse)
    {
        MapShape map = MapCatalog.Find(c.MapName)
            ?? throw new ReportException($"El mapa '{c.Name}' usa «{c.MapName}», que no existe. " +
                $"Mapas: {string.Join(", ", MapCatalog.Names)}.");

        Expr region = CrossTabLayout.Parse(c.RegionField, "región", c, parse);
        Expr value = CrossTabLayout.Parse(c.ValueField, "valor", c, parse);

        // Índice normalizado de nombres y claves → región.
        var index = new Dictionary<string, MapRegion>(StringComparer.Ordinal);
        foreach (MapRegion r in map.Regions)
        {
            // Both the names and the key point to the region. TryAdd keeps the first region for a
            // normalized name, so a later region repeating it is not indexed under it.
            foreach (string name in r.Names.Append(r.Key))
            {
                index.TryAdd(MapCatalog.Normalize(name), r);
            }
        }

        var acc = new Dictionary<MapRegion, Accumulator>();
        foreach (IEvaluationContext row in ctx.AggregateScope)
        {
            object? key;
            object? val;
            try
            {
                key = ValueFormatter.Normalize(Evaluator.Evaluate(region, row));
                val = Evaluator.Evaluate(value, row);
            }
            catch (FormulaException ex)
            {
                throw new ReportException($"Error en el mapa '{c.Name}': {ex.Message}", ex);
            }
            // The key is turned into text in the report culture and normalized like the index, so
            // a numeric key can match a textual name.
            if (key is null || !index.TryGetValue(
                    MapCatalog.Normalize(ValueFormatter.ToText(key, null, culture)), out MapRegion? hit))
            {
                continue; // registro sin región o región fuera del catálogo
            }
            if (!acc.TryGetValue(hit, out Accumulator? a))
            {
                a = new Accumulator();
                acc[hit] = a;
            }
            a.Add(val, culture);
        }

        // A summary that does not normalize to a decimal counts as 0 and still takes part in lo
        // and hi.
        var values = acc.ToDictionary(p => p.Key, p => ValueFormatter.Normalize(p.Value.Value(c.Summary)) is decimal d ? d : 0m);
        decimal lo = values.Count == 0 ? 0m : values.Values.Min();
        // With no matched rows the range is 0..1. The legend is skipped in that case.
        decimal hi = values.Count == 0 ? 1m : values.Values.Max();

        string format = c.ValueFormat ?? "N0";
        var list = new List<LayoutElement>();

        double x = c.X;
        double y = c.Y;
        double w = c.Width;
        double h = c.Height;

        if (!string.IsNullOrWhiteSpace(c.Title))
        {
            list.Add(new LayoutText(x, y, w, 5, c.Title,
                new TextStyle { FontSizePt = 9, Bold = true, Align = TextAlign.Center }));
            // Five units for the title plus one unit of gap.
            y += 6;
            h -= 6;
        }

        if (c.ShowLegend && values.Count > 0 && h > 20)
        {
            // Leyenda mínima en el borde inferior: cinco cuadrados del gradiente.
            double ly = y + h - 4;
            // Each legend box is at most 24 wide, and the five boxes are centred. For example, w =
            // 80 gives box = 16 and no side margin.
            double box = Math.Min(24, w / 5);
            double lx = x + (w - box * 5) / 2;
            for (int i = 0; i < 5; i++)
            {
                // Evenly spaced legend values: lo = 10 and hi = 50 give 10, 20, 30, 40, 50.
                decimal v = lo + (hi - lo) * i / 4m;
                list.Add(new LayoutBox(lx + i * box, ly, box, 1.8, 0, 0, "#00000000",
                    Blend(c.LowColor, c.HighColor, i / 4.0)));
                list.Add(new LayoutText(lx + i * box, ly + 1.9, box, 2.6, v.ToString(format, culture),
                    new TextStyle { FontSizePt = 5.5, Color = "#404040", Align = TextAlign.Center }));
            }
            // Takes the legend strip off the drawing area so the map is fitted above it.
            h -= 6;
        }

        // Proyección: se mide contra el plano en coordenadas «aplanadas» (lon·cos φm)
        // para que el mapa no salga alargado, y se centra en el marco conservando proporción.
        List<double[]> allRings = map.Regions.SelectMany(r => r.Rings).ToList();
        // The extent covers every region, including those without a value, so the framing does not
        // depend on the data.
        double minLon = double.MaxValue, maxLon = double.MinValue, minLat = double.MaxValue, maxLat = double.MinValue;
        foreach (double[] ring in allRings)
        {
            // Rings are flat lon,lat pairs. A trailing unpaired number is ignored.
            for (int j = 0; j + 1 < ring.Length; j += 2)
            {
                minLon = Math.Min(minLon, ring[j]); maxLon = Math.Max(maxLon, ring[j]);
                minLat = Math.Min(minLat, ring[j + 1]); maxLat = Math.Max(maxLat, ring[j + 1]);
            }
        }
        // Cosine of the middle latitude. At 40° k ≈ 0.766, so a degree of longitude is drawn at
        // 0.766 of the width of a degree of latitude.
        double k = Math.Cos((minLat + maxLat) / 2 * Math.PI / 180);
        // The 1e-9 floor keeps an empty or point-like extent from dividing by zero.
        double spanX = Math.Max(1e-9, (maxLon - minLon) * k);
        double spanY = Math.Max(1e-9, maxLat - minLat);
        // The smaller of the two scales keeps the aspect ratio, with a one-unit margin on each
        // side.
        double scale = Math.Min((w - 2) / spanX, (h - 2) / spanY);
        double offsetX = x + (w - spanX * scale) / 2;
        double offsetY = y + (h - spanY * scale) / 2;

        double Xp(double lon) => offsetX + (lon - minLon) * k * scale;
        // Latitude is flipped so north is up, because page y grows downward.
        double Yp(double lat) => offsetY + (maxLat - lat) * scale;

        // Las etiquetas de las regiones se dibujan al final, después de todos los
        // polígonos, para que ninguna región vecina las tape.
        var labels = new List<LayoutElement>();

        foreach (MapRegion r in map.Regions)
        {
            bool has = values.TryGetValue(r, out decimal v);
            // When hi == lo every valued region gets HighColor. Otherwise lo = 0, hi = 200 and v =
            // 50 give t = 0.25.
            string fill = has ? Blend(c.LowColor, c.HighColor, hi == lo ? 1 : (double)((v - lo) / (hi - lo)))
                              : c.EmptyColor;

            // Cada anillo de la región (continente, islas) se dibuja por separado; la
            // etiqueta se sitúa en el centroide del anillo de mayor caja envolvente.
            double[]? ringMax = null;
            double areaMax = -1;
            foreach (double[] ring in r.Rings)
            {
                var pts = new List<(double X, double Y)>(ring.Length / 2);
                double minPx = double.MaxValue, minPy = double.MaxValue, maxPx = double.MinValue, maxPy = double.MinValue;
                for (int j = 0; j + 1 < ring.Length; j += 2)
                {
                    double px = Xp(ring[j]), py = Yp(ring[j + 1]);
                    pts.Add((px, py));
                    minPx = Math.Min(minPx, px); minPy = Math.Min(minPy, py);
                    maxPx = Math.Max(maxPx, px); maxPy = Math.Max(maxPy, py);
                }
                // A ring with fewer than three points is neither drawn nor considered for the
                // label.
                if (pts.Count < 3)
                {
                    continue;
                }

                // Los vértices se expresan relativos a su caja envolvente, que fija la
                // posición del polígono.
                List<(double X, double Y)> local = [.. pts.Select(p => (p.X - minPx, p.Y - minPy))];
                // The 0.01 minimum keeps a flat ring from producing a zero-sized box.
                list.Add(new LayoutPolygon(minPx, minPy, Math.Max(0.01, maxPx - minPx),
                    Math.Max(0.01, maxPy - minPy), local, fill, "#FFFFFF", 0.15));

                // This is the bounding-box area in page units, not the polygon area. It picks the
                // largest piece, such as the mainland over its islands.
                double area = (maxPx - minPx) * (maxPy - minPy);
                if (area > areaMax)
                {
                    areaMax = area;
                    ringMax = ring;
                }
            }

            // Only regions with a value get a label.
            if (c.ShowLabels && has && ringMax is not null)
            {
                (double cx, double cy) = Centroid(ringMax);
                string label = r.Names[0] + "\n" + v.ToString(format, culture);
                string tone = IsDark(fill) ? "#FFFFFF" : "#202020";
                // The centroid is computed in lon/lat and then projected. The 24 × 5.2 box is
                // centred on it.
                labels.Add(new LayoutText(Xp(cx) - 12, Yp(cy) - 2.6, 24, 5.2, label,
                    new TextStyle { FontSizePt = 5.5, Align = TextAlign.Center, Color = tone }));
            }
        }

        list.AddRange(labels);

        return list;
    }

    /// <summary>Centroide de área de poligonal plana (anillo cerrado o no, sentido indiferente).</summary>
    private static (double, double) Centroid(double[] ring)
    {
        // Shoelace formula: the sum of cross products is twice the signed area, so dividing by 3a
        // equals dividing by 6 times the area. The signs cancel for either winding.
        double a = 0, cx = 0, cy = 0;
        int n = ring.Length / 2;
        for (int i = 0; i < n; i++)
        {
            double x1 = ring[2 * i], y1 = ring[2 * i + 1];
            // The last vertex wraps to the first. A closed ring that repeats its first point adds
            // a zero term.
            double x2 = ring[2 * ((i + 1) % n)], y2 = ring[2 * ((i + 1) % n) + 1];
            double cross = x1 * y2 - x2 * y1;
            a += cross;
            cx += (x1 + x2) * cross;
            cy += (y1 + y2) * cross;
        }
        // A near-zero area (collinear points) falls back to the first vertex.
        return Math.Abs(a) < 1e-12 ? (ring[0], ring[1]) : (cx / (3 * a), cy / (3 * a));
    }

    /// <summary>Luminosidad perceptual → tinta clara sobre fondo oscuro y al revés.</summary>
    private static bool IsDark(string color)
    {
        string h = color.TrimStart('#');
        // Eight digits are read as AARRGGBB, and the alpha is dropped.
        if (h.Length == 8)
        {
            h = h[2..];
        }
        if (h.Length != 6)
        {
            // Any other length counts as light, which gives dark ink.
            return false;
        }
        int r = Convert.ToInt32(h[..2], 16), g = Convert.ToInt32(h[2..4], 16), b = Convert.ToInt32(h[4..], 16);
        // Weighted luma below 140 of 255. #808080 gives 128, so it is dark and gets white ink.
        return 0.299 * r + 0.587 * g + 0.114 * b < 140;
    }

    internal static string Blend(string from, string to, double t)
    {
        // t is clamped to [0, 1]. Black to white at 0.5 gives 127.5 per channel, rounded to 128
        // (#808080).
        t = Math.Clamp(t, 0, 1);
        (int r1, int g1, int b1) = Rgb(from);
        (int r2, int g2, int b2) = Rgb(to);
        int r = (int)Math.Round(r1 + (r2 - r1) * t);
        int g = (int)Math.Round(g1 + (g2 - g1) * t);
        int b = (int)Math.Round(b1 + (b2 - b1) * t);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    internal static (int R, int G, int B) Rgb(string color)
    {
        string h = color.TrimStart('#');
        if (h.Length == 8)
        {
            h = h[2..]; // descarta el alfa
        }
        // An unreadable length becomes mid grey. Non-hex digits throw from Convert.
        return h.Length != 6
            ? (128, 128, 128)
            : (Convert.ToInt32(h[..2], 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h[4..], 16));
    }
}
