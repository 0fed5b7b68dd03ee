/*
 * Writes a rendered report to a Word document using the Open XML SDK, building the whole package
 * in memory before copying it to the caller's stream. Export turns each page's elements into rows
 * through ExportLayout.Lines, after dropping lines and boxes. Each row becomes one paragraph: tab
 * stops place its items horizontally, and spacing-before reproduces the vertical gap since the
 * previous row. Text items go through AppendText; every other item is rasterized to PNG and
 * embedded by Picture, which receives a drawing id from a counter that Export owns. A single
 * section at the end of the body sets the page size and the side margins from the report's page
 * settings.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dravonix.Reports.Engine;
using TextAlign = Dravonix.Reports.Core.TextAlign;

namespace Dravonix.Reports.Export;

/// <summary>
/// Converte um RenderedReport em DOCX (Word).
/// Imagens vão inline como PNG.
/// </summary>
public static class DocxExporter
{
    /// <summary>
    /// A null options value becomes a fresh ExportOptions. Cancellation is checked once per page,
    /// and a cancelled export throws before anything is copied to output.
    /// </summary>
    public static void Export(RenderedReport report, Stream output, ExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        options ??= new ExportOptions();
        var page = report.Page;

        // The package is finished only when the WordprocessingDocument is disposed, which is why
        // the buffer is rewound and copied after the using block and not inside it.
        using var buf = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(buf, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body());
            var body = main.Document.Body!;
            // Incremented once per picture across all pages, so each drawing gets a distinct id
            // and image name, starting at 1.
            uint id = 1;

            for (var p = 0; p < report.Pages.Count; p++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each page's vertical tracking restarts at the page's top edge. The section's top
                // margin is 0, so the first line's spacing-before is what carries that margin.
                var prevBottom = 0d;
                // Only text and image items reach the document; LayoutLine and LayoutBox elements
                // are filtered out before rows are grouped.
                var lines = ExportLayout.Lines(report.Pages[p].Elements.Where(e => e is not LayoutLine and not LayoutBox));

                // A page left with no rows still emits one empty paragraph so the page count is
                // kept; the page break is switched on only for pages after the first.
                if (lines.Count == 0)
                {
                    body.Append(new Paragraph(new ParagraphProperties(new PageBreakBefore { Val = p > 0 })));
                    continue;
                }

                for (var i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    var pProps = new ParagraphProperties();
                    // Only the first row of each later page forces a new Word page, and rows after
                    // it flow below it.
                    if (p > 0 && i == 0) pProps.Append(new PageBreakBefore());

                    // tabs para alinhamento dos itens
                    var tabs = new Tabs();
                    foreach (var item in line.Items)
                    {
                        // The tab stop sits at the item's left edge, midpoint or right edge,
                        // depending on alignment. For example, a centered item at X=30 mm with
                        // Width=40 mm anchors at 50 mm, which is 30 mm into the text area when the
                        // left margin is 20 mm; positions left of the margin are clamped to 0.
                        var align = ExportLayout.StyleOf(item)?.Align ?? TextAlign.Left;
                        var anchorMm = align switch
                        {
                            TextAlign.Center => item.X + item.Width / 2d,
                            TextAlign.Right => item.X + item.Width,
                            _ => item.X,
                        };
                        var relMm = anchorMm - page.Margins.Left;
                        tabs.Append(new TabStop
                        {
                            Val = align == TextAlign.Center ? TabStopValues.Center
                                : align == TextAlign.Right ? TabStopValues.Right : TabStopValues.Left,
                            Position = Math.Max(0, ExportLayout.Twips(relMm)),
                        });
                    }
                    pProps.Append(tabs);

                    // Spacing-before is the gap between this row's top and the previous row's
                    // bottom, and overlapping rows get 0. On the first row of a page prevBottom is
                    // 0, so the row's full distance from the page top is used. For example, a
                    // previous bottom of 40 mm and a top of 45 mm give 5 mm of space.
                    var above = ExportLayout.Twips(Math.Max(0d, line.Top - prevBottom));
                    // The line height is fixed to the row height and After is 0, so a larger font
                    // cannot push later rows down; vertical position depends only on Before.
                    pProps.Append(new SpacingBetweenLines
                    {
                        Before = above.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        After = "0",
                        Line = ExportLayout.Twips(line.Height).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        LineRule = LineSpacingRuleValues.Exact,
                    });

                    var paragraph = new Paragraph(pProps);
                    foreach (var item in line.Items)
                    {
                        // separação real entre itens da mesma linha (tab até a posição)
                        paragraph.Append(new Run(new TabChar()));
                        if (item is LayoutText t)
                        {
                            AppendText(paragraph, t);
                        }
                        else
                        {
                            // The image height is floored at 0.3 mm so that a zero-height item
                            // still gets a nonzero extent.
                            paragraph.Append(new Run(Picture(main,
                                ExportLayout.ToPng(item, options.ImageDpi), item.Width, Math.Max(item.Height, .3),
                                id++)));
                        }
                    }
                    body.Append(paragraph);
                    // Records this row's bottom edge for the next row's spacing-before.
                    prevBottom = line.Top + line.Height;
                }
            }

            // Appended last so it applies to the whole body. The top and bottom margins stay 0
            // because vertical placement comes from each row's spacing; orientation is landscape
            // only when the width exceeds the height.
            body.Append(new SectionProperties(
                new PageSize
                {
                    Width = (uint)ExportLayout.Twips(page.EffectiveWidthMm),
                    Height = (uint)ExportLayout.Twips(page.EffectiveHeightMm),
                    Orient = page.EffectiveWidthMm > page.EffectiveHeightMm
                        ? PageOrientationValues.Landscape : PageOrientationValues.Portrait,
                },
                new PageMargin
                {
                    Top = 0, Bottom = 0, // a geometria vem das posições absolutas
                    Left = (uint)ExportLayout.Twips(page.Margins.Left),
                    Right = (uint)ExportLayout.Twips(page.Margins.Right),
                    Header = 0, Footer = 0, Gutter = 0,
                }));

            doc.PackageProperties.Title = report.Document.Name;
            doc.PackageProperties.Creator = "Dravonix Reports";
        }
        buf.Position = 0;
        buf.CopyTo(output);
    }

    private static void AppendText(Paragraph paragraph, LayoutText t)
    {
        var s = t.Style;
        // CRLF is normalized to LF before splitting; each segment becomes a run with identical
        // formatting, and segments after the first start with a Break, so multi-line text stays in
        // one paragraph.
        var lines = t.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var rProps = new RunProperties(
                new RunFonts { Ascii = s.FontFamily, HighAnsi = s.FontFamily, ComplexScript = s.FontFamily });
            if (s.Bold) rProps.Append(new Bold());
            if (s.Italic) rProps.Append(new Italic());
            if (s.Underline) rProps.Append(new Underline { Val = UnderlineValues.Single });
            // The text color falls back to black when Hex6 yields null, whereas a null background
            // simply adds no shading.
            rProps.Append(new Color { Val = ExportLayout.Hex6(s.Color) ?? "000000" });
            // Word measures size in half-points, so 10.5 pt becomes 21 after rounding.
            rProps.Append(new FontSize
            {
                Val = ((int)Math.Round(s.FontSizePt * 2)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
            var bg = ExportLayout.Hex6(s.Background);
            if (bg is not null)
            {
                rProps.Append(new Shading
                {
                    Val = ShadingPatternValues.Clear, Color = "auto", Fill = bg,
                });
            }

            var run = new Run(rProps);
            if (i > 0) run.Append(new Break());
            // Preserve keeps leading and trailing spaces, which would otherwise be collapsed.
            run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
            paragraph.Append(run);
        }
    }

    /// <summary>
    /// Each call adds its own PNG image part, so identical images are stored repeatedly. The size
    /// is converted at 36000 EMU per millimetre, so 25 mm becomes 900000 EMU. The Stretch fill
    /// makes the bitmap fill that extent, and the aspect lock keeps resizing in Word proportional.
    /// </summary>
    private static Drawing Picture(MainDocumentPart main, byte[] png, double widthMm, double heightMm, uint id)
    {
        var part = main.AddImagePart(ImagePartType.Png);
        using (var ms = new MemoryStream(png)) part.FeedData(ms);
        var relId = main.GetIdOfPart(part);
        var cx = (long)Math.Round(widthMm * 36000d); // mm -> EMU
        var cy = (long)Math.Round(heightMm * 36000d);
        var name = $"img{id}.png";

        return new Drawing(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = id, Name = name },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                new DocumentFormat.OpenXml.Drawing.Graphic(
                    new DocumentFormat.OpenXml.Drawing.GraphicData(
                        new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = 0U, Name = name },
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                            new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                new DocumentFormat.OpenXml.Drawing.Blip { Embed = relId },
                                new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                            new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                new DocumentFormat.OpenXml.Drawing.Transform2D(
                                    new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                                { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        {
            // Zero distances leave no padding, so the image takes up exactly its extent within the
            // line.
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U,
        });
    }
}
