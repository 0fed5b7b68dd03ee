namespace Dravonix.Reports.Core;

/// <summary>What the report wizard is asked to build into a (new, default) <see cref="ReportDocument"/>.</summary>
public sealed class ReportWizardOptions
{
    /// <summary>The name of the data source the report reads. Required.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>The fields to print, in column order. Fields the source doesn't have are skipped.</summary>
    public List<string> Fields { get; set; } = new();

    /// <summary>The field to group the report by, or null for a flat list. When given it becomes
    /// the report's only group level, with a Total row when something is totalled.</summary>
    public string? GroupBy { get; set; }

    /// <summary>The numeric fields to total — a Total formula for each, shown in the group footer
    /// (when grouping) and in the report footer. Ignored for non-numeric fields.</summary>
    public List<string> SumFields { get; set; } = new();

    /// <summary>The report's title.</summary>
    public string Title { get; set; } = "Reporte";

    /// <summary>The report's style.</summary>
    public ReportStyle Style { get; set; } = ReportStyle.Blue;
}

/// <summary>
/// Builds a ready-to-print report — header, labelled columns, optional grouping with its Total
/// row, report Total row, the standard footer — and <see cref="ApplyStyle"/> restyles any report,
/// wizard-made or hand-built.
/// </summary>
public static class ReportWizard
{
    /// <summary>Fills <paramref name="doc"/> (a fresh default report, ideally) from the options.</summary>
    /// <exception cref="ArgumentException">a source the report doesn't have, or no usable field chosen</exception>
    public static void Build(ReportDocument doc, ReportWizardOptions options)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(options);
        // The source is matched ignoring case, and its declared name is what the report uses from
        // here on.
        var source = doc.DataSources.FirstOrDefault(d => string.Equals(d.Name, options.Source, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"El reporte no tiene la fuente «{options.Source}».", nameof(options));
        // Field names must match exactly, casing included. The group field is left out of the
        // columns because it prints in the group header. Chosen order and duplicates are kept.
        List<string> fields = options.Fields.Where(f => source.Fields.Any(x => x.Name == f) && f != options.GroupBy).ToList();
        // Both checks come before the first change to doc, so a rejected call leaves it as it was.
        if (fields.Count == 0) throw new ArgumentException("Elige al menos un campo.", nameof(options));

        doc.MainDataSource = source.Name;
        doc.Name = string.IsNullOrWhiteSpace(options.Title) ? doc.Name : options.Title.Trim();
        // Each column needs at least 20 mm, so 8 fields ask for 160 mm of usable width. The page
        // only switches to landscape, never back.
        if (fields.Count * 20d > doc.Page.EffectiveWidthMm - doc.Page.Margins.Left - doc.Page.Margins.Right
            && doc.Page.Orientation == PageOrientation.Portrait)
            doc.Page.Orientation = PageOrientation.Landscape;
        // Measured after any orientation change.
        double width = doc.Page.EffectiveWidthMm - doc.Page.Margins.Left - doc.Page.Margins.Right;
        double column = width / fields.Count;
        // For example, 190 mm over 10 columns is 19 mm each, below 22, so the smaller font is
        // used.
        double fontSize = column < 22 ? 7.5 : 9;
        string Field(string f) => source.Name + "." + f;
        // A field not found gives a null type, which counts as not numeric.
        bool Numeric(string f) => IsNumeric(source.Fields.FirstOrDefault(x => x.Name == f)?.Type);

        // Start from no bands and no Total formulas.
        doc.Bands.Clear();
        // Only formulas with the ordinal, case-sensitive "Total_" prefix go, so a rebuild doesn't
        // duplicate them and other formulas stay.
        doc.Formulas.RemoveAll(f => f.Name.StartsWith("Total_", StringComparison.Ordinal));

        var header = new Band { Name = "EncabezadoReporte", Kind = BandKind.ReportHeader, HeightMm = 18 };
        header.Controls.Add(new TextControl { Name = "titulo", Text = doc.Name, Width = width, Height = 9,
            Style = new TextStyle { FontSizePt = 16, Bold = true } });
        // The date is right-aligned in a 60 mm box ending at the right edge.
        header.Controls.Add(new TextControl { Name = "fecha", Text = "Fecha: {CurrentDate:dd/MM/yyyy}", X = width - 60, Y = 10, Width = 60, Height = 5,
            Style = new TextStyle { FontSizePt = 8, Align = TextAlign.Right, Color = "#595959" } });
        doc.Bands.Add(header);

        var pageHeader = new Band { Name = "EncabezadoPagina", Kind = BandKind.PageHeader, HeightMm = 8 };
        // Each column is 1 mm narrower than its slot to leave a gap. Labels align like the values
        // beneath them.
        for (int i = 0; i < fields.Count; i++)
            pageHeader.Controls.Add(new TextControl { Name = $"etiqueta{i + 1}", Text = Label(fields[i]),
                X = i * column, Y = 1, Width = column - 1, Height = 5,
                Style = new TextStyle { FontSizePt = fontSize, Bold = true, Align = Numeric(fields[i]) ? TextAlign.Right : TextAlign.Left } });
        pageHeader.Controls.Add(new LineControl { Name = "lineaEncabezado", Y = 7, Width = width, Height = 0, StrokeWidthMm = 0.3 });
        doc.Bands.Add(pageHeader);

        // Only printed numeric columns are totalled, so the group field, already dropped from
        // fields, can't be.
        List<string> sums = options.SumFields.Where(f => fields.Contains(f) && Numeric(f)).ToList();
        foreach (string f in sums)
            doc.Formulas.Add(new ReportFormula { Name = "Total_" + f, Expression = "Sum({" + Field(f) + "})" });

        Band? groupFooter = null;
        // A blank or whitespace GroupBy means a flat list.
        if (!string.IsNullOrWhiteSpace(options.GroupBy))
        {
            var groupHeader = new Band { Name = "EncabezadoGrupo1", Kind = BandKind.GroupHeader, GroupLevel = 1, GroupBy = Field(options.GroupBy),
                HeightMm = 8, KeepGroupTogether = false, RepeatGroupHeader = true };
            groupHeader.Controls.Add(new FieldControl { Name = "grupo", Source = Field(options.GroupBy), Y = 1.5, Width = width, Height = 5,
                Style = new TextStyle { FontSizePt = fontSize + 1, Bold = true } });
            doc.Bands.Add(groupHeader);
            // Without totals there is no group footer at all.
            if (sums.Count > 0)
                groupFooter = new Band { Name = "PieGrupo1", Kind = BandKind.GroupFooter, GroupLevel = 1, HeightMm = 8 };
        }

        var detail = new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 6 };
        for (int i = 0; i < fields.Count; i++)
        {
            bool numeric = Numeric(fields[i]);
            detail.Controls.Add(new FieldControl { Name = $"campo{i + 1}", Source = Field(fields[i]), X = i * column, Y = 0.5, Width = column - 1, Height = 5,
                Style = new TextStyle { FontSizePt = fontSize, Align = numeric ? TextAlign.Right : TextAlign.Left,
                    Number = numeric && IsDecimal(source, fields[i]) ? new NumberFormat { Decimals = 2 } : null } });
        }
        doc.Bands.Add(detail);

