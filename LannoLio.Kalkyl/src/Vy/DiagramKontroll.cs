/*
 * Draws an embedded chart on the spreadsheet and lets the user move, resize, select, edit or
 * delete it. On each render it reads the chart's data from the sheet, asks the engine's layout for
 * drawing objects sized to the control, and turns those objects into Avalonia drawing calls. A
 * left press chooses between moving and resizing and records the start point and rectangle. Moves
 * then apply the offset from that start, and release reports the final rectangle. The control
 * changes only its own position and size; removal, editing and storing the new rectangle are left
 * to the event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Ett inbäddat diagram på kalkylbladet. Ritas av motorns Diagramlayout i kontrollens
/// storlek; flyttas/storleksändras med dragning. Dubbelklick öppnar redigeraren.
/// </summary>
internal sealed class DiagramKontroll : Control
{
    /// <summary>
    /// Set on press, read on move and release; Inget means no drag is in progress.
    /// </summary>
    private enum Drag { Inget, Flytta, Storlek }
    /// <summary>
    /// Side length of the square resize handle drawn at the bottom-right corner while the chart is
    /// selected.
    /// </summary>
    private const double Handtag = 10;
    private readonly Kalkylblad _blad;
    private bool _vald;
    private Drag _drag = Drag.Inget;
    /// <summary>
    /// Press point in the parent's coordinates, the origin for every drag offset.
    /// </summary>
    private Avalonia.Point _start;
    /// <summary>
    /// Position and size at press time, used as the base for the offset and to detect a change on
    /// release.
    /// </summary>
    private Avalonia.Rect _startRekt;

    public DiagramKontroll(Kalkylblad blad, Diagram diagram)
    {
        _blad = blad;
        Diagram = diagram;
        Focusable = true;
        Width = diagram.Bredd;
        Height = diagram.Höjd;
        Cursor = new Cursor(StandardCursorType.SizeAll);
    }

    public Diagram Diagram { get; private set; }

    /// <summary>
    /// Replaces the model and takes its stored size; the redraw re-reads data through the new
    /// model.
    /// </summary>
    public void Uppdatera(Diagram diagram)
    {
        Diagram = diagram;
        Width = diagram.Bredd;
        Height = diagram.Höjd;
        InvalidateVisual();
    }

    public bool Vald
    {
        get => _vald;
        // The setter always redraws so the border colour and the handle follow the selection.
        set { _vald = value; InvalidateVisual(); }
    }

    public event Action<DiagramKontroll, Avalonia.Rect>? Flyttat;
    public event Action<DiagramKontroll>? Markerat;
    public event Action<DiagramKontroll>? RedigeraBegärt;
    public event Action<DiagramKontroll>? TaBortBegärt;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        Markerat?.Invoke(this);
        // A double-click asks for editing and returns before any drag state or capture is set up.
        if (e.ClickCount == 2) { RedigeraBegärt?.Invoke(this); e.Handled = true; return; }

        var p = e.GetPosition(this);
        // A press within 15 pixels of both the right and bottom edges resizes; in a 300 by 200
        // chart, (290, 190) resizes and (290, 100) moves.
        _drag = p.X > Bounds.Width - 15 && p.Y > Bounds.Height - 15 ? Drag.Storlek : Drag.Flytta;
        // Measured against the parent so the offset stays correct while the control itself moves
        // under the pointer.
        _start = e.GetPosition(Parent as Avalonia.Visual);
        _startRekt = new Avalonia.Rect(Canvas.GetLeft(this), Canvas.GetTop(this), Bounds.Width, Bounds.Height);
        // Capture keeps move and release events coming when the pointer leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_drag == Drag.Inget)
        {
            // When not dragging, only the cursor changes, to hint at resizing in the corner zone.
            Cursor = new Cursor(p.X > Bounds.Width - 15 && p.Y > Bounds.Height - 15
                ? StandardCursorType.BottomRightCorner : StandardCursorType.SizeAll);
            return;
        }
        var position = e.GetPosition(Parent as Avalonia.Visual);
        var d = position - _start;
        if (_drag == Drag.Flytta)
        {
            Canvas.SetLeft(this, _startRekt.X + d.X);
            Canvas.SetTop(this, _startRekt.Y + d.Y);
        }
        else
        {
            // Size is clamped to at least 160 by 120; from width 200, dragging 100 left gives 160.
            Width = Math.Max(160, _startRekt.Width + d.X);
            Height = Math.Max(120, _startRekt.Height + d.Y);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag == Drag.Inget) return;
        _drag = Drag.Inget;
        e.Pointer.Capture(null);
        var ny = new Avalonia.Rect(Canvas.GetLeft(this), Canvas.GetTop(this), Width, Height);
        // Raised only when position or size really changed, so a plain click raises just Markerat.
        if (ny != _startRekt) Flyttat?.Invoke(this, ny);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Delete and Backspace only raise a request; the control does not remove itself.
        if (e.Key is Key.Delete or Key.Back) { TaBortBegärt?.Invoke(this); e.Handled = true; }
        else if (e.Key == Key.Enter) { RedigeraBegärt?.Invoke(this); e.Handled = true; }
    }

    public override void Render(DrawingContext dc)
    {
        // Data is read again on every render, so the next redraw shows changed sheet values.
        var data = Diagramdata.Läs(_blad, Diagram.Data, Diagram.SerierIRader);
        var objekt = Diagramlayout.Rita(Diagram, data, Bounds.Width, Bounds.Height);
        // Clipping keeps layout objects from painting outside the control.
        using (dc.PushClip(new Avalonia.Rect(Bounds.Size)))
            Rita(dc, objekt);
        // Selected charts get a 2-pixel blue border, others a 1-pixel grey one, inset by half a
        // pixel.
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(_vald ? Color.Parse("#2E6F9E") : Color.Parse("#DCE3EA")), _vald ? 2 : 1),
            new Avalonia.Rect(Bounds.Size).Deflate(0.5));
        if (_vald)
            dc.DrawRectangle(new SolidColorBrush(Color.Parse("#2E6F9E")), null,
                new Avalonia.Rect(Bounds.Width - Handtag, Bounds.Height - Handtag, Handtag, Handtag), 2, 2);
    }

    /// <summary>Ritar motorns diagramobjekt.</summary>
    internal static void Rita(DrawingContext dc, IEnumerable<Ritobjekt> objekt)
    {
        IBrush P(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));
        foreach (var o in objekt)
        {
            switch (o)
            {
                case RitRekt r:
                    dc.FillRectangle(P(r.Fyllning), new Avalonia.Rect(r.X, r.Y, r.B, r.H));
                    break;
                case RitLinje l:
                    dc.DrawLine(new Pen(P(l.Färg), l.Tjocklek), new Avalonia.Point(l.X1, l.Y1), new Avalonia.Point(l.X2, l.Y2));
                    break;
                // Polylines with fewer than two points, and any other object type, are not drawn.
                case RitPolylinje pl when pl.Punkter.Count > 1:
                    var g = new StreamGeometry();
                    using (var gc = g.Open())
                    {
                        gc.BeginFigure(new Avalonia.Point(pl.Punkter[0].X, pl.Punkter[0].Y), false);
                        foreach (var (px, py) in pl.Punkter.Skip(1)) gc.LineTo(new Avalonia.Point(px, py));
                        gc.EndFigure(false);
                    }
                    dc.DrawGeometry(null, new Pen(P(pl.Färg), pl.Tjocklek, lineJoin: PenLineJoin.Round), g);
                    break;
                case RitCirkel ci:
                    dc.DrawEllipse(P(ci.Fyllning), new Pen(Brushes.White, 1), new Avalonia.Point(ci.X, ci.Y), ci.R, ci.R);
                    break;
                case RitSektor se:
                    dc.DrawGeometry(P(se.Fyllning), new Pen(Brushes.White, 1.5), Sektor(se));
                    break;
                case RitText tx:
                    var ft = new FormattedText(tx.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, weight: tx.Fet ? FontWeight.SemiBold : FontWeight.Normal), tx.Storlek, P(tx.Färg));
                    // X is the left edge, centre or right edge depending on alignment; a 40-wide
                    // centred text at 100 starts at 80. Y is the text's vertical centre.
                    var vx = tx.Justering switch
                    {
                        Textjustering.Mitten => tx.X - ft.Width / 2,
                        Textjustering.Höger => tx.X - ft.Width,
                        _ => tx.X
                    };
                    dc.DrawText(ft, new Avalonia.Point(vx, tx.Y - ft.Height / 2));
                    break;
            }
        }
    }

    private static Geometry Sektor(RitSektor s)
    {
        // Degrees run clockwise from the top: 0 gives (cx, cy - r) and 90 gives (cx + r, cy),
        // since screen y grows downward.
        static Avalonia.Point P(double cx, double cy, double r, double grader)
        {
            var rad = grader * Math.PI / 180;
            return new Avalonia.Point(cx + Math.Sin(rad) * r, cy - Math.Cos(rad) * r);
        }
        // A sweep of 359.99 degrees or more is drawn as a whole ellipse, because its arc would
        // start and end at the same point.
        if (s.Slut - s.Start >= 359.99)
            return new EllipseGeometry(new Avalonia.Rect(s.X - s.R, s.Y - s.R, 2 * s.R, 2 * s.R));
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            // The wedge starts at the centre, goes out to the start angle, arcs to the end angle
            // and closes back to the centre.
            gc.BeginFigure(new Avalonia.Point(s.X, s.Y), true);
            gc.LineTo(P(s.X, s.Y, s.R, s.Start));
            // The large-arc flag is set for sweeps over 180 degrees; 0 to 270 needs it so the arc
            // goes the long way round.
            gc.ArcTo(P(s.X, s.Y, s.R, s.Slut), new Avalonia.Size(s.R, s.R), 0, s.Slut - s.Start > 180, SweepDirection.Clockwise);
            gc.EndFigure(true);
        }
        return g;
    }
}
