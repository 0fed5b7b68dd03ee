/*
 * Tests report documents built three ways: from the template gallery, by the wizard from a data
 * source's field list, and by importing Crystal XML. Each test builds its own document and checks
 * its bands, controls, formulas, styles and page setup. Two helpers feed them: Sales gives an
 * empty document with one "Ventas" source of named, typed fields, and Import wraps an XML string
 * in a UTF-8 stream for the importer.
 */
using System.Text;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Tests.Core;

/// <summary>Reports made by the template gallery, the wizard and the Crystal XML importer.</summary>
public class ReportBuildersTests
{
    [Fact]
    public void Every_template_round_trips()
    {
        // Keeps the loop below from passing trivially on an empty gallery.
        Assert.NotEmpty(ReportTemplates.List);
        foreach (var info in ReportTemplates.List)
        {
            var json = OrptSerializer.Serialize(ReportTemplates.Create(info.Id));
            // Serialize, read back and serialize again; identical JSON means each property the
            // serializer writes is also restored. Comparing text avoids needing equality on the
            // document types.
            Assert.Equal(json, OrptSerializer.Serialize(OrptSerializer.Deserialize(json)));
        }
    }

    [Fact]
    public void General_ledger_columns_leave_room_for_the_balance()
    {
        // Single throws if the template has no detail band, or more than one.
        var detail = ReportTemplates.Create("mayor").Bands.Single(b => b.Kind == BandKind.Detail);
        var balance = detail.Controls.Single(c => c.Name == "saldo");
        // Each other detail control must end (X + Width) at or before the balance's left edge, so
        // no column overlaps it.
        Assert.All(detail.Controls.Where(c => c != balance), c => Assert.True(c.X + c.Width <= balance.X, c.Name));
    }

    /// <summary>
    /// The document has no bands, so the wizard must create every band the tests check.
    /// </summary>
    private static ReportDocument Sales(params (string Name, string Type)[] fields) => new()
    {
        DataSources = [new ReportDataSourceDef { Name = "Ventas", Fields = fields.Select(f => new ReportFieldDef { Name = f.Name, Type = f.Type }).ToList() }],
    };

    [Fact]
    public void Wizard_builds_a_grouped_report_with_totals()
    {
        var doc = Sales(("Region", "String"), ("Cliente", "String"), ("Monto", "Decimal"));
        // Source is lower-case and Title is padded, yet both names below come out as "Ventas". So
        // the source matches regardless of case and the title is trimmed. "Cliente" is a String
        // and gets no total.
        ReportWizard.Build(doc, new ReportWizardOptions
        {
            Source = "ventas", Fields = ["Region", "Cliente", "Monto"], GroupBy = "Region", SumFields = ["Monto", "Cliente"], Title = " Ventas ",
        });

        Assert.Equal("Ventas", doc.MainDataSource);
        Assert.Equal("Ventas", doc.Name);
        // Seven bands in print order; the page footer comes after the report footer.
        Assert.Equal(
            [BandKind.ReportHeader, BandKind.PageHeader, BandKind.GroupHeader, BandKind.Detail, BandKind.GroupFooter, BandKind.ReportFooter, BandKind.PageFooter],
            doc.Bands.Select(b => b.Kind));
        // Bands[2] is the group header, and its grouping field is qualified with the source name.
        Assert.Equal("Ventas.Region", doc.Bands[2].GroupBy);
        // The group field prints in the group header, not as a column; only numeric fields are totalled.
        Assert.Equal(["Ventas.Cliente", "Ventas.Monto"], doc.Bands[3].Controls.OfType<FieldControl>().Select(f => f.Source));
        // Only one formula, because "Cliente" is not numeric.
        var formula = Assert.Single(doc.Formulas);
        Assert.Equal(("Total_Monto", "Sum({Ventas.Monto})"), (formula.Name, formula.Expression));
        var monto = doc.Bands[3].Controls.OfType<FieldControl>().Last();
        // The last field column is Monto; a Decimal field gets right alignment and two decimals.
        Assert.Equal((TextAlign.Right, 2), (monto.Style.Align, monto.Style.Number!.Decimals));
        // Blue is the default style: striped detail, tinted page header.
        Assert.NotNull(doc.Bands[3].BackgroundFormula);
        Assert.Equal("#DCE6F2", doc.Bands[1].BackgroundColor);
        Assert.Equal(PageOrientation.Portrait, doc.Page.Orientation);
    }

