/*
 * Drives the MainWindowViewModel rules that the canvas calls: inserting an armed tool, edge
 * snapping, arrow nudges, moving a selection to another band, copy/paste/duplicate, and the align,
 * size and spacing commands. Each test starts a fresh designer, places text controls straight onto
 * band models and their view models, and selects them. It then checks positions and sizes in
 * millimetres, band heights, the selection, and what each undo restores.
 */
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Tests.Designer;

/// <summary>The rules the design canvas (BandSurface) calls on the main view model while drawing and editing.</summary>
public class CanvasEditingTests
{
    /// <summary>
    /// Default settings snap to guides and to the 2.5 mm grid.
    /// </summary>
    private static MainWindowViewModel NewDesigner() => new(new UserSettings());

    private static BandViewModel Band(MainWindowViewModel vm, BandKind kind) => vm.Bands.First(b => b.Model.Kind == kind);

    /// <summary>Places a text control on the band and selects it (as a click on the canvas does).</summary>
    private static ControlViewModel Put(MainWindowViewModel vm, BandViewModel band, double x, double y, double width, double height = 5)
    {
        // Names are "t" plus the band's current control count, so the first one is t0.
        var model = new TextControl { Name = "t" + band.Model.Controls.Count, Text = "t", X = x, Y = y, Width = width, Height = height };
        band.Model.Controls.Add(model);
        var control = new ControlViewModel(vm, band, model);
        band.Controls.Add(control);
        // SelectControl makes this the only selected control. A later ToggleControl adds another
        // to it.
        vm.SelectControl(control);
        return control;
    }

    [Fact]
    public void An_armed_tool_drawn_as_a_rectangle_snaps_to_the_grid_grows_the_band_and_undoes()
    {
        var vm = NewDesigner();
        var detail = Band(vm, BandKind.Detail);
        vm.ArmToolCommand.Execute(vm.Toolbox.Single(t => t.Kind == ToolKind.Box));

        // 11.2, 3.9 with size 31 × 14 snaps to 10, 5 with size 30 × 15. The band grows from 6 mm
        // to 20 mm to hold the box's bottom (5 + 15).
        vm.InsertTool(ToolKind.Box, detail, 11.2, 3.9, 31, 14);

        var box = Assert.IsType<BoxControl>(Assert.Single(detail.Model.Controls));
        Assert.Equal((10, 5, 30, 15), (box.X, box.Y, box.Width, box.Height));
        Assert.Equal(20, detail.Model.HeightMm);
        // Inserting disarms the tool and selects the new box.
        Assert.Null(vm.ActiveTool);
        Assert.Same(box, vm.Selected?.Model);

        // A single undo removes the box and restores the band's 6 mm.
        vm.UndoCommand.Execute(null);
        Assert.Empty(Band(vm, BandKind.Detail).Model.Controls);
        Assert.Equal(6, Band(vm, BandKind.Detail).Model.HeightMm);
    }