        // The group footer goes after the detail band.
        if (groupFooter is not null) { AddTotalRow(groupFooter, "Total {GroupName}", fields, sums, width, column, fontSize); doc.Bands.Add(groupFooter); }

        // The report footer is always added, and is 6 mm when it holds nothing.
        var footer = new Band { Name = "PieReporte", Kind = BandKind.ReportFooter, HeightMm = sums.Count > 0 ? 9 : 6 };
        if (sums.Count > 0) AddTotalRow(footer, "Total general", fields, sums, width, column, fontSize);
        doc.Bands.Add(footer);

        var page = new Band { Name = "PiePagina", Kind = BandKind.PageFooter, HeightMm = 8 };
        page.Controls.Add(new LineControl { Name = "lineaPie", Y = 1, Width = width, Height = 0, StrokeWidthMm = 0.2 });
        page.Controls.Add(new TextControl { Name = "impreso", Text = "Impreso: {CurrentDateTime:dd/MM/yyyy HH:mm}", Y = 2, Width = 70, Height = 4.5,
            Style = new TextStyle { FontSizePt = 7.5, Color = "#595959" } });
        page.Controls.Add(new TextControl { Name = "pagina", Text = "Página {PageNumber} de {TotalPageCount}", X = width - 50, Y = 2, Width = 50, Height = 4.5,
            Style = new TextStyle { FontSizePt = 7.5, Align = TextAlign.Right, Color = "#595959" } });
        doc.Bands.Add(page);

