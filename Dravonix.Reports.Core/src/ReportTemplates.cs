/*
 * Builds report definitions for a fixed catalog of layouts: DTE invoices and notes, an 80 mm
 * ticket, payslips, IVA ledgers, financial statements, journal, general ledger, kardex and product
 * labels. All pairs each catalog entry with a builder delegate. List exposes only the entries, and
 * Create finds an id and runs its builder, so each call returns a newly built ReportDocument.
 * Builders share several helpers: Company adds the issuer parameters that texts reference as
 * {?Name}, Body gives the printable width in mm, and Columns lays out proportional column titles,
 * detail fields and optional sums. Every position is computed once from that width, so each
 * builder settles paper, orientation and margins before measuring.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dravonix.Reports.Core;

/// <summary>Plantillas de reporte fiscal y contable.</summary>
public static class ReportTemplates
{
    /// <summary>
    /// Width is a relative weight, not millimetres, because Columns scales all weights so they fill
    /// the usable width. Type picks the detail style: "DateTime" gets a date style, "Decimal" and
    /// "Int32" get money, and anything else is text. Sum adds a sum control to the totals band, but
    /// only when a totals band is passed.
    /// </summary>
    private sealed record Column(string Field, string Title, double Width, string Type = "String", bool Sum = false);

    // ----- catálogo ----------------------------------------------------------

    private static readonly List<(ReportTemplateInfo Info, System.Func<ReportDocument> Build)> All =
    [
        (new("fcf", "Factura de consumidor final (DTE)", "Documentos tributarios",
            "Representación gráfica del DTE con código de generación, sello, QR de consulta y totales en letras."),
            () => Dte("Factura de consumidor final", "Factura", includeIva: false)),
        (new("ccf", "Comprobante de crédito fiscal (DTE)", "Documentos tributarios",
            "CCF con NIT y NRC del receptor, IVA 13 % desglosado, QR de consulta y totales en letras."),
            () => Dte("Comprobante de crédito fiscal", "Ccf", includeIva: true)),
        (new("nc", "Nota de crédito / débito (DTE)", "Documentos tributarios",
            "Nota de crédito o débito con el documento relacionado, IVA y QR de consulta."),
            () => Dte("Nota de crédito", "Nota", includeIva: true, related: true)),
        (new("ticket", "Ticket de 80 mm", "Punto de venta",
            "Ticket para impresora térmica de 80 mm: encabezado, detalle compacto, totales y QR."),
            Ticket),
        (new("boleta", "Boleta de pago de planilla", "Planillas",
            "Boleta con salario, horas extra, ISSS, AFP, renta y líquido a recibir; una por página."),
            Payslip),
        (new("lvcf", "Libro de ventas a consumidor final", "Libros de IVA",
            "Ventas diarias: del/al, ventas exentas, gravadas, exportaciones y total, con totales del mes."),
            () => Ledger("Libro de ventas a consumidor final", "Ventas",
            [
                new("Fecha", "Fecha", 22, "DateTime"), new("Del", "Del N.º", 25), new("Al", "Al N.º", 25),
                new("Exentas", "Exentas", 28, "Decimal", true), new("Gravadas", "Gravadas", 30, "Decimal", true),
                new("Exportaciones", "Exportación", 30, "Decimal", true), new("Total", "Total", 32, "Decimal", true)
            ], landscape: false)),
        (new("lvc", "Libro de ventas a contribuyentes", "Libros de IVA",
            "Ventas con CCF: fecha, número, NRC y nombre del cliente, exentas, gravadas, débito fiscal y total."),
            () => Ledger("Libro de ventas a contribuyentes", "VentasCcf",
            [
                new("Fecha", "Fecha", 20, "DateTime"), new("Numero", "N.º", 20), new("Nrc", "NRC", 20), new("Cliente", "Cliente", 60),
                new("Exentas", "Exentas", 25, "Decimal", true), new("Gravadas", "Gravadas", 27, "Decimal", true),
                new("DebitoFiscal", "Débito fiscal", 27, "Decimal", true), new("Total", "Total", 28, "Decimal", true)
            ], landscape: true)),
        (new("lc", "Libro de compras", "Libros de IVA",
            "Compras: fecha, número, NRC y proveedor, compras exentas, gravadas, crédito fiscal, percepción y total."),
            () => Ledger("Libro de compras", "Compras",
            [
                new("Fecha", "Fecha", 20, "DateTime"), new("Numero", "N.º", 20), new("Nrc", "NRC", 20), new("Proveedor", "Proveedor", 55),
                new("Exentas", "Exentas", 25, "Decimal", true), new("Gravadas", "Gravadas", 26, "Decimal", true),
                new("CreditoFiscal", "Crédito fiscal", 26, "Decimal", true), new("Percepcion", "Percepción", 20, "Decimal", true),
                new("Total", "Total", 26, "Decimal", true)
            ], landscape: true)),
        (new("balance", "Balance general", "Contabilidad",
            "Activo, pasivo y patrimonio agrupados por tipo y cuenta mayor, con totales y firmas."),
            () => Financial("Balance general", "Balance", "Tipo")),
        (new("resultados", "Estado de resultados", "Contabilidad",
            "Ingresos, costos y gastos por grupo, con utilidad del ejercicio y firmas."),
            () => Financial("Estado de resultados", "Resultados", "Grupo")),
        (new("diario", "Libro diario", "Contabilidad",
            "Partidas por número y fecha con su concepto, cuentas, debe y haber; cuadre por partida."), Journal),
        (new("mayor", "Libro mayor", "Contabilidad",
            "Movimientos por cuenta con saldo inicial, debe, haber y saldo acumulado."), GeneralLedger),
        (new("kardex", "Kardex de inventario", "Inventario",
            "Entradas, salidas y existencia por producto con costo unitario y total."), Kardex),
        (new("etiquetas", "Etiquetas de producto", "Inventario",
            "Etiquetas en 3 columnas con nombre, precio y código de barras (en coordinación con DRAVONIX Barcode)."), Labels)
    ];

    /// <summary>
    /// Projects the Info half of each entry, in catalog order, into a new list on every access, so
    /// callers cannot change the catalog through it.
    /// </summary>
    public static IReadOnlyList<ReportTemplateInfo> List => All.Select(t => t.Info).ToList();

    /// <summary>
    /// When no entry matches, FirstOrDefault yields the default tuple, whose Build is null, so the
    /// ?? throws ArgumentException instead of invoking null. With duplicate ids the first entry
    /// wins. The chosen delegate is invoked immediately, so every call builds a fresh document.
    /// </summary>
    public static ReportDocument Create(string id)
        => (All.FirstOrDefault(t => t.Info.Id == id).Build
            ?? throw new System.ArgumentException($"No existe la plantilla «{id}».", nameof(id)))();

    // ----- componentes comunes -----------------------------------------------

    private static readonly TextStyle Title = new() { FontSizePt = 14, Bold = true, Color = "#1F3864" };
    /// <summary>
    /// Small, Normal and Bold are single static instances that are handed to many controls across
    /// all templates.
    /// </summary>
    private static readonly TextStyle Small = new() { FontSizePt = 7.5, Color = "#404040" };
    private static readonly TextStyle Normal = new() { FontSizePt = 8.5 };
    private static readonly TextStyle Bold = new() { FontSizePt = 8.5, Bold = true };
    /// <summary>
    /// Style for the column titles that Columns creates: white bold text centred both ways on a
    /// filled background.
    /// </summary>
    private static readonly TextStyle Header = new()
    {
        FontSizePt = 8, Bold = true, Color = "#FFFFFF", Background = "#1F3864", Align = TextAlign.Center, VerticalAlign = VerticalAlign.Middle
    };

    /// <summary>
    /// Returns a new style on each call. It is right aligned with two decimals and a thousands
    /// separator. The bold variant used for totals is also half a point larger, 8.5 instead of 8.
    /// </summary>
    private static TextStyle Money(bool bold = false) => new()
    {
        FontSizePt = bold ? 8.5 : 8, Bold = bold, Align = TextAlign.Right, Number = new NumberFormat { Decimals = 2, ThousandsSeparator = true }
    };

    /// <summary>
    /// New date-only style on each call, used for DateTime columns. Texts that also need the time
    /// write their own format inside the placeholder, as in {Ticket.Fecha:dd/MM/yyyy HH:mm}.
    /// </summary>
    private static TextStyle DateStyle() => new() { FontSizePt = 8, Format = "dd/MM/yyyy" };

    /// <summary>
    /// Fields keep the order of the given pairs. Their types are the strings used throughout this
    /// class: "String", "DateTime", "Decimal" or "Int32".
    /// </summary>
    private static ReportDataSourceDef Source(string name, IEnumerable<(string Name, string Type)> fields)
        => new() { Name = name, Fields = fields.Select(f => new ReportFieldDef { Name = f.Name, Type = f.Type }).ToList() };

    /// <summary>
    /// Declares a string parameter with the given default value.
    /// </summary>
    private static ReportParameter Text(string name, string value) => new() { Name = name, Type = ParameterType.String, DefaultValue = value };

    /// <summary>
    /// Builds a new list on each call, so a builder can Add its own parameters (Mes, AlCorte)
    /// without affecting other documents. These names back the {?Empresa}, {?NitEmpresa},
    /// {?NrcEmpresa}, {?GiroEmpresa} and {?DireccionEmpresa} placeholders in header texts.
    /// </summary>
    private static List<ReportParameter> Company() =>
    [
        Text("Empresa", "MI EMPRESA, S.A. DE C.V."), Text("NitEmpresa", "0614-010101-101-1"),
        Text("NrcEmpresa", "123456-7"), Text("GiroEmpresa", "Venta de productos varios"),
        Text("DireccionEmpresa", "San Salvador, El Salvador")
    ];

    /// <summary>Encabezado institucional: empresa, NIT/NRC y título del documento.</summary>
    private static Band CompanyHeader(string title, double width, BandKind kind = BandKind.ReportHeader) => new()
    {
        Name = kind == BandKind.ReportHeader ? "EncabezadoReporte" : "EncabezadoPagina",
        Kind = kind,
        HeightMm = 24,
        Controls =
        [
            new TextControl { Name = "empresa", Text = "{?Empresa}", Width = width, Height = 6, Style = new TextStyle { FontSizePt = 12, Bold = true, Align = TextAlign.Center } },
            new TextControl { Name = "datos", Text = "NIT {?NitEmpresa} · NRC {?NrcEmpresa}", Y = 6, Width = width, Height = 4.5, Style = new TextStyle { FontSizePt = 8, Align = TextAlign.Center } },
            new TextControl { Name = "titulo", Text = title, Y = 12, Width = width, Height = 7, Style = new TextStyle { FontSizePt = 12, Bold = true, Align = TextAlign.Center, Color = "#1F3864" } },
            new LineControl { Name = "linea", Height = 0, Y = 21, Width = width, Color = "#1F3864", StrokeWidthMm = 0.4 }
        ]
    };

    /// <summary>
    /// Page footer 6 mm high. The print date takes the left 60 mm. The page counter starts at width
    /// - 50 and is 50 wide, so its right-aligned text ends exactly at the right edge of the body.
    /// </summary>
    private static Band PageFooter(double width) => new()
    {
        Name = "PiePagina",
        Kind = BandKind.PageFooter,
        HeightMm = 6,
        Controls =
        [
            new SpecialFieldControl { Name = "impreso", Field = SpecialField.PrintDate, Width = 60, Height = 4, Style = Small },
            new TextControl { Name = "pagina", Text = "Página {PageNumber} de {TotalPageCount}", X = width - 50, Width = 50, Height = 4,
                Style = new TextStyle { FontSizePt = 7.5, Color = "#404040", Align = TextAlign.Right } }
        ]
    };

    /// <summary>
    /// Reads the page width and margins at call time, and the result is written into the X and
    /// Width of controls. Builders therefore set orientation and margins before calling it; a page
    /// change made later would not move controls already placed.
    /// </summary>
    private static double Body(ReportDocument doc) => doc.Page.EffectiveWidthMm - doc.Page.Margins.Left - doc.Page.Margins.Right;

    /// <summary>Reparte el ancho útil, menos los últimos reserved mm, entre columnas proporcionales.</summary>
    private static void Columns(ReportDocument doc, string source, IReadOnlyList<Column> columns, Band titles, Band detail, Band? totals, double reserved = 0)
    {
        // reserved keeps the last millimetres free for a control added afterwards; GeneralLedger
        // passes 25 for its balance column.
        var body = Body(doc) - reserved;
        // Factor that turns weights into mm. For example, the Dte weights 12+70+22+18+24 sum to
        // 146, so with a 190 mm body the factor is about 1.30 and Descripcion gets about 91 mm.
        // With an empty list the loop adds nothing and only the totals line is added.
        var factor = body / columns.Sum(c => c.Width);
        double x = 0;
        foreach (var col in columns)
        {
            var w = col.Width * factor;
            // Titles fill the whole column cell. The "t", "f" and "s" name prefixes keep the
            // title, field and sum controls for the same field distinct.
            titles.Controls.Add(new TextControl { Name = "t" + col.Field, Text = col.Title, X = x, Width = w, Height = 6, Style = Header.Clone() });

            // Int32 columns count as numeric too, so they get the Money style and cannot grow,
            // like Decimal columns.
            var numeric = col.Type is "Decimal" or "Int32";
            // Detail fields are inset 0.5 mm on each side (X + 0.5, Width - 1) so neighbouring
            // values do not touch. Only non-numeric columns may grow to wrap long text.
            detail.Controls.Add(new FieldControl
            {
                Name = "f" + col.Field, Source = source + "." + col.Field, X = x + 0.5, Width = w - 1, Height = 5,
                Style = col.Type == "DateTime" ? DateStyle() : (numeric ? Money() : new TextStyle { FontSizePt = 8 }),
                CanGrow = !numeric
            });

            // A sum control sits exactly under its detail field, 1 mm below the band top so it
            // clears the separator line. Columns without Sum leave that cell empty.
            if (totals is not null && col.Sum)
                totals.Controls.Add(new FieldControl
                {
                    Name = "s" + col.Field, Source = source + "." + col.Field, Summary = RunningSummary.Sum, X = x + 0.5, Y = 1, Width = w - 1, Height = 5,
                    Style = Money(bold: true)
                });
            // Columns are placed edge to edge, so after the loop x equals body up to rounding.
            x += w;
        }

        // The separator is inserted first in the totals band. It spans body, which already
        // excludes the reserved width, so it stops where a reserved column begins.
        if (totals is not null)
            totals.Controls.Insert(0, new LineControl { Name = "lineaTotal", Height = 0, Width = body, StrokeWidthMm = 0.3 });
    }

    // ----- DTE: factura, CCF y nota ------------------------------------------

    private static ReportDocument Dte(string title, string source, bool includeIva, bool related = false)
    {
        // No Page is assigned, so DTE documents keep the ReportDocument default page and portrait
        // width.
        var d = new ReportDocument { Name = title, Parameters = Company(), MainDataSource = source };
        // One field list serves all three DTE variants. ClienteNrc and DocumentoRelacionado are
        // always declared, but they are printed only when includeIva or related is set.
        d.DataSources.Add(Source(source,
        [
            ("CodigoGeneracion", "String"), ("NumeroControl", "String"), ("SelloRecepcion", "String"), ("FechaEmision", "DateTime"),
            ("ClienteNombre", "String"), ("ClienteDocumento", "String"), ("ClienteNrc", "String"), ("ClienteDireccion", "String"),
            ("Cantidad", "Decimal"), ("Descripcion", "String"), ("PrecioUnitario", "Decimal"), ("Descuento", "Decimal"),
            ("VentaGravada", "Decimal"), ("Iva", "Decimal"), ("Total", "Decimal"), ("UrlConsulta", "String"), ("DocumentoRelacionado", "String")
        ]));

        var body = Body(d);

        // In the interpolated texts below, "{{{source}.Field}}" emits a literal brace, the source name
        // and another literal brace. For source "Ccf" it yields "{Ccf.CodigoGeneracion}" for the
        // report engine to fill. The two boxes are each body/2 - 2 wide with a 4 mm gap between
        // them. The identification text ends at body - 30, which leaves 4 mm before the 24 mm QR
        // at body - 26. The receptor text starts at 41, below the boxes that end at 39, and grows
        // inside the 52 mm band.
        var header = new Band
        {
            Name = "EncabezadoReporte", Kind = BandKind.ReportHeader, HeightMm = 52,
            Controls =
            [
                new TextControl { Name = "documento", Text = "DOCUMENTO TRIBUTARIO ELECTRÓNICO", Width = body, Height = 5,
                    Style = new TextStyle { FontSizePt = 9, Bold = true, Align = TextAlign.Center } },
                new TextControl { Name = "tipo", Text = title.ToUpperInvariant(), Y = 5, Width = body, Height = 6,
                    Style = new TextStyle { FontSizePt = 12, Bold = true, Align = TextAlign.Center, Color = "#1F3864" } },
                new BoxControl { Name = "marcoEmisor", Y = 13, Width = body / 2 - 2, Height = 26, BorderColor = "#8EA9DB", CornerRadiusMm = 1.5 },
                new TextControl
                {
                    Name = "emisor", X = 2, Y = 14, Width = body / 2 - 6, Height = 24, TextFormat = TextFormat.Html,
                    Text = "<b>EMISOR</b><br/>{?Empresa}<br/>NIT {?NitEmpresa} · NRC {?NrcEmpresa}<br/>{?GiroEmpresa}<br/>{?DireccionEmpresa}",
                    Style = Normal
                },
                new BoxControl { Name = "marcoDte", X = body / 2 + 2, Y = 13, Width = body / 2 - 2, Height = 26, BorderColor = "#8EA9DB", CornerRadiusMm = 1.5 },
                new TextControl
                {
                    Name = "identificacion", X = body / 2 + 4, Y = 14, Width = body / 2 - 34, Height = 24, TextFormat = TextFormat.Html,
                    Text = $"<b>Código de generación:</b> {{{source}.CodigoGeneracion}}<br/><b>Número de control:</b> {{{source}.NumeroControl}}" +
                           $"<br/><b>Sello de recepción:</b> {{{source}.SelloRecepcion}}<br/><b>Fecha de emisión:</b> {{{source}.FechaEmision:dd/MM/yyyy HH:mm}}",
                    Style = new TextStyle { FontSizePt = 7.5 }
                },
                new BarcodeControl { Name = "qr", Symbology = BarcodeSymbology.QrCode, ValueExpression = "{" + source + ".UrlConsulta}", ShowText = false,
                    X = body - 26, Y = 14, Width = 24, Height = 24 },
                new TextControl { Name = "receptor", Y = 41, Width = body, Height = 10, CanGrow = true, TextFormat = TextFormat.Html,
                    Text = $"<b>RECEPTOR:</b> {{{source}.ClienteNombre}} · <b>Documento:</b> {{{source}.ClienteDocumento}}" +
                           (includeIva ? " · <b>NRC:</b> {" + source + ".ClienteNrc}" : "") + $"<br/><b>Dirección:</b> {{{source}.ClienteDireccion}}" +
                           (related ? $"<br/><b>Documento relacionado:</b> {{{source}.DocumentoRelacionado}}" : ""),
                    Style = Normal }
            ]
        };

        // Column titles are a page header, so they repeat on every page, while the DTE header
        // above is a report header and prints once.
        var columnTitles = new Band { Name = "TitulosColumnas", Kind = BandKind.PageHeader, HeightMm = 7 };
        var detail = new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 5.5 };
        // Passing null for totals means no per-column sums; the totals come from the footer
        // controls built below.
        Columns(d, source,
        [
            new("Cantidad", "Cant.", 12, "Decimal"),
            new("Descripcion", "Descripción", 70),
            new("PrecioUnitario", "Precio unitario", 22, "Decimal"),
            new("Descuento", "Descuento", 18, "Decimal"),
            new("VentaGravada", "Ventas gravadas", 24, "Decimal")
        ], columnTitles, detail, null);

        // totales alineados a la derecha
        var footer = new Band { Name = "Totales", Kind = BandKind.ReportFooter, HeightMm = includeIva ? 32 : 26, PrintAtBottomOfPage = true };
        // Separator at the top of the totals block, across the full body width.
        footer.Controls.Add(new LineControl { Name = "linea", Height = 0, Width = body, StrokeWidthMm = 0.3 });
        // In this interpolated string "{{" and "}}" are literal braces, so for source "Ccf" the
        // text becomes "Son: {NumeroALetras(Sum({Ccf.Total}))}". Width body - 70 stops 2 mm before
        // the labels at body - 68, and CanGrow lets long amounts in words wrap.
        footer.Controls.Add(new TextControl { Name = "letras", Text = $"Son: {{NumeroALetras(Sum({{{source}.Total}}))}}", Y = 2, Width = body - 70, Height = 10,
            CanGrow = true, Style = new TextStyle { FontSizePt = 8, Italic = true } });
        // Each 38 mm right-aligned label ends at body - 30, where its 30 mm value starts; the
        // value then reaches the right edge.
        footer.Controls.Add(new TextControl { Name = "lSuma", Text = "Sumas:", X = body - 68, Y = 2, Width = 38, Height = 5, Style = new TextStyle { FontSizePt = 8.5, Align = TextAlign.Right } });
        // "Sumas" adds VentaGravada over the whole report, while the TOTAL row below adds the
        // Total field.
        footer.Controls.Add(new FieldControl { Name = "suma", Source = source + ".VentaGravada", Summary = RunningSummary.Sum, X = body - 30, Y = 2, Width = 30, Height = 5, Style = Money() });
        // rowY is the Y of the next total row. It starts 5.5 mm below the first row, which is at Y
        // 2.
        double rowY = 7.5;
        if (includeIva)
        {
            // The IVA row exists only for CCF and notes, and it pushes TOTAL down by 5.5 mm, which
            // is why the band is 32 mm instead of 26. Without IVA, TOTAL is at 7.5 and the note at
            // 15.5. With IVA, IVA is at 7.5, TOTAL at 13, and the note at 21, ending at 25.
            footer.Controls.Add(new TextControl { Name = "lIva", Text = "13 % IVA:", X = body - 68, Y = rowY, Width = 38, Height = 5, Style = new TextStyle { FontSizePt = 8.5, Align = TextAlign.Right } });
            footer.Controls.Add(new FieldControl { Name = "iva", Source = source + ".Iva", Summary = RunningSummary.Sum, X = body - 30, Y = rowY, Width = 30, Height = 5, Style = Money() });
            rowY += 5.5;
        }
        // The TOTAL row is 6 mm tall at 9.5 pt bold. Unlike Money, its value uses a "$" currency
        // symbol and sets no thousands separator.
        footer.Controls.Add(new TextControl { Name = "lTotal", Text = "TOTAL A PAGAR:", X = body - 68, Y = rowY, Width = 38, Height = 6, Style = new TextStyle { FontSizePt = 9.5, Bold = true, Align = TextAlign.Right } });
        footer.Controls.Add(new FieldControl { Name = "total", Source = source + ".Total", Summary = RunningSummary.Sum, X = body - 30, Y = rowY, Width = 30, Height = 6,
            Style = new TextStyle { FontSizePt = 9.5, Bold = true, Align = TextAlign.Right, Number = new NumberFormat { Decimals = 2, CurrencySymbol = "$" } } });
        // The note sits 8 mm below the TOTAL row, in the remaining space of the band.
        footer.Controls.Add(new TextControl { Name = "nota", Text = "Consulte la validez de este documento en el portal del Ministerio de Hacienda con el código QR.",
            Y = rowY + 8, Width = body, Height = 4, Style = Small });

        // Band order: report header once, column titles repeated on each page, one detail row per
        // record, totals pinned to the bottom of the page, then the page footer.
        d.Bands = [header, columnTitles, detail, footer, PageFooter(body)];
        // The returned document holds only definitions; the {source.Field} and {?Param}
        // placeholders are filled later by the report engine.
        return d;
    }

    // ----- Ticket de 80 mm ----------------------------------------------------

    private static ReportDocument Ticket()
    {
        // Ticket80 paper comes from PageSettings. The 3 mm margins are set on the next line,
        // before Body reads them.
        var d = new ReportDocument { Name = "Ticket de venta", Page = PageSettings.For(PaperKind.Ticket80), Parameters = Company(), MainDataSource = "Ticket" };
        d.Page.Margins = new PageMargins(3, 3, 3, 3);
        d.DataSources.Add(Source("Ticket",
        [
            ("Numero", "String"), ("Fecha", "DateTime"), ("Cantidad", "Decimal"), ("Descripcion", "String"),
            ("Importe", "Decimal"), ("Total", "Decimal"), ("UrlConsulta", "String")
        ]));
        var body = Body(d);
        // One shared centred 8 pt style for the header data lines and the closing thank-you line.
        var small = new TextStyle { FontSizePt = 8, Align = TextAlign.Center };

        // Company lines may grow, but numero and l1 stay at the fixed Y positions 15 and 21 in the
        // 24 mm band.
        var header = new Band
        {
            Name = "Encabezado", Kind = BandKind.ReportHeader, HeightMm = 24,
            Controls =
            [
                new TextControl { Name = "empresa", Text = "{?Empresa}", Width = body, Height = 5, CanGrow = true, Style = new TextStyle { FontSizePt = 10, Bold = true, Align = TextAlign.Center } },
                new TextControl { Name = "datos", Text = "NIT {?NitEmpresa} · NRC {?NrcEmpresa}\n{?DireccionEmpresa}", Y = 6, Width = body, Height = 8, CanGrow = true, Style = small },
                new TextControl { Name = "numero", Text = "Ticket {Ticket.Numero} · {Ticket.Fecha:dd/MM/yyyy HH:mm}", Y = 15, Width = body, Height = 4, Style = small },
                new LineControl { Name = "l1", Height = 0, Y = 21, Width = body, StrokeWidthMm = 0.2 }
            ]
        };
        // Each row has three parts: quantity from 0 to 8, description from 9 to body - 18, and the
        // amount in the last 18 mm. The "0.##" format drops trailing zeros, so 2.50 prints as 2.5
        // and 3.00 as 3.
        var detail = new Band
        {
            Name = "Detalle", Kind = BandKind.Detail, HeightMm = 4.5,
            Controls =
            [
                new FieldControl { Name = "cant", Source = "Ticket.Cantidad", Width = 8, Height = 4, Style = new TextStyle { FontSizePt = 7.5, Format = "0.##" } },
                new FieldControl { Name = "desc", Source = "Ticket.Descripcion", X = 9, Width = body - 27, Height = 4, CanGrow = true, Style = new TextStyle { FontSizePt = 7.5 } },
                new FieldControl { Name = "imp", Source = "Ticket.Importe", X = body - 18, Width = 18, Height = 4, Style = Money() }
            ]
        };
        // TOTAL sums Importe over all detail rows rather than reading the Total field. The QR is
        // centred at X (body - 24) / 2, and the thank-you line at Y 36 sits below the QR, which
        // ends at 34.
        var footer = new Band
        {
            Name = "Total", Kind = BandKind.ReportFooter, HeightMm = 42,
            Controls =
            [
                new LineControl { Name = "l2", Height = 0, Width = body, StrokeWidthMm = 0.2 },
                new TextControl { Name = "lTotal", Text = "TOTAL", Y = 1.5, Width = body - 25, Height = 6, Style = new TextStyle { FontSizePt = 11, Bold = true } },
                new FieldControl { Name = "total", Source = "Ticket.Importe", Summary = RunningSummary.Sum, X = body - 25, Y = 1.5, Width = 25, Height = 6,
                    Style = new TextStyle { FontSizePt = 11, Bold = true, Align = TextAlign.Right, Number = new NumberFormat { Decimals = 2, CurrencySymbol = "$" } } },
                new BarcodeControl { Name = "qr", Symbology = BarcodeSymbology.QrCode, ValueExpression = "{Ticket.UrlConsulta}", ShowText = false, X = (body - 24) / 2, Y = 10, Width = 24, Height = 24 },
                new TextControl { Name = "gracias", Text = "¡Gracias por su compra!", Y = 36, Width = body, Height = 4, Style = small }
            ]
        };
        // Only three bands: there is no page header or page footer.
        d.Bands = [header, detail, footer];
        return d;
    }

    // ----- Boleta de pago de planilla ----------------------------------------

    private static ReportDocument Payslip()
    {
        // HalfLetter paper is turned to landscape on the next line, before Body is read.
        var d = new ReportDocument { Name = "Boleta de pago", Page = PageSettings.For(PaperKind.HalfLetter), Parameters = Company(), MainDataSource = "Planilla" };
        d.Page.Orientation = PageOrientation.Landscape;
        // Every amount shown on the slip is its own field, including Liquido; the slip does not
        // add up the table rows.
        d.DataSources.Add(Source("Planilla",
        [
            ("Periodo", "String"), ("Empleado", "String"), ("Dui", "String"), ("Cargo", "String"), ("Salario", "Decimal"), ("HorasExtra", "Decimal"),
            ("Otros", "Decimal"), ("Isss", "Decimal"), ("Afp", "Decimal"), ("Renta", "Decimal"), ("OtrosDescuentos", "Decimal"), ("Liquido", "Decimal")
        ]));
        // Width of the landscape half-letter body, measured after orientation was set.
        var body = Body(d);
        // Width of each of the two side-by-side tables. Two tables of body/2 - 3 plus the 6 mm gap
        // at left + 6 add up exactly to body; for example, body 200 gives 97 mm tables at X 0 and
        // X 103. Each table splits into a label column of left - 30 and a 30 mm amount column.
        var left = body / 2 - 3;

        // Una boleta por página: la banda Detalle tiene el alto de una boleta y
        // salto de página después de cada fila.
        var payslip = new Band
        {
            Name = "Boleta", Kind = BandKind.Detail, HeightMm = 100, NewPageAfter = true,
            Controls =
            [
                new TextControl { Name = "empresa", Text = "{?Empresa}", Width = body, Height = 6, Style = new TextStyle { FontSizePt = 11, Bold = true, Align = TextAlign.Center } },
                new TextControl { Name = "titulo", Text = "BOLETA DE PAGO · {Planilla.Periodo}", Y = 6, Width = body, Height = 6,
                    Style = new TextStyle { FontSizePt = 10, Bold = true, Align = TextAlign.Center, Color = "#1F3864" } },
                new TextControl { Name = "empleado", Y = 14, Width = body, Height = 5, TextFormat = TextFormat.Html,
                    Text = "<b>Empleado:</b> {Planilla.Empleado} · <b>DUI:</b> {FormatoDUI({Planilla.Dui})} · <b>Cargo:</b> {Planilla.Cargo}",
                    Style = Normal },
                new TableControl
                {
                    Name = "ingresos", X = 0, Y = 22, Width = left, Height = 30, ColumnWidths = [left - 30, 30], Style = new TextStyle { FontSizePt = 8.5 },
                    Rows =
                    [
                        new() { Cells = ["Ingresos", ">Monto"] },
                        new() { Cells = ["Salario", ">{Planilla.Salario:N2}"] },
                        new() { Cells = ["Horas extra", ">{Planilla.HorasExtra:N2}"] },
                        new() { Cells = ["Otros ingresos", ">{Planilla.Otros:N2}"] }
                    ]
                },
                new TableControl
                {
                    Name = "descuentos", X = left + 6, Y = 22, Width = left, Height = 36, ColumnWidths = [left - 30, 30], Style = new TextStyle { FontSizePt = 8.5 },
                    Rows =
                    [
                        new() { Cells = ["Descuentos", ">Monto"] },
                        new() { Cells = ["ISSS", ">{Planilla.Isss:N2}"] },
                        new() { Cells = ["AFP", ">{Planilla.Afp:N2}"] },
                        new() { Cells = ["Renta", ">{Planilla.Renta:N2}"] },
                        new() { Cells = ["Otros descuentos", ">{Planilla.OtrosDescuentos:N2}"] }
                    ]
                },
                new TextControl { Name = "liquido", Text = "LÍQUIDO A RECIBIR: ${Planilla.Liquido:N2}", Y = 62, Width = body, Height = 7,
                    Style = new TextStyle { FontSizePt = 11, Bold = true, Align = TextAlign.Right, Color = "#1F3864" } },
                new TextControl { Name = "letras", Text = "Son: {NumeroALetras({Planilla.Liquido})}", Y = 70, Width = body, Height = 5, CanGrow = true,
                    Style = new TextStyle { FontSizePt = 8, Italic = true } },
                new PdfSignatureControl { Name = "firma", FieldName = "FirmaEmpleado", Caption = "Recibí conforme", X = body - 70, Y = 80, Width = 70, Height = 16 }
            ]
        };
        // Only the detail band exists, with no header, footer or totals. In the liquido text the
        // "$" before the placeholder is a plain character of a non-interpolated string, so it
        // prints as is.
        d.Bands = [payslip];
        return d;
    }

    // ----- Libros de IVA (ventas y compras) -----------------------------------

    private static ReportDocument Ledger(string title, string source, IReadOnlyList<Column> columns, bool landscape)
    {
        var d = new ReportDocument { Name = title, Parameters = Company(), MainDataSource = source };
        // Mes is added to the list from Company and appears in the page header title through
        // {?Mes}.
        d.Parameters.Add(Text("Mes", "Noviembre 2026"));
        // Orientation is set before Body, so the landscape ledgers lay out their columns over the
        // wider body.
        if (landscape) d.Page.Orientation = PageOrientation.Landscape;
        // The data source fields come from the same column list, so each column has a matching
        // field of the same type.
        d.DataSources.Add(Source(source, columns.Select(c => (c.Field, c.Type))));
        var body = Body(d);

        // Used as a page header, named EncabezadoPagina by CompanyHeader, so the company block and
        // the title with the month repeat on every page.
        var header = CompanyHeader(title + " · {?Mes}", body, BandKind.PageHeader);
        var titles = new Band { Name = "TitulosColumnas", Kind = BandKind.PageHeader, HeightMm = 7 };
        var detail = new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 5 };
        // Columns adds the separator line and the sum controls for each Sum column to this band.
        var monthTotals = new Band { Name = "Totales", Kind = BandKind.ReportFooter, HeightMm = 30 };
        Columns(d, source, columns, titles, detail, monthTotals);
        // The label takes the left 50 mm, over the leading date and number columns, which carry no
        // Sum in any catalog ledger.
        monthTotals.Controls.Add(new TextControl { Name = "lTotales", Text = "TOTALES DEL MES", Y = 1, Width = 50, Height = 5, Style = Bold });
        // Accountant signature box, right aligned at body - 70 and placed below the sums at Y 12.
        monthTotals.Controls.Add(new PdfSignatureControl { Name = "firma", FieldName = "FirmaContador", Caption = "Contador", X = body - 70, Y = 12, Width = 70, Height = 16 });

        // Band order: repeated company header, repeated column titles, rows, month totals once at
        // the end, then the page footer.
        d.Bands = [header, titles, detail, monthTotals, PageFooter(body)];
        return d;
    }

    // ----- Balance general y estado de resultados ----------------------------

    private static ReportDocument Financial(string title, string source, string groupField)
    {
        var d = new ReportDocument { Name = title, Parameters = Company(), MainDataSource = source };
        // AlCorte is appended to the title after a space and shown through {?AlCorte}.
        d.Parameters.Add(Text("AlCorte", "al 31 de diciembre de 2026"));
        // groupField becomes the first field; the catalog passes "Tipo" for the balance sheet and
        // "Grupo" for the income statement.
        d.DataSources.Add(Source(source, [(groupField, "String"), ("Cuenta", "String"), ("Nombre", "String"), ("Saldo", "Decimal")]));
        var body = Body(d);

        // Uses CompanyHeader's default ReportHeader kind, so the header prints once at the start,
        // unlike the ledgers.
        var header = CompanyHeader(title + " {?AlCorte}", body);
        // Starts a group whenever groupField changes and prints that value as the group title.
        var group = new Band
        {
            Name = "Grupo", Kind = BandKind.GroupHeader, GroupLevel = 1, GroupBy = source + "." + groupField, HeightMm = 7,
            Controls = [new FieldControl { Name = "grupo", Source = source + "." + groupField, Y = 1, Width = body, Height = 5.5, Style = new TextStyle { FontSizePt = 10, Bold = true, Color = "#1F3864" } }]
        };
        // Account code at X 4 width 25, name from 30 to body - 40, and balance in the last 35 mm
        // at body - 35, leaving 5 mm between name and balance.
        var detail = new Band
        {
            Name = "Detalle", Kind = BandKind.Detail, HeightMm = 5,
            Controls =
            [
                new FieldControl { Name = "cuenta", Source = source + ".Cuenta", X = 4, Width = 25, Height = 4.5, Style = new TextStyle { FontSizePt = 8 } },
                new FieldControl { Name = "nombre", Source = source + ".Nombre", X = 30, Width = body - 70, Height = 4.5, Style = new TextStyle { FontSizePt = 8 } },
                new FieldControl { Name = "saldo", Source = source + ".Saldo", X = body - 35, Width = 35, Height = 4.5, Style = Money() }
            ]
        };
        // The short rule and the sum line up with the saldo column. The label prints {GroupName}
        // next to the word Total, in the name column.
        var groupFooter = new Band
        {
            Name = "PieGrupo", Kind = BandKind.GroupFooter, GroupLevel = 1, HeightMm = 8,
            Controls =
            [
                new LineControl { Name = "l", Height = 0, X = body - 35, Width = 35, StrokeWidthMm = 0.25 },
                new TextControl { Name = "lTotal", Text = "Total {GroupName}", X = 30, Y = 1, Width = body - 70, Height = 5, Style = Bold },
                new FieldControl { Name = "total", Source = source + ".Saldo", Summary = RunningSummary.Sum, X = body - 35, Y = 1, Width = 35, Height = 5, Style = Money(bold: true) }
            ]
        };
        // Three boxes at X 0, body/3 and 2·body/3, each body/3 - 4 wide, so there are 4 mm between
        // them.
        var signatures = new Band
        {
            Name = "Firmas", Kind = BandKind.ReportFooter, HeightMm = 30,
            Controls =
            [
                new PdfSignatureControl { Name = "representante", FieldName = "FirmaRepresentante", Caption = "Representante legal", Y = 10, Width = body / 3 - 4, Height = 16 },
                new PdfSignatureControl { Name = "contador", FieldName = "FirmaContador", Caption = "Contador", X = body / 3, Y = 10, Width = body / 3 - 4, Height = 16 },
                new PdfSignatureControl { Name = "auditor", FieldName = "FirmaAuditor", Caption = "Auditor externo", X = 2 * body / 3, Y = 10, Width = body / 3 - 4, Height = 16 }
            ]
        };

        // Signatures form the report footer, after the last group and before the page footer.
        d.Bands = [header, group, detail, groupFooter, signatures, PageFooter(body)];
        return d;
    }

    // ----- Libro diario --------------------------------------------------------

    private static ReportDocument Journal()
    {
        // No orientation change: the journal uses the default page.
        var d = new ReportDocument { Name = "Libro diario", Parameters = Company(), MainDataSource = "Diario" };
        d.DataSources.Add(Source("Diario",
        [
            ("Partida", "Int32"), ("Fecha", "DateTime"), ("Concepto", "String"), ("Cuenta", "String"), ("NombreCuenta", "String"),
            ("Debe", "Decimal"), ("Haber", "Decimal")
        ]));
        var body = Body(d);

        var titles = new Band { Name = "TitulosColumnas", Kind = BandKind.PageHeader, HeightMm = 7 };
        var detail = new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 5 };
        // The group footer is passed to Columns as its totals band, so each partida gets Debe and
        // Haber sums beneath its lines to check that they match.
        var partidaFooter = new Band { Name = "CuadrePartida", Kind = BandKind.GroupFooter, GroupLevel = 1, HeightMm = 7 };
        // The weights 25+80+30+30 = 165 are scaled over the whole body.
        Columns(d, "Diario",
        [
            new("Cuenta", "Cuenta", 25), new("NombreCuenta", "Nombre de la cuenta", 80), new("Debe", "Debe", 30, "Decimal", true), new("Haber", "Haber", 30, "Decimal", true)
        ], titles, detail, partidaFooter);

        // Built after Columns; the order does not matter because both read the same body value.
        var header = CompanyHeader("Libro diario", body, BandKind.PageHeader);
        // Groups rows by partida number. KeepGroupTogether asks that a partida's header, lines and
        // sums be kept together, and the header text takes Fecha and Concepto from the data row.
        var partida = new Band
        {
            Name = "Partida", Kind = BandKind.GroupHeader, GroupLevel = 1, GroupBy = "Diario.Partida", HeightMm = 7, KeepGroupTogether = true,
            Controls = [new TextControl { Name = "partida", Y = 1, Width = body, Height = 5, CanGrow = true, TextFormat = TextFormat.Html,
                Text = "<b>Partida {Diario.Partida}</b> · {Diario.Fecha:dd/MM/yyyy} · {Diario.Concepto}", Style = Normal }]
        };

        // Band order: page header, column titles, partida header, lines, partida sums, page
        // footer.
        d.Bands = [header, titles, partida, detail, partidaFooter, PageFooter(body)];
        return d;
    }

    // ----- Libro mayor ----------------------------------------------------------

    private static ReportDocument GeneralLedger()
    {
        var d = new ReportDocument { Name = "Libro mayor", Parameters = Company(), MainDataSource = "Mayor" };
        d.DataSources.Add(Source("Mayor",
        [
            ("Cuenta", "String"), ("NombreCuenta", "String"), ("SaldoInicial", "Decimal"), ("Fecha", "DateTime"),
            ("Partida", "Int32"), ("Concepto", "String"), ("Debe", "Decimal"), ("Haber", "Decimal")
        ]));
        // Movimiento accumulates Debe - Haber and resets when the level-1 group changes. That
        // level is Mayor.Cuenta, so each account's balance builds on its own SaldoInicial.
        d.RunningTotals.Add(new RunningTotalDef { Name = "Movimiento", Field = "{Mayor.Debe} - {Mayor.Haber}", Summary = RunningSummary.Sum, Reset = RunningReset.OnChangeOfGroup, ResetGroupLevel = 1 });
        var body = Body(d);

        var titles = new Band { Name = "TitulosColumnas", Kind = BandKind.PageHeader, HeightMm = 7 };
        var detail = new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 5 };
        var accountFooter = new Band { Name = "PieCuenta", Kind = BandKind.GroupFooter, GroupLevel = 1, HeightMm = 8 };
        // reserved 25 keeps the final 25 mm free for the saldo control added next; the weights
        // 20+15+70+25+25 = 155 are scaled over body - 25.
        Columns(d, "Mayor",
        [
            new("Fecha", "Fecha", 20, "DateTime"), new("Partida", "Partida", 15, "Int32"), new("Concepto", "Concepto", 70), new("Debe", "Debe", 25, "Decimal", true), new("Haber", "Haber", 25, "Decimal", true)
        ], titles, detail, accountFooter, reserved: 25);
        // Balance = SaldoInicial + Movimiento, formatted N2 inside the expression. For example,
        // SaldoInicial 500.00 with Movimiento at 60.00 prints 560.00. This control is not in the
        // account footer, which sums only Debe and Haber.
        detail.Controls.Add(new TextControl { Name = "saldo", Text = "{({Mayor.SaldoInicial} + {#Movimiento}):N2}", X = body - 25, Width = 25, Height = 4.5, Style = Money() });

        var header = CompanyHeader("Libro mayor", body, BandKind.PageHeader);
        // One group per Mayor.Cuenta. Its header shows the code, name and opening balance before
        // the movements.
        var account = new Band
        {
            Name = "Cuenta", Kind = BandKind.GroupHeader, GroupLevel = 1, GroupBy = "Mayor.Cuenta", HeightMm = 7,
            Controls = [new TextControl { Name = "cuenta", Y = 1, Width = body, Height = 5, TextFormat = TextFormat.Html,
                Text = "<b>{Mayor.Cuenta} · {Mayor.NombreCuenta}</b> · Saldo inicial: {Mayor.SaldoInicial:N2}", Style = Normal }]
        };

        d.Bands = [header, titles, account, detail, accountFooter, PageFooter(body)];
        return d;
    }

    // ----- Kardex ---------------------------------------------------------------

    private static ReportDocument Kardex()
    {
        var d = new ReportDocument { Name = "Kardex de inventario", Parameters = Company(), MainDataSource = "Kardex" };
        // Landscape is set before Body, for the seven kardex columns.
        d.Page.Orientation = PageOrientation.Landscape;
        d.DataSources.Add(Source("Kardex",
        [
            ("Producto", "String"), ("Fecha", "DateTime"), ("Documento", "String"), ("Entrada", "Decimal"), ("Salida", "Decimal"),
            ("Existencia", "Decimal"), ("CostoUnitario", "Decimal"), ("CostoTotal", "Decimal")
        ]));
        var body = Body(d);

        var titles = new Band { Name = "TitulosColumnas", Kind = BandKind.PageHeader, HeightMm = 7 };
        var detail = new Band { Name = "Detalle", Kind = BandKind.Detail, HeightMm = 5 };
        // The product footer gets sums only for Entrada and Salida; Existencia and the cost
        // columns carry no Sum.
        var productFooter = new Band { Name = "PieProducto", Kind = BandKind.GroupFooter, GroupLevel = 1, HeightMm = 8 };
        // The weights 20+35+22+22+22+22+25 = 168 are scaled over the landscape body.
        Columns(d, "Kardex",
        [
            new("Fecha", "Fecha", 20, "DateTime"), new("Documento", "Documento", 35), new("Entrada", "Entradas", 22, "Decimal", true),
            new("Salida", "Salidas", 22, "Decimal", true), new("Existencia", "Existencia", 22, "Decimal"), new("CostoUnitario", "Costo unit.", 22, "Decimal"),
            new("CostoTotal", "Costo total", 25, "Decimal")
        ], titles, detail, productFooter);

        var header = CompanyHeader("Kardex de inventario", body, BandKind.PageHeader);
        // One group per Kardex.Producto, titled with the product name.
        var product = new Band
        {
            Name = "Producto", Kind = BandKind.GroupHeader, GroupLevel = 1, GroupBy = "Kardex.Producto", HeightMm = 7,
            Controls = [new FieldControl { Name = "producto", Source = "Kardex.Producto", Y = 1, Width = body, Height = 5, Style = new TextStyle { FontSizePt = 9.5, Bold = true, Color = "#1F3864" } }]
        };

        // Band order matches the journal and ledger: page header, titles, group header, rows,
        // group sums, page footer.
        d.Bands = [header, titles, product, detail, productFooter, PageFooter(body)];
        return d;
    }

    // ----- Etiquetas de producto ------------------------------------------------

    private static ReportDocument Labels()
    {
        // No Company parameters are added, and no text here uses {?…} placeholders; there is no
        // header or footer.
        var d = new ReportDocument { Name = "Etiquetas de producto", MainDataSource = "Producto" };
        // Margins are set before Body reads them.
        d.Page.Margins = new PageMargins(6, 10, 6, 10);
        d.DataSources.Add(Source("Producto", [("Codigo", "String"), ("Nombre", "String"), ("Precio", "Decimal")]));
        // Width of one label. Three columns with ColumnGapMm 4 have two gaps, so 8 mm come off
        // before dividing by 3; for example, a 196 mm body gives 62.67 mm per label.
        var body = (Body(d) - 8) / 3;

        // Detalle con 3 columnas.
        d.Bands =
        [
            new()
            {
                // Columns = 3 spreads consecutive detail rows across three columns. The 31 mm box
                // in a 33 mm band leaves 2 mm between rows of labels. The name keeps CanGrow
                // false, so its 8 mm height stays fixed and the price and barcode never shift. The
                // barcode is inset 3 mm on each side.
                Name = "Etiqueta", Kind = BandKind.Detail, HeightMm = 33, Columns = 3, ColumnGapMm = 4,
                Controls =
                [
                    new BoxControl { Name = "marco", Width = body, Height = 31, BorderColor = "#BFBFBF", CornerRadiusMm = 2 },
                    new FieldControl { Name = "nombre", Source = "Producto.Nombre", X = 2, Y = 1.5, Width = body - 4, Height = 8, CanGrow = false,
                        Style = new TextStyle { FontSizePt = 8.5, Bold = true, Align = TextAlign.Center } },
                    new FieldControl { Name = "precio", Source = "Producto.Precio", X = 2, Y = 9.5, Width = body - 4, Height = 6,
                        Style = new TextStyle { FontSizePt = 12, Bold = true, Align = TextAlign.Center, Number = new NumberFormat { Decimals = 2, CurrencySymbol = "$" } } },
                    new BarcodeControl { Name = "codigo", Symbology = BarcodeSymbology.Code128, ValueExpression = "{Producto.Codigo}", X = 3, Y = 16.5, Width = body - 6, Height = 13 }
                ]
            }
        ];
        // The label document has a single detail band and a data source with three fields.
        return d;
    }
}
