/*
 * Paints laid-out report pages onto a SkiaSharp canvas, taking every position and size in
 * millimetres and multiplying it by a units-per-millimetre factor. Render walks a page's elements
 * in list order, so later elements paint over earlier ones. For each element it dispatches through
 * DrawElement to a per-kind drawer and may add a URL annotation. The watermark is drawn last, on
 * top of everything. Every drawer builds its own short-lived SKPaint objects. Drawers that clip,
 * translate or rotate wrap that work in Save/Restore, so no canvas state carries over from one
 * element to the next.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Engine;
using SkiaSharp;

namespace Dravonix.Reports.Rendering;

public static class SkiaPageRenderer
{
    /// <summary>
    /// Draws nothing when the bytes cannot be decoded. Otherwise the image goes into the rectangle
    /// chosen by FitImage, under a clip to the field so no part of it spills outside.
    /// </summary>
    static void DrawImage(SKCanvas canvas, LayoutImage image, float u)
    {
        using var bitmap = SKImage.FromEncodedData(image.Data);
        if (bitmap is null) return;
        var rect = Rect(image, u);
        var dst = FitImage(bitmap.Width, bitmap.Height, rect, image.SizeMode);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.Save();
        canvas.ClipRect(rect, SKClipOperation.Intersect, false);
        canvas.DrawImage(bitmap, dst, paint);
        canvas.Restore();
    }

    /// <summary>Sitio del bitmap dentro del rectángulo del campo según el encaje
    /// elegido. Público para probarlo de forma directa.</summary>
    public static SKRect FitImage(int width, int height, SKRect rect, ImageSizeMode mode)
    {
        // Zero or negative pixel sizes fall back to filling the whole field, which also keeps the
        // divisions below from dividing by zero.
        if (width <= 0 || height <= 0 || mode == ImageSizeMode.Stretch) return rect;
        if (mode == ImageSizeMode.Actual)
        {
            // tamaño real, centrado y recortado
            var aw = MathF.Min(rect.Width, width);
            // Each side is the bitmap's pixel count, capped at the field's side, and the result is
            // centred on the field.
            var ah = MathF.Min(rect.Height, height);
            return SKRect.Create(rect.MidX - aw / 2, rect.MidY - ah / 2, aw, ah);
        }
        // Every mode other than Stretch and Actual scales uniformly by the smaller ratio. For
        // example, a 200×100 bitmap in a 50×50 field gives a scale of min(0.25, 0.5) = 0.25, so
        // the result is 50×25, centred, starting 12.5 units above MidY.
        var scale = MathF.Min(rect.Width / width, rect.Height / height);
        var outW = width * scale;
        var outH = height * scale;
        return SKRect.Create(rect.MidX - outW / 2, rect.MidY - outH / 2, outW, outH);
    }

    /// <summary>
    /// Handles QR as a square module grid and every other symbology as a row of bars with optional
    /// human-readable text underneath. A value that cannot be encoded as a linear code is replaced
    /// by a red error box.
    /// </summary>
    static void DrawBarcode(SKCanvas canvas, LayoutBarcode barcode, float u)
    {
        var rect = Rect(barcode, u);
        var color = SkiaColors.Parse(barcode.Color, SKColors.Black);
        using var paint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = false, Color = color };
        if (barcode.Symbology == BarcodeSymbology.Qr)
        {
            var matrix = Barcodes.EncodeQr(barcode.Value);
            var n = matrix.GetLength(0);
            // The QR is drawn as the largest square that fits the field, centred, with n modules
            // per side.
            var module = MathF.Min(rect.Width, rect.Height) / n;
            var x0 = rect.MidX - MathF.Min(rect.Width, rect.Height) / 2;
            var y0 = rect.MidY - MathF.Min(rect.Width, rect.Height) / 2;
            for (var r = 0; r < n; r++)
                for (var c = 0; c < n; c++)
                    if (matrix[c, r]) canvas.DrawRect(x0 + c * module, y0 + r * module, module + 0.02f, module + 0.02f, paint);
            return;
        }
        var linear = Barcodes.EncodeLinear(barcode.Symbology, barcode.Value);
        if (linear is null)
        {
            // The message keeps the raw value, so the reader can see which input was rejected.
            DrawInvalid(canvas, rect, "Código no válido: " + barcode.Value, u);
            return;
        }
        var textStyle = new TextStyle { FontSizePt = barcode.FontSizePt, Align = TextAlign.Center, Color = barcode.Color, FontFamily = "Arial" };
        // Space is reserved for the text only when it is shown: 1.25 times the font size,
        // converted from points to millimetres and then to canvas units.
        var textHeight = barcode.ShowText ? (float)Units.PointsToMm(barcode.FontSizePt * 1.25) * u : 0;
        // Bars keep at least one unit of height even when the text leaves no room.
        var barHeight = MathF.Max(1, rect.Height - textHeight);
        var moduleWidth = rect.Width / linear.Modules.Length;
        var i = 0;
        // Consecutive dark modules are merged into a single rectangle per bar, instead of one
        // rectangle per module.
        while (i < linear.Modules.Length)
        {
            if (!linear.Modules[i]) { i++; continue; }
            var start = i;
            while (i < linear.Modules.Length && linear.Modules[i]) i++;
            canvas.DrawRect(rect.Left + start * moduleWidth, rect.Top, (i - start) * moduleWidth, barHeight, paint);
        }
        if (barcode.ShowText)
        {
            using var textPaint = TextLayout.CreatePaint(textStyle, u);
            var width = textPaint.MeasureText(linear.Text);
            // Subtracting the negative ascent puts the text's baseline one ascent below the bottom
            // of the bars, so the glyph tops sit against the bars.
            canvas.DrawText(linear.Text, rect.MidX - width / 2, rect.Top + barHeight - textPaint.FontMetrics.Ascent, textPaint);
        }
    }

    static void DrawInvalid(SKCanvas canvas, SKRect rect, string message, float u)
    {
        // The border is a 0.3 mm stroke. The 7 pt message starts 0.5 mm in from the top-left and
        // is clipped to the rectangle.
        using var border = new SKPaint { Style = SKPaintStyle.Stroke, Color = new SKColor(217, 58, 43), StrokeWidth = 0.3f * u };
        canvas.DrawRect(rect, border);
        using var textPaint = TextLayout.CreatePaint(new TextStyle { FontSizePt = 7, Color = "#D93A2B" }, u);
        canvas.Save();
        canvas.ClipRect(rect, SKClipOperation.Intersect, false);
        canvas.DrawText(message, rect.Left + 0.5f * u, rect.Top - textPaint.FontMetrics.Ascent + 0.5f * u, textPaint);
        canvas.Restore();
    }

    static void DrawCheckBox(SKCanvas canvas, LayoutCheckBox check, float u)
    {
        var rect = Rect(check, u);
        // The box is square, at most 4 mm, and no taller than the field. It is vertically centred
        // on the field's left edge.
        var size = MathF.Min(rect.Height, 4 * u);
        var box = SKRect.Create(rect.Left, rect.MidY - size / 2, size, size);
        var color = SkiaColors.Parse(check.Style.Color, SKColors.Black);
        using var pen = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = color, StrokeWidth = 0.25f * u };
        canvas.DrawRect(box, pen);
        if (check.Checked)
        {
            using var mark = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = color, StrokeWidth = 0.45f * u, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            using var path = new SKPath();
            // The three points form a tick, given as fractions of the box size, so the tick scales
            // with the box.
            path.MoveTo(box.Left + size * 0.2f, box.Top + size * 0.55f);
            path.LineTo(box.Left + size * 0.42f, box.Top + size * 0.78f);
            path.LineTo(box.Left + size * 0.82f, box.Top + size * 0.25f);
            canvas.DrawPath(path, mark);
        }
        if (check.Text.Length > 0)
        {
            var gap = size + 1.2f * u;
            // The label is shifted right by the box size plus a 1.2 mm gap, converted back to
            // millimetres by dividing by u. Its width is kept at 1 mm or more, and it is drawn
            // with the ordinary text path.
            var label = new LayoutText(check.X + gap / u, check.Y, Math.Max(1, check.Width - gap / u), check.Height, check.Text, check.Style);
            DrawText(canvas, label, u);
        }
    }

    static void DrawComb(SKCanvas canvas, LayoutComb comb, float u)
    {
        var rect = Rect(comb, u);
        // The cell width is at least 1 mm. The 0.001 tolerance stops a width that is an exact
        // multiple of the cell, such as 50 mm with 5 mm cells, from losing its tenth cell to float
        // rounding.
        var cell = (float)Math.Max(1, comb.CellWidthMm) * u;
        var cells = Math.Max(1, (int)Math.Floor(rect.Width / cell + 0.001f));
        using var pen = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = SkiaColors.Parse(comb.BorderColor, SKColors.Black), StrokeWidth = (float)Math.Max(0.05, comb.BorderWidthMm) * u };
        using var paint = TextLayout.CreatePaint(comb.Style, u);
        // FontMetrics.Ascent is negative, so this baseline centres the ascent-to-descent span
        // vertically in the row.
        var baseline = rect.MidY - (paint.FontMetrics.Ascent + paint.FontMetrics.Descent) / 2;
        // Characters beyond the cell count are dropped.
        var text = comb.Text.Length > cells ? comb.Text[..cells] : comb.Text;
        // This is the number of empty cells before the text. For example, with 10 cells, 3
        // characters and Center alignment, the offset is 3, so the characters land in cells 3 to
        // 5.
        var offset = comb.Style.Align switch { TextAlign.Center => (cells - text.Length) / 2, TextAlign.Right => cells - text.Length, _ => 0 };
        for (var i = 0; i < cells; i++)
        {
            var cellRect = SKRect.Create(rect.Left + i * cell, rect.Top, cell, rect.Height);
            canvas.DrawRect(cellRect, pen);
            var ci = i - offset;
            if (ci >= 0 && ci < text.Length)
            {
                var glyph = text[ci].ToString();
                var width = paint.MeasureText(glyph);
                canvas.DrawText(glyph, cellRect.MidX - width / 2, baseline, paint);
            }
        }
    }

    /// <summary>
    /// Ellipses use the oval of the field. Every other kind traces a closed outline whose points
    /// are fractions of the field, from 0 to 1 on each axis. The fill is painted before the border
    /// so the border stays on top.
    /// </summary>
    static void DrawShape(SKCanvas canvas, LayoutShape shape, float u)
    {
        var rect = Rect(shape, u);
        using var path = new SKPath();
        if (shape.Kind == Core.ShapeKind.Ellipse)
        {
            path.AddOval(rect);
        }
        else
        {
            // El contorno sale de un único contrato compartido, en lugar de reescribir
            // aquí la lista de vértices de cada figura.
            var outline = Core.ShapeControl.Outline(shape.Kind);
            for (var i = 0; i < outline.Count; i++)
            {
                var x = rect.Left + (float)outline[i].x * rect.Width;
                var y = rect.Top + (float)outline[i].y * rect.Height;
                if (i == 0) path.MoveTo(x, y);
                else path.LineTo(x, y);
            }
            path.Close();
        }
        if (!string.IsNullOrWhiteSpace(shape.FillColor))
        {
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = SkiaColors.Parse(shape.FillColor, SKColors.Transparent) };
            canvas.DrawPath(path, fill);
        }
        if (shape.BorderWidthMm > 0)
        {
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeJoin = SKStrokeJoin.Round, StrokeWidth = (float)shape.BorderWidthMm * u, Color = SkiaColors.Parse(shape.BorderColor, SKColors.Black) };
            canvas.DrawPath(path, stroke);
        }
    }

    /// <summary>
    /// The extra watermark replaces the page's own watermark whenever it is not blank. The
    /// annotation is added after each element is drawn, using the same rectangle.
    /// </summary>
    public static void Render(SKCanvas canvas, RenderedReport report, LayoutPage page, float unitsPerMm, string? extraWatermark = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(page);
        foreach (var element in page.Elements)
        {
            DrawElement(canvas, element, unitsPerMm);
            // Links with the "dravonix-" prefix never get a URL annotation, and neither do
            // relative or malformed ones. The annotation covers the element's rectangle.
            if (!string.IsNullOrWhiteSpace(element.Link) && !element.Link.StartsWith("dravonix-", StringComparison.Ordinal)
                && Uri.TryCreate(element.Link, UriKind.Absolute, out _))
                canvas.DrawUrlAnnotation(Rect(element, unitsPerMm), element.Link);
        }
        var watermark = string.IsNullOrWhiteSpace(extraWatermark) ? report.Page.Watermark : extraWatermark;
        if (!string.IsNullOrWhiteSpace(watermark)) DrawWatermark(canvas, report.Page, watermark, unitsPerMm);
    }

    /// <summary>Pinta un único elemento ya colocado.</summary>
    public static void DrawElement(SKCanvas canvas, LayoutElement element, float unitsPerMm)
    {
        // Element kinds not listed here are skipped without drawing anything.
        ArgumentNullException.ThrowIfNull(canvas);
        switch (element)
        {
            case LayoutBox box: DrawBox(canvas, box, unitsPerMm); break;
            case LayoutLine line: DrawLine(canvas, line, unitsPerMm); break;
            case LayoutText text: DrawText(canvas, text, unitsPerMm); break;
            case LayoutImage image: DrawImage(canvas, image, unitsPerMm); break;
            case LayoutBarcode barcode: DrawBarcode(canvas, barcode, unitsPerMm); break;
            case LayoutCheckBox check: DrawCheckBox(canvas, check, unitsPerMm); break;
            case LayoutComb comb: DrawComb(canvas, comb, unitsPerMm); break;
            case LayoutShape shape: DrawShape(canvas, shape, unitsPerMm); break;
            case LayoutPolygon polygon: DrawPolygon(canvas, polygon, unitsPerMm); break;
            case LayoutSignatureField signature: DrawSignature(canvas, signature, unitsPerMm); break;
        }
    }

    static void DrawSignature(SKCanvas canvas, LayoutSignatureField s, float u)
    {
        // recuadro de firma en blanco con línea guía.
        var sr = new SKRect((float)s.X * u, (float)s.Y * u, (float)(s.X + s.Width) * u, (float)(s.Y + s.Height) * u);
        using var fill = new SKPaint { Color = new SKColor(243, 246, 251), IsAntialias = true };
        canvas.DrawRect(sr, fill);
        var captionHeight = s.Caption == null ? 0f : 3.5f * u;
        using var line = new SKPaint { Color = new SKColor(64, 64, 64), StrokeWidth = 0.25f * u, IsAntialias = true, Style = SKPaintStyle.Stroke };
        var baseLine = sr.Bottom - captionHeight - 0.8f * u;
        canvas.DrawLine(sr.Left + 2 * u, baseLine, sr.Right - 2 * u, baseLine, line);
        if (s.Caption is { } caption)
        {
            using var p = new SKPaint { Color = new SKColor(64, 64, 64), IsAntialias = true, TextSize = 2.6f * u, Typeface = SKTypeface.FromFamilyName("Arial") };
            var w = p.MeasureText(caption);
            canvas.DrawText(caption, sr.MidX - w / 2, sr.Bottom - 0.9f * u, p);
        }
    }

    static void DrawPolygon(SKCanvas canvas, LayoutPolygon polygon, float u)
    {
        // Point coordinates are offsets from the polygon's X and Y. Fewer than two points draws
        // nothing, and the path is always closed back to its first point.
        if (polygon.Points.Count < 2) return;
        using var path = new SKPath();
        for (var i = 0; i < polygon.Points.Count; i++)
        {
            var px = (float)(polygon.X + polygon.Points[i].X) * u;
            var py = (float)(polygon.Y + polygon.Points[i].Y) * u;
            if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
        }
        path.Close();
        if (!string.IsNullOrWhiteSpace(polygon.FillColor))
        {
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = SkiaColors.Parse(polygon.FillColor, SKColors.Transparent) };
            canvas.DrawPath(path, fill);
        }
        // Stroking needs both a colour and a positive width. A fill colour alone draws no border.
        if (!string.IsNullOrWhiteSpace(polygon.StrokeColor) && polygon.StrokeWidthMm > 0)
        {
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = (float)polygon.StrokeWidthMm * u, Color = SkiaColors.Parse(polygon.StrokeColor, SKColors.Black) };
            canvas.DrawPath(path, stroke);
        }
    }

    /// <summary>
    /// Converts an element's millimetre box into canvas units. Every drawer that works from the
    /// element's rectangle relies on this.
    /// </summary>
    static SKRect Rect(LayoutElement e, float u) => SKRect.Create((float)e.X * u, (float)e.Y * u, (float)e.Width * u, (float)e.Height * u);

    static void DrawBox(SKCanvas canvas, LayoutBox box, float u)
    {
        var rect = Rect(box, u);
        // A zero radius gives square corners. The fill is drawn before the stroke so the border is
        // painted over it.
        var r = (float)box.CornerRadiusMm * u;
        if (!string.IsNullOrWhiteSpace(box.FillColor))
        {
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = SkiaColors.Parse(box.FillColor, SKColors.Transparent) };
            canvas.DrawRoundRect(rect, r, r, fill);
        }
        if (box.BorderWidthMm > 0)
        {
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = (float)box.BorderWidthMm * u, Color = SkiaColors.Parse(box.BorderColor, SKColors.Black) };
            canvas.DrawRoundRect(rect, r, r, stroke);
        }
    }

    static void DrawLine(SKCanvas canvas, LayoutLine line, float u)
    {
        using var paint = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = (float)Math.Max(0.05, line.StrokeWidthMm) * u, Color = SkiaColors.Parse(line.Color, SKColors.Black) };
        // Width and Height act as the end point's offset from the start point, so a line can run
        // in any direction.
        canvas.DrawLine((float)line.X * u, (float)line.Y * u, (float)(line.X + line.Width) * u, (float)(line.Y + line.Height) * u, paint);
    }

    static void DrawWatermark(SKCanvas canvas, PageSettings page, string text, float u)
    {
        // The text is 18 mm high, bold, grey, with alpha 60 out of 255. It is centred on the page
        // and rotated −45°, so on the y-down canvas it rises from left to right.
        using var paint = new SKPaint { Typeface = FontResolver.Resolve("Arial", true, false), TextSize = 18 * u, IsAntialias = true, Color = new SKColor(150, 150, 150, 60) };
        var width = paint.MeasureText(text);
        canvas.Save();
        canvas.Translate((float)page.EffectiveWidthMm * u / 2f, (float)page.EffectiveHeightMm * u / 2f);
        canvas.RotateDegrees(-45);
        // Half the width to the left centres the text horizontally. A third of the text size below
        // the pivot places it roughly centred vertically.
        canvas.DrawText(text, -width / 2, paint.TextSize / 3, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Draws the shadow, background and borders even when the text is empty. Text is clipped to the
    /// field plus a 0.5 mm margin. Rich runs, when present, take priority over the plain string.
    /// </summary>
    static void DrawText(SKCanvas canvas, LayoutText text, float u)
    {
        var rect = Rect(text, u);
        var style = text.Style;
        if (style.Shadow)
        {
            using var shadow = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 70) };
            // The shadow is offset 0.6 mm right and down. When there is no background, a white
            // fill covers the shadow so it shows only along the offset edges.
            canvas.DrawRect(SKRect.Create(rect.Left + 0.6f * u, rect.Top + 0.6f * u, rect.Width, rect.Height), shadow);
            // la sombra desplaza el fondo, y el texto propio del campo se pinta encima.
            if (string.IsNullOrWhiteSpace(style.Background))
            {
                using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
                canvas.DrawRect(rect, fill);
            }
        }
        if (!string.IsNullOrWhiteSpace(style.Background))
        {
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SkiaColors.Parse(style.Background, SKColors.Transparent) };
            canvas.DrawRect(rect, fill);
        }
        DrawBorders(canvas, rect, style, u);
        if (text.Text.Length == 0) return;

        canvas.Save();
        canvas.ClipRect(SKRect.Inflate(rect, 0.5f * u, 0.5f * u), SKClipOperation.Intersect, false);
        var drawRect = rect;
        // Normalises the angle to the range 0–359, so −90 becomes 270. Angles that are not
        // multiples of 90 leave the text unrotated.
        var rotation = ((style.Rotation % 360) + 360) % 360;
        // el giro pivota respecto del centro del campo; a 90/270 se intercambian ancho y alto.
        if (rotation is 90 or 180 or 270)
        {
            canvas.Translate(rect.MidX, rect.MidY);
            canvas.RotateDegrees(rotation switch { 270 => 90, 90 => -90, _ => 180 });
            // At 90° and 270° the layout box swaps width and height and is centred on the new
            // origin, so lines wrap along the rotated field.
            drawRect = rotation == 180
                ? SKRect.Create(-rect.Width / 2, -rect.Height / 2, rect.Width, rect.Height)
                : SKRect.Create(-rect.Height / 2, -rect.Width / 2, rect.Height, rect.Width);
        }
        var runs = text.Runs;
        if (runs is { Count: > 0 })
            DrawRich(canvas, runs, style, drawRect, u);
        else
            DrawPlain(canvas, text.Text, style, drawRect, u);
        canvas.Restore();
    }

    static void DrawBorders(SKCanvas canvas, SKRect rect, TextStyle style, float u)
    {
        if (style.Borders == BorderSides.None) return;
        // Square caps extend each side's stroke past its ends, so adjoining borders meet at the
        // corners.
        using var paint = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = (float)Math.Max(0.05, style.BorderWidthMm) * u, Color = SkiaColors.Parse(style.BorderColor, SKColors.Black), StrokeCap = SKStrokeCap.Square };
        if (style.Borders.HasFlag(BorderSides.Left)) canvas.DrawLine(rect.Left, rect.Top, rect.Left, rect.Bottom, paint);
        if (style.Borders.HasFlag(BorderSides.Top)) canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Top, paint);
        if (style.Borders.HasFlag(BorderSides.Right)) canvas.DrawLine(rect.Right, rect.Top, rect.Right, rect.Bottom, paint);
        if (style.Borders.HasFlag(BorderSides.Bottom)) canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Bottom, paint);
    }

    /// <summary>
    /// Wraps the text between the left and right indents, with the first-line indent applied only
    /// to each paragraph's first line. It then positions the block vertically with Top and draws
    /// the lines baseline by baseline.
    /// </summary>
    static void DrawPlain(SKCanvas canvas, string value, TextStyle style, SKRect rect, float u)
    {
        using var paint = TextLayout.CreatePaint(style, u);
        var left = rect.Left + (float)style.IndentLeftMm * u;
        var right = rect.Right - (float)style.IndentRightMm * u;
        var first = (float)style.FirstLineIndentMm * u;
        var lines = TextLayout.WrapLines(paint, value, Math.Max(1, right - left), first);
        var metrics = paint.FontMetrics;
        // The line-spacing factor is never below 0.5.
        var lineHeight = paint.FontSpacing * (float)Math.Max(0.5, style.LineSpacing);
        // The extra spacing after the last line is not counted. For example, with 3 lines, a
        // FontSpacing of 10 and a LineSpacing of 1.5, the line height is 15 and the total is 45 −
        // 5 = 40. Subtracting the negative ascent turns the block's top into the first baseline.
        var ascent = Top(style, rect, (lines.Count * lineHeight) - (lineHeight - paint.FontSpacing), u) - metrics.Ascent;
        foreach (var line in lines)
        {
            var source = line.Text;
            var lineLeft = left + (line.First ? first : 0);
            var width = right - lineLeft;
            var drawn = paint.MeasureText(source);
            var x = style.Align switch { TextAlign.Center => lineLeft + (width - drawn) / 2, TextAlign.Right => right - drawn, _ => lineLeft };
            // Con justificación se reparte el hueco entre las palabras de cada línea salvo
            // la última del párrafo, que queda alineada a la izquierda.
            var parts = source.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (style.Align == TextAlign.Justify && !line.Last && parts.Length > 1)
            {
                // Splitting on spaces drops runs of spaces, so the whole free width is spread
                // evenly across the gaps between words.
                var gap = (width - parts.Sum(w => paint.MeasureText(w))) / (parts.Length - 1);
                var pen = lineLeft;
                foreach (var part in parts)
                {
                    canvas.DrawText(part, pen, ascent, paint);
                    pen += paint.MeasureText(part) + gap;
                }
                // After justification the underline spans the full line width from the line's left
                // edge.
                drawn = width;
                x = lineLeft;
            }
            else
            {
                canvas.DrawText(source, x, ascent, paint);
            }
            if (style.Underline && source.Length > 0) Underline(canvas, paint, x, ascent, drawn);
            ascent += lineHeight;
        }
    }

    /// <summary>
    /// Block.Paints is indexed by run, in step with the runs list. The try/finally disposes every
    /// paint even if drawing throws.
    /// </summary>
    static void DrawRich(SKCanvas canvas, IReadOnlyList<TextRun> runs, TextStyle style, SKRect rect, float u)
    {
        var left = rect.Left + (float)style.IndentLeftMm * u;
        var right = rect.Right - (float)style.IndentRightMm * u;
        var block = TextLayout.LayoutRich(runs, style, u, Math.Max(1, right - left));
        try
        {
            var top = Top(style, rect, block.Height, u);
            foreach (var line in block.Lines)
            {
                var x = style.Align switch { TextAlign.Center => left + (right - left - line.Width) / 2, TextAlign.Right => right - line.Width, _ => left };
                var baseline = top + line.Ascent;
                foreach (var piece in line.Pieces)
                {
                    var paint = block.Paints[piece.Run];
                    canvas.DrawText(piece.Text, x + piece.X, baseline, paint);
                    // Whitespace-only pieces get no underline, and trailing spaces are excluded
                    // from the underline's width.
                    if (runs[piece.Run].Underline && piece.Text.Trim().Length > 0)
                        Underline(canvas, paint, x + piece.X, baseline, paint.MeasureText(piece.Text.TrimEnd()));
                }
                top += line.Height;
            }
        }
        finally
        {
            foreach (var paint in block.Paints) paint.Dispose();
        }
    }

    /// <summary>
    /// Returns the top of the text block for the vertical alignment. The result is never more than
    /// 0.5 mm above the field, so tall text overflows downward. For example, with u = 1, a field
    /// top of 100, a height of 20 and a block height of 30, Middle gives 95, which is clamped to
    /// 99.5.
    /// </summary>
    static float Top(TextStyle style, SKRect rect, float total, float u)
    {
        var limit = rect.Top - 0.5f * u;
        var free = style.VerticalAlign switch { VerticalAlign.Middle => rect.Top + (rect.Height - total) / 2, VerticalAlign.Bottom => rect.Bottom - total, _ => rect.Top };
        return Math.Max(limit, free);
    }

    static void Underline(SKCanvas canvas, SKPaint paint, float x, float baseline, float width)
    {
        var metrics = paint.FontMetrics;
        // The font's underline position and thickness are used when available. Otherwise the line
        // sits 10% of the text size below the baseline and is 6% of the text size thick.
        var y = metrics.UnderlinePosition ?? (paint.TextSize * 0.1f);
        using var line = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = paint.Color, StrokeWidth = metrics.UnderlineThickness ?? (paint.TextSize * 0.06f) };
        canvas.DrawLine(x, baseline + y, x + width, baseline + y, line);
    }
}
