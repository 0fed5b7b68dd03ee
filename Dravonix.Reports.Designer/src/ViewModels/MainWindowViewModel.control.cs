/*
 * Implements the designer's control-editing commands: committing mouse drags and band resizes,
 * moving controls between bands, alignment, spacing and sizing tools, z-order changes, grouping
 * into panels, keyboard nudging, and copy, cut, paste and duplicate. Most commands read
 * SelectedControls and Selected and call PushUndo or BeginEdit before changing the models. They
 * then finish through CommitMouseEdit, or through RebuildBands and RebuildExplorer when the band's
 * control list changes shape. The clipboard holds a header line followed by JSON of the control
 * models, and a copy is always kept in _internalClipboard so pasting still works when the system
 * clipboard is unavailable.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.Services;
using System.Collections;
using System.Text.Json;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Edición de controles, alineación, agrupación, portapapeles y edición libre con el ratón.</summary>
public partial class MainWindowViewModel : ObservableObject
{
    #region Mouse editing (drag/resize on canvas) ////////////////////////////////////////////////

    /// <summary>
    /// Runs after geometry has already been changed. It grows each control's band if needed,
    /// refreshes its view model, and then updates the dirty flag, ruler marks and pointer text once
    /// for the whole batch. It pushes no undo entry itself, so ApplyLayout calls PushUndo before
    /// changing anything.
    /// </summary>
    public void CommitMouseEdit(IEnumerable<ControlViewModel> controls)
    {
        foreach (var vm in controls)
        {
            EnsureBandFits(vm.Band, vm.Model);
            vm.RefreshAll();
        }
        MarkDirty();
        UpdateRulerMarks();
        UpdatePointerSelectionText();
    }

    public void CommitBandResize(BandViewModel band)
    {
        MarkDirty();
        // Only marks the report dirty and reports the new height; the band itself has already been
        // resized by the caller.
        StatusText = $"{band.Title}: alto {band.HeightText} {band.UnitSymbol}.";
    }

    /// <summary>Mueve controles entre bandas (arrastre manual); <paramref name="topYMm"/> es el borde superior de la selección tras soltar.</summary>
    public void MoveControlsToBand(IReadOnlyList<ControlViewModel> controls, BandViewModel target, double deltaXMm, double topYMm)
    {
        if (controls.Count == 0)
            return;
        // The topmost selected control is the anchor, so relative vertical offsets survive the
        // move. For example, controls at Y 5 and 12 dropped with topYMm 20 land at 20 and 27.
        double srcTop = controls.Min(c => c.Model.Y);
        var moved = new List<ControlViewModel>();
        foreach (var vm in controls)
        {
            var old = vm.Band;
            // Both the band model's list and the band view model's collection are detached, and a
            // fresh ControlViewModel is created for the target band instead of reusing the old
            // one.
            old.Model.Controls.Remove(vm.Model);
            old.Controls.Remove(vm);
            // The horizontal shift is clamped so the control stays inside the target band's
            // content width. If the control is wider than the band, it is pinned at 0.
            vm.Model.X = Math.Clamp(vm.Model.X + deltaXMm, 0, Math.Max(0, target.ContentWidthMm - vm.Model.Width));
            vm.Model.Y = Math.Max(0, topYMm + (vm.Model.Y - srcTop));
            target.Model.Controls.Add(vm.Model);
            var nvm = new ControlViewModel(this, target, vm.Model);
            target.Controls.Add(nvm);
            EnsureBandFits(target, vm.Model);
            moved.Add(nvm);
        }
        // Expands the target band so the moved controls are visible when they are selected.
        target.IsCollapsed = false;
        SelectControls(moved, false, target);
        MarkDirty();
        StatusText = moved.Count == 1 ? L.F("«{0}» se movió a {1}.", moved[0].Model.Name, target.Title)
                                      : L.F("{0} controles se movieron a {1}.", moved.Count, target.Title);
    }

    #endregion ////////////////////////////////////////////////

    #region Alignment tool ////////////////////////////////////////////////

    /// <summary>Aplica una transformación de maquetación sobre la selección; avisa si falta selección.</summary>
    bool ApplyLayout(string description, int minimum, Action<ControlViewModel, List<ControlViewModel>> apply)
    {
        // Selected is the reference control for the alignment lambdas; all of them work on the
        // whole selection, including the reference.
        var all = SelectedControls;
        var reference = Selected;
        if (all.Count < minimum || reference == null)
        {
            StatusText = minimum > 1 ? L.F("Selecciona al menos {0} controles (Ctrl + clic o arrastrando un recuadro).", minimum) : L.T("Selecciona un control.");
            return false;
        }
        PushUndo();
        apply(reference, all);
        // Every layout result is rounded to 3 decimals and kept non-negative, so alignment math
        // cannot push a control above or left of its band origin.
        foreach (var c in all) { c.Model.X = Math.Max(0, Math.Round(c.Model.X, 3)); c.Model.Y = Math.Max(0, Math.Round(c.Model.Y, 3)); }
        CommitMouseEdit(all);
        StatusText = description;
        return true;
    }

    [RelayCommand] void AlignLefts() => ApplyLayout(L.T("Alineados a la izquierda."), 2, (r, all) => all.ForEach(c => c.Model.X = r.Model.X));
    /// <summary>
    /// Matches horizontal centres to the reference. For example, with the reference at X 10 and
    /// width 40 (centre 30), a control of width 20 gets X 20.
    /// </summary>
    [RelayCommand] void AlignCenters() => ApplyLayout(L.T("Alineados al centro."), 2, (r, all) => all.ForEach(c => c.Model.X = r.Model.X + r.Model.Width / 2 - c.Model.Width / 2));
    [RelayCommand] void AlignRights() => ApplyLayout(L.T("Alineados a la derecha."), 2, (r, all) => all.ForEach(c => c.Model.X = r.Model.X + r.Model.Width - c.Model.Width));
    [RelayCommand] void AlignTops() => ApplyLayout(L.T("Alineados arriba."), 2, (r, all) => all.ForEach(c => c.Model.Y = r.Model.Y));
    [RelayCommand] void AlignMiddles() => ApplyLayout(L.T("Alineados al medio."), 2, (r, all) => all.ForEach(c => c.Model.Y = r.Model.Y + r.Model.Height / 2 - c.Model.Height / 2));
    [RelayCommand] void AlignBottoms() => ApplyLayout(L.T("Alineados abajo."), 2, (r, all) => all.ForEach(c => c.Model.Y = r.Model.Y + r.Model.Height - c.Model.Height));
    [RelayCommand] void AlignToGrid() => ApplyLayout(L.T("Ajustados a la cuadrícula."), 1, (_, all) => all.ForEach(c =>
    {
        c.Model.X = Snap(c.Model.X); c.Model.Y = Snap(c.Model.Y);
        // Zero width or height is left at zero, so lines stay one-dimensional. Any other size
        // snaps to the grid but never drops below one grid step.
        if (c.Model.Width > 0) c.Model.Width = Math.Max(GridMm, Snap(c.Model.Width));
        if (c.Model.Height > 0) c.Model.Height = Math.Max(GridMm, Snap(c.Model.Height));
    }));
    [RelayCommand] void SameWidth() => ApplyLayout(L.T("Mismo ancho."), 2, (r, all) => all.ForEach(c => c.Model.Width = r.Model.Width));
    [RelayCommand] void SameHeight() => ApplyLayout(L.T("Mismo alto."), 2, (r, all) => all.ForEach(c => c.Model.Height = r.Model.Height));
    [RelayCommand] void SameSize() => ApplyLayout(L.T("Mismo tamaño."), 2, (r, all) => all.ForEach(c => { c.Model.Width = r.Model.Width; c.Model.Height = r.Model.Height; }));

    [RelayCommand]
    void CenterHorizontally() => ApplyLayout(L.T("Centrado a lo ancho de la página."), 1, (_, all) =>
    {
        // Centres each band's group as a block, keeping the controls' spacing. For example, in a
        // 190 mm content width, a group spanning 10 to 50 shifts by (190 - 40) / 2 - 10 = 65.
        foreach (var g in all.GroupBy(c => c.Band))
        {
            double min = g.Min(c => c.Model.X), max = g.Max(c => c.Model.X + c.Model.Width);
            double shift = (g.Key.ContentWidthMm - (max - min)) / 2 - min;
            foreach (var c in g) c.Model.X += shift;
        }
    });

    [RelayCommand]
    void CenterVertically() => ApplyLayout(L.T("Centrado en el alto de la banda."), 1, (_, all) =>
    {
        foreach (var g in all.GroupBy(c => c.Band))
        {
            double min = g.Min(c => c.Model.Y), max = g.Max(c => c.Model.Y + c.Model.Height);
            // Uses the band's model height rather than its content width, centring the group's
            // combined extent vertically within the band.
            double shift = (g.Key.Model.HeightMm - (max - min)) / 2 - min;
            foreach (var c in g) c.Model.Y += shift;
        }
    });

    [RelayCommand]
    void SpaceHorizontally() => ApplyLayout(L.T("Espacio horizontal igualado."), 3, (_, all) =>
    {
        var ordered = all.OrderBy(c => c.Model.X).ToList();
        // The total free space between the leftmost start and the rightmost end is divided
        // equally. For example, with X 0, 15, 50 and width 10 each, gap = (60 - 30) / 2 = 15,
        // giving positions 0, 25, 50. The order is by X, so the rightmost control is whichever
        // starts last.
        double gap = (ordered[^1].Model.X + ordered[^1].Model.Width - ordered[0].Model.X - ordered.Sum(c => c.Model.Width)) / (ordered.Count - 1);
        double x = ordered[0].Model.X;
        foreach (var c in ordered) { c.Model.X = x; x += c.Model.Width + gap; }
    });

    [RelayCommand]
    void SpaceVertically() => ApplyLayout(L.T("Espacio vertical igualado."), 3, (_, all) =>
    {
        var ordered = all.OrderBy(c => c.Model.Y).ToList();
        // Same distribution as SpaceHorizontally on the Y axis; the minimum of 3 keeps the divisor
        // at 2 or more.
        double gap = (ordered[^1].Model.Y + ordered[^1].Model.Height - ordered[0].Model.Y - ordered.Sum(c => c.Model.Height)) / (ordered.Count - 1);
        double y = ordered[0].Model.Y;
        foreach (var c in ordered) { c.Model.Y = y; y += c.Model.Height + gap; }
    });

    [RelayCommand]
    void BringToFront() => Reorder(toFront: true);
    [RelayCommand]
    void SendToBack() => Reorder(toFront: false);

    /// <summary>Agrupa los controles seleccionados en un <see cref="PanelControl"/> que los contiene y viaja con ellos.</summary>
    [RelayCommand]
    void GroupIntoPanel()
    {
        var all = SelectedControls;
        // Grouping is allowed only within one band, since the panel is inserted into a single
        // band's control list.
        if (all.Count == 0 || all.Select(c => c.Band).Distinct().Count() != 1)
        {
            StatusText = L.T("Selecciona controles de una misma banda para agruparlos en un panel.");
            return;
        }
        PushUndo();
        var band = all[0].Band.Model;
        // The panel frame is the selection's bounding box plus a 1 mm margin on each side.
        double x = all.Min(c => c.Model.X) - 1, y = all.Min(c => c.Model.Y) - 1;
        double right = all.Max(c => c.Model.X + c.Model.Width) + 1, bottom = all.Max(c => c.Model.Y + c.Model.Height) + 1;
        var panel = new PanelControl { Name = UniqueName("panel"), X = Math.Max(0, x), Y = Math.Max(0, y), Width = right - x, Height = bottom - y, CornerRadiusMm = 1.5 };
        // The panel takes the z-order slot of the first selected control. Members are moved in
        // their existing band order, so their stacking inside the panel is unchanged.
        int at = band.Controls.IndexOf(all[0].Model);
        foreach (var member in all.Select(c => c.Model).OrderBy(band.Controls.IndexOf).ToList())
        {
            band.Controls.Remove(member);
            // Member coordinates become relative to the panel's origin.
            member.X -= panel.X; member.Y -= panel.Y;
            panel.Controls.Add(member);
        }
        // Clamped because removing the members may have shortened the list below the saved index.
        band.Controls.Insert(Math.Clamp(at, 0, band.Controls.Count), panel);
        RebuildBands();
        RebuildExplorer();
        MarkDirty();
        StatusText = L.F("{0} control(es) agrupados en «{1}». Se mueven juntos; Editar › Desagrupar los separa.", panel.Controls.Count, panel.Name);
    }

    /// <summary>Deshace un grupo: los controles del panel vuelven a la banda en su mismo lugar.</summary>
    [RelayCommand]
    void Ungroup()
    {
        // Only panels in the selection are ungrouped; other selected controls are ignored.
        var panels = SelectedControls.Where(c => c.Model is PanelControl).ToList();
        if (panels.Count == 0)
        {
            StatusText = L.T("Selecciona un panel para desagruparlo.");
            return;
        }
        PushUndo();
        foreach (var vm in panels)
        {
            var band = vm.Band.Model;
            var panel = (PanelControl)vm.Model;
            int at = band.Controls.IndexOf(panel);
            band.Controls.Remove(panel);
            foreach (var member in panel.Controls)
            {
                // Member coordinates are converted back to band space, and members are inserted
                // one after another at the panel's former index, keeping their order.
                member.X += panel.X; member.Y += panel.Y;
                band.Controls.Insert(Math.Clamp(at++, 0, band.Controls.Count), member);
            }
        }
        RebuildBands();
        RebuildExplorer();
        MarkDirty();
        StatusText = L.T("Panel desagrupado.");
    }

    void Reorder(bool toFront)
    {
        var all = SelectedControls;
        if (all.Count == 0) return;
        PushUndo();
        foreach (var grp in all.GroupBy(c => c.Band))
        {
            var band = grp.Key;
            // When bringing to front, the selection order is kept as it is; when sending to back,
            // it is reversed before inserting at 0. Either way, the selected controls keep their
            // relative order. For example, [a, b] sent back becomes [a, b, ...].
            foreach (var c in toFront ? grp.ToList() : grp.Reverse().ToList())
            {
                band.Model.Controls.Remove(c.Model);
                int oldIndex = band.Controls.IndexOf(c);
                // The model list and the view-model collection are updated in step, so rendering
                // order matches the saved z-order.
                if (toFront) { band.Model.Controls.Add(c.Model); band.Controls.Move(oldIndex, band.Controls.Count - 1); }
                else { band.Model.Controls.Insert(0, c.Model); band.Controls.Move(oldIndex, 0); }
            }
        }
        MarkDirty();
        StatusText = toFront ? L.T("Traído al frente.") : L.T("Enviado al fondo.");
    }

    /// <summary>Desplaza o redimensiona la selección en los milímetros indicados.</summary>
    public void Nudge(double dxMm, double dyMm, bool resize)
    {
        var all = SelectedControls;
        if (all.Count == 0) return;
        // The edit key combines the mode and the hash codes of the selected models. Consecutive
        // nudges of the same selection in the same mode therefore pass an identical key to
        // BeginEdit.
        BeginEdit($"nudge:{resize}:{string.Join(',', all.Select(t => t.Model.GetHashCode()))}");
        foreach (var c in all)
        {
            if (resize)
            {
                // A zero extent grows only with a positive delta. Otherwise a size cannot shrink
                // below 1 mm, except for lines, which may reach 0.
                if (c.Model.Width > 0 || dxMm > 0) c.Model.Width = Math.Max(c.Model is LineControl ? 0 : 1, c.Model.Width + dxMm);
                if (c.Model.Height > 0 || dyMm > 0) c.Model.Height = Math.Max(c.Model is LineControl ? 0 : 1, c.Model.Height + dyMm);
            }
            else
            {
                // Horizontal moves stay inside the band's content width; vertical moves are
                // bounded only at 0, and CommitMouseEdit then grows the band.
                c.Model.X = Math.Clamp(c.Model.X + dxMm, 0, Math.Max(0, c.Band.ContentWidthMm - c.Model.Width));
                c.Model.Y = Math.Max(0, c.Model.Y + dyMm);
            }
        }
        CommitMouseEdit(all);
    }

    #endregion ////////////////////////////////////////////////

    #region Clipboard of controls ////////////////////////////////////////////////

    /// <summary>
    /// The QR case must come before the general BarcodeControl case, because the switch takes the
    /// first matching arm.
    /// </summary>
    static string PrefixOf(ReportControl control) => control switch
    {
        TextControl => "txt",
        FieldControl => "fld",
        FormulaControl => "frm",
        SpecialFieldControl => "esp",
        LineControl => "lin",
        BoxControl => "rect",
        ShapeControl => "shp",
        ImageControl => "img",
        BarcodeControl { Symbology: BarcodeSymbology.QrCode2005ReD2008 } => "qr",
        BarcodeControl => "bar",
        CheckBoxControl => "chk",
        CharacterCombControl => "comb",
        PageBreakControl => "brk",
        _ => "ctl"
    };

    /// <summary>Serializa controles como texto para el portapapeles.</summary>
    static string SerializeControls(IEnumerable<ControlViewModel> controls)
        => ClipboardHeader + "\n" + JsonSerializer.Serialize(controls.Select(c => c.Model).ToList(), Core.OrptSerializer.Options);

    /// <summary>
    /// Returns null when the text lacks the header, checked with an ordinal comparison, or when the
    /// JSON is malformed. A null result lets the caller fall back to another source.
    /// </summary>
    static List<ReportControl>? ParseControls(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith(ClipboardHeader, StringComparison.Ordinal))
            return null;
        try { return JsonSerializer.Deserialize<List<ReportControl>>(text[ClipboardHeader.Length..].Trim(), Core.OrptSerializer.Options); }
        catch (JsonException) { return null; }
    }

    [RelayCommand]
    async Task CopyAsync()
    {
        var all = SelectedControls;
        if (all.Count == 0) return;
        var text = SerializeControls(all);
        // The internal copy is always stored, while the system clipboard is written only when a
        // Dialogs service exists.
        _internalClipboard = text;
        if (Dialogs != null)
            await Dialogs.SetClipboardTextAsync(text);
        StatusText = all.Count == 1 ? L.F("Copiado «{0}».", all[0].Model.Name) : L.F("Copiados {0} controles. Puedes pegarlos en otra banda o en otro reporte.", all.Count);
    }

    [RelayCommand]
    async Task CutAsync()
    {
        // Checked up front so that Delete never runs on an empty selection. The copy is awaited
        // first, so the text is captured before the models are removed.
        if (SelectedControls.Count == 0) return;
        await CopyAsync();
        Delete();
    }

    [RelayCommand]
    async Task PasteAsync()
    {
        string? text = null;
        if (Dialogs != null)
            text = await Dialogs.GetClipboardTextAsync();
        // Text from the system clipboard wins. The internal copy is used only when that text is
        // absent or not a control payload.
        var items = ParseControls(text) ?? ParseControls(_internalClipboard);
        if (items == null || items.Count == 0)
        {
            StatusText = L.T("No hay controles de SeldeRix en el portapapeles.");
            return;
        }
        PasteControls(items, L.T("Pegado"), null);
    }

    [RelayCommand]
    void Duplicate()
    {
        var all = SelectedControls;
        if (all.Count == 0) return;
        // The serialize and parse round trip produces new model instances, and the copies are
        // pasted into the band of the first selected control.
        var items = ParseControls(SerializeControls(all));
        if (items != null)
            PasteControls(items, L.T("Duplicado"), all[0].Band);
    }

    #endregion ////////////////////////////////////////////////
}
