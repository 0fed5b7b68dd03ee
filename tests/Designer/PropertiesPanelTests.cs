/*
 * Checks how edits made through the properties panel, named styles, SQL expressions, running
 * totals and field explorer reach the ReportDocument. Designer loads a document with LoadEmbedded
 * and a save callback that does nothing, so no file is involved. Sales supplies a two-source
 * document whose single detail band holds two text controls. Each test edits through the view
 * models and then reads back either the model or the explorer tree flattened by ExplorerValues.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>The rules behind the edits of the properties panel and the field explorer.</summary>
public class PropertiesPanelTests
{
    private static MainWindowViewModel Designer(ReportDocument document)
    {
        var vm = new MainWindowViewModel(new UserSettings()) { Dialogs = new UserDialogs() };
        vm.LoadEmbedded(document, _ => { });
        return vm;
    }

    private static ReportDocument Sales() => new()
    {
        Name = "Ventas",
        MainDataSource = "Ventas",
        DataSources =
        [
            new ReportDataSourceDef { Name = "Ventas", Fields = [new ReportFieldDef { Name = "Monto", Type = "Double" }] },
            new ReportDataSourceDef { Name = "Clientes", Fields = [new ReportFieldDef { Name = "Nombre", Type = "String" }] },
        ],
        Bands =
        [
            new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 6,
                Controls = [new TextControl { Name = "a", Text = "A", Width = 20, Height = 5 }, new TextControl { Name = "b", Text = "B", X = 30, Width = 20, Height = 5 }] },
        ],
    };

    private static IEnumerable<string?> ExplorerValues(MainWindowViewModel vm)
    {
        // Local recursion that lists each node before its descendants, depth first.
        IEnumerable<ExplorerNode> All(IEnumerable<ExplorerNode> nodes) => nodes.SelectMany(n => All(n.Children).Prepend(n));
        return All(vm.Explorer).Select(n => n.Value);
    }

    [Fact]
    public void A_control_property_typed_in_several_steps_undoes_as_one_step()
    {
        var vm = Designer(Sales());
        var control = vm.Bands[0].Controls[0];
        vm.SelectControl(control);
        control.FontSizeText = "1";
        // Typing "1" and then "14" into the same property merges into one step. Bold is another
        // property, so it starts a new step.
        control.FontSizeText = "14";
        control.Bold = true;

        vm.UndoCommand.Execute(null);
        var model = (TextControl)vm.Document.Bands[0].Controls[0];
        // The first undo takes back only Bold, so the size stays at 14.
        Assert.Equal(14, model.Style.FontSizePt);
        Assert.False(model.Style.Bold);
        vm.UndoCommand.Execute(null);
        // The second undo returns to 10, the size before any typing.
        Assert.Equal(10, ((TextControl)vm.Document.Bands[0].Controls[0]).Style.FontSizePt);
    }

    [Fact]
    public void A_sql_expression_cannot_take_the_name_of_a_real_field()
    {
        var vm = Designer(Sales());
        vm.AddSqlExpressionCommand.Execute(null);
        vm.SqlExpressions[0].NameText = "Monto";
        // Passing through the clashing name and on to another name must leave the real field's
        // name and type as they were.
        vm.SqlExpressions[0].NameText = "Doble";

        var fields = vm.Document.DataSources[0].Fields;
        Assert.Equal(("Monto", "Double"), (fields[0].Name, fields[0].Type));
    }

    [Fact]
    public void A_blank_formula_is_stored_as_none()
    {
        var vm = Designer(Sales());
        var band = vm.Bands[0];
        band.SuppressFormula = "{Ventas.Monto} = 0";
        // Input that is only whitespace, a tab included, is stored as null on the band, the
        // document and the control alike. It even replaces a formula set just before.
        band.SuppressFormula = "   ";
        vm.RecordSelectionText = " ";
        var control = vm.Bands[0].Controls[0];
        control.VisibleFormulaText = "\t";
        control.HyperlinkText = " ";

        Assert.Null(band.Model.SuppressFormula);
        Assert.Null(vm.Document.RecordSelectionFormula);
        Assert.Null(control.Model.VisibleFormula);
        Assert.Null(control.Model.HyperlinkFormula);
    }

    [Fact]
    public void Renaming_a_style_renames_its_references_and_removing_it_clears_them()
    {
        var vm = Designer(Sales());
        vm.SelectControl(vm.Bands[0].Controls[0]);
        // The new style is attached only to the selected control, the first one.
        vm.CreateStyleFromSelectionCommand.Execute(null);
        var style = vm.NamedStyles.Single();
        var styled = (TextControl)vm.Document.Bands[0].Controls[0];
        var other = (TextControl)vm.Document.Bands[0].Controls[1];

        // A rename reaches every control that uses the style and no other control.
        style.NameText = "Títulos";
        Assert.Equal("Títulos", styled.StyleName);
        Assert.Null(other.StyleName);

        // Removing the style also clears its name from the controls that used it.
        style.RemoveCommand.Execute(null);
        Assert.Empty(vm.Document.Styles);
        Assert.Null(styled.StyleName);
    }

    [Fact]
    public async Task Removing_a_source_removes_its_fields_from_the_explorer()
    {
        var vm = Designer(Sales());
        Assert.Contains("Clientes.Nombre", ExplorerValues(vm));
        // Source nodes sit one level below the top of the explorer tree.
        var node = vm.Explorer.SelectMany(n => n.Children).Single(n => n.Value == "Clientes");
        Assert.True(node.IsSource);

        ((UserDialogs)vm.Dialogs!).Answers.Enqueue(true);
        // The true queued just above answers the confirmation this command asks for. Without it
        // the dequeue in UserDialogs would throw.
        await vm.RemoveDataSourceCommand.ExecuteAsync(node);

        Assert.DoesNotContain("Clientes.Nombre", ExplorerValues(vm));
        Assert.Contains("Ventas.Monto", ExplorerValues(vm));
        Assert.Equal(["Ventas"], vm.Document.DataSources.Select(d => d.Name));
    }

    [Fact]
    public void A_running_total_shows_in_the_explorer_and_inserts_as_its_reference()
    {
        var vm = Designer(Sales());
        vm.AddRunningTotalCommand.Execute(null);
        var total = vm.RunningTotals.Single();
        // A new running total takes the main source's Monto field, its only field, and the name
        // Acumulado1.
        Assert.Equal("Ventas.Monto", total.FieldText);
        Assert.Contains("Acumulado1", ExplorerValues(vm));

        total.InsertIntoReportCommand.Execute(null);
        // The inserted control refers to the running total by its name with a leading #, the same
        // form as #Acum in the engine tests.
        Assert.Contains(vm.Document.Bands[0].Controls, c => c is FieldControl { Source: "#Acumulado1" });
    }
}