        // Styling runs last, over the bands just built.
        ApplyStyle(doc, options.Style);
    }

    /// <summary>A "total row": a rule above it, a label, and — over each totalled column — its formula, all bold.</summary>
    private static void AddTotalRow(Band band, string label, List<string> fields, List<string> sums, double width, double column, double fontSize)
    {
        // With no Y the rule sits at the band's top. band.Name keeps control names distinct
        // between the group and report footers.
        band.Controls.Add(new LineControl { Name = "linea" + band.Name, Width = width, Height = 0, StrokeWidthMm = 0.2 });
        // The label spans the columns before the first totalled one, less 1 mm: a first total at
        // index 3 with 30 mm columns gives 89 mm, never below 20 mm. When the first column is
        // totalled the label has the whole width and the totals print on a line below it, in a
        // band 5 mm taller.
        int first = sums.Count > 0 ? sums.Min(f => fields.IndexOf(f)) : -1;
        double labelWidth = first > 0 ? first * column - 1 : width;
        double totalsY = first == 0 ? 6.5 : 1.5;
        if (first == 0) band.HeightMm += 5;
        band.Controls.Add(new TextControl { Name = "etiqueta" + band.Name, Text = label, Y = 1.5, Width = Math.Max(20, labelWidth), Height = 5,
            Style = new TextStyle { FontSizePt = fontSize, Bold = true } });
        foreach (string f in sums)
        {
            int index = fields.IndexOf(f);
            band.Controls.Add(new FormulaControl { Name = "total" + f + band.Name, FormulaName = "Total_" + f, X = index * column, Y = totalsY, Width = column - 1, Height = 5,
                Style = new TextStyle { FontSizePt = fontSize, Bold = true, Align = TextAlign.Right, Number = new NumberFormat { Decimals = 2 } } });
        }
    }

    /// <summary>Recolours a report's headings and rules — Blue, Corporate, Minimal or Plain. Idempotent:
    /// it restyles whatever's there, so applying it again just switches scheme.</summary>
    public static void ApplyStyle(ReportDocument doc, ReportStyle style)
    {
        ArgumentNullException.ThrowIfNull(doc);
        (string Heading, string? Band, string? Group, string? Zebra, string Rule) colors = style switch
        {
            ReportStyle.Blue => ("#1F3864", "#DCE6F2", "#EEF3FA", "#F6F9FC", "#8EA9DB"),
            ReportStyle.Corporate => ("#262626", "#E7E6E6", "#F2F2F2", "#FAFAFA", "#A6A6A6"),
            ReportStyle.Minimal => ("#000000", null, null, null, "#D9D9D9"),
            _ => ("#000000", null, "#F2F2F2", null, "#808080"),
        };
        // Null entries clear a band's fill, so reapplying with another scheme removes the previous
        // one's colours. Footers keep their background, and only their lines change.
        foreach (Band band in doc.Bands)
        {
            switch (band.Kind)
            {
                case BandKind.ReportHeader:
                    // Only the first textual control takes the heading colour. Others in the
                    // report header keep theirs.
                    foreach (TextualControl t in band.Controls.OfType<TextualControl>().Take(1)) t.Style.Color = colors.Heading;
                    break;
                case BandKind.PageHeader:
                    band.BackgroundColor = colors.Band;
                    foreach (TextualControl t in band.Controls.OfType<TextualControl>()) t.Style.Color = colors.Heading;
                    break;
                case BandKind.GroupHeader:
                    band.BackgroundColor = colors.Group;
                    foreach (TextualControl t in band.Controls.OfType<TextualControl>()) t.Style.Color = colors.Heading;
                    break;
                case BandKind.Detail:
                    // The fixed fill is cleared so striping comes only from the formula, which is
                    // removed when the scheme has no zebra colour.
                    band.BackgroundColor = null;
                    band.BackgroundFormula = colors.Zebra is null ? null : "If RecordNumber Mod 2 = 0 Then \"" + colors.Zebra + "\" Else NoColor";
                    break;
            }
            // Rules are recoloured in every band, footers included.
            foreach (LineControl line in band.Controls.OfType<LineControl>()) line.Color = colors.Rule;
        }
    }

    /// <summary>"NombreCompleto" → "Nombre completo".</summary>
    private static string Label(string field)
    {
        string text = field.Replace('_', ' ');
        var result = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            // A space goes in only where lowercase meets uppercase: "Nombre_Completo" → "Nombre
            // Completo", and "IDCliente" stays as it is.
            if (i > 0 && char.IsUpper(text[i]) && char.IsLower(text[i - 1]))
                result.Append(' ').Append(char.ToLowerInvariant(text[i]));
            else result.Append(i == 0 ? char.ToUpperInvariant(text[i]) : text[i]);
        }
        return result.ToString();
    }

    /// <summary>Whether a declared type spelling is a number the report layout should right-align and total.</summary>
    public static bool IsNumeric(string? type) =>
        type is not null && (type.Contains("decimal", StringComparison.OrdinalIgnoreCase)
            || type.Contains("double", StringComparison.OrdinalIgnoreCase)
            || type.Contains("single", StringComparison.OrdinalIgnoreCase)
            || type.Contains("int", StringComparison.OrdinalIgnoreCase)
            || type.Contains("number", StringComparison.OrdinalIgnoreCase)
            || type.Contains("money", StringComparison.OrdinalIgnoreCase)
            || type.Contains("numeric", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the field carries decimals (a non-integer number type).</summary>
    private static bool IsDecimal(ReportDataSourceDef source, string field)
    {
        string? type = source.Fields.FirstOrDefault(f => f.Name == field)?.Type;
        // This is only meaningful once IsNumeric has passed: "decimal(18,2)" or "money" → true,
        // "Int64" → false.
        return type is not null && !type.Contains("int", StringComparison.OrdinalIgnoreCase);
    }
}
