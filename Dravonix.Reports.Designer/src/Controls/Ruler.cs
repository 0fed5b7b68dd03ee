/*
 * Draws a ruler along one edge of the designer. It shows tick marks at a spacing set by the chosen
 * unit, an optional translucent band for a selected range and triangular markers for guides. On
 * the horizontal ruler, pointer input adds, drags or removes guides through the
 * MainWindowViewModel found in DataContext. A drag always runs press, then moves, then release:
 * the press stores the guide index in _dragging and captures the pointer, each move calls
 * MoveGuide, and the release clears the index and calls CommitGuides once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;      // ToolTip
using Avalonia.Input;         // Cursor, StandardCursorType, PointerPressed/Moved/Released
using Avalonia.Layout;        // Orientation
using Avalonia.Media;
using Dravonix.Reports.Core;
using Dravonix.Reports.Designer.Localization;
using Dravonix.Reports.Designer.ViewModels;

namespace Dravonix.Reports.Designer.Controls;

/// <summary>Regla de milímetros con marcas en la unidad elegida; se traza en el propio Avalonia.</summary>
public sealed class Ruler : Control
{
    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<Ruler, Orientation>(nameof(Orientation), Orientation.Horizontal);
    public static readonly StyledProperty<double> PxPerMmProperty =
        AvaloniaProperty.Register<Ruler, double>(nameof(PxPerMm), 3.0);
    public static readonly StyledProperty<MeasureUnit> UnitProperty =
        AvaloniaProperty.Register<Ruler, MeasureUnit>(nameof(Unit), MeasureUnit.Millimeter);
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<Ruler, IBrush?>(nameof(Background), Brushes.WhiteSmoke);
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<Ruler, IBrush?>(nameof(Foreground), Brushes.DimGray);
    public static readonly StyledProperty<IBrush?> MarkBrushProperty =
        AvaloniaProperty.Register<Ruler, IBrush?>(nameof(MarkBrush), Brushes.Orange);
    /// <summary>
    /// The default of -1 turns the range band off, because Render draws it only when the start is
    /// zero or more.
    /// </summary>
    public static readonly StyledProperty<double> MarkStartMmProperty =
        AvaloniaProperty.Register<Ruler, double>(nameof(MarkStartMm), -1);
    /// <summary>
    /// A length of zero also hides the band, since Render needs a positive length.
    /// </summary>
    public static readonly StyledProperty<double> MarkLengthMmProperty =
        AvaloniaProperty.Register<Ruler, double>(nameof(MarkLengthMm), 0);

    /// <summary>Guías del diseñador (posiciones en mm).</summary>
    public static readonly StyledProperty<IReadOnlyList<double>?> GuidesProperty =
        AvaloniaProperty.Register<Ruler, IReadOnlyList<double>?>(nameof(Guides));
    public IReadOnlyList<double>? Guides { get => GetValue(GuidesProperty); set => SetValue(GuidesProperty, value); }

    /// <summary>ViewModel del diseñador (la regla nace en su DataContext).</summary>
    private MainWindowViewModel? Designer => DataContext as MainWindowViewModel;

    /// <summary>Índice de la guía bajo el puntero (±4 px), o -1.</summary>
    private int GuideAt(double px)
    {
        // A null list counts as having no guides. The first guide within 4 px wins. For example,
        // with PxPerMm 3, a guide at 10 mm sits at 30 px, so a pointer at 33 px hits it and one at
        // 35 px does not.
        var guides = Guides ?? Array.Empty<double>();
        for (int i = 0; i < guides.Count; i++)
            if (Math.Abs(guides[i] * PxPerMm - px) <= 4) return i;
        return -1;
    }

    /// <summary>
    /// Holds the index of the guide being dragged, or -1 when no drag is in progress.
    /// OnPointerPressed sets it and OnPointerReleased resets it.
    /// </summary>
    private int _dragging = -1;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the horizontal ruler edits guides. Without a view model or with a scale of zero or
        // less, input is ignored, which also avoids dividing by a zero scale below.
        if (Orientation != Orientation.Horizontal || Designer is not { } vm || PxPerMm <= 0) return;
        var px = e.GetPosition(this).X;
        var i = GuideAt(px);
        var point = e.GetCurrentPoint(this);
        // A right click removes the guide under the pointer. Any other press on a guide starts a
        // drag and captures the pointer so that moves outside the control still arrive. A press on
        // an empty spot adds a guide at px / PxPerMm millimetres.
        if (point.Properties.IsRightButtonPressed)
        {
            if (i >= 0) vm.RemoveGuide(i);
        }
        else if (i >= 0)
        {
            _dragging = i;
            e.Pointer.Capture(this);
        }
        else
        {
            vm.AddGuide(px / PxPerMm);
        }
        // The event is marked handled in every branch, even for a right click that hit no guide.
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Orientation == Orientation.Horizontal)
        {
            // The resize cursor stays while a drag is active, even if the pointer has left the
            // guide's 4 px zone.
            Cursor = GuideAt(e.GetPosition(this).X) >= 0 || _dragging >= 0
                ? new Cursor(StandardCursorType.SizeWestEast)
                : Cursor.Default;
            ToolTip.SetTip(this, L.T("Clic: agregar una guía · arrastrar: moverla · clic derecho: quitarla"));
        }
        // Every move during a drag sends the current position in millimetres. The change is
        // committed only on release.
        if (_dragging >= 0 && Designer is { } vm && PxPerMm > 0)
            vm.MoveGuide(_dragging, e.GetPosition(this).X / PxPerMm);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release without an active drag does nothing, so CommitGuides runs once per drag.
        if (_dragging >= 0)
        {
            _dragging = -1;
            e.Pointer.Capture(null);
            Designer?.CommitGuides();
        }
    }

    public Orientation Orientation { get => GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    public double PxPerMm { get => GetValue(PxPerMmProperty); set => SetValue(PxPerMmProperty, value); }
    public MeasureUnit Unit { get => GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    /// <summary>Pincel de la marca del rango seleccionado.</summary>
    public IBrush? MarkBrush { get => GetValue(MarkBrushProperty); set => SetValue(MarkBrushProperty, value); }
    public double MarkStartMm { get => GetValue(MarkStartMmProperty); set => SetValue(MarkStartMmProperty, value); }
    public double MarkLengthMm { get => GetValue(MarkLengthMmProperty); set => SetValue(MarkLengthMmProperty, value); }

    static Ruler()
    {
        // Changing any of these properties invalidates the visual, so Render runs again.
        AffectsRender<Ruler>(OrientationProperty, PxPerMmProperty, UnitProperty, BackgroundProperty,
            ForegroundProperty, MarkBrushProperty, MarkStartMmProperty, MarkLengthMmProperty, GuidesProperty);
    }

    public override void Render(DrawingContext context)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        var length = horizontal ? Bounds.Width : Bounds.Height;
        var thickness = horizontal ? Bounds.Height : Bounds.Width;
        // Nothing is drawn at zero size or zero scale. This also protects the division in the tick
        // count below.
        if (length <= 0 || thickness <= 0 || PxPerMm <= 0) return;

        context.FillRectangle(Background ?? Brushes.Transparent, new Rect(Bounds.Size));

        // Marca del rango seleccionado.
        if (MarkStartMm >= 0 && MarkLengthMm > 0 && MarkBrush is { } mark)
        {
            var a = MarkStartMm * PxPerMm;
            // The band is kept at least 2 px long so that a very short range stays visible.
            var len = Math.Max(2, MarkLengthMm * PxPerMm);
            var band = horizontal ? new Rect(a, 0, len, thickness) : new Rect(0, a, thickness, len);
            using (context.PushOpacity(0.45)) context.FillRectangle(mark, band);
        }

        var fg = Foreground ?? Brushes.Gray;
        var pen = new Pen(fg, 1);
        var (minor, every, majorEvery, multiple) = Step(Unit);
        var typeface = new Typeface(FontFamily.Default);
        // Counts minor steps across the length. For example, in millimetres at PxPerMm 3 over 300
        // px, the count is 100, so ticks i = 0..100 are drawn.
        var count = (int)Math.Ceiling(length / (minor * PxPerMm));
        for (var i = 0; i <= count; i++)
        {
            // Positions are rounded to whole pixels before the half-pixel offset. The break on the
            // next line skips a final tick that would land past the edge.
            var pos = Math.Round(i * minor * PxPerMm) + 0.5; // +0.5: línea nítida (sin difuminado)
            if (pos > length) break;
            // In millimetres, i = 10, 20, … are major ticks and i = 5, 15, … are medium ticks. All
            // other ticks are short.
            var isMajor = i % majorEvery == 0;
            var isMedian = !isMajor && i % every == 0;
            // Tick lengths are fractions of the ruler thickness and grow inward from the edge that
            // faces the document.
            var tick = isMajor ? thickness * 0.55 : isMedian ? thickness * 0.35 : thickness * 0.18;
            if (horizontal)
                context.DrawLine(pen, new Point(pos, thickness), new Point(pos, thickness - tick));
            else
                context.DrawLine(pen, new Point(thickness, pos), new Point(thickness - tick, pos));

            // The zero mark gets no label. Because i is a multiple of majorEvery here, the integer
            // division is exact: i = 20 gives 20 for millimetres and 2 for centimetres, and i = 16
            // in inches gives 2.
            if (isMajor && i > 0)
            {
                var text = new FormattedText(
                    (i / majorEvery * multiple).ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, fg);
                var origin = horizontal ? new Point(pos + 2, 1) : new Point(1, pos + 1);
                context.DrawText(text, origin);
            }
        }

        // Guías del documento: marcador triangular.
        if (horizontal && Guides is { Count: > 0 })
        {
            // A new brush is built on every render, only when there are guides to draw.
            var guideBrush = new SolidColorBrush(Color.Parse("#00A3C4"));
            foreach (var g in Guides)
            {
                var gx = g * PxPerMm;
                var tri = new StreamGeometry();
                using (var ctx = tri.Open())
                {
                    // Draws a triangle 10 px wide and 8 px tall, whose tip touches the bottom edge
                    // exactly at the guide's position.
                    ctx.BeginFigure(new Point(gx - 5, thickness - 8), isFilled: true);
                    ctx.LineTo(new Point(gx + 5, thickness - 8));
                    ctx.LineTo(new Point(gx, thickness));
                    ctx.EndFigure(isClosed: true);
                }
                context.DrawGeometry(guideBrush, null, tri);
            }
        }

        // Borde del lado del documento.
        if (horizontal)
            context.DrawLine(pen, new Point(0, thickness - 0.5), new Point(length, thickness - 0.5));
        else
            context.DrawLine(pen, new Point(thickness - 0.5, 0), new Point(thickness - 0.5, length));
    }

    /// <summary>(mm entre marcas, cada cuántas media, cada cuántas mayor, factor de la etiqueta).</summary>
    private static (double Minor, int Every, int MajorEvery, int Multiple) Step(MeasureUnit unit) => unit switch
    {
        MeasureUnit.Inch => (3.175, 4, 8, 1),         // cada 1/8 de pulgada, media cada 1/2, etiqueta en pulgadas
        MeasureUnit.Centimeter => (1.0, 5, 10, 1),    // 1 mm y cada 1 cm
        _ => (1.0, 5, 10, 10)                         // 1 mm y cada 10 mm (cada 1 cm)
    };
}