    [Fact]
    public void Snapping_takes_a_near_edge_or_centre_of_a_guide_or_control_before_the_grid_and_Alt_none()
    {
        // The switches come from the settings (toggling them here would save the user's settings file).
        (MainWindowViewModel Vm, BandViewModel Detail, ControlViewModel Moving) Setup(UserSettings settings)
        {
            var vm = new MainWindowViewModel(settings);
            var detail = Band(vm, BandKind.Detail);
            Put(vm, detail, 30, 2, 20);
            vm.Document.DesignGuides.Add(80);
            return (vm, detail, Put(vm, detail, 0, 0, 10));
        }
        var (vm, detail, moving) = Setup(new UserSettings());

        // Left edge 51.4 is 1.4 mm from the other control's right edge (50).
        Assert.Equal((50, 50), vm.SnapEdge(detail, [moving], 51.4, 10, horizontal: true));
        // Centre 80.4 lands on the ruler guide at 80: the left edge goes to 75.
        Assert.Equal((75, 80), vm.SnapEdge(detail, [moving], 75.4, 10, horizontal: true));
        // Vertically only controls count: the top 5.9 takes the other's bottom (7).
        Assert.Equal((7, 7), vm.SnapEdge(detail, [moving], 5.9, 5, horizontal: false));
        // Far from every guide: the grid (2.5 mm); Alt keeps the pointer's place.
        Assert.Equal((62.5, null), vm.SnapEdge(detail, [moving], 63.1, 10, horizontal: true));
        Assert.Equal((51.2, null), vm.SnapEdge(detail, [moving], 51.2, 10, horizontal: true, snap: false));
        Assert.Equal(2.5, vm.NudgeStepMm);

        (vm, detail, moving) = Setup(new UserSettings { SnapToGuides = false });
        // With guides off the grid still applies, so 51.4 goes to 52.5.
        Assert.Equal((52.5, null), vm.SnapEdge(detail, [moving], 51.4, 10, horizontal: true));
        (vm, detail, moving) = Setup(new UserSettings { SnapToGuides = false, SnapToGrid = false });
        // With both switches off, positions round to 0.01 mm and the nudge step falls to 0.5 mm.
        Assert.Equal((51.23, null), vm.SnapEdge(detail, [moving], 51.234, 10, horizontal: true));
        Assert.Equal(0.5, vm.NudgeStepMm);
    }

    [Fact]
    public void Arrow_nudges_stay_in_the_band_grow_it_and_a_run_of_them_undoes_at_once()
    {
        var vm = NewDesigner();
        var detail = Band(vm, BandKind.Detail);
        var control = Put(vm, detail, 1, 0, 30);

        vm.Nudge(-vm.NudgeStepMm, 0, resize: false);
        vm.Nudge(0, vm.NudgeStepMm, resize: false);
        // Moving left by 2.5 from X 1 stops at the band's left edge, 0. Moving down to Y 2.5 puts
        // the bottom at 7.5, and the band grows to match.
        Assert.Equal((0, 2.5), (control.Model.X, control.Model.Y));
        Assert.Equal(7.5, detail.Model.HeightMm);
        // Shift+arrow resizes; a size never drops under 1 mm.
        vm.Nudge(-40, 2.5, resize: true);
        // Width 30 − 40 is held at 1, and height 5 + 2.5 becomes 7.5.
        Assert.Equal((1, 7.5), (control.Model.Width, control.Model.Height));
        vm.Nudge(detail.ContentWidthMm, 0, resize: false);
        // A push wider than the band stops where the right edge meets the content width, at X =
        // ContentWidthMm − 1.
        Assert.Equal(detail.ContentWidthMm - 1, control.Model.X);

        // Three undos are needed. The first reverts the far move, the second the resize, and the
        // third the first two moves together. Those two plain moves form one step, and the resize
        // ended that run.
        vm.UndoCommand.Execute(null);
        Assert.Equal((0, 2.5, 1), Band(vm, BandKind.Detail).Model.Controls.Select(c => (c.X, c.Y, c.Width)).Single());
        vm.UndoCommand.Execute(null);
        Assert.Equal((0, 2.5, 30), Band(vm, BandKind.Detail).Model.Controls.Select(c => (c.X, c.Y, c.Width)).Single());
        vm.UndoCommand.Execute(null);
        Assert.Equal((1, 0, 30), Band(vm, BandKind.Detail).Model.Controls.Select(c => (c.X, c.Y, c.Width)).Single());
    }

