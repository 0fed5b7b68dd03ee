/*
 * Turns a Crystal Reports XML definition into a ReportDocument and a list of warning strings,
 * wrapped in a CrystalImportResult. Import fills the page setup, formulas, parameters and
 * selection formulas first. It then walks every recognised Area, makes a Band from each Section
 * (or from the Area itself), and has ImportObject turn each ReportObjects child into a control.
 * All lookups go through Descendants and Attr, which match by local name, and every size goes
 * through Mm, which turns twips into millimetres rounded to two decimals. Group levels come from a
 * running header count plus a stack that pairs each footer with the latest open header.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Dravonix.Reports.Core;

/// <summary>
/// Importador del XML que entrega SAP Crystal Reports: lee páginas, parámetros, fórmulas,
/// Areas/Sections y ReportObjects. El XML de Crystal es inmenso y varía por versión, así que el
/// mapeo es tolerante: localiza por nombres de elemento/atributo sin depender de namespaces y,
/// cuando no sabe convertir algo, lo reporta en Warnings en vez de abortar. Crystal mide en twips
/// (1/1440 pulg); aquí se convierten a mm.
/// </summary>
public static class CrystalXmlImporter
{
    /// <summary>
    /// About 56.69 twips per millimetre; for example, 1440 twips divided by this gives 25.4 mm.
    /// </summary>
    private const double TwipsPerMm = 1440d / 25.4d;

    /// <summary>
    /// Runs the steps in a fixed order: page, formulas, parameters, group conditions, selection
    /// formulas, bands, then table warnings. The report name is the first non-empty Name,
    /// ReportName or FileName value, passed through FileTitle, so "C:\r\Ventas.rpt" becomes
    /// "Ventas". Otherwise fallbackName is used.
    /// </summary>
    public static CrystalImportResult Import(Stream xml, string fallbackName = "Importado de Crystal")
    {
        ArgumentNullException.ThrowIfNull(xml);
        // A document without a root element gets a Spanish InvalidDataException rather than a null
        // reference later on.
        var root = XDocument.Load(xml).Root ?? throw new InvalidDataException("El XML está vacío.");
        var warnings = new List<string>();
        var doc = new ReportDocument
        {
            Name = Attr(root, "Name", "ReportName", "FileName") is { Length: > 0 } name ? FileTitle(name) : fallbackName,
        };

        ImportPage(root, doc);
        ImportFormulas(root, doc, warnings);
        ImportParameters(root, doc);

        // Grupos: ConditionField/@FormulaName suele apuntar a una fórmula {@Grupo} o a un campo.
        var groupConditions = Descendants(root, "Group")
            .Select(g => Attr(g, "ConditionField", "Field", "Condition")
                         ?? Attr(g.Elements().FirstOrDefault(e => e.Name.LocalName.Contains("ConditionField", StringComparison.Ordinal)) ?? g,
                                 "FormulaName", "Name"))
            .ToList();

        // Text takes the first non-blank element text with this local name anywhere in the tree,
        // and falls back to a matching attribute; when neither exists the property becomes null.
        doc.RecordSelectionFormula = Text(root, "RecordSelectionFormula");
        doc.GroupSelectionFormula = Text(root, "GroupSelectionFormula");

        // groupIndex numbers group headers in document order, starting at 1. openGroups pairs
        // footers with headers in nested order: GH, GH, GF, GF gives levels 1, 2, 2, 1.
        var groupIndex = 0;
        var openGroups = new Stack<int>();
        foreach (var area in Descendants(root, "Area"))
        {
            // The kind comes from a Kind, AreaKind or Type value, else from the Name attribute,
            // else from an empty string. An empty string matches nothing in KindOf, so such an
            // Area is skipped without a warning.
            var kind = KindOf(Attr(area, "Kind", "AreaKind", "Type") ?? area.Attribute("Name")?.Value ?? string.Empty);
            if (kind is null)
            {
                continue;
            }

            var level = 0;
            if (kind == BandKind.GroupHeader)
            {
                level = ++groupIndex;
                openGroups.Push(level);
            }
            else if (kind == BandKind.GroupFooter)
            {
                // A footer with no open header left on the stack is given level 1 rather than 0.
                level = openGroups.Count > 0 ? openGroups.Pop() : 1;
            }

            // An Area with no Section elements is itself treated as the only section, so its
            // objects and Height still produce one band.
            var sections = Descendants(area, "Section").ToList();
            if (sections.Count == 0)
            {
                sections.Add(area);
            }

            foreach (var section in sections)
            {
                // A missing name becomes the kind plus a running number, such as "Detail3" when
                // two bands already exist. A missing or unreadable Height gives 8 mm, and anything
                // under 1 mm, including 0 twips, is raised to 1 mm.
                var band = new Band
                {
                    Name = SafeName(Attr(section, "Name") ?? $"{kind}{doc.Bands.Count + 1}"),
                    Kind = kind.Value,
                    GroupLevel = level,
                    HeightMm = Math.Max(1, Mm(Attr(section, "Height")) ?? 8),
                };
                // Group conditions are matched by position: level 1 uses the first Group element's
                // condition. A header with no matching entry, or whose entry is null, keeps
                // GroupBy unset.
                if (kind == BandKind.GroupHeader && level - 1 < groupConditions.Count
                    && groupConditions[level - 1] is { } cond)
                {
                    band.GroupBy = cond.Trim();
                }

                // Only the first direct child named SectionFormat or Format is read. Each flag is
                // true only for "true" (any case) or "1", so missing flags become false.
                var format = section.Elements().FirstOrDefault(e => e.Name.LocalName is "SectionFormat" or "Format");
                if (format is not null)
                {
                    band.NewPageBefore = Bool(Attr(format, "EnableNewPageBefore", "NewPageBefore"));
                    band.NewPageAfter = Bool(Attr(format, "EnableNewPageAfter", "NewPageAfter"));
                    band.KeepTogether = Bool(Attr(format, "EnableKeepTogether", "KeepTogether"));
                    band.ResetPageNumberAfter = Bool(Attr(format, "EnableResetPageNumberAfter"));
                    band.PrintAtBottomOfPage = Bool(Attr(format, "EnablePrintAtBottomOfPage"));
                    band.Underlay = Bool(Attr(format, "EnableUnderlaySection"));
                    // Suppression is stored as the literal formula "True"; when the flag is not
                    // set, SuppressFormula is left as it was.
                    if (Bool(Attr(format, "EnableSuppress", "Suppress")))
                    {
                        band.SuppressFormula = "True";
                    }

                    if (Bool(Attr(format, "EnableHideForDrillDown")))
                    {
                        band.HideForDrillDown = true;
                    }
                }

                // Takes every element, at any depth under the section, whose parent is a
                // ReportObjects element. Objects that ImportObject rejects return null and are
                // left out, with their warnings already recorded.
                foreach (var obj in Descendants(section, "*").Where(e => e.Parent?.Name.LocalName == "ReportObjects"))
                {
                    var control = ImportObject(obj, band, warnings);
                    if (control is not null)
                    {
                        band.Controls.Add(control);
                    }
                }

                doc.Bands.Add(band);
            }
        }

        // With no bands at all, the bands of a blank Letter report are used so the result still
        // has a layout. The page settings already imported are kept.
        if (doc.Bands.Count == 0)
        {
            warnings.Add("No se encontraron secciones (Areas/Sections) en el XML; ¿es la definición completa del reporte?");
            doc.Bands.AddRange(ReportDocument.CreateBlank(doc.Name, PaperKind.Letter).Bands);
        }

        // Gives one warning per distinct non-blank table Alias, or Name when there is no Alias.
        // Distinct compares with case, so "Orders" and "orders" produce two warnings.
        foreach (var table in Descendants(root, "Table")
                     .Select(t => Attr(t, "Alias", "Name"))
                     .Where(n => !string.IsNullOrWhiteSpace(n))
                     .Distinct())
        {
            warnings.Add($"La tabla «{table}» se usa en los campos: conéctala con «Datos › Nueva conexión…» usando el nombre de fuente «{table}».");
        }

        return new CrystalImportResult(doc, warnings);
    }

    /// <summary>
    /// Returns a control placed inside the given band, or null when the object is not converted;
    /// either way, anything worth reporting goes into warnings. The kind comes from the Kind value
    /// or the element name, with "Object" removed and upper-cased: &lt;FieldHeadingObject&gt;
    /// becomes "FIELDHEADING". When these are missing, the position defaults to 0, 0 and the size
    /// to 30 × 5 mm.
    /// </summary>
    private static ReportControl? ImportObject(XElement obj, Band band, List<string> warnings)
    {
        var kind = (Attr(obj, "Kind") ?? obj.Name.LocalName).Replace("Object", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        var name = SafeName(Attr(obj, "Name") ?? kind.ToLowerInvariant());
        var left = Mm(Attr(obj, "Left")) ?? 0;
        var top = Mm(Attr(obj, "Top")) ?? 0;
        var width = Mm(Attr(obj, "Width")) ?? 30;
        var height = Mm(Attr(obj, "Height")) ?? 5;
        var style = StyleOf(obj);

        switch (kind)
        {
            case "FIELD" or "FIELDHEADING":
                // The extra Element lookup also catches a DataSource element that has child
                // elements, which Attr skips; its joined text is used.
                var source = (Attr(obj, "DataSource", "DataSourceName", "Field") ?? obj.Element(obj.Name.Namespace + "DataSource")?.Value ?? string.Empty).Trim();
                // Field headings and fields with an empty source become static text, using the
                // Text value when present and otherwise the source itself.
                if (kind == "FIELDHEADING" || source.Length == 0)
                {
                    return new TextControl { Name = name, X = left, Y = top, Width = width, Height = height, Style = style, Text = Attr(obj, "Text") ?? source };
                }

                // A formula reference such as "{@Total}" becomes FormulaName "Total", because
                // braces and @ are trimmed from both ends.
                if (source.StartsWith("{@", StringComparison.Ordinal))
                {
                    return new FormulaControl { Name = name, X = left, Y = top, Width = width, Height = height, Style = style, FormulaName = source.Trim('{', '}', '@') };
                }

                // A braced source with a dot, such as "{Orders.Amount}", is treated as a table
                // column and stored without braces as "Orders.Amount".
                if (source.StartsWith('{') && source.Contains('.', StringComparison.Ordinal))
                {
                    return new FieldControl { Name = name, X = left, Y = top, Width = width, Height = height, Style = style, Source = source.Trim('{', '}') };
                }

                // Special fields are matched after removing braces and spaces and upper-casing, so
                // "Page N of M" becomes "PAGENOFM". Other sources are kept if they already start
                // with '{', such as "{?Fecha}", and otherwise are wrapped: "Customer" becomes
                // "{Customer}".
                var text = source.Trim('{', '}').Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant() switch
                {
                    "PAGENUMBER" => "{PageNumber}",
                    "TOTALPAGECOUNT" => "{TotalPageCount}",
                    "PAGENOFM" => "Página {PageNumber} de {TotalPageCount}",
                    "PRINTDATE" => "{PrintDate:dd/MM/yyyy}",
                    "PRINTTIME" => "{PrintTime:HH:mm}",
                    "RECORDNUMBER" => "{RecordNumber}",
                    "GROUPNUMBER" => "{GroupNumber}",
                    _ => source.StartsWith('{') ? source : "{" + source + "}",
                };
                return new TextControl { Name = name, X = left, Y = top, Width = width, Height = height, Style = style, Text = text };

            case "TEXT":
                // El texto puede ir como atributo o como elementos <Text>/<TextValue> anidados.
                var text2 = Attr(obj, "Text") ?? string.Concat(obj.Descendants().Where(e => e.Name.LocalName is "Text" or "TextValue").Select(e => e.Value));
                // Text objects may grow, so long imported text is not cut at the Crystal height.
                return new TextControl { Name = name, X = left, Y = top, Width = width, Height = height, Style = style, Text = text2, CanGrow = true };

            case "LINE":
            {
                // Right and Bottom are absolute. A missing Right makes right - left null, and then
                // Width is used. For example, Left 1440 and Right 4320 twips give 25.4 and 76.2
                // mm, so dx is 50.8.
                var right = Mm(Attr(obj, "Right"));
                var bottom = Mm(Attr(obj, "Bottom"));
                var dx = right - left ?? width;
                var dy = bottom - top ?? 0;
                // A warning is given only when both section names are present and differ; the line
                // itself is still imported inside the current band.
                if (Attr(obj, "EndSectionName") is { } endSection && Attr(obj, "SectionName") is { } startSection && endSection != startSection)
                {
                    warnings.Add($"La línea «{name}» cruza secciones en Crystal; en Dravonix queda dentro de «{band.Name}».");
                }

                // Lengths under 0.01 mm are snapped to 0, which marks a purely horizontal or
                // vertical line. Height is capped at the band height minus top, so the line stays
                // inside the band.
                return new LineControl
                {
                    Name = name,
                    X = left,
                    Y = top,
                    Width = Math.Abs(dx) < 0.01 ? 0 : dx,
                    Height = Math.Abs(dy) < 0.01 ? 0 : Math.Min(dy, band.HeightMm - top),
                    StrokeWidthMm = Mm(Attr(obj, "LineThickness")) ?? 0.3,
                    Color = ColorOf(obj, "LineColor") ?? "#000000",
                };
            }

            case "BOX":
            {
                // Box height is capped at the room left below top, but at least 1 mm. In a 10 mm
                // band with top 8, a 5 mm box becomes 2 mm.
                var right = Mm(Attr(obj, "Right"));
                var bottom = Mm(Attr(obj, "Bottom"));
                return new BoxControl
                {
                    Name = name,
                    X = left,
                    Y = top,
                    Width = right - left ?? width,
                    Height = Math.Min(bottom - top ?? height, Math.Max(1, band.HeightMm - top)),
                    BorderWidthMm = Mm(Attr(obj, "LineThickness")) ?? 0.3,
                    BorderColor = ColorOf(obj, "LineColor") ?? "#000000",
                    FillColor = ColorOf(obj, "FillColor"),
                };
            }

            // Image bytes are not read from the XML, so only an empty ImageControl with the
            // object's geometry is created.
            case "BLOB" or "OLE" or "PICTURE":
                warnings.Add($"La imagen «{name}» no viene en el XML: cárgala de nuevo con «Cargar imagen…».");
                return new ImageControl { Name = name, X = left, Y = top, Width = width, Height = height };

            // Subreports, charts, maps, crosstabs, OLAP grids and unknown kinds return null, so
            // the band gets no control for them, only a warning.
            case "SUBREPORT":
                warnings.Add($"El subreporte «{Attr(obj, "SubreportName") ?? name}» se importa aparte: exporta su XML e insértalo con «Insertar › Subreporte…».");
                return null;

            case "CHART" or "MAP" or "CROSSTAB" or "OLAPGRID":
                warnings.Add($"«{name}» ({kind.ToLowerInvariant()}) no se convierte automáticamente: créalo con Insertar › {(kind == "CROSSTAB" ? "Tabla cruzada" : "Gráfico")}.");
                return null;

            default:
                warnings.Add($"Objeto «{name}» de tipo {kind} no se importó.");
                return null;
        }
    }

    /// <summary>
    /// Builds a style from the first Font element at any depth under the object. Bold, Italic and
    /// Underline are set to false when the font lacks them, and a size is used only if it parses as
    /// a positive number.
    /// </summary>
    private static TextStyle StyleOf(XElement obj)
    {
        var style = new TextStyle();
        if (obj.Descendants().FirstOrDefault(e => e.Name.LocalName == "Font") is { } font)
        {
            style.FontFamily = Attr(font, "FontFamily", "Name", "Family") ?? style.FontFamily;
            if (double.TryParse(Attr(font, "Size", "SizeInPoints"), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) && size > 0)
            {
                style.FontSizePt = size;
            }

            style.Bold = Bool(Attr(font, "Bold"));
            style.Italic = Bool(Attr(font, "Italic"));
            style.Underline = Bool(Attr(font, "Underline"));
        }

        style.Color = ColorOf(obj, "Color", "FontColor", "TextColor") ?? style.Color;
        // The alignment comes from the object's own value, or else from the first descendant that
        // has one. Matching is by substring, so a value such as "HorizontalCenterAlign" gives
        // Center, and an empty or unknown value gives Left.
        var align = (Attr(obj, "HorizontalAlignment") ?? obj.Descendants()
            .Select(e => Attr(e, "HorizontalAlignment")).FirstOrDefault(a => a is not null) ?? string.Empty).ToUpperInvariant();
        style.Align = align.Contains("CENTER", StringComparison.Ordinal) ? TextAlign.Center
            : align.Contains("RIGHT", StringComparison.Ordinal) ? TextAlign.Right
            : align.Contains("JUSTIF", StringComparison.Ordinal) ? TextAlign.Justify
            : TextAlign.Left;
        return style;
    }

    /// <summary>
    /// Reads the first PrintOptions element, else the first PageSetup; with neither, the document's
    /// page is left untouched.
    /// </summary>
    private static void ImportPage(XElement root, ReportDocument doc)
    {
        var setup = Descendants(root, "PrintOptions").FirstOrDefault() ?? Descendants(root, "PageSetup").FirstOrDefault();
        if (setup is null)
        {
            return;
        }

        if ((Attr(setup, "PaperOrientation", "Orientation") ?? string.Empty).Contains("Landscape", StringComparison.OrdinalIgnoreCase))
        {
            doc.Page.Orientation = PageOrientation.Landscape;
        }

        // Only Legal and A4 are recognised, by substring in any case; any other paper name keeps
        // the current size. Width and height are copied from PageSettings.For.
        var paperName = Attr(setup, "PaperSize") ?? string.Empty;
        if (paperName.Contains("Legal", StringComparison.OrdinalIgnoreCase))
        {
            var s = PageSettings.For(PaperKind.Legal);
            doc.Page.Paper = PaperKind.Legal;
            doc.Page.WidthMm = s.WidthMm;
            doc.Page.HeightMm = s.HeightMm;
        }
        else if (paperName.Contains("A4", StringComparison.OrdinalIgnoreCase))
        {
            var s = PageSettings.For(PaperKind.A4);
            doc.Page.Paper = PaperKind.A4;
            doc.Page.WidthMm = s.WidthMm;
            doc.Page.HeightMm = s.HeightMm;
        }

        // Margins are read from a PageMargins or Margins element, else from the setup itself. All
        // four must parse, or none is applied, so a partial set never mixes with the current
        // values.
        var margins = setup.Descendants().FirstOrDefault(e => e.Name.LocalName is "PageMargins" or "Margins") ?? setup;
        if (Mm(Attr(margins, "LeftMargin", "Left")) is { } l
            && Mm(Attr(margins, "TopMargin", "Top")) is { } t
            && Mm(Attr(margins, "RightMargin", "Right")) is { } rgt
            && Mm(Attr(margins, "BottomMargin", "Bottom")) is { } b)
        {
            doc.Page.Margins = new PageMargins(l, t, rgt, b);
        }
    }

    private static void ImportFormulas(XElement root, ReportDocument doc, List<string> warnings)
    {
        foreach (var def in Descendants(root, "FormulaFieldDefinition"))
        {
            var name = (Attr(def, "FormulaName", "Name") ?? string.Empty).Trim('{', '}', '@');
            var expr = Attr(def, "Text", "Formula") ?? def.Value;
            if (name.Length == 0 || doc.Formulas.Any(f => f.Name == name))
            {
                continue;
            }

            // Basic-syntax formulas are still imported unchanged; the warning only points them
            // out.
            if ((Attr(def, "Syntax") ?? string.Empty).Contains("Basic", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"La fórmula @{name} está en sintaxis Basic: revísala (Dravonix usa la sintaxis Crystal).");
            }

            // A blank expression is replaced by "", an empty string literal, so every imported
            // formula has some expression.
            doc.Formulas.Add(new ReportFormula { Name = name, Expression = string.IsNullOrWhiteSpace(expr) ? "\"\"" : expr.Trim() });
        }
    }

    private static void ImportParameters(XElement root, ReportDocument doc)
    {
        foreach (var def in Descendants(root, "ParameterFieldDefinition"))
        {
            // Parameter names lose their braces and ?, so "{?Fecha}" becomes "Fecha"; duplicates
            // are handled as for formulas.
            var name = (Attr(def, "ParameterFieldName", "Name") ?? string.Empty).Trim('{', '}', '?');
            if (name.Length == 0 || doc.Parameters.Any(p => p.Name == name))
            {
                continue;
            }

            var type = (Attr(def, "ValueType", "ParameterValueKind", "Type") ?? string.Empty).ToUpperInvariant();
            // Types are matched by substring in this order. NUMBER or CURRENCY gives Decimal, any
            // DATE (so also DATETIME) gives Date, BOOL gives Boolean, and anything else, including
            // a missing type, gives String.
            var dravonixType = type.Contains("NUMBER", StringComparison.Ordinal) || type.Contains("CURRENCY", StringComparison.Ordinal) ? ParameterType.Decimal
                : type.Contains("DATE", StringComparison.Ordinal) ? ParameterType.Date
                : type.Contains("BOOL", StringComparison.Ordinal) ? ParameterType.Boolean
                : ParameterType.String;
            doc.Parameters.Add(new ReportParameter
            {
                Name = name,
                Type = dravonixType,
                Prompt = Attr(def, "PromptText", "Prompt"),
                AllowMultiple = Bool(Attr(def, "EnableAllowMultipleValue", "AllowMultipleValues")),
                IsRange = (Attr(def, "DiscreteOrRangeKind") ?? string.Empty).Contains("Range", StringComparison.OrdinalIgnoreCase),
            });
        }
    }


    /// <summary>
    /// Matches by substring after removing spaces and upper-casing, so "Group Header #1" becomes
    /// "GROUPHEADER#1", which gives GroupHeader. Null means an Area kind that Import skips.
    /// </summary>
    private static BandKind? KindOf(string kind)
    {
        var k = kind.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (k.Contains("REPORTHEADER", StringComparison.Ordinal)) return BandKind.ReportHeader;
        if (k.Contains("PAGEHEADER", StringComparison.Ordinal)) return BandKind.PageHeader;
        if (k.Contains("GROUPHEADER", StringComparison.Ordinal)) return BandKind.GroupHeader;
        if (k.Contains("DETAIL", StringComparison.Ordinal)) return BandKind.Detail;
        if (k.Contains("GROUPFOOTER", StringComparison.Ordinal)) return BandKind.GroupFooter;
        if (k.Contains("REPORTFOOTER", StringComparison.Ordinal)) return BandKind.ReportFooter;
        if (k.Contains("PAGEFOOTER", StringComparison.Ordinal)) return BandKind.PageFooter;
        return null;
    }

    // El namespace del XML varía por versión, así que los elementos se localizan por nombre local,
    // no por namespace.
    private static IEnumerable<XElement> Descendants(XElement root, string localName) =>
        root.Descendants().Where(e => localName == "*" || e.Name.LocalName == localName);

    /// <summary>
    /// Names are tried in priority order, and for each name an attribute (any case) is checked
    /// before a child element with that name that has no child elements. The first hit is returned
    /// even if empty, so Attr(e, "Name", "ReportName") returns an empty Name rather than a filled
    /// ReportName.
    /// </summary>
    private static string? Attr(XElement e, params string[] names)
    {
        foreach (var name in names)
        {
            if (e.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)) is { } attr)
            {
                return attr.Value;
            }

            // También como hijo simple <Name>valor</Name>.
            var child = e.Elements().FirstOrDefault(c => string.Equals(c.Name.LocalName, name, StringComparison.OrdinalIgnoreCase) && !c.HasElements);
            if (child is not null)
            {
                return child.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Element names here are compared with case, while the attribute fallback through Attr ignores
    /// case and returns its value untrimmed.
    /// </summary>
    private static string? Text(XElement root, string localName) =>
        Descendants(root, localName).Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0)
        ?? root.Descendants().Select(e => Attr(e, localName)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Values such as "yes", "-1", "True " with a trailing space, or null all give false.
    /// </summary>
    private static bool Bool(string? value) => value is not null && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");

    /// <summary>
    /// Parses with the invariant culture, so the decimal point is '.', and exponents and signs are
    /// allowed. For example, 567 twips is 10.0014, which rounds to 10.00 mm. Null or unreadable
    /// input gives null, and callers then apply their own defaults.
    /// </summary>
    private static double? Mm(string? twips) =>
        double.TryParse(twips, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? Math.Round(value / TwipsPerMm, 2)
            : null;

    /// <summary>
    /// Each name is tried in turn until one gives a usable colour. The value is read from an
    /// attribute or simple child, or else from the first descendant element with that name. An R, G
    /// and B triple such as 255, 128, 0 gives "#FF8000"; without it, the element's Name value or
    /// text is used.
    /// </summary>
    private static string? ColorOf(XElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            var raw = Attr(obj, name);
            if (raw is null && obj.Descendants().FirstOrDefault(e => e.Name.LocalName == name) is { } c)
            {
                if (int.TryParse(Attr(c, "R"), out var r) && int.TryParse(Attr(c, "G"), out var g) && int.TryParse(Attr(c, "B"), out var bl))
                {
                    return $"#{r:X2}{g:X2}{bl:X2}";
                }

                raw = Attr(c, "Name") ?? c.Value;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            raw = raw.Trim();
            // A value starting with '#' and 7 or 9 characters long is returned unchanged; other
            // lengths go on to the name and number checks.
            if (raw.StartsWith('#') && raw.Length is 7 or 9)
            {
                return raw;
            }

            var named = raw.ToUpperInvariant() switch
            {
                "BLACK" => "#000000", "WHITE" => "#FFFFFF", "RED" => "#FF0000", "GREEN" => "#008000",
                "BLUE" => "#0000FF", "NAVY" => "#000080", "MAROON" => "#800000", "GRAY" or "GREY" => "#808080",
                "SILVER" => "#C0C0C0", "YELLOW" => "#FFFF00", "TEAL" => "#008080", "PURPLE" => "#800080",
                _ => null,
            };
            if (named is not null)
            {
                return named;
            }

            // Crystal guarda colores como entero BGR (0x00BBGGRR); en decimal ordinario: R = bajo.
            if (int.TryParse(raw, out var bgr) && bgr >= 0)
            {
                // Red is taken from the low byte, so 255 gives "#FF0000" and 16711680 (0xFF0000)
                // gives "#0000FF". Negative numbers and non-numbers move on to the next name.
                return $"#{bgr & 0xff:X2}{(bgr >> 8) & 0xff:X2}{(bgr >> 16) & 0xff:X2}";
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the text after the last slash or backslash and drops the last extension. A leading dot
    /// is not treated as one, so ".hidden" stays ".hidden".
    /// </summary>
    private static string FileTitle(string path)
    {
        var slash = path.LastIndexOfAny(['\\', '/']);
        var file = slash >= 0 ? path[(slash + 1)..] : path;
        var dot = file.LastIndexOf('.');
        return dot > 0 ? file[..dot] : file;
    }

    /// <summary>
    /// Keeps only letters, digits and underscores, so "Field 1-a" becomes "Field1a". A name with
    /// none of these left becomes "control".
    /// </summary>
    private static string SafeName(string text)
    {
        var clean = new string([.. text.Where(c => char.IsLetterOrDigit(c) || c == '_')]);
        return clean.Length == 0 ? "control" : clean;
    }
}
