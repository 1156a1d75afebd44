/*
 * The page surface of Skriv: one custom-drawn control over a Redigerare. After every change of the
 * editor the Sidlayout is rebuilt if the document tree is new, and Omlayoutad is raised; Render
 * then draws the pages one under the other from the layout's placed lines, cell rectangles and
 * rules, with header and footer, list markers, table-of-contents page numbers, search hits,
 * selection, spelling squiggles and the caret. Mouse and keys are turned into editor calls, and
 * what the surface cannot do itself (search, link, comment dialogs, the format painter) is raised
 * as an event for SkrivVy.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using LannoLio.Core;
using LannoLio.Skriv.Modell;
using LannoLio.Skriv.Stavning;

namespace LannoLio.Skriv.Vy;

/// <summary>Dokumentets sidor, där texten skrivs och markeras.</summary>
public sealed class DokumentYta : Control
{
    /// <summary>Mellanrummet runt och mellan sidorna, i bildpunkter.</summary>
    private const double Mellanrum = 24;

    private static readonly IBrush Skugga = new ImmutableSolidColorBrush(0x22000000);
    private static readonly IPen Ram = new ImmutablePen(0xFFC9D1D9, 1);
    private static readonly IBrush Markeringsfärg = new ImmutableSolidColorBrush(0x663399FF);
    private static readonly IBrush Träfffärg = new ImmutableSolidColorBrush(0x88FFE066);
    private static readonly IBrush AktuellTräffärg = new ImmutableSolidColorBrush(0xAAFF9632);
    private static readonly IPen Cellkant = new ImmutablePen(0xFF9AA7B3, 1);
    private static readonly IPen Linjepenna = new ImmutablePen(0xFFC9D1D9, 1);
    private static readonly IPen Stavfelspenna = new ImmutablePen(0xFFE02020, 1);
    private static readonly IPen Valpenna = new ImmutablePen(0xFF2E6F9E, 1);
    private static readonly IBrush Sidtextfärg = new ImmutableSolidColorBrush(0xFF66727F);

    /// <summary>Det senast kopierade med format; klistras in när klippbordets text är densamma.</summary>
    private static (string Text, IReadOnlyList<Stycke> Stycken)? _urklipp;

    /// <summary>
    /// The editor that owns the document, the caret and the selection. Every edit goes through it,
    /// and its Ändrad event is what triggers relayout and redrawing here.
    /// </summary>
    private readonly Redigerare _red;
    /// <summary>
    /// The current search hits, which VisaTräffar sets. They are painted under the text together
    /// with the index of the current hit.
    /// </summary>
    private IReadOnlyList<Träff> _träffar = [];
    /// <summary>
    /// Index into _träffar of the hit drawn in the stronger colour. At -1 no index matches, so
    /// every hit gets the plain hit colour.
    /// </summary>
    private int _aktuellTräff = -1;
    private bool _visaStavfel;
    private Stavningskontroll? _kontroll;
    /// <summary>
    /// Starts at paragraph -1, which no real position has, so the first Omlayouta always sees a
    /// moved caret and scrolls it into view.
    /// </summary>
    private Position _förraMarkör = new(-1, 0);
    /// <summary>X-läget som upp- och nedpilarna håller sig till, tills en annan tangent trycks.</summary>
    private double? _kolumnX;
    /// <summary>
    /// True from a left press that placed the caret until the release, so pointer moves in between
    /// extend the selection.
    /// </summary>
    private bool _drar;
    /// <summary>Kolumngränsen som dras: cellen till vänster om gränsen och musens x på sidan.</summary>
    private (Cellruta Cell, double X)? _kolumndrag;
    /// <summary>Bilden som ändrar storlek: platsen, rutan och den nya bredden i bildpunkter.</summary>
    private (Position Plats, Rect Ruta, double Bredd)? _bilddrag;
    /// <summary>
    /// The cursor that was showing before the resize arrow replaced it over a column border. Null
    /// means the arrow is not being shown.
    /// </summary>
    private Cursor? _förraPekare;
    /// <summary>Den del av ytan som syns i scrollvyn; bara sidorna där ritas.</summary>
    private Rect _synligt;

    /// <summary>
    /// The caret is drawn only while IsFocused, so a focus change must trigger a redraw.
    /// </summary>
    static DokumentYta() => AffectsRender<DokumentYta>(IsFocusedProperty);

    public DokumentYta(Redigerare red)
    {
        _red = red;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        // The layout is built here for the first document. Later, Omlayouta rebuilds it only when
        // the editor holds a different document object.
        Layout.Bygg(red.Dokument);
        red.Ändrad += (_, _) => Omlayouta();
        // The visible rectangle is kept so Render can skip pages outside it; a zero height means
        // it is not known yet, and then every page is drawn.
        EffectiveViewportChanged += (_, e) =>
        {
            // Rutan räknas utan ytans egen RenderTransform, där zoomens LayoutTransformControl lägger skalan.
            var o = Matrix.CreateTranslation(RenderTransformOrigin.ToPixels(Bounds.Size));
            // The origin offset o is undone, the inverse transform m is applied, and o is redone,
            // which maps the viewport back into untransformed surface coordinates. Without a
            // transform, or with a non-invertible one, the viewport is used as it is.
            _synligt = RenderTransform is { } t && t.Value.TryInvert(out var m) ? e.EffectiveViewport.TransformToAABB(-o * m * o) : e.EffectiveViewport;
            // Scrolling can bring pages into view that were skipped before, so the surface is
            // redrawn.
            InvalidateVisual();
        };
    }

    /// <summary>
    /// Holds the placed lines, cell rectangles, rules, image boxes and page count that drawing, hit
    /// testing and caret movement all read.
    /// </summary>
    public Sidlayout Layout { get; } = new();

    /// <summary>
    /// Raised after each editor change, once the layout has been checked and a redraw requested.
    /// </summary>
    public event EventHandler? Omlayoutad;
    /// <summary>Ctrl+F (false) eller Ctrl+H (true, med ersätt).</summary>
    public event Action<bool>? SökBegärd;
    public event Action? LänkBegärd;
    public event Action? KommentarBegärd;
    public event Action? MusSläppt;
    /// <summary>F3, eller Skift+F3 bakåt (true).</summary>
    public event Action<bool>? NästaTräffBegärd;
    /// <summary>
    /// Raised when the dictionary first loads and whenever the spell checker reports a change,
    /// always on the UI thread.
    /// </summary>
    public event Action? StavningÄndrad;
    /// <summary>
    /// Raised by F7 when NästaFel finds no further misspelling after the selection.
    /// </summary>
    public event Action? IngaStavfel;

    /// <summary>Sidan (från 0) där markören står.</summary>
    public int MarkörensSida => Layout.Markörplats(_red.Markör).Sida;

    /// <summary>Visa felstavade ord med en röd våglinje; ordlistan läses in första gången.</summary>
    public bool VisaStavfel
    {
        get => _visaStavfel;
        set
        {
            _visaStavfel = value;
            InvalidateVisual();
            // Loading is fire-and-forget and starts only when the squiggles are turned on; turning
            // them off just stops drawing them.
            if (value) _ = LaddaStavningAsync();
        }
    }

    private async Task LaddaStavningAsync()
    {
        // A null dictionary leaves squiggles off without an error. The reference check keeps
        // repeated toggles from subscribing to the same checker's Ändrad twice.
        if (await Stavningskontroll.Svenska is not { } k || k == _kontroll) return;
        _kontroll = k;
        // The checker may raise Ändrad off the UI thread, so the redraw and the event are posted
        // to the dispatcher.
        k.Ändrad += (_, _) => Dispatcher.UIThread.Post(() => { InvalidateVisual(); StavningÄndrad?.Invoke(); });
        InvalidateVisual();
        StavningÄndrad?.Invoke();
    }

    public void VisaTräffar(IReadOnlyList<Träff> träffar, int aktuell)
    {
        _träffar = träffar;
        _aktuellTräff = aktuell;
        InvalidateVisual();
    }

    private void Omlayouta()
    {
        // The check is by reference, so edits within the same tree do not rebuild here. A new tree
        // can change the page count, and that is why measure is invalidated as well.
        if (!ReferenceEquals(Layout.Dokument, _red.Dokument))
        {
            Layout.Bygg(_red.Dokument);
            InvalidateMeasure();
        }
        InvalidateVisual();
        Omlayoutad?.Invoke(this, EventArgs.Empty);
        // Markören hålls synlig i scrollvyn när den har flyttats.
        if (_red.Markör != _förraMarkör)
        {
            _förraMarkör = _red.Markör;
            var (sida, ruta) = Layout.Markörplats(_red.Markör);
            var o = Sidstart(sida);
            // The caret rectangle is moved into surface coordinates and grown upward by the top
            // margin plus the gap, and downward by the gap. Bringing it into view then also shows
            // some room around the caret.
            var synlig = ruta.Translate(new Vector(o.X, o.Y)).Inflate(new Thickness(0, Mått.Överst + Mellanrum, 0, Mellanrum));
            // Posted at Background priority, below layout and render, so scrolling happens after
            // the new measure has sized the surface.
            Dispatcher.UIThread.Post(() => this.BringIntoView(synlig), DispatcherPriority.Background);
        }
    }

    // ---- Sidornas plats ----

    private Sidmått Mått => Layout.Mått;

    /// <summary>
    /// Pages are stacked with one gap above each. With Höjd 1000, page 2 starts at y = 24 + 2 ×
    /// 1024 = 2072.
    /// </summary>
    private Point Sidstart(int sida) => new(Mellanrum, Mellanrum + sida * (Mått.Höjd + Mellanrum));

    /// <summary>Sidan under punkten och punkten i sidans koordinater.</summary>
    private (int Sida, Point P) Sidpunkt(Point p)
    {
        // Each page claims half of the gap above and below it, so a click between pages goes to
        // the nearer one. With Höjd 1000, y = 1030 gives floor(1018/1024) = 0 and y = 1036 gives
        // 1; the result is clamped to the existing pages.
        int sida = Math.Clamp((int)Math.Floor((p.Y - Mellanrum / 2) / (Mått.Höjd + Mellanrum)), 0, Layout.AntalSidor - 1);
        var o = Sidstart(sida);
        return (sida, new Point(p.X - o.X, p.Y - o.Y));
    }

    /// <summary>
    /// The width is one page plus a gap on each side. The height is one gap above plus each page
    /// and the gap after it, so 3 pages of 1000 give 3 × 1024 + 24 = 3096.
    /// </summary>
    protected override Size MeasureOverride(Size tillgänglig)
        => new(Mått.Bredd + 2 * Mellanrum, Layout.AntalSidor * (Mått.Höjd + Mellanrum) + Mellanrum);

    // ---- Ritning ----

    public override void Render(DrawingContext dc)
    {
        // En genomskinlig bakgrund gör att hela ytan tar emot musen.
        dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // The paper colour comes from the document theme on every render, so a theme change shows
        // on the next redraw.
        var papper = new ImmutableSolidColorBrush(Layout.Dokument.Tema.Papper);
        for (int sida = 0; sida < Layout.AntalSidor; sida++)
        {
            var o = Sidstart(sida);
            // Only pages that intersect the visible rectangle are drawn, unless that rectangle has
            // no height yet.
            if (_synligt.Height > 0 && !_synligt.Intersects(new Rect(o.X, o.Y, Mått.Bredd, Mått.Höjd))) continue;
            // RitaSida and everything it calls work in page coordinates, with the page's top-left
            // at 0,0.
            using (dc.PushTransform(Matrix.CreateTranslation(o.X, o.Y)))
            {
                // The shadow is drawn before the page, offset 2 right and 3 down, so only its edge
                // shows.
                dc.FillRectangle(Skugga, new Rect(2, 3, Mått.Bredd, Mått.Höjd));
                dc.DrawRectangle(papper, Ram, new Rect(0, 0, Mått.Bredd, Mått.Höjd));
                RitaSida(dc, sida);
            }
        }
    }

    private void RitaSida(DrawingContext dc, int sida)
    {
        var dok = Layout.Dokument;
        var celler = Layout.Celler.Where(c => c.Sida == sida).ToList();
        // Lines of zero height have nothing to draw and are left out before both text drawing and
        // the spelling pass.
        var rader = Layout.Rader.Where(r => r.Sida == sida && r.Höjd > 0).ToList();

        // Cell fills go first, so the hit and selection fills, the text and the borders all land
        // on top of them.
        foreach (var c in celler)
            if (Tabellutseende.Fyllning(c.Tabell, c.Rad, c.Kolumn) is { } fyllning)
                dc.FillRectangle(new ImmutableSolidColorBrush(fyllning), c.Rekt);
        // The search hits and then the selection are filled before the text, so the glyphs stay
        // readable over the colour.
        for (int i = 0; i < _träffar.Count; i++)
            Fyll(dc, sida, _träffar[i].Från, _träffar[i].Till, i == _aktuellTräff ? AktuellTräffärg : Träfffärg);
        Fyll(dc, sida, _red.Ankare, _red.Markör, Markeringsfärg);

        foreach (var r in rader)
        {
            // The paragraph's own text layout is looked up, and r.Rad picks the line of it that
            // this placed line shows.
            var l = Layout.Layout(r.Stycke);
            var rad = l.Layout.TextLines[r.Rad];
            rad.Draw(dc, new Point(r.X, r.Y));
            var s = dok.Stycken[r.Stycke];
            var info = Mallinfo.För(s.Mall, dok.Tema);
            // Listans tecken eller nummer i indraget före första raden.
            if (r.Rad == 0 && s.Lista != Listtyp.Ingen)
            {
                // Bullets depend on the nesting level. Numbered lists show the number from
                // Listnummer plus a period, for example "3.".
                var tecken = s.Lista == Listtyp.Punkt ? Textdokument.Punkttecken(s.Nivå) : $"{dok.Listnummer(r.Stycke)}.";
                var text = Text(tecken, info.Storlek * Sidlayout.PunktTillBildpunkt, new ImmutableSolidColorBrush(info.Färg));
                // The marker sits Listindrag to the left of the text, and the text baseline minus
                // the marker baseline lines the two up on the same baseline.
                dc.DrawText(text, new Point(r.X - Sidlayout.Listindrag, r.Y + rad.Baseline - text.Baseline));
            }
            // Innehållsförteckningens sidnummer längst till höger på styckets sista rad.
            if (s.Innehåll is { Nivå: > 0 } inre && r.Rad == l.Layout.TextLines.Count - 1)
            {
                var text = Text(inre.Sida.ToString(CultureInfo.InvariantCulture), info.Storlek * Sidlayout.PunktTillBildpunkt, new ImmutableSolidColorBrush(info.Färg));
                // The number is right-aligned so it ends exactly at the line's right edge.
                dc.DrawText(text, new Point(r.Höger - text.Width, r.Y + rad.Baseline - text.Baseline));
            }
        }

        // Cellernas kanter efter tabellstilen: ytterkanterna och linjerna inuti.
        foreach (var c in celler)
        {
            var (toppen, botten, sidorna, insida) = Tabellutseende.Kanter(c.Tabell.Stil);
            // The last row the cell covers, counting a vertical span. A cell in row 2 spanning 3
            // rows gives 2 + 3 − 1 = 4.
            int sistaRad = c.Rad + (c.Tabell.SpannVid(c.Rad, c.Kolumn)?.Rader ?? 1) - 1;
            var k = c.Rekt;
            // For each edge, the outer-edge flag is used on the table's outside and the insida
            // flag everywhere else.
            if (c.Rad == 0 ? toppen : insida) dc.DrawLine(Cellkant, k.TopLeft, k.TopRight);
            if (sistaRad == dok.Rader(c.Tabellstart) - 1 ? botten : insida) dc.DrawLine(Cellkant, k.BottomLeft, k.BottomRight);
            if (c.Kolumn == 0 ? sidorna : insida) dc.DrawLine(Cellkant, k.TopLeft, k.BottomLeft);
            // A cell at column 2 spanning 2 columns in a 4-column table reaches 2 + 2 ≥ 4, so its
            // right edge counts as the outer side.
            if (c.Kolumn + c.Spann >= c.Kolumner ? sidorna : insida) dc.DrawLine(Cellkant, k.TopRight, k.BottomRight);
        }
        // Each horizontal rule on this page is drawn across the content width, between the left
        // and right margins.
        foreach (var (_, y) in Layout.Linjer.Where(l => l.Sida == sida))
            dc.DrawLine(Linjepenna, new Point(Mått.Vänster, y), new Point(Mått.Bredd - Mått.Höger, y));

        // Sidhuvud och sidfot mitt i marginalerna, med sidnumren ifyllda.
        if (dok.Sidnumrering.VisaPå(sida))
        {
            // The header is centred vertically in the top margin, and the footer in the bottom
            // margin.
            RitaSidtext(dc, dok.Sidhuvud, sida, Mått.Överst / 2);
            RitaSidtext(dc, dok.Sidfot, sida, Mått.Höjd - Mått.Nederst / 2);
        }

        // Only paragraphs with a line on this page are checked; Distinct makes sure a paragraph
        // with several lines is checked once.
        if (_visaStavfel && _kontroll is { } kontroll)
            foreach (int i in rader.Select(r => r.Stycke).Distinct())
                foreach (var fel in kontroll.Fel(dok.Stycken[i]))
                    foreach (var (s, ruta) in Layout.Markering(new(i, fel.Start), new(i, fel.Slut)))
                        if (s == sida) Våglinje(dc, ruta.Left, ruta.Right, ruta.Top + ruta.Height / Layout.Layout(i).Radavstånd - 1);

        // Den markerade bilden får en ram och ett handtag i nedre högra hörnet.
        if (_red.MarkeradBild is { } mb && Layout.Bildruta(mb.Plats) is { } br && br.Sida == sida)
        {
            // During a resize, the frame follows the dragged width and derives the height from the
            // image's width-to-height proportion. A width of 200 with proportion 2 gives a height
            // of 100.
            var ruta = _bilddrag is { } b ? new Rect(br.Ruta.X, br.Ruta.Y, b.Bredd, b.Bredd / mb.Bild.Proportion) : br.Ruta;
            dc.DrawRectangle(null, Valpenna, ruta);
            dc.DrawRectangle(Brushes.White, Valpenna, Handtag(ruta));
        }
        // During a column drag, a guide line at the mouse x spans the dragged cell's height.
        if (_kolumndrag is { } kd && kd.Cell.Sida == sida)
            dc.DrawLine(Valpenna, new Point(kd.X, kd.Cell.Rekt.Top), new Point(kd.X, kd.Cell.Rekt.Bottom));

        // The caret is drawn only with focus and an empty selection, and only on the page
        // Markörplats reports.
        if (IsFocused && !_red.HarMarkering && Layout.Markörplats(_red.Markör) is var (ms, markör) && ms == sida)
            dc.FillRectangle(Brushes.Black, markör);
    }

    private void Fyll(DrawingContext dc, int sida, Position a, Position b, IBrush färg)
    {
        // A range can cover several pages; only the rectangles on the page being drawn are filled.
        foreach (var (s, ruta) in Layout.Markering(a, b))
            if (s == sida) dc.FillRectangle(färg, ruta);
    }

    private void RitaSidtext(DrawingContext dc, Sidtext text, int sida, double mittY)
    {
        var dok = Layout.Dokument;
        // The number is the share of the free width placed before each part: 0 for left, 0.5 for
        // centre and 1 for right.
        foreach (var (del, läge) in new[] { (text.Vänster, 0.0), (text.Mitten, 0.5), (text.Höger, 1.0) })
        {
            if (del.Length == 0) continue;
            // The page number comes from Sidnumrering for this page index, and the total is the
            // layout's page count. The text is drawn at 9 points.
            var ft = Text(Sidtext.Fyll(del, dok.Sidnumrering.Nummer(sida), Layout.AntalSidor), 9 * Sidlayout.PunktTillBildpunkt, Sidtextfärg);
            // With a content width of 600 and text 100 wide, the centre part starts at Vänster +
            // 250.
            double x = Mått.Vänster + (Mått.Innehållsbredd - ft.Width) * läge;
            dc.DrawText(ft, new Point(x, mittY - ft.Height / 2));
        }
    }

    private static FormattedText Text(string text, double storlek, IBrush färg)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(Sidlayout.Typsnitt), storlek, färg);

    /// <summary>
    /// Draws a zigzag in 2-pixel steps that alternate between y − 2 and y. From 10 to 15, the
    /// points are (12, y−2), (14, y) and (16, y−2), so the last step reaches just past the end.
    /// </summary>
    private static void Våglinje(DrawingContext dc, double från, double till, double y)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(från, y), false);
            for (double x = från + 2, upp = 1; x <= till + 1; x += 2, upp = -upp) c.LineTo(new Point(x, upp > 0 ? y - 2 : y));
            c.EndFigure(false);
        }
        dc.DrawGeometry(null, Stavfelspenna, g);
    }

    /// <summary>
    /// An 8 by 8 square centred on the image's bottom-right corner, used both for drawing and for
    /// hit testing.
    /// </summary>
    private static Rect Handtag(Rect bild) => new(bild.Right - 4, bild.Bottom - 4, 8, 8);

    // ---- Musen ----

    /// <summary>Cellen vars högra kant (inte tabellens sista) ligger under punkten.</summary>
    private Cellruta? Kolumngräns(int sida, Point p) => Layout.Celler
        .Where(c => c.Sida == sida && c.Kolumn + c.Spann < c.Kolumner && Math.Abs(p.X - c.Rekt.Right) <= 3 && p.Y >= c.Rekt.Top && p.Y <= c.Rekt.Bottom)
        .Select(c => (Cellruta?)c).FirstOrDefault();

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Taking focus sends the keys here and makes the caret visible.
        Focus();
        var (sida, p) = Sidpunkt(e.GetPosition(this));
        var pos = Layout.PositionVid(sida, p);
        var knapp = e.GetCurrentPoint(this).Properties;
        e.Handled = true;
        if (knapp.IsRightButtonPressed)
        {
            // A right click inside the selection keeps it, so menu commands act on it. A right
            // click outside moves the caret there without extending anything.
            if (pos < _red.Från || pos > _red.Till) _red.FlyttaTill(pos, false);
            Högerklick(pos);
            return;
        }
        if (!knapp.IsLeftButtonPressed) return;
        // Capture keeps moves and the release coming to this control even when the pointer leaves
        // it during a drag.
        e.Pointer.Capture(this);
        // The column border is checked first, then the image handle, the link, the image and the
        // double click, so each gesture takes priority over the ones after it.
        if (Kolumngräns(sida, p) is { } cell) { _kolumndrag = (cell, p.X); return; }
        if (_red.MarkeradBild is { } mb && Layout.Bildruta(mb.Plats) is { } br && br.Sida == sida && Handtag(br.Ruta).Contains(p))
        {
            // The image resize starts from the current width; only OnPointerReleased writes the
            // new size into the document.
            _bilddrag = (mb.Plats, br.Ruta, br.Ruta.Width);
            return;
        }
        // Ctrl+klick öppnar länken under musen.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && (_red.LänkVid(pos) ?? (pos.Index > 0 ? _red.LänkVid(pos with { Index = pos.Index - 1 }) : null)) is { } adress)
        {
            Systemet.Öppna(adress);
            return;
        }
        // An image counts as one character, so clicking it selects that one-character range.
        if (Layout.BildVid(sida, p) is { } bild) { _red.Markera(bild, bild with { Index = bild.Index + 1 }); return; }
        if (e.ClickCount == 2)
        {
            var (från, till) = _red.OrdVid(pos);
            _red.Markera(från, till);
            return;
        }
        // With Shift, the click extends the selection from the anchor instead of moving the caret.
        _red.FlyttaTill(pos, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        _drar = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var (sida, p) = Sidpunkt(e.GetPosition(this));
        // The dragged x is always in the coordinates of the page currently under the pointer.
        if (_kolumndrag is { } kd) { _kolumndrag = kd with { X = p.X }; InvalidateVisual(); }
        else if (_bilddrag is { } bd) { _bilddrag = bd with { Bredd = Math.Clamp(p.X - bd.Ruta.X, 16, Mått.Innehållsbredd) }; InvalidateVisual(); }
        else if (_drar) _red.FlyttaTill(Layout.PositionVid(sida, p), true);
        else
        {
            // Över en kolumngräns visas en pil åt sidorna; annars pekaren som SkrivVy har satt.
            bool gräns = Kolumngräns(sida, p) is not null;
            // The previous cursor is saved only on entering a border and restored only on leaving
            // it, so passing over a border does not lose the cursor SkrivVy set.
            if (gräns && _förraPekare is null) { _förraPekare = Cursor; Cursor = new Cursor(StandardCursorType.SizeWestEast); }
            else if (!gräns && _förraPekare is not null) { Cursor = _förraPekare; _förraPekare = null; }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_kolumndrag is { } kd)
        {
            // Gränsen mellan kolumnen till vänster och den till höger flyttas; båda behåller minst 3 %.
            var bredder = kd.Cell.Tabell.Kolumnbredder.ToArray();
            // k is the rightmost column the cell covers, and the border lies between k and k + 1.
            // The widths are shares of the content width: with 0.5 and 0.5, a 60-pixel drag on 600
            // moves 0.1 and gives 0.6 and 0.4.
            int k = kd.Cell.Kolumn + kd.Cell.Spann - 1;
            // The change is clamped so neither neighbour drops below 0.03.
            double ändring = Math.Clamp((kd.X - kd.Cell.Rekt.Right) / Mått.Innehållsbredd, 0.03 - bredder[k], bredder[k + 1] - 0.03);
            bredder[k] += ändring;
            bredder[k + 1] -= ändring;
            // The drag state is cleared before the editor change, so the redraw that change
            // triggers no longer shows the guide line.
            _kolumndrag = null;
            _red.SättKolumnbredder(kd.Cell.Tabellstart, bredder);
        }
        if (_bilddrag is { } bd)
        {
            _bilddrag = null;
            // The dragged width in pixels is turned back into points before it is stored on the
            // image.
            _red.ÄndraBild(bd.Plats, b => b.MedBredd(bd.Bredd / Sidlayout.PunktTillBildpunkt));
        }
        _drar = false;
        e.Pointer.Capture(null);
        InvalidateVisual();
        // Only a left-button release is reported, matching the presses that start selections and
        // drags.
        if (e.InitialPressMouseButton == MouseButton.Left) MusSläppt?.Invoke();
    }

    /// <summary>Högerklicksmenyn, med rättstavningsförslag först när musen står på ett felstavat ord.</summary>
    private void Högerklick(Position pos)
    {
        // The spelling items and the comment and link items collected here come before the table
        // menu's own entries.
        var först = new List<Control>();
        var stycke = _red.Dokument.Stycken[pos.Stycke];
        if (_visaStavfel && _kontroll is { } k && k.FelVid(stycke, pos.Index) is { } fel)
        {
            string ord = stycke.Text.Substring(fel.Start, fel.Längd);
            Position a = new(pos.Stycke, fel.Start), b = new(pos.Stycke, fel.Slut);
            // Each suggestion replaces the exact span found when the menu opened.
            foreach (var förslag in k.Förslag(ord)) först.Add(Post(förslag, () => _red.ErsättOrd(a, b, förslag)));
            först.Add(Post("Lägg till i ordlistan", () => k.LäggTill(ord)));
            först.Add(Post("Ignorera", () => k.Ignorera(ord)));
            först.Add(new Separator());
        }
        if (_red.KanKommentera) först.Add(Post("Ny kommentar…", () => KommentarBegärd?.Invoke()));
        först.Add(Post("Länk…", () => LänkBegärd?.Invoke()));
        först.Add(new Separator());
        // Tabellmeny adds its entries after the ones in först and returns the menu, which opens on
        // this control.
        Tabellmeny.Högerklick(this, _red, först).Open(this);
    }

    private static MenuItem Post(string text, Action gör)
    {
        var post = new MenuItem { Header = text };
        post.Click += (_, _) => gör();
        return post;
    }

    // ---- Tangenterna ----

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        // Styrtecken (Enter, Tab, Ctrl+bokstav) sköts av OnKeyDown.
        if (e.Handled || string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl)) return;
        _red.Skriv(e.Text);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Meta counts as Ctrl, so Command shortcuts work on macOS.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // AltGr (Ctrl+Alt) med ett tecken som @, £ eller } är text, inte ett kortkommando.
        if (e.Handled || (ctrl && alt && e.KeySymbol is { Length: 1 } tecken && !char.IsLetterOrDigit(tecken[0]))) return;
        // Handled is set only when Tangent recognises the key, so other keys can still reach
        // parent controls.
        e.Handled = Tangent(e.Key, ctrl, alt, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }

    private bool Tangent(Key tangent, bool ctrl, bool alt, bool skift)
    {
        var r = _red;
        switch (tangent)
        {
            case Key.B when ctrl: r.Växla(f => f.Fet, (f, på) => f with { Fet = på }); break;
            case Key.I when ctrl: r.Växla(f => f.Kursiv, (f, på) => f with { Kursiv = på }); break;
            case Key.U when ctrl: r.Växla(f => f.Understruken, (f, på) => f with { Understruken = på }); break;
            case Key.L when ctrl: r.SättJustering(Styckejustering.Vänster); break;
            case Key.E when ctrl: r.SättJustering(Styckejustering.Centrerad); break;
            case Key.R when ctrl: r.SättJustering(Styckejustering.Höger); break;
            case Key.J when ctrl: r.SättJustering(Styckejustering.Marginaler); break;
            case Key.D1 or Key.NumPad1 when ctrl && alt: r.SättMall(Formatmall.Rubrik1); break;
            case Key.D2 or Key.NumPad2 when ctrl && alt: r.SättMall(Formatmall.Rubrik2); break;
            case Key.D3 or Key.NumPad3 when ctrl && alt: r.SättMall(Formatmall.Rubrik3); break;
            case Key.D0 or Key.NumPad0 when ctrl && alt: r.SättMall(Formatmall.Normal); break;
            case Key.N when ctrl && skift: r.SättMall(Formatmall.Normal); break;
            // Ctrl+Shift+Z must come before Ctrl+Z, because a switch takes the first case that
            // matches.
            case Key.Z when ctrl && skift: r.GörOm(); break;
            case Key.Z when ctrl: r.Ångra(); break;
            case Key.Y when ctrl: r.GörOm(); break;
            case Key.X when ctrl: _ = KopieraAsync(true); break;
            case Key.C when ctrl: _ = KopieraAsync(false); break;
            case Key.V when ctrl: _ = KlistraInAsync(); break;
            case Key.A when ctrl: r.MarkeraAllt(); break;
            case Key.F when ctrl: SökBegärd?.Invoke(false); break;
            case Key.H when ctrl: SökBegärd?.Invoke(true); break;
            case Key.K when ctrl: LänkBegärd?.Invoke(); break;
            case Key.F3: NästaTräffBegärd?.Invoke(skift); break;
            case Key.F7: _ = NästaStavfelAsync(); break;
            // Ctrl+Enter inserts a page break and Shift+Enter a line break within the paragraph;
            // plain Enter starts a new paragraph.
            case Key.Enter when ctrl: r.Sidbrytning(); break;
            case Key.Enter when skift: r.Radbrytning(); break;
            case Key.Enter: r.NyttStycke(); break;
            case Key.Back: r.Backsteg(ctrl); break;
            case Key.Delete: r.Radera(ctrl); break;
            // In lists, Tab changes the level, and Shift+Tab raises it back up by one step.
            case Key.Tab when r.TabÄndrarNivå: r.ÄndraNivå(skift ? -1 : 1); break;
            // Otherwise Tab moves to the next or previous cell; when that is not possible, it
            // inserts a tab character.
            case Key.Tab: if (!r.TillCell(skift)) r.Skriv("\t"); break;
            case Key.Left or Key.Right:
                int steg = tangent == Key.Left ? -1 : 1;
                // En markering fälls ihop mot sin början eller sitt slut.
                if (r.HarMarkering && !skift && !ctrl) r.FlyttaTill(steg < 0 ? r.Från : r.Till, false);
                else r.FlyttaTill(ctrl ? r.Ordsteg(r.Markör, steg) : r.Steg(r.Markör, steg), skift);
                break;
            case Key.Up or Key.Down:
                // The remembered x is reused, so a run of up and down presses keeps its column
                // across short lines. The early return skips the reset at the end of the switch.
                double x = _kolumnX ?? Layout.Markörplats(r.Markör).Markör.X;
                r.FlyttaTill(Layout.RadUppNer(r.Markör, tangent == Key.Up ? -1 : 1, x), skift);
                _kolumnX = x;
                return true;
            case Key.PageUp or Key.PageDown:
                var (sida, markör) = Layout.Markörplats(r.Markör);
                // On the first or last page, PageUp and PageDown go to the start or end of the
                // document. Otherwise the caret jumps to the same spot on the neighbouring page.
                int ny = Math.Clamp(sida + (tangent == Key.PageUp ? -1 : 1), 0, Layout.AntalSidor - 1);
                r.FlyttaTill(ny == sida ? (tangent == Key.PageUp ? r.Dokument.Början : r.Dokument.Slutet) : Layout.PositionVid(ny, markör.Center), skift);
                break;
            case Key.Home: r.FlyttaTill(ctrl ? r.Dokument.Början : Layout.Radkant(r.Markör, false), skift); break;
            case Key.End: r.FlyttaTill(ctrl ? r.Dokument.Slutet : Layout.Radkant(r.Markör, true), skift); break;
            default: return false;
        }
        // Every handled key other than up and down forgets the remembered column.
        _kolumnX = null;
        return true;
    }

    /// <summary>F7: markerar nästa felstavade ord efter markeringen.</summary>
    private async Task NästaStavfelAsync()
    {
        if (await Stavningskontroll.Svenska is not { } k) return;
        // The search starts at the end of the selection, so repeated F7 presses move past the
        // misspelling just selected.
        if (k.NästaFel(_red.Dokument, _red.Till) is var (från, till)) _red.Markera(från, till);
        else IngaStavfel?.Invoke();
    }

    // ---- Klippbordet ----

    /// <summary>Kopierar markeringen till klippbordet; <paramref name="klipp"/> tar också bort den.</summary>
    public async Task KopieraAsync(bool klipp)
    {
        if (!_red.HarMarkering) return;
        var kopia = _red.Kopiera();
        // The formatted copy is static and shared by all surfaces, so pasting in another document
        // keeps the formatting.
        _urklipp = kopia;
        if (klipp) _red.RaderaMarkering();
        // Only plain text goes to the system clipboard; the formatting lives only in _urklipp.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } urklipp) await urklipp.SetTextAsync(kopia.Text);
    }

    /// <summary>Klistrar in: eget kopierat med format, annars klippbordets text eller bild.</summary>
    public async Task KlistraInAsync()
    {
        var urklipp = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a system clipboard, the surface's own last copy is used as the clipboard text.
        string? text = urklipp is null ? _urklipp?.Text : await urklipp.TryGetTextAsync();
        // A formatted paste happens only when the clipboard text still equals the last own copy,
        // meaning nothing else has been copied since.
        if (text is not null && _urklipp is { } eget && text == eget.Text) _red.KlistraIn(eget.Stycken);
        else if (!string.IsNullOrEmpty(text)) _red.Skriv(text);
        else if (urklipp is not null && await urklipp.TryGetBitmapAsync() is { } bitmap)
        {
            using var ström = new MemoryStream();
            // The clipboard bitmap is encoded as PNG bytes, which Bild.Läs then reads.
            bitmap.Save(ström, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
            // The limit converts the text width from centimetres to points through 72 points per
            // 2.54 cm, so 16 cm gives about 453.5 points. A null result inserts nothing.
            if (Bild.Läs(ström.ToArray(), _red.Dokument.Sidformat.Textbredd / 2.54 * 72) is { } bild) _red.InfogaBild(bild);
        }
    }
}