    [Fact]
    public void Dragging_to_another_band_keeps_the_layout_of_the_selection_and_undo_brings_it_back()
    {
        var vm = NewDesigner();
        var detail = Band(vm, BandKind.Detail);
        var footer = Band(vm, BandKind.ReportFooter);
        var a = Put(vm, detail, 10, 1, 20);
        var b = Put(vm, detail, 40, 4, 20);
        vm.ToggleControl(a);
        // Called before the move, as a drag on the canvas does.
        vm.BeginMouseEdit();

        // a goes from (10, 1) to (15, 12) and b from (40, 4) to (45, 15). Both shift by the same
        // amount, so their layout is kept.
        vm.MoveControlsToBand([a, b], footer, 5, 12);

        Assert.Empty(detail.Model.Controls);
        Assert.Equal([(15d, 12d), (45d, 15d)], footer.Model.Controls.Select(c => (c.X, c.Y)));
        // The footer grows to 20 mm, the bottom of b (15 + 5).
        Assert.Equal(20, footer.Model.HeightMm);
        // The selection follows to the footer's new view models.
        Assert.Equal(footer.Controls, vm.SelectedControls);

        vm.UndoCommand.Execute(null);
        Assert.Equal([(10d, 1d), (40d, 4d)], Band(vm, BandKind.Detail).Model.Controls.Select(c => (c.X, c.Y)));
        Assert.Empty(Band(vm, BandKind.ReportFooter).Model.Controls);
    }

    [Fact]
    public async Task Paste_over_the_original_moves_one_grid_step_with_a_new_name_and_duplicate_too()
    {
        var vm = NewDesigner();
        var detail = Band(vm, BandKind.Detail);
        var original = Put(vm, detail, 10, 1, 20);

        await vm.CopyCommand.ExecuteAsync(null);
        await vm.PasteCommand.ExecuteAsync(null);
        vm.DuplicateCommand.Execute(null);

        // Pasting over the original offsets the copy by one grid step, 2.5 mm each way, and
        // duplicating the copy offsets it again. The new names take the prefix txt.
        Assert.Equal([("t0", 10d, 1d), ("txt1", 12.5, 3.5), ("txt2", 15d, 6d)],
            detail.Model.Controls.Select(c => (c.Name, c.X, c.Y)));
        Assert.Equal("txt2", vm.Selected?.Model.Name);
        // Two undos remove the duplicate and then the pasted copy.
        vm.UndoCommand.Execute(null);
        vm.UndoCommand.Execute(null);
        Assert.Equal(["t0"], Band(vm, BandKind.Detail).Model.Controls.Select(c => c.Name));
    }

    [Fact]
    public void Align_and_size_follow_the_reference_and_spacing_keeps_the_outer_controls()
    {
        var vm = NewDesigner();
        var detail = Band(vm, BandKind.Detail);
        var a = Put(vm, detail, 0, 0, 10);
        var b = Put(vm, detail, 30, 6, 10);
        var c = Put(vm, detail, 80, 3, 20, 9);
        vm.SelectControls([a, b, c], additive: false, detail);   // c is the reference

        // Spacing keeps a at 0 and c at 80. The 70 mm between a's right edge and c's left edge,
        // less b's 10 mm, leaves two 30 mm gaps, so b goes to 40.
        vm.SpaceHorizontallyCommand.Execute(null);
        Assert.Equal([0d, 40, 80], detail.Model.Controls.Select(m => m.X));
        // Centres line up on c's centre, 90 (80 + 20 / 2), so the 10 mm wide a and b go to 85.
        vm.AlignCentersCommand.Execute(null);
        Assert.Equal([85d, 85, 80], detail.Model.Controls.Select(m => m.X));
        // Bottoms meet c's bottom at 12 (3 + 9), so a and b, each 5 mm high, go to Y 7.
        vm.AlignBottomsCommand.Execute(null);
        Assert.Equal([7d, 7, 3], detail.Model.Controls.Select(m => m.Y));
        // All three take the reference's 20 × 9 size.
        vm.SameSizeCommand.Execute(null);
        Assert.All(detail.Model.Controls, m => Assert.Equal((20, 9), (m.Width, m.Height)));

        // Spacing needs three controls: with two nothing moves.
        vm.SelectControls([a, b], additive: false, detail);
        vm.SpaceVerticallyCommand.Execute(null);
        Assert.Equal([7d, 7, 3], detail.Model.Controls.Select(m => m.Y));
        // The status text reports the three-control minimum instead.
        Assert.Contains("3", vm.StatusText);
    }
}
