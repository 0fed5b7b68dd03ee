/*
 * Drives the designer's main view model the way the UI does, through its commands and bound
 * properties, and checks both the report model in Document and the view-model mirror in Bands. The
 * tests cover undo and redo of an insert, the merging of repeated edits to one property into a
 * single undo step, the default fields a new chart gets, and loading .orpt files. Opening a file
 * that fails to parse must leave the open report untouched.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>The designer's main view model: editing with undo, and opening .orpt files.</summary>
public class MainWindowViewModelTests
{
    private static MainWindowViewModel NewDesigner() => new(new UserSettings());

    /// <summary>
    /// Counts controls in the model rather than in the view models, so a test can compare the two
    /// and catch one side left behind.
    /// </summary>
    private static int ControlCount(MainWindowViewModel vm) => vm.Document.Bands.Sum(b => b.Controls.Count);

    [Fact]
    public void Undo_takes_back_an_insert_and_redo_brings_it_again()
    {
        var vm = NewDesigner();
        vm.InsertTextCommand.Execute(null);
        Assert.Equal(1, ControlCount(vm));
        Assert.True(vm.IsDirty);

        vm.UndoCommand.Execute(null);
        Assert.Equal(0, ControlCount(vm));
        // Undo must also drop the control's view model, not only the control in the model.
        Assert.Empty(vm.Bands.SelectMany(b => b.Controls));

        vm.RedoCommand.Execute(null);
        Assert.Equal(1, ControlCount(vm));
    }

    [Fact]
    public void Edits_of_one_property_in_a_row_undo_as_one_step()
    {
        var vm = NewDesigner();
        var original = vm.Document.Name;
        vm.ReportNameText = "Ventas";
        vm.ReportNameText = "Ventas del mes";
        // Another kind of edit in between starts a new step.
        vm.InsertTextCommand.Execute(null);
        vm.ReportNameText = "Ventas de marzo";

        // There are three undo steps here: the last rename, the insert, and the two merged
        // renames. The first undo therefore lands on the value from before the last rename.
        vm.UndoCommand.Execute(null);
        Assert.Equal("Ventas del mes", vm.Document.Name);
        vm.UndoCommand.Execute(null);
        vm.UndoCommand.Execute(null);
        Assert.Equal(original, vm.Document.Name);
        // After the third undo nothing is left to undo, so CanUndo turns false.
        Assert.False(vm.CanUndo);
    }

    [Fact]
    public void A_chart_on_a_main_source_without_fields_gets_the_default_suggestion()
    {
        var vm = NewDesigner();
        // The source has a query but no Fields list, so the chart cannot be given real fields and
        // takes the default pair checked below.
        vm.Document.DataSources.Add(new ReportDataSourceDef { Name = "Ventas", Query = "SELECT * FROM Ventas" });
        vm.Document.MainDataSource = "Ventas";
        vm.InsertChartCommand.Execute(null);
        var chart = Assert.Single(vm.Document.Bands.SelectMany(b => b.Controls).OfType<ChartControl>());
        Assert.Equal(("Datos.Categoria", "Datos.Monto"), (chart.CategoryField, chart.ValueField));
    }

    [Fact]
    public async Task Opening_an_orpt_loads_it_and_a_garbled_one_keeps_the_current_report()
    {
        var dir = Directory.CreateTempSubdirectory("designer-tests");
        try
        {
            var good = Path.Combine(dir.FullName, "factura.orpt");
            await File.WriteAllTextAsync(good, OrptSerializer.Serialize(ReportTemplates.Create("fcf")));
            var garbled = Path.Combine(dir.FullName, "roto.orpt");
            // Truncated JSON, so reading this file fails.
            await File.WriteAllTextAsync(garbled, "{ \"Name\": \"Roto\", \"Bands\": [ {");

            var vm = NewDesigner();
            await vm.OpenPathAsync(good);
            var opened = vm.Document;
            Assert.Equal(good, vm.FilePath);
            Assert.Equal(opened.Bands.Count, vm.Bands.Count);
            Assert.Equal(ControlCount(vm), vm.Bands.Sum(b => b.Controls.Count));
            // A freshly opened file starts clean.
            Assert.False(vm.IsDirty);

            await vm.OpenPathAsync(garbled);
            // The same instance: the failed load replaced neither the document nor the file path.
            Assert.Same(opened, vm.Document);
            Assert.Equal(good, vm.FilePath);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
