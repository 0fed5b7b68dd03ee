/*
 * Builds a table from a data source's fields: one FieldControl per column in the target band and,
 * when that band is the detail, bold titles and a separator line in the page header. The column
 * count comes from the band width, and the width is split evenly among the columns. GuessLayout
 * picks alignment and format from each field's type, and Humanize turns each field name into a
 * title. Every control goes through AddControl, which adds it to both the model band and the
 * view-model band and grows the band to fit. The whole insertion is a single undo step taken after
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>Inserta los campos de una fuente como tabla: títulos en el encabezado de página y una fila en el detalle.</summary>
    private void InsertSourceAsTable(string sourceName, BandViewModel? target, double? yMm)
    {
        // An unknown source name leaves source null, which is rejected below.
        var source = Document.DataSources.FirstOrDefault(d => d.Name == sourceName);
        // Sin banda indicada, el detalle y, si no lo hay, la banda seleccionada.
        var band = target
                   ?? Bands.FirstOrDefault(b => b.Model.Kind == BandKind.Detail)
                   ?? SelectedBand;
        // A missing source, no usable band or a source without fields all stop here with the same
        // message, before any undo step or change.
        if (source == null || band == null || source.Fields.Count == 0)
        {
            StatusText = L.T("La fuente no tiene campos descubiertos todavía.");
            return;
        }

        // En ancho cabe aprox. una columna por cada 14 mm; el resto queda fuera de la tabla.
        var columns = Math.Max(1, (int)Math.Floor(band.ContentWidthMm / 14));
        var fields = source.Fields.Take(columns).ToList();
        // fields is never empty here because the source has fields and columns is at least 1; with
        // 5 fields in 190 mm, each column is 38 mm wide.
        var columnWidth = band.ContentWidthMm / fields.Count;

        // The undo step is pushed only once all checks have passed.
        PushUndo();

        // En el encabezado van los títulos en negrita del lado de los campos; en el detalle, la fila.
        var headerBand = band.Model.Kind == BandKind.Detail
            ? Bands.FirstOrDefault(b => b.Model.Kind == BandKind.PageHeader)
            : null;
        double headerY = headerBand == null ? 0 : NextFreeY(headerBand);
        // A drop position is snapped and clamped to 0 or more; without one, the row goes below the
        // band's existing content.
        double rowY = yMm.HasValue ? Math.Max(0, Snap(yMm.Value)) : NextFreeY(band);

        var added = new List<ControlViewModel>();
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            // With 38 mm columns, x is 0, 38, 76, and so on, and each control is 37 mm wide,
            // leaving a 1 mm gap.
            var x = Math.Round(i * columnWidth, 2);
            var width = Math.Round(columnWidth - 1, 2);
            var (align, format) = GuessLayout(field.Type);

            if (headerBand != null)
            {
                AddControl(headerBand, new TextControl
                {
                    Name = UniqueName("txt"),
                    Text = Humanize(field.Name),
                    X = x,
                    Y = headerY,
                    Width = width,
                    Height = 6,
                    Style = new TextStyle
                    {
                        Bold = true,
                        FontSizePt = 9,
                        Align = align,
                        Background = "#E8EEF8",
                        Color = "#13233F",
                    },
                });
            }

            var cell = AddControl(band, new FieldControl
            {
                Name = UniqueName("fld"),
                Source = $"{source.Name}.{field.Name}",
                X = x,
                Y = rowY,
                Width = width,
                Height = 5,
                Style = new TextStyle { FontSizePt = 9, Align = align, Format = format },
            });
            added.Add(cell);
        }

        // Una línea debajo de los títulos, para separar el encabezado de la fila.
        if (headerBand != null)
        {
            // The separator sits 0.5 mm below the 6 mm-high titles and spans the full width of the
            // target band.
            AddControl(headerBand, new LineControl
            {
                Name = UniqueName("lin"),
                X = 0,
                Y = headerY + 6.5,
                Width = band.ContentWidthMm,
                Height = 0,
                StrokeWidthMm = 0.4,
                Color = "#2D3B55",
            });
            // Both bands are expanded so the new controls are visible.
            headerBand.IsCollapsed = false;
        }

        band.IsCollapsed = false;
        SelectControls(added, additive: false, band: band);
        MarkDirty();
        SelectedTabIndex = 0;
        // Fields beyond the column count are not placed; the status line says how many were left
        // out.
        var remaining = source.Fields.Count - fields.Count;
        StatusText = L.F("Tabla de «{0}»: {1} columna(s)", source.Name, fields.Count)
            + (headerBand == null ? "." : L.T(" con títulos en el encabezado de página."))
            + (remaining > 0 ? L.F(" {0} campo(s) no cupieron a lo ancho; arrástralos uno por uno.", remaining) : string.Empty);
    }

    private ControlViewModel AddControl(BandViewModel band, ReportControl control)
    {
        band.Model.Controls.Add(control);
        var cvm = new ControlViewModel(this, band, control);
        band.Controls.Add(cvm);
        // Called after the control is added to both lists, so the band can grow to contain it.
        EnsureBandFits(band, control);
        return cvm;
    }

    /// <summary>Posición Y libre al final del contenido de la banda.</summary>
    private double NextFreeY(BandViewModel band)
    {
        // The bottom edge counts heights below 0.5 as 0.5, so zero-height lines still take room. A
        // control at Y=10 with Height 5 gives 15, plus 1 mm, snapped; an empty band gives 0.
        var used = band.Model.Controls.Count == 0
            ? (double?)null
            : band.Model.Controls.Max(c => c.Y + Math.Max(c.Height, 0.5));
        return used == null ? 0 : Snap(used.Value + 1);
    }

    private static (TextAlign Align, string? Format) GuessLayout(string type)
    {
        var t = (type ?? string.Empty).ToLowerInvariant();
        // Numeric names are checked before "int", so "Decimal" gives Right with N2, "Int32" gives
        // Right with no format, "DateTime" gives Left with dd/MM/yyyy, and anything else gives
        // Left.
        if (t.Contains("decimal") || t.Contains("numeric") || t.Contains("money") ||
            t.Contains("double") || t.Contains("float") || t.Contains("real") || t.Contains("single") || t.Contains("number"))
        {
            return (TextAlign.Right, "N2");
        }

        if (t.Contains("int"))
        {
            return (TextAlign.Right, null);
        }

        if (t.Contains("date") || t.Contains("time"))
        {
            return (TextAlign.Left, "dd/MM/yyyy");
        }

        return (TextAlign.Left, null);
    }

    /// <summary>«fecha_emision» → «Fecha emision».</summary>
    private static string Humanize(string name)
    {
        // Null or blank names are returned unchanged.
        if (string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        var sb = new System.Text.StringBuilder(name.Length + 4);
        var replaced = name.Replace('_', ' ');
        for (var i = 0; i < replaced.Length; i++)
        {
            var c = replaced[i];
            // Adds a space before an uppercase letter that follows a lowercase one, so
            // "FechaEmision" becomes "Fecha Emision" and "fecha_emision" becomes "Fecha emision".
            if (i > 0 && char.IsUpper(c) && char.IsLower(replaced[i - 1]))
            {
                sb.Append(' ');
            }
            sb.Append(c);
        }

        var text = sb.ToString().Trim();
        // text is non-empty here because the name had a non-whitespace character; only the first
        // letter is capitalized, using the current culture.
        return char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];
    }
}
