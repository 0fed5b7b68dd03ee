/*
 * Checks that OrptSerializer writes a report as text and reads it back unchanged. The main round
 * trip builds one instance of every concrete ReportControl, with each writable simple property set
 * by reflection. It adds nested panels, a subreport, a table, a connection and saved data, then
 * requires the re-serialised text and every simple property to match. The other tests cover
 * hand-written input, aliased enum names, and how SQL expressions extend a data source's query.
 */
using System.Text;
using System.Text.Json;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Tests.Core;

/// <summary>Saving reports to .orpt text and loading them back through <see cref="OrptSerializer"/>.</summary>
public class OrptSerializerTests
{
    /// <summary>One of every control type, each plain member set away from its default.</summary>
    private static List<ReportControl> EveryControl() => typeof(ReportControl).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(ReportControl)) && !t.IsAbstract)
        .Select(t =>
        {
            var control = (ReportControl)Activator.CreateInstance(t)!;
            foreach (var p in SimpleProperties(t))
            {
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // Strings get the property name plus "!" and booleans are flipped. Enums take
                // their last declared value. Every other number takes 3.5 through
                // Convert.ChangeType, which becomes 4 for integer types because the conversion
                // rounds to even.
                object value = type == typeof(string) ? p.Name + "!"
                    : type == typeof(bool) ? !(bool)(p.GetValue(control) ?? false)
                    : type.IsEnum ? Enum.GetValues(type).GetValue(Enum.GetValues(type).Length - 1)!
                    : Convert.ChangeType(3.5, type);
                p.SetValue(control, value);
            }
            return control;
        })
        .ToList();

    /// <summary>
    /// Only writable properties whose type, once Nullable is unwrapped, is primitive, an enum,
    /// string or decimal. Collections and nested objects are filled by the test body instead.
    /// </summary>
    private static IEnumerable<System.Reflection.PropertyInfo> SimpleProperties(Type t) => t.GetProperties()
        .Where(p => p.CanWrite && (Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType) is var type
                    && (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)));

    [Fact]
    public async Task Save_and_load_keeps_every_member()
    {
        var controls = EveryControl();
        var text = controls.OfType<TextControl>().Single();
        text.FormatFormulas = new() { ["Color"] = "\"#FF0000\"" };
        text.Highlights = [new HighlightRule { Condition = "{Ventas.Monto} > 10", Bold = true }];
        text.Style = new TextStyle { Number = new NumberFormat { Decimals = 2 }, Borders = BorderSides.Left | BorderSides.Bottom };
        controls.OfType<PanelControl>().Single().Controls = [new BoxControl { Name = "dentro" }];
        var sub = controls.OfType<SubreportControl>().Single();
        sub.Links = [new SubreportLink { MainField = "Ventas.Id", SubreportField = "Detalle.VentaId" }];
        sub.Report.Bands = [new Band { Name = "D", Kind = BandKind.Detail, Controls = [new FieldControl { Source = "Detalle.Monto" }] }];
        controls.OfType<TableControl>().Single().Rows = [new TableRowDef { Cells = ["{Ventas.Id}"] }];
        var doc = new ReportDocument
        {
            Page = PageSettings.For(PaperKind.A4),
            Bands = [new Band { Name = "Detalle", Kind = BandKind.Detail, Controls = controls }],
            Connections = [new ReportConnection { Name = "Local", Engine = "Sqlite", Values = { ["File"] = "ventas.db" } }],
            SavedData = new() { ["Ventas"] = JsonSerializer.SerializeToElement(new[] { new Dictionary<string, object?> { ["Monto"] = 5 } }) },
        };
        doc.Page.Orientation = PageOrientation.Landscape;

        var json = OrptSerializer.Serialize(doc);
        var loaded = await OrptSerializer.DeserializeAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)));

        // Comparing the re-serialised text with the first output catches any member that is
        // written but lost, or reshaped, when read back.
        Assert.Equal(json, OrptSerializer.Serialize(loaded));
        var back = loaded.Bands[0].Controls;
        // Matching type sequences show that each control's "$type" survived. The loop then
        // compares each simple property and names the failing one in the message.
        Assert.Equal(controls.Select(c => c.GetType()), back.Select(c => c.GetType()));
        for (int i = 0; i < controls.Count; i++)
            foreach (var p in SimpleProperties(controls[i].GetType()))
                Assert.True(Equals(p.GetValue(controls[i]), p.GetValue(back[i])), $"{p.DeclaringType!.Name}.{p.Name}");
        Assert.IsType<BoxControl>(back.OfType<PanelControl>().Single().Controls.Single());
        Assert.Equal("Detalle.Monto", ((FieldControl)back.OfType<SubreportControl>().Single().Report.Bands[0].Controls[0]).Source);
        // Dictionaries looked up by source, setting or attribute name ignore case after loading.
        Assert.Equal(5, loaded.SavedData!["VENTAS"][0].GetProperty("Monto").GetInt32());
        Assert.Equal("ventas.db", loaded.Connections[0].Values["file"]);
        Assert.Equal("\"#FF0000\"", back.OfType<TextControl>().Single().FormatFormulas!["color"]);
        // A4 turned landscape puts its long side, 297 mm, across the page.
        Assert.Equal(297, loaded.Page.EffectiveWidthMm);
    }

    [Fact]
    public void Hand_edited_files_load_and_non_reports_are_rejected()
    {
        // "$type" need not come first in a control.
        var doc = OrptSerializer.Deserialize("""{"Bands":[{"Controls":[{"Text":"Hola","$type":"Text"}]}]}""");
        Assert.Equal("Hola", Assert.IsType<TextControl>(doc.Bands[0].Controls[0]).Text);
        // The JSON literal null is not a report, so it must throw rather than yield a null
        // document.
        Assert.Throws<JsonException>(() => OrptSerializer.Deserialize("null"));
    }

    [Fact]
    public void Aliased_enum_values_keep_the_designer_names()
    {
        // The designer compares SpecialField.ToString() with nameof(SpecialField.TotalPages).
        Assert.Equal(nameof(SpecialField.TotalPages), SpecialField.TotalPageCount.ToString());
        var json = OrptSerializer.Serialize(new ReportDocument
        {
            Bands = [new Band { Kind = BandKind.Details, Controls = [new SpecialFieldControl { Field = SpecialField.PageCount }] }],
        });
        // Aliases are written under the designer's name: PageCount as TotalPages, and
        // BandKind.Details as Detail.
        Assert.Contains("\"Field\": \"TotalPages\"", json);
        Assert.Contains("\"Kind\": \"Detail\"", json);
    }

    [Fact]
    public void Sql_expressions_are_added_as_columns_of_the_query()
    {
        var source = new ReportDataSourceDef { Query = "SELECT * FROM Ventas" };
        // With no SQL expressions the query is returned as written. Each expression wraps it as
        // subquery q and adds the parenthesised expression under its name.
        Assert.Equal("SELECT * FROM Ventas", source.EffectiveQuery());
        source.SqlExpressions.Add(new SqlExpressionDef { Name = "Doble", Expression = "Monto * 2" });
        Assert.Equal("SELECT q.*, (Monto * 2) AS Doble FROM (SELECT * FROM Ventas) q", source.EffectiveQuery());
    }
}
