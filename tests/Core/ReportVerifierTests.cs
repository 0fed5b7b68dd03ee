/*
 * Exercises ReportVerifier on one document whose references include a misspelt field, a field the
 * source lacks, a source outside the list, and a lower-case source name inside a subreport.
 */
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Tests.Core;

/// <summary>Checking a report's field references against its sources, and renaming a field.</summary>
public class ReportVerifierTests
{
    private static ReportDocument Doc() => new()
    {
        DataSources = [new ReportDataSourceDef { Name = "Ventas", Query = "SELECT Monto FROM Ventas", Fields = [new ReportFieldDef { Name = "Monto" }] }],
        Formulas = [new ReportFormula { Name = "Total", Expression = "Sum({Ventas.Monto})" }],
        Bands =
        [
            new Band
            {
                Kind = BandKind.Detail,
                Controls =
                [
                    new FieldControl { Source = "Ventas.Monto" },
                    new TextControl { Text = "Importe: {Ventas.Montoo:N2} {Otra.Cosa}" },
                    new SubreportControl { Report = new ReportDocument { Bands = [new Band { Controls = [new FieldControl { Source = "ventas.Cliente" }] }] } },
                ],
            },
        ],
    };

    [Fact]
    public void Verify_lists_fields_the_source_no_longer_has()
    {
        // Only sources in the dictionary are checked, so Otra.Cosa gives no issue, and "ventas"
        // matches Ventas ignoring case. Montoo comes with the near name Monto, and Cliente with
        // null.
        var issues = ReportVerifier.Verify(Doc(), new Dictionary<string, IReadOnlyList<string>> { ["Ventas"] = ["Monto", "Region"] });

        Assert.Equal(
            [new VerifyIssue("Ventas", "Cliente", 1, null), new VerifyIssue("Ventas", "Montoo", 1, "Monto")],
            issues);
    }

    [Fact]
    public void Rename_field_rewrites_every_reference()
    {
        // RenameField rewrites the saved JSON text and returns new text, which is loaded again
        // here for inspection.
        var json = ReportVerifier.RenameField(OrptSerializer.Serialize(Doc()), "Ventas", "Monto", "Importe");
        var doc = OrptSerializer.Deserialize(json);

        Assert.Equal("Ventas.Importe", ((FieldControl)doc.Bands[0].Controls[0]).Source);
        Assert.Equal("Sum({Ventas.Importe})", doc.Formulas[0].Expression);
        // Queries and declared fields are data, not references.
        Assert.Equal("SELECT Monto FROM Ventas", doc.DataSources[0].Query);
        Assert.Equal("Monto", doc.DataSources[0].Fields[0].Name);
        // The misspelt Montoo is not the renamed field, so the text keeps it as written.
        Assert.Equal("Importe: {Ventas.Montoo:N2} {Otra.Cosa}", ((TextControl)doc.Bands[0].Controls[1]).Text);
    }
}
