/*
 * Adds selection and direct manipulation on top of the shared slide drawing. Pointer positions are
 * converted to slide units and hit-tested topmost first. A press starts either a resize from the
 * selected object's bottom-right handle or a move of the object under the pointer. Moves and
 * resizes write x, y, w and h straight into the selected JSON object, raising FöreÄndring once
 * when real motion starts and Ändrad on release. When KanÄndras is false, only selection works;
 * otherwise a double-click on a text object goes to the RedigeraText listener.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using LannoLio.Presentera.Modell;
using System.Text.Json.Nodes;

namespace LannoLio.Presentera.Vy;

/// <summary>Redigeringsytan: väljer, flyttar och ändrar storlek på objekt.</summary>
public sealed class Redigeringsyta : BildYta
{
    /// <summary>
    /// Handle size in screen pixels, the same at any zoom.
    /// </summary>
    private const double Handtag = 12;
    private enum Drag { Ingen, Flytta, Storlek }
    private Drag _drag = Drag.Ingen;
    private Point _start;
    private Rect _startRuta;
    /// <summary>
    /// Whether the current drag has passed the jitter threshold; it controls both FöreÄndring and
    /// Ändrad.
    /// </summary>
    private bool _flyttad;
    public bool KanÄndras { get; set; } = true;

    public Redigeringsyta()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    public JsonObject? Vald { get; set; }
    /// <summary>Valet bytt (även avval).</summary>
    public event Action? ValÄndrat;

    /// <summary>Anropas före en ändring, en gång per rörelse.
    /// Sker först när rörelsen börjar, så ett vanligt klick ändrar inget.</summary>
    public event Action? FöreÄndring;

    public event Action? Ändrad; // efter varje avslutad flytt eller storleksändring
    public event Action<JsonObject>? RedigeraText; // dubbelklick på textobjekt

    private Point BildPunkt(PointerEventArgs e)
    {
        Point p = e.GetPosition(this);
        // The floor on the scale prevents division by zero before layout.
        double s = Math.Max(1e-4, Skala);
        return new Point(p.X / s, p.Y / s);
    }

    private JsonObject? Träff(Point p)
    {
        if (Bild is null) return null;
        // Sist i ordningen ligger överst.
        foreach (var o in Bildspel.Objekt(Bild).OfType<JsonObject>().Reverse())
        {
            // Four units of slack make thin objects easier to hit.
            Rect r = Bildritare.Ruta(o).Inflate(4);
            if (r.Contains(p)) return o;
        }
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Point p = BildPunkt(e);
        // Handtaget vinner över objektet under det.
        if (Vald is not null && KanÄndras)
        {
            Rect r = Bildritare.Ruta(Vald);
            // The handle is converted to slide units and centred on the corner; at scale 0.5 the
            // 12-pixel handle covers 24 units on each side of it.
            double h = Handtag / Math.Max(1e-4, Skala);
            if (new Rect(r.Right - h, r.Bottom - h, 2 * h, 2 * h).Contains(p)) { Börja(Drag.Storlek, p, r, e); return; }
        }
        JsonObject? o = Träff(p);
        // Dubbelklick på text öppnar textredigeringen.
        if (o is not null && e.ClickCount == 2 && J.Str(o, "t") == "text" && KanÄndras)
        {
            Vald = o; ValÄndrat?.Invoke();
            RedigeraText?.Invoke(o);
            return;
        }
        // Pressing the object that is already selected raises no event.
        if (!ReferenceEquals(o, Vald))
        {
            Vald = o;
            ValÄndrat?.Invoke();
            InvalidateVisual();
        }
        // Pressing empty space clears the selection and starts no drag.
        if (o is not null && KanÄndras) Börja(Drag.Flytta, p, Bildritare.Ruta(o), e);
    }

    /// <summary>Förbereder flytt/storlek; påverkar bilden först när pekaren faktiskt rör sig.</summary>
    private void Börja(Drag drag, Point p, Rect r, PointerPressedEventArgs e)
    {
        _drag = drag; _start = p; _startRuta = r; _flyttad = false;
        // Capture keeps move and release events coming while the pointer is outside the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag == Drag.Ingen || Vald is null) return;
        Point p = BildPunkt(e);
        // Offsets are measured from the press point and applied to the rectangle recorded then, so
        // rounding never builds up.
        double dx = p.X - _start.X, dy = p.Y - _start.Y;
        if (!_flyttad)
        {
            if (Math.Abs(dx) < 2 && Math.Abs(dy) < 2) return; // darrning är inte en ändring
            FöreÄndring?.Invoke(); _flyttad = true;
        }
        if (_drag == Drag.Flytta)
        {
            Vald["x"] = Math.Round(_startRuta.X + dx);
            Vald["y"] = Math.Round(_startRuta.Y + dy);
        }
        else
        {
            // The minimum size is 20 × 10 units; only the bottom-right corner moves, and x and y
            // stay put.
            Vald["w"] = Math.Round(Math.Max(20, _startRuta.Width + dx));
            Vald["h"] = Math.Round(Math.Max(10, _startRuta.Height + dy));
        }
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A click without motion raises no Ändrad, which matches the missing FöreÄndring.
        if (_drag != Drag.Ingen && _flyttad) Ändrad?.Invoke();
        _drag = Drag.Ingen;
        e.Pointer.Capture(null);
    }

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        // The outline is skipped when the selected object no longer belongs to this slide.
        if (Vald is null || Bild is null || !Bildspel.Objekt(Bild).Contains(Vald)) return;
        // Base.Render has already popped its scale, so the box is converted to control pixels by
        // hand; the outline and the handle keep a constant on-screen size.
        Rect r = Bildritare.Ruta(Vald), b = new(r.X * Skala, r.Y * Skala, r.Width * Skala, r.Height * Skala);
        var accent = new SolidColorBrush(Color.Parse("#2E6F9E"));
        dc.DrawRectangle(null, new Pen(accent, 1.5, DashStyle.Dash), b);
        if (KanÄndras)
            dc.DrawRectangle(accent, new Pen(Brushes.White, 1), new Rect(b.Right - Handtag / 2, b.Bottom - Handtag / 2, Handtag, Handtag), 2, 2);
    }
}