    [Fact]
    public void Wizard_prints_a_first_column_total_below_its_label()
    {
        var doc = Sales(("Monto", "Decimal"), ("Cliente", "String"));
        // Monto is the first column, so its total shares the left edge with the "total" label. The
        // footer must stack them rather than overlap.
        ReportWizard.Build(doc, new ReportWizardOptions { Source = "Ventas", Fields = ["Monto", "Cliente"], SumFields = ["Monto"] });

        var footer = doc.Bands.Single(b => b.Kind == BandKind.ReportFooter);
        var label = footer.Controls.OfType<TextControl>().Single();
        var total = footer.Controls.OfType<FormulaControl>().Single();
        // The label must end above the total, and the total must end inside the footer's height.
        Assert.True(label.Y + label.Height <= total.Y && total.Y + total.Height <= footer.HeightMm);
    }

    [Fact]
    public void Wizard_turns_the_page_when_columns_do_not_fit()
    {
        // Ten 20 mm columns need 200 mm; a Letter page with 15 mm margins has 185.9.
        var names = Enumerable.Range(1, 10).Select(i => "C" + i).ToArray();
        var doc = Sales(names.Select(n => (n, "String")).ToArray());
        // No Style is given, so the default applies; orientation is chosen from the width the
        // columns need.
        ReportWizard.Build(doc, new ReportWizardOptions { Source = "Ventas", Fields = [.. names] });

        Assert.Equal(PageOrientation.Landscape, doc.Page.Orientation);
        // Letter in landscape is 279.4 mm wide; less two 15 mm margins that leaves 249.4 mm. The
        // first control of the first band spans that width, checked to six decimals.
        Assert.Equal(279.4 - 30, doc.Bands[0].Controls[0].Width, 6);
    }

    [Fact]
    public void Apply_style_switches_scheme_and_clears_the_previous_one()
    {
        var doc = Sales(("Cliente", "String"));
        // Corporate is applied first, so the checks below show that Minimal removes its stripes
        // and header tint rather than leaving them.
        ReportWizard.Build(doc, new ReportWizardOptions { Source = "Ventas", Fields = ["Cliente"], Style = ReportStyle.Corporate });
        ReportWizard.ApplyStyle(doc, ReportStyle.Minimal);

        var detail = doc.Bands.Single(b => b.Kind == BandKind.Detail);
        Assert.Null(detail.BackgroundFormula);
        Assert.Null(doc.Bands.Single(b => b.Kind == BandKind.PageHeader).BackgroundColor);
        // Every line control takes the Minimal grey, and the first text turns black.
        Assert.All(doc.Bands.SelectMany(b => b.Controls).OfType<LineControl>(), l => Assert.Equal("#D9D9D9", l.Color));
        Assert.Equal("#000000", ((TextControl)doc.Bands[0].Controls[0]).Style.Color);
    }

