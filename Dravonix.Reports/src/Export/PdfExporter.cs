using Dravonix.Reports.Engine;
using Dravonix.Reports.Rendering;
using SkiaSharp;

namespace Dravonix.Reports.Export;

/// <summary>PDF export through the shared SkiaSharp renderer, so pixel shapes and pixel charts carry over, and then PDF signature fields.</summary>
public static class PdfExporter
{
    /// <summary>
    /// 72 points per inch over 25.4 mm per inch, about 2.8346 pt/mm.
    /// </summary>
    private const float PointsPerMm = 72f / 25.4f;

    /// <summary>Exports to PDF and, when the report declares signature fields (67.11), adds them as a PDF AcroForm so the user can sign when viewing.</summary>
    public static void Export(RenderedReport report, Stream output, string? watermark = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);

        // (page index, field) pairs across the whole document, in page coordinates from top-left
        var signatures = report.Pages.SelectMany((p, i) => p.Elements.OfType<LayoutSignatureField>().Select(s => (page: i, field: s))).ToList();
        // Without signature fields the renderer writes straight to the caller's stream, with no
        // in-memory copy.
        if (signatures.Count == 0)
        {
            ExportCore(report, output, watermark, cancellationToken);
            return;
        }

        // render to PDF first, then add the signature fields with the PDF library
        using var intermediate = new MemoryStream();
        // The complete PDF is built in memory first because the fields are added to finished
        // bytes. The caller's stream receives nothing until that succeeds.
        ExportCore(report, intermediate, watermark, cancellationToken);
        // PDF user space puts y = 0 at the page bottom and counts in points, while layout fields
        // measure y down from the top in millimetres, so each rectangle is flipped against the
        // page height. Example: on a 297 mm page (841.89 pt), a field at Y 10 mm, Height 20 mm
        // runs from 756.85 pt up to 813.54 pt.
        double heightPt = report.Page.EffectiveHeightMm * PointsPerMm;
        // Each field passes its lower-left corner and then its upper-right corner, both in points,
        // with a zero-based page index.
        var fields = signatures.Select(s => new PdfSignatureFields.Field(s.page,
            s.field.X * PointsPerMm, heightPt - (s.field.Y + s.field.Height) * PointsPerMm,
            (s.field.X + s.field.Width) * PointsPerMm, heightPt - s.field.Y * PointsPerMm, s.field.FieldName)).ToList();
        var bytes = PdfSignatureFields.Add(intermediate.ToArray(), fields);
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Renders the report into a PDF stream (the SkiaSharp path) with no form fields.</summary>
    private static void ExportCore(RenderedReport report, Stream output, string? watermark, CancellationToken cancellationToken)
    {
        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Title = report.Document.Name;
        metadata.Creator = "Dravonix Report Designer";
        metadata.Producer = "Dravonix Reports";
        metadata.Creation = DateTime.Now;
        using var document = SKDocument.CreatePdf(output, metadata) ?? throw new InvalidOperationException("No se pudo crear el documento PDF.");
        // Every page takes the size of report.Page, whatever page it is.
        float widthPt = (float)report.Page.EffectiveWidthMm * PointsPerMm;
        float heightPt = (float)report.Page.EffectiveHeightMm * PointsPerMm;
        foreach (var page in report.Pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Passing PointsPerMm as the scale makes the millimetre layout draw in PDF points.
            SkiaPageRenderer.Render(document.BeginPage(widthPt, heightPt), report, page, PointsPerMm, watermark);
            document.EndPage();
        }
        document.Close();
    }
}