    private static CrystalImportResult Import(string xml) => CrystalXmlImporter.Import(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

    [Fact]
    public void Crystal_import_reads_sections_fields_formulas_and_parameters()
    {
        // Crystal measures in twips (1/1440 inch). 567 twips is 10.00125 mm, yet the left margin
        // below is compared exactly with 10.0, so the conversion has to round.
        var result = Import("""
            <Report Name="C:\reportes\Ventas.rpt">
              <PrintOptions PaperOrientation="Landscape" PaperSize="PaperA4">
                <PageMargins LeftMargin="567" TopMargin="567" RightMargin="567" BottomMargin="567" />
              </PrintOptions>
              <DataDefinition>
                <FormulaFieldDefinitions>
                  <FormulaFieldDefinition FormulaName="{@Neto}" Text="{Ventas.Monto} * 0.87" />
                  <FormulaFieldDefinition FormulaName="{@Viejo}" Syntax="BasicSyntax" Text="formula = 1" />
                </FormulaFieldDefinitions>
                <ParameterFieldDefinitions>
                  <ParameterFieldDefinition ParameterFieldName="{?Desde}" ValueType="DateField" PromptText="Desde" DiscreteOrRangeKind="RangeValue" />
                  <ParameterFieldDefinition ParameterFieldName="{?Minimo}" ValueType="CurrencyField" />
                </ParameterFieldDefinitions>
                <Groups><Group ConditionField="{Ventas.Region}" /></Groups>
              </DataDefinition>
              <Database><Tables><Table Alias="Ventas" /></Tables></Database>
              <Areas>
                <Area Kind="ReportHeader"><Sections><Section Name="RH" Height="567"><ReportObjects>
                  <TextObject Name="Titulo" Left="0" Top="0" Width="2835" Height="340" Text="Ventas" HorizontalAlignment="CenteredHorizontalAlignment" />
                </ReportObjects></Section></Sections></Area>
                <Area Kind="GroupHeader"><Sections><Section Name="GH1" Height="340"><ReportObjects>
                  <FieldObject Name="Region" DataSource="{Ventas.Region}" />
                </ReportObjects></Section></Sections></Area>
                <Area Kind="Detail"><Sections><Section Name="D" Height="340"><ReportObjects>
                  <FieldObject Name="Neto" DataSource="{@Neto}" />
                  <FieldObject Name="Pagina" DataSource="PageNofM" />
                  <ChartObject Name="Grafico" />
                </ReportObjects></Section></Sections></Area>
                <Area Kind="GroupFooter"><Sections><Section Name="GF1" Height="340"><SectionFormat EnableNewPageAfter="True" /></Section></Sections></Area>
              </Areas>
            </Report>
            """);
        var doc = result.Report;

        // The name is the file name from the Name attribute's path, with the folder and ".rpt"
        // removed.
        Assert.Equal("Ventas", doc.Name);
        Assert.Equal((PaperKind.A4, PageOrientation.Landscape, 10.0), (doc.Page.Paper, doc.Page.Orientation, doc.Page.Margins.Left));
        // Only the four areas in the XML become bands; no page header or footer is added.
        Assert.Equal([BandKind.ReportHeader, BandKind.GroupHeader, BandKind.Detail, BandKind.GroupFooter], doc.Bands.Select(b => b.Kind));
        // The group band keeps the braces in its field, unlike the field control below, and the
        // first group gets level 1.
        Assert.Equal(("{Ventas.Region}", 1), (doc.Bands[1].GroupBy, doc.Bands[1].GroupLevel));
        // The group footer carries the group's level and the EnableNewPageAfter flag.
        Assert.Equal((1, true), (doc.Bands[3].GroupLevel, doc.Bands[3].NewPageAfter));
        Assert.Equal(TextAlign.Center, Assert.IsType<TextControl>(doc.Bands[0].Controls[0]).Style.Align);
        Assert.Equal("Ventas.Region", Assert.IsType<FieldControl>(doc.Bands[1].Controls[0]).Source);
        // A field object whose source is "{@Neto}" becomes a formula control that names the
        // formula without "@".
        Assert.Equal("Neto", Assert.IsType<FormulaControl>(doc.Bands[2].Controls[0]).FormulaName);
        // The PageNofM special field becomes a text with page-number placeholders.
        Assert.Equal("Página {PageNumber} de {TotalPageCount}", Assert.IsType<TextControl>(doc.Bands[2].Controls[1]).Text);
        // The chart object is dropped, leaving two controls; a warning names it.
        Assert.Equal(2, doc.Bands[2].Controls.Count);
        // Both formulas are kept, including the one in Basic syntax, which gets a warning.
        Assert.Equal(["Neto", "Viejo"], doc.Formulas.Select(f => f.Name));
        // DateField maps to Date and RangeValue to a range; CurrencyField maps to Float.
        Assert.Equal((ParameterType.Date, true, "Desde"), (doc.Parameters[0].Type, doc.Parameters[0].IsRange, doc.Parameters[0].Prompt));
        Assert.Equal(ParameterType.Float, doc.Parameters[1].Type);
        // Exactly three warnings, in this order: the Basic-syntax formula, the dropped chart, and
        // one naming the "Ventas" table.
        Assert.Collection(result.Warnings,
            w => Assert.Contains("@Viejo", w),
            w => Assert.Contains("Grafico", w),
            w => Assert.Contains("«Ventas»", w));
    }

    [Fact]
    public void Crystal_import_without_sections_gets_a_blank_layout()
    {
        // An empty Report element gets a default name, a detail band and a single warning about
        // the missing sections.
        var result = Import("<Report />");

        Assert.Equal("Importado de Crystal", result.Report.Name);
        Assert.Contains(result.Report.Bands, b => b.Kind == BandKind.Detail);
        Assert.Contains("secciones", Assert.Single(result.Warnings));
    }
}
