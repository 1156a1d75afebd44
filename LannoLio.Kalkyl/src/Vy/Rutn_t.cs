/*
 * The grid of one sheet, drawn in Render rather than built from one control per cell. Only the
 * visible rows and columns are laid out (frozen ones first, then from the scroll position), by
 * Placera after each scroll, resize or change of the sheet, and every drawing and hit test goes
 * through those two lists. The in-cell editor, the anchor for drop-down menus and the charts are
 * children of this Canvas, so they sit on top of the cells.
 * Every change to the sheet goes through the owning KalkylVy, which keeps the undo stack.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Rutnätet: celler, rubriker, markering, redigering i cellen och fyllhandtaget.</summary>
internal sealed class Rutnät : Canvas
{
    /// <summary>
    /// Sizes: the width of the row-number column, the height of the column-letter row, and the side
    /// of the arrow buttons in cells.
    /// </summary>
    private const double Radrubrik = 46, Kolumnrubrik = 24, Knapp = 16;
    /// <summary>
    /// What the current pointer drag does: set on press, followed in move, finished (and possibly
    /// turned into a change) on release.
    /// </summary>
    private enum Dra { Inget, Markera, Rader, Kolumner, Bredd, Höjd, Fyll }

    private static readonly IBrush Rubrikbakgrund = new SolidColorBrush(Color.Parse("#F1F4F7"));
    private static readonly IBrush RubrikMarkerad = new SolidColorBrush(Color.Parse("#DCE8F2"));
    private static readonly IBrush Markeringsfyllning = new SolidColorBrush(Color.FromArgb(0x22, 0x2E, 0x6F, 0x9E));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#2E6F9E"));
    private static readonly Pen Rutlinje = new(new SolidColorBrush(Color.Parse("#E1E6EB")), 1);
    private static readonly Pen Rubriklinje = new(new SolidColorBrush(Color.Parse("#C9D3DC")), 1);
    private static readonly Pen Låslinje = new(new SolidColorBrush(Color.Parse("#9AA8B6")), 2);
    private static readonly Pen Markeringslinje = new(Accent, 2);
    private static readonly Pen Fyllinje = new(Accent, 1, new DashStyle([3, 3], 0));
    /// <summary>
    /// Shared cache of brushes by ARGB colour, used by Färg; it grows by one for each new colour
    /// drawn.
    /// </summary>
    private static readonly Dictionary<uint, IBrush> Penslar = [];

    private readonly KalkylVy _vy;
    private readonly TextBox _redigerare;
    /// <summary>Ritytan under allt annat (en Panel kan inte rita själv).</summary>
    private readonly Yta _yta;
    /// <summary>
    /// One control per chart Id; Placera adds, updates and removes them to match the sheet's chart
    /// list.
    /// </summary>
    private readonly Dictionary<Guid, DiagramKontroll> _diagram = [];
    /// <summary>
    /// Visible rows and columns as (index, screen position, size), frozen ones first; zero-size
    /// hidden lines are not in the lists.
    /// </summary>
    private List<(int Index, double Pos, double Storlek)> _rader = [], _kolumner = [];
    /// <summary>
    /// _hörn is the selection's corner opposite the active cell; _fyllTill is the cell under the
    /// pointer while the fill handle is dragged.
    /// </summary>
    private CellAdress _hörn, _fyllTill;
    /// <summary>
    /// First scrolled row and column, i.e. the first line shown after the frozen ones.
    /// </summary>
    private int _förstaRad, _förstaKolumn;
    /// <summary>Kolumnen där en rad med Tab började, dit Enter går tillbaka (som i Excel).</summary>
    private int? _tabbStart;
    /// <summary>
    /// _skriver: the edit began by typing, so arrow keys commit and move instead of moving the
    /// caret. _rullar: set while Placera writes the scroll bars, so their ValueChanged does not
    /// scroll again.
    /// </summary>
    private bool _skriver, _rullar;
    private Dra _dra;
    /// <summary>
    /// Index and original size of the column or row being resized; the original size becomes the
    /// undo value on release.
    /// </summary>
    private int _draIndex;
    private double _draStorlek;

    public Rutnät(KalkylVy vy)
    {
        _vy = vy;
        _yta = new Yta(this);
        Focusable = true;
        ClipToBounds = true;
        Background = Brushes.White;
        _redigerare = new TextBox
        {
            IsVisible = false, MinHeight = 0, MinWidth = 0, Padding = new Thickness(3, 1), CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(2), BorderBrush = Accent, VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Every keystroke in the editor is passed on, which keeps the view's formula bar in step.
        _redigerare.TextChanged += (_, _) => RedigeringÄndrad?.Invoke(_redigerare.Text ?? "");
        // _yta is added first, so the editor, Punkt and charts are drawn on top of the cells.
        Children.Add(_yta);
        Children.Add(_redigerare);
        Children.Add(Punkt);
        // A tunnelling handler sees Enter, Tab, Escape and arrows before the TextBox can use them.
        AddHandler(KeyDownEvent, RedigerarTangent, RoutingStrategies.Tunnel);
        // Moving a scroll bar scrolls the grid, except while Placera itself is setting the bar's
        // value.
        Lodrät.ValueChanged += (_, _) => { if (!_rullar) Rulla((int)Lodrät.Value, _förstaKolumn); };
        Vågrät.ValueChanged += (_, _) => { if (!_rullar) Rulla(_förstaRad, (int)Vågrät.Value); };
        ContextMenu = Snabbmeny();
    }

    private Kalkylblad Blad => _vy.Blad;
    public CellAdress Aktiv { get; private set; }
    public Område Markering => new(Aktiv, _hörn);
    public bool Redigerar => _redigerare.IsVisible;
    public ScrollBar Lodrät { get; } = new() { Orientation = Orientation.Vertical, AllowAutoHide = false, SmallChange = 1, LargeChange = 20 };
    public ScrollBar Vågrät { get; } = new() { Orientation = Orientation.Horizontal, AllowAutoHide = false, SmallChange = 1, LargeChange = 5 };
    /// <summary>Osynlig punkt som rullgardinsmenyerna (listruta, filter) visas vid.</summary>
    public Border Punkt { get; } = new() { Width = 1, Height = 1 };
    public event Action? MarkeringÄndrad;
    public event Action<string>? RedigeringÄndrad;

    // ── Markering ──

    public void MarkeraAllt()
    {
        // Select-all puts the active cell at the first cell and the corner at the last one; it
        // does not scroll.
        Aktiv = new CellAdress(0, 0);
        _hörn = new CellAdress(CellAdress.MaxRader - 1, CellAdress.MaxKolumner - 1);
        Ändrad();
    }

    /// <summary>Markerar ett område med den aktiva cellen i hörnet och rullar fram den.</summary>
    public void Markera(CellAdress aktiv, CellAdress? hörn = null)
    {
        // Any explicit selection ends a Tab run, so Enter no longer returns to the Tab start
        // column.
        _tabbStart = null;
        Aktiv = aktiv;
        _hörn = hörn ?? aktiv;
        var m = Markering;
        // Scrolls to the moved corner, except that for whole rows or columns the active cell's
        // column or row is used, so selecting a whole column does not jump to the sheet's last
        // row.
        VisaCell(new CellAdress(m.Rader == CellAdress.MaxRader ? aktiv.Rad : _hörn.Rad, m.Kolumner == CellAdress.MaxKolumner ? aktiv.Kolumn : _hörn.Kolumn));
        Ändrad();
    }

    private void Ändrad()
    {
        _yta.InvalidateVisual();
        MarkeringÄndrad?.Invoke();
    }

    /// <summary>Enter och Tab: nästa cell nedåt eller åt höger (Skift: tillbaka).</summary>
    private void Nästa(bool tab, bool skift)
    {
        // The column where a Tab run began is kept; e.g. Tab from B3 through C3 to D3, then Enter
        // goes to B4.
        var start = _tabbStart ?? Aktiv.Kolumn;
        // Each Tab keeps the starting column; Enter with Shift, or Enter without a Tab run, just
        // moves up or down.
        if (tab) { Flytta(0, skift ? -1 : 1, false, false); _tabbStart = start; }
        else if (_tabbStart is { } k && !skift) Markera(new CellAdress(Aktiv.Rad, k).Flytta(1, 0));
        else Flytta(skift ? -1 : 1, 0, false, false);
    }

    private void Flytta(int dr, int dk, bool utöka, bool tillKanten)
    {
        // Extending moves the corner and keeps the active cell; a plain move moves the active cell
        // and collapses the selection onto it.
        var från = utöka ? _hörn : Aktiv;
        var till = tillKanten ? Kant(från, dr, dk) : Steg(från, dr, dk);
        if (utöka) Markera(Aktiv, till);
        else Markera(till);
    }

    /// <summary>Nästa synliga cell i riktningen; en sammanfogad cell hoppas över i ett steg.</summary>
    private CellAdress Steg(CellAdress a, int dr, int dk)
    {
        // From a merged area, a step down or right starts at its last row or column, so one step
        // leaves the area; up and left start from a itself.
        if (Blad.SammanfogatVid(a) is { } m)
            a = dr > 0 ? a with { Rad = m.Slut.Rad } : dk > 0 ? a with { Kolumn = m.Slut.Kolumn } : a;
        // Hidden rows or columns are stepped over, but the loop stops at the first and last line
        // so it always ends.
        do a = a.Flytta(dr, dk);
        while ((dr != 0 && Blad.ÄrDold(a.Rad) && a.Rad > 0 && a.Rad < CellAdress.MaxRader - 1)
               || (dk != 0 && Blad.ÄrKolumnDold(a.Kolumn) && a.Kolumn > 0 && a.Kolumn < CellAdress.MaxKolumner - 1));
        // Landing inside a merged area selects its top-left cell.
        return Blad.SammanfogatVid(a)?.Start ?? a;
    }

    /// <summary>Ctrl+pil: till kanten av det ifyllda, eller till nästa ifyllda cell.</summary>
    private CellAdress Kant(CellAdress a, int dr, int dk)
    {
        // Without a used area, the area is just the first cell.
        var använt = Blad.AnväntOmråde() ?? new Område(new CellAdress(0, 0));
        bool Fylld(CellAdress c) => !Blad.HämtaVärde(c).ÄrTom;
        // The search may go one row or column past the used area but no further, so it cannot walk
        // across the whole sheet.
        bool Inom(CellAdress c) => c.ÄrGiltig && c.Rad <= använt.Slut.Rad + 1 && c.Kolumn <= använt.Slut.Kolumn + 1;
        var nästa = a.Flytta(dr, dk);
        // At the edge of the sheet the cell stays where it is.
        if (nästa == a) return a;
        // Inside a filled run, the move goes to the run's last filled cell.
        if (Fylld(a) && Fylld(nästa))
        {
            while (Inom(nästa.Flytta(dr, dk)) && nästa.Flytta(dr, dk) != nästa && Fylld(nästa.Flytta(dr, dk))) nästa = nästa.Flytta(dr, dk);
            return nästa;
        }
        while (Inom(nästa) && !Fylld(nästa) && nästa.Flytta(dr, dk) != nästa) nästa = nästa.Flytta(dr, dk);
        // Past the used area without finding a filled cell, down and right stop at the used area's
        // last row or column (never before the start); up and left take the position reached.
        if (!Inom(nästa)) return dr > 0 ? a with { Rad = Math.Max(a.Rad, använt.Slut.Rad) } : dk > 0 ? a with { Kolumn = Math.Max(a.Kolumn, använt.Slut.Kolumn) } : nästa;
        return nästa;
    }

    // ── Rullning och geometri ──

    private void Rulla(int rad, int kolumn)
    {
        // The first row and column are clamped to the sheet, then the lines are recomputed and the
        // grid redrawn.
        _förstaRad = Math.Clamp(rad, 0, CellAdress.MaxRader - 1);
        _förstaKolumn = Math.Clamp(kolumn, 0, CellAdress.MaxKolumner - 1);
        _yta.InvalidateVisual();
        Placera();
    }

    /// <summary>Rullar så att cellen syns (låsta rader och kolumner syns alltid).</summary>
    public void VisaCell(CellAdress a)
    {
        // Scrolling never puts the first row or column inside the frozen ones.
        int rad = Math.Max(_förstaRad, Blad.LåstaRader), kol = Math.Max(_förstaKolumn, Blad.LåstaKolumner);
        if (a.Rad >= Blad.LåstaRader)
        {
            // Height left for scrolled rows: grid height minus the column header and the frozen
            // rows.
            double plats = Bounds.Height - Kolumnrubrik - Summa(0, Blad.LåstaRader, true);
            // A cell above the view becomes the first row; a cell below pulls the first row down
            // just far enough, as computed by Första.
            if (a.Rad < rad) rad = a.Rad;
            rad = Math.Max(rad, Första(a.Rad, plats, true));
        }
        if (a.Kolumn >= Blad.LåstaKolumner)
        {
            double plats = Bounds.Width - Radrubrik - Summa(0, Blad.LåstaKolumner, false);
            if (a.Kolumn < kol) kol = a.Kolumn;
            kol = Math.Max(kol, Första(a.Kolumn, plats, false));
        }
        if (rad != _förstaRad || kol != _förstaKolumn) Rulla(rad, kol);
    }

    /// <summary>Den första raden eller kolumnen från vilken allt till och med <paramref name="sista"/> ryms på platsen.</summary>
    private int Första(int sista, double plats, bool rader)
    {
        // Counts back from sista while the sizes still fit: with rows of 20 and 100 of space,
        // sista 10 gives 6, and rows 6 to 10 fill exactly 100.
        double s = Storlek(sista, rader);
        int i = sista;
        while (i > 0 && s + Storlek(i - 1, rader) <= plats) s += Storlek(--i, rader);
        return i;
    }

    /// <summary>
    /// A hidden row or column has size 0, so it takes no space in any sum or layout.
    /// </summary>
    private double Storlek(int i, bool rader) => rader
        ? (Blad.ÄrDold(i) ? 0 : Blad.Radhöjd(i))
        : (Blad.ÄrKolumnDold(i) ? 0 : Blad.Kolumnbredd(i));

    private double Summa(int från, int till, bool rader)
    {
        double s = 0;
        for (int i = från; i < till; i++) s += Storlek(i, rader);
        return s;
    }

    private void Beräkna()
    {
        _rader = Linjer(Blad.LåstaRader, _förstaRad, Kolumnrubrik, Bounds.Height, true);
        _kolumner = Linjer(Blad.LåstaKolumner, _förstaKolumn, Radrubrik, Bounds.Width, false);
    }

    /// <summary>
    /// Frozen lines are laid out from index 0, then lines from the scroll position on until the
    /// position passes the end, so the last line may be only partly visible.
    /// </summary>
    private List<(int, double, double)> Linjer(int låsta, int första, double start, double slut, bool rader)
    {
        var ut = new List<(int, double, double)>();
        int max = rader ? CellAdress.MaxRader : CellAdress.MaxKolumner;
        double pos = start;
        for (int i = 0; i < låsta && i < max; i++) Lägg(i);
        for (int i = Math.Max(första, låsta); i < max && pos < slut; i++) Lägg(i);
        return ut;

        void Lägg(int i)
        {
            double s = Storlek(i, rader);
            // A zero-size line is left out of the list but still added to the running position,
            // which it does not change.
            if (s > 0) ut.Add((i, pos, s));
            pos += s;
        }
    }

    /// <summary>Skärmläget för radens eller kolumnens början, också utanför det synliga.</summary>
    private double Pos(int i, bool rader)
    {
        // Visible lines are looked up directly; other indexes are computed by summing sizes from
        // the first scrolled line, which gives off-screen positions for merged areas and charts.
        foreach (var l in rader ? _rader : _kolumner)
            if (l.Index == i) return l.Pos;
        int låsta = rader ? Blad.LåstaRader : Blad.LåstaKolumner;
        int första = Math.Max(rader ? _förstaRad : _förstaKolumn, låsta);
        double pos = (rader ? Kolumnrubrik : Radrubrik) + Summa(0, låsta, rader);
        // An index before the first scrolled line gets a position behind the frozen area, found by
        // subtracting the sizes between them.
        return i >= första ? pos + Summa(första, i, rader) : pos - Summa(i, första, rader);
    }

    private Rect Rekt(Område o)
    {
        double x = Pos(o.Start.Kolumn, false), y = Pos(o.Start.Rad, true);
        return new Rect(x, y, Math.Max(0, Pos(o.Slut.Kolumn, false) + Storlek(o.Slut.Kolumn, false) - x),
            Math.Max(0, Pos(o.Slut.Rad, true) + Storlek(o.Slut.Rad, true) - y));
    }

    /// <summary>Cellens ruta – hela det sammanfogade området om cellen ligger i ett.</summary>
    private Rect Cellrekt(CellAdress a) => Rekt(Blad.SammanfogatVid(a) ?? new Område(a));

    /// <summary>Markeringens synliga del (hela rader och kolumner klipps till det synliga).</summary>
    private Rect Synlig(Område o)
    {
        // Before the first layout there are no lines and the empty rectangle is returned.
        if (_rader.Count == 0 || _kolumner.Count == 0) return default;
        // The end is cut to one past the last visible line, so a whole-column selection is drawn
        // only a little beyond the screen.
        int r2 = Math.Min(o.Slut.Rad, _rader[^1].Index + 1), k2 = Math.Min(o.Slut.Kolumn, _kolumner[^1].Index + 1);
        return Rekt(new Område(o.Start, new CellAdress(Math.Max(r2, o.Start.Rad), Math.Max(k2, o.Start.Kolumn))));
    }

    private static int Hitta(List<(int Index, double Pos, double Storlek)> linjer, double v)
    {
        // The first line whose end lies beyond v wins, so a point over the headers maps to the
        // first line.
        foreach (var l in linjer)
            if (v < l.Pos + l.Storlek) return l.Index;
        // A point past the last line maps to the last index, and an empty list gives 0.
        return linjer.Count > 0 ? linjer[^1].Index : 0;
    }

    private CellAdress Cell(Point p) => new(Hitta(_rader, p.Y), Hitta(_kolumner, p.X));

    /// <summary>Kanten mellan två rubriker under punkten (för att dra bredden/höjden), annars null.</summary>
    private static int? Kant(List<(int Index, double Pos, double Storlek)> linjer, double v)
    {
        // A point within 3 pixels of a line's far edge counts as that line's border.
        foreach (var l in linjer)
            if (Math.Abs(v - (l.Pos + l.Storlek)) <= 3) return l.Index;
        return null;
    }

    private bool PåFyllhandtag(Point p)
    {
        var r = Synlig(Markering);
        // The fill handle is hit within 4 pixels of the visible selection's bottom-right corner.
        return r.Width > 0 && Math.Abs(p.X - r.Right) <= 4 && Math.Abs(p.Y - r.Bottom) <= 4;
    }

    /// <summary>Rutan för listrutans pil, till höger om den aktiva cellen.</summary>
    private Rect? Listpil()
    {
        if (Blad.Listval(Aktiv) is null) return null;
        var r = Cellrekt(Aktiv);
        // The list arrow sits just outside the active cell's right edge, aligned with its bottom.
        return new Rect(r.Right + 1, r.Bottom - Knapp, Knapp, Knapp);
    }

    private Rect? Filterknapp(int kolumn)
    {
        if (Blad.Filter is not { } f || kolumn < f.Område.Start.Kolumn || kolumn > f.Område.Slut.Kolumn) return null;
        var r = Rekt(new Område(new CellAdress(f.Rubrikrad, kolumn)));
        // The filter button sits inside the bottom-right corner of each header cell of the filter
        // area; other columns get null.
        return new Rect(r.Right - Knapp - 1, r.Bottom - Knapp - 1, Knapp, Knapp);
    }

    /// <summary>Placerar redigeraren, menypunkten och diagrammen efter rullningen.</summary>
    private void Placera()
    {
        // Lines are recomputed first because every position below is taken from them.
        Beräkna();
        var r = Cellrekt(Aktiv);
        SetLeft(_redigerare, r.X - 1);
        SetTop(_redigerare, r.Y - 1);
        // The editor covers the active cell (or merged area) plus its border, and is never
        // narrower than 80.
        _redigerare.Width = Math.Max(r.Width + 2, 80);
        _redigerare.Height = r.Height + 2;
        // Punkt sits under the active cell's bottom-left corner, where drop-down menus open unless
        // the filter button moves it.
        SetLeft(Punkt, r.X);
        SetTop(Punkt, r.Bottom);

        // Controls for charts that are gone from the sheet are removed from the canvas and the
        // map.
        var finns = Blad.Diagrammen.ToDictionary(d => d.Id);
        foreach (var id in _diagram.Keys.Where(id => !finns.ContainsKey(id)).ToList())
        {
            Children.Remove(_diagram[id]);
            _diagram.Remove(id);
        }
        foreach (var d in Blad.Diagrammen)
        {
            // A new chart gets a control whose move, edit and delete requests go back through the
            // view, so each becomes an undoable change.
            if (!_diagram.TryGetValue(d.Id, out var k))
            {
                _diagram[d.Id] = k = new DiagramKontroll(Blad, d);
                k.Flyttat += (kontroll, rekt) => _vy.ErsättDiagram(kontroll.Diagram, Flyttat(kontroll.Diagram, rekt));
                k.RedigeraBegärt += kontroll => _ = _vy.RedigeraDiagramAsync(kontroll.Diagram);
                k.TaBortBegärt += kontroll => _vy.ErsättDiagram(kontroll.Diagram, null);
                // Selecting one chart deselects all others.
                k.Markerat += kontroll => { foreach (var a in _diagram.Values) a.Vald = a == kontroll; };
                Children.Add(k);
            }
            else if (k.Diagram != d) k.Uppdatera(d);
            else k.InvalidateVisual();
            // Charts are positioned from their anchor cell plus offset, so they scroll with the
            // cells.
            SetLeft(k, Pos(d.Ankare.Kolumn, false) + d.FörskjutningX);
            SetTop(k, Pos(d.Ankare.Rad, true) + d.FörskjutningY);
        }

        // _rullar guards the scroll bar updates so their ValueChanged events do not call Rulla
        // again.
        _rullar = true;
        var använt = Blad.AnväntOmråde();
        // The vertical range reaches 50 rows past the used area or the current position, whichever
        // is larger, so the bar keeps growing as you scroll down; the horizontal one uses 10
        // columns.
        Lodrät.Maximum = Math.Max((använt?.Slut.Rad ?? 0) + 50, _förstaRad + 50);
        // The thumb size is the number of visible lines, at least 1.
        Lodrät.ViewportSize = Math.Max(1, _rader.Count);
        Lodrät.Value = _förstaRad;
        Vågrät.Maximum = Math.Max((använt?.Slut.Kolumn ?? 0) + 10, _förstaKolumn + 10);
        Vågrät.ViewportSize = Math.Max(1, _kolumner.Count);
        Vågrät.Value = _förstaKolumn;
        _rullar = false;
    }

    /// <summary>Diagrammet med ny ankarcell, förskjutning och storlek efter en dragning.</summary>
    private Diagram Flyttat(Diagram d, Rect r)
    {
        // The chart's top-left is kept out of the headers, the cell under it becomes the anchor,
        // and the remaining distance is kept as offset; the size is taken from the dragged
        // rectangle.
        var cell = Cell(new Point(Math.Max(r.X, Radrubrik), Math.Max(r.Y, Kolumnrubrik)));
        return d with
        {
            Ankare = cell, FörskjutningX = r.X - Pos(cell.Kolumn, false), FörskjutningY = r.Y - Pos(cell.Rad, true),
            Bredd = r.Width, Höjd = r.Height,
        };
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        // The drawing surface is sized to the whole grid, since a Canvas does not stretch its
        // children, and then the layout is recomputed.
        base.OnSizeChanged(e);
        (_yta.Width, _yta.Height) = (e.NewSize.Width, e.NewSize.Height);
        Placera();
    }

    /// <summary>Bladet har ändrats: rita om och flytta med diagrammen.</summary>
    public void Uppdatera()
    {
        Placera();
        _yta.InvalidateVisual();
    }

    // ── Redigering ──

    /// <summary>Öppnar redigeraren i den aktiva cellen, med given text eller cellens indata.</summary>
    public void Redigera(string? text = null, bool skriver = false)
    {
        if (Redigerar) return;
        // The cell is scrolled into view before Placera, so the editor is placed over it on
        // screen.
        VisaCell(Aktiv);
        Placera();
        _redigerare.Text = text ?? Blad.HämtaIndata(Aktiv);
        _skriver = skriver;
        _redigerare.IsVisible = true;
        _redigerare.Focus();
        // The caret goes to the end of the text.
        _redigerare.CaretIndex = _redigerare.Text?.Length ?? 0;
    }

    /// <summary>Skriver in det som redigeras; false om vyn inte godtog det (felet visas då).</summary>
    public bool Bekräfta()
    {
        // With no open edit there is nothing to commit, so it counts as success.
        if (!Redigerar) return true;
        // A refused entry keeps the editor open and focused; the view has already shown the error.
        if (!_vy.SättCell(Aktiv, _redigerare.Text ?? ""))
        {
            _redigerare.Focus();
            return false;
        }
        // Only after the cell has been written is the editor closed.
        Avbryt();
        return true;
    }

    /// <summary>Tangentbordet till redigeraren om en cell redigeras, annars till rutnätet.</summary>
    public void Fokusera()
    {
        if (Redigerar) _redigerare.Focus();
        else Focus();
    }

    public void Avbryt()
    {
        // Hiding the editor ends editing, and raising MarkeringÄndrad lets the view reload the
        // formula bar from the sheet now that Redigerar is false.
        _redigerare.IsVisible = false;
        Focus();
        MarkeringÄndrad?.Invoke();
    }

    private void RedigerarTangent(object? avsändare, KeyEventArgs e)
    {
        // Only keys coming from the editor itself are handled here.
        if (!Redigerar || e.Source != _redigerare) return;
        bool skift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        (int dr, int dk)? steg = e.Key switch
        {
            Key.Up when _skriver => (-1, 0),
            Key.Down when _skriver => (1, 0),
            Key.Left when _skriver => (0, -1),
            Key.Right when _skriver => (0, 1),
            _ => null,
        };
        // Arrow keys commit and move only when the edit began by typing; after F2 or a double
        // click they move the caret instead.
        if (e.Key == Key.Escape) Avbryt();
        else if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            // Alt+Enter inserts a line break at the caret instead of committing.
            int i = _redigerare.CaretIndex;
            _redigerare.Text = (_redigerare.Text ?? "").Insert(i, "\n");
            _redigerare.CaretIndex = i + 1;
        }
        else if (e.Key is Key.Enter or Key.Tab) { if (Bekräfta()) Nästa(e.Key == Key.Tab, skift); }
        else if (steg is { } s) { if (Bekräfta()) Flytta(s.dr, s.dk, false, false); }
        else return;
        e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        // Only printable input opens the editor, and only when none is open; the typed text
        // replaces the cell's content.
        if (e.Handled || Redigerar || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        Redigera(e.Text, skriver: true);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Redigerar) return;
        // Meta is treated like Ctrl, so Command shortcuts work on macOS.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool skift = e.KeyModifiers.HasFlag(KeyModifiers.Shift), alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // One page is the visible rows minus the frozen ones minus one, at least 1: 30 visible
        // with 2 frozen moves 27 rows.
        int sida = Math.Max(1, _rader.Count - Blad.LåstaRader - 1);
        switch (e.Key)
        {
            // Alt+Down must come before plain Down, which would otherwise take it.
            case Key.Down when alt: _vy.VisaListval(); break;
            case Key.Up: Flytta(-1, 0, skift, ctrl); break;
            case Key.Down: Flytta(1, 0, skift, ctrl); break;
            case Key.Left: Flytta(0, -1, skift, ctrl); break;
            case Key.Right: Flytta(0, 1, skift, ctrl); break;
            case Key.Enter or Key.Tab: Nästa(e.Key == Key.Tab, skift); break;
            case Key.PageDown: Flytta(sida, 0, skift, false); break;
            case Key.PageUp: Flytta(-sida, 0, skift, false); break;
            case Key.Home when ctrl: Markera(new CellAdress(0, 0)); break;
            case Key.Home: Markera(Aktiv with { Kolumn = 0 }); break;
            // Ctrl+End goes to the last cell of the used area, or the first cell if there is none.
            case Key.End when ctrl: Markera(Blad.AnväntOmråde()?.Slut ?? new CellAdress(0, 0)); break;
            case Key.F2: Redigera(); break;
            case Key.Delete: _vy.Radera(); break;
            // Backspace opens an empty editor in typing mode; the cell changes only when the edit
            // is committed.
            case Key.Back: Redigera("", skriver: true); break;
            // Escape puts away a loaded format brush.
            case Key.Escape: _vy.SättPensel(null); break;
            default:
                // Other Ctrl keys go to the view; keys it does not use stay unhandled.
                if (!ctrl || !_vy.Kortkommando(e.Key, skift)) return;
                break;
        }
        e.Handled = true;
    }

    // ── Mus ──

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.Handled) return;
        var p = e.GetPosition(this);
        var punkt = e.GetCurrentPoint(this).Properties;
        // A click while editing commits first; a refused entry keeps the editor open and the click
        // does nothing else.
        if (Redigerar && !Bekräfta()) return;
        Focus();
        // Clicking the grid deselects every chart.
        foreach (var d in _diagram.Values) d.Vald = false;
        var cell = Cell(p);
        bool iRubrikrad = p.Y < Kolumnrubrik, iRubrikkolumn = p.X < Radrubrik;
        // A right click inside the selection keeps it, so the context menu acts on the whole
        // selection; outside it moves to the clicked cell.
        if (punkt.IsRightButtonPressed)
        {
            if (!iRubrikrad && !iRubrikkolumn && !Markering.Innehåller(cell)) Markera(cell);
            return;
        }
        if (!punkt.IsLeftButtonPressed) return;
        bool skift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        e.Handled = true;

        // The corner above the row numbers selects the whole sheet.
        if (iRubrikrad && iRubrikkolumn) { MarkeraAllt(); return; }
        // Near a column or row border in the headers a resize starts, remembering the old size for
        // undo.
        if (iRubrikrad && Kant(_kolumner, p.X) is int k)
            (_dra, _draIndex, _draStorlek) = (Dra.Bredd, k, Blad.Kolumnbredd(k));
        else if (iRubrikkolumn && Kant(_rader, p.Y) is int r)
            (_dra, _draIndex, _draStorlek) = (Dra.Höjd, r, Blad.Radhöjd(r));
        else if (iRubrikrad)
        {
            _dra = Dra.Kolumner;
            // Shift extends a column selection to the clicked column; otherwise the clicked column
            // alone is selected.
            if (skift) _hörn = new CellAdress(CellAdress.MaxRader - 1, cell.Kolumn);
            else (Aktiv, _hörn) = (new CellAdress(0, cell.Kolumn), new CellAdress(CellAdress.MaxRader - 1, cell.Kolumn));
        }
        else if (iRubrikkolumn)
        {
            _dra = Dra.Rader;
            if (skift) _hörn = new CellAdress(cell.Rad, CellAdress.MaxKolumner - 1);
            else (Aktiv, _hörn) = (new CellAdress(cell.Rad, 0), new CellAdress(cell.Rad, CellAdress.MaxKolumner - 1));
        }
        else if (Listpil() is { } pil && pil.Contains(p)) { _vy.VisaListval(); return; }
        else if (Filterknapp(cell.Kolumn) is { } fk && cell.Rad == Blad.Filter!.Rubrikrad && fk.Contains(p))
        {
            // The list arrow is checked before the filter button, and both before the fill handle
            // and plain selection; Punkt is moved under the filter button before the menu opens so
            // it appears there.
            SetLeft(Punkt, fk.X);
            SetTop(Punkt, fk.Bottom);
            _vy.VisaFiltermeny(cell.Kolumn);
            return;
        }
        else if (PåFyllhandtag(p)) (_dra, _fyllTill) = (Dra.Fyll, Markering.Slut);
        else if (e.ClickCount == 2) { Markera(cell); Redigera(); return; }
        else
        {
            _dra = Dra.Markera;
            // A double click selects the cell and opens the editor. Otherwise, Shift extends to
            // the clicked cell; a plain click inside a merged area selects its top-left cell.
            if (skift) _hörn = cell;
            else Aktiv = _hörn = Blad.SammanfogatVid(cell)?.Start ?? cell;
        }
        // The pointer is captured so moves and the release still arrive when the pointer leaves
        // the grid.
        e.Pointer.Capture(this);
        Ändrad();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_dra == Dra.Inget)
        {
            // Without a drag, the cursor shows what a press would do: resize at header borders,
            // fill at the handle.
            Cursor = p.Y < Kolumnrubrik && p.X > Radrubrik && Kant(_kolumner, p.X) is not null ? new Cursor(StandardCursorType.SizeWestEast)
                : p.X < Radrubrik && p.Y > Kolumnrubrik && Kant(_rader, p.Y) is not null ? new Cursor(StandardCursorType.SizeNorthSouth)
                : PåFyllhandtag(p) ? new Cursor(StandardCursorType.Cross) : Cursor.Default;
            return;
        }
        // Dras markeringen utanför rutnätet rullar det med.
        if (_dra is Dra.Markera or Dra.Fyll or Dra.Rader or Dra.Kolumner)
        {
            // Past an edge the view scrolls one line per move event; up and left scroll only while
            // the view is scrolled past the frozen lines.
            int dr = p.Y > Bounds.Height ? 1 : p.Y < Kolumnrubrik && _förstaRad > Blad.LåstaRader ? -1 : 0;
            int dk = p.X > Bounds.Width ? 1 : p.X < Radrubrik && _förstaKolumn > Blad.LåstaKolumner ? -1 : 0;
            // Rulla recomputes the lines, so the cell found next uses the new scroll position.
            if (dr != 0 || dk != 0) Rulla(_förstaRad + dr, _förstaKolumn + dk);
        }
        var cell = Cell(p);
        switch (_dra)
        {
            case Dra.Markera: _hörn = cell; break;
            case Dra.Rader: _hörn = new CellAdress(cell.Rad, CellAdress.MaxKolumner - 1); break;
            case Dra.Kolumner: _hörn = new CellAdress(CellAdress.MaxRader - 1, cell.Kolumn); break;
            case Dra.Fyll: _fyllTill = cell; break;
            // Width and height are written to the sheet directly during the drag, outside the undo
            // stack; the release records one change from the old to the final size.
            case Dra.Bredd: Blad.SättKolumnbredd(_draIndex, p.X - Pos(_draIndex, false)); Placera(); break;
            case Dra.Höjd: Blad.SättRadhöjd(_draIndex, p.Y - Pos(_draIndex, true)); Placera(); break;
        }
        _yta.InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var dra = _dra;
        _dra = Dra.Inget;
        // Capture is released before the drag's result is handled.
        e.Pointer.Capture(null);
        switch (dra)
        {
            case Dra.Bredd:
                var ä = new Ändring();
                // Each entry is (index, size before the drag, size after it); the size is already
                // in effect, and Utför records it for undo.
                ä.Bredder.Add((_draIndex, _draStorlek, Blad.Kolumnbredd(_draIndex)));
                _vy.Utför(ä);
                break;
            case Dra.Höjd:
                var h = new Ändring();
                h.Höjder.Add((_draIndex, _draStorlek, Blad.Radhöjd(_draIndex)));
                _vy.Utför(h);
                break;
            case Dra.Fyll:
                // The fill is run only if the handle was pulled outside the selection.
                if (FyllMål() is { } mål) _vy.Fyll(Markering, mål);
                break;
            case Dra.Markera or Dra.Rader or Dra.Kolumner:
                // Ending a selection drag applies a loaded brush and refreshes the bars.
                _vy.TillämpaPensel();
                MarkeringÄndrad?.Invoke();
                break;
        }
        _yta.InvalidateVisual();
    }

    /// <summary>Området som fyllhandtaget dragits ut till, i den riktning det dragits längst.</summary>
    private Område? FyllMål()
    {
        var m = Markering;
        var t = _fyllTill;
        // How far the pointer went past each side; negative values mean it did not cross that
        // side.
        int ned = t.Rad - m.Slut.Rad, upp = m.Start.Rad - t.Rad, höger = t.Kolumn - m.Slut.Kolumn, vänster = m.Start.Kolumn - t.Kolumn;
        int mest = Math.Max(Math.Max(ned, upp), Math.Max(höger, vänster));
        // A pointer left inside the selection fills nothing.
        if (mest <= 0) return null;
        // The longest overshoot picks the direction, with ties going to down, then up, right,
        // left: A1:A3 dragged to A7 gives ned 4 and fills A1:A7.
        return mest == ned ? new Område(m.Start, m.Slut with { Rad = t.Rad })
            : mest == upp ? new Område(m.Start with { Rad = t.Rad }, m.Slut)
            : mest == höger ? new Område(m.Start, m.Slut with { Kolumn = t.Kolumn })
            : new Område(m.Start with { Kolumn = t.Kolumn }, m.Slut);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Shift, or a mostly sideways wheel delta, scrolls columns instead of rows.
        bool vågrätt = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y);
        // Each unit of wheel delta moves three lines, with the sign reversed so that a downward
        // delta scrolls forward: Delta.Y of -1 gives 3.
        int steg = (int)Math.Round(-(vågrätt && e.Delta.X != 0 ? e.Delta.X : e.Delta.Y) * 3);
        // Wheel scrolling never puts the first line inside the frozen ones.
        if (vågrätt) Rulla(_förstaRad, Math.Max(Blad.LåstaKolumner, _förstaKolumn + steg));
        else Rulla(Math.Max(Blad.LåstaRader, _förstaRad + steg), _förstaKolumn);
        e.Handled = true;
    }

    private ContextMenu Snabbmeny()
    {
        MenuItem Val(string text, Action gör)
        {
            var m = new MenuItem { Header = text };
            m.Click += (_, _) => gör();
            return m;
        }
        return new ContextMenu
        {
            ItemsSource = new Control[]
            {
                Val("Klipp ut", () => _ = _vy.KopieraAsync(true)),
                Val("Kopiera", () => _ = _vy.KopieraAsync(false)),
                Val("Klistra in", () => _ = _vy.KlistraInAsync()),
                new Separator(),
                Val("Infoga rader", () => _vy.Omflytta(true, true)),
                Val("Ta bort rader", () => _vy.Omflytta(true, false)),
                Val("Infoga kolumner", () => _vy.Omflytta(false, true)),
                Val("Ta bort kolumner", () => _vy.Omflytta(false, false)),
                Val("Dölj", () => _vy.Dölj(true)),
                Val("Visa dolda", () => _vy.Dölj(false)),
                new Separator(),
                Val("Rensa innehållet", _vy.Radera),
            },
        };
    }

    // ── Ritning ──

    private static IBrush Färg(uint argb)
    {
        // Brushes are made once per colour and reused from the shared cache.
        if (!Penslar.TryGetValue(argb, out var p)) Penslar[argb] = p = new SolidColorBrush(Color.FromUInt32(argb));
        return p;
    }

    private sealed class Yta(Rutnät nät) : Control
    {
        /// <summary>
        /// Yta only forwards its rendering to the grid's Rita.
        /// </summary>
        public override void Render(DrawingContext dc) => nät.Rita(dc);
    }

    private void Rita(DrawingContext dc)
    {
        // Nothing is drawn before the first layout has produced lines.
        if (_rader.Count == 0 || _kolumner.Count == 0) return;
        double bredd = Bounds.Width, höjd = Bounds.Height;
        // Cells are drawn clipped to the area below and right of the headers.
        var celler = new Rect(Radrubrik, Kolumnrubrik, Math.Max(0, bredd - Radrubrik), Math.Max(0, höjd - Kolumnrubrik));
        using (dc.PushClip(celler))
        {
            // Fyllning, rutlinjer, sammanfogade celler, text och sist kanterna.
            foreach (var (r, y, h) in _rader)
                foreach (var (k, x, b) in _kolumner)
                    if (Blad.VisatFormat(new CellAdress(r, k)).Fyllning is { } f) dc.FillRectangle(Färg(f), new Rect(x, y, b, h));
            // Grid lines lie on each cell's right and bottom edge, half a pixel in, so a 1-pixel
            // line stays sharp.
            foreach (var (_, x, b) in _kolumner) dc.DrawLine(Rutlinje, new Point(x + b - 0.5, Kolumnrubrik), new Point(x + b - 0.5, höjd));
            foreach (var (_, y, h) in _rader) dc.DrawLine(Rutlinje, new Point(Radrubrik, y + h - 0.5), new Point(bredd, y + h - 0.5));
            var synligt = new Område(new CellAdress(_rader[0].Index, _kolumner[0].Index), new CellAdress(_rader[^1].Index, _kolumner[^1].Index));
            // Only merges touching the visible area are used, except with frozen panes, where
            // every merge is taken, since the frozen lines lie outside that rectangle.
            var sammanfogade = Blad.Sammanfogade.Where(m => m.Överlappar(synligt) || Blad.LåstaRader + Blad.LåstaKolumner > 0).ToList();
            foreach (var m in sammanfogade)
            {
                var r = Rekt(m);
                // A merged area is filled over the grid lines inside it, leaving its right and
                // bottom pixel so its own edge lines stay visible.
                dc.FillRectangle(Blad.VisatFormat(m.Start).Fyllning is { } f ? Färg(f) : Brushes.White, r.Deflate(new Thickness(0, 0, 1, 1)));
                // A merged cell's text can use the whole merged width and never flows further.
                RitaText(dc, m.Start, r, r.Right);
            }
            foreach (var (r, y, h) in _rader)
                foreach (var (k, x, b) in _kolumner)
                {
                    var a = new CellAdress(r, k);
                    // Cells inside a merge skip their own text; other cells may let left-aligned
                    // text flow into empty neighbours.
                    if (sammanfogade.Count == 0 || !sammanfogade.Any(m => m.Innehåller(a)))
                        RitaText(dc, a, new Rect(x, y, b, h), Överflöd(a, x + b));
                }
            foreach (var (r, y, h) in _rader)
                foreach (var (k, x, b) in _kolumner)
                    if (sammanfogade.Count == 0 || !sammanfogade.Any(m => m.Innehåller(new CellAdress(r, k))))
                        RitaKanter(dc, Blad.Format(new CellAdress(r, k)), new Rect(x, y, b, h));
            // Merged areas draw their top-left cell's borders around the whole area.
            foreach (var m in sammanfogade) RitaKanter(dc, Blad.Format(m.Start), Rekt(m));

            // Frozen rows and columns are marked by a heavier line at their end.
            if (Blad.LåstaRader > 0) dc.DrawLine(Låslinje, new Point(Radrubrik, Pos(Blad.LåstaRader, true)), new Point(bredd, Pos(Blad.LåstaRader, true)));
            if (Blad.LåstaKolumner > 0) dc.DrawLine(Låslinje, new Point(Pos(Blad.LåstaKolumner, false), Kolumnrubrik), new Point(Pos(Blad.LåstaKolumner, false), höjd));

            // Markeringen, fyllhandtaget och dragningen av det.
            var mark = Synlig(Markering);
            // The fill handle is a 6×6 square centred on the visible selection's bottom-right
            // corner.
            dc.FillRectangle(Markeringsfyllning, mark);
            dc.DrawRectangle(Markeringslinje, mark);
            if (!Redigerar) dc.DrawRectangle(Markeringslinje, Cellrekt(Aktiv));
            dc.FillRectangle(Accent, new Rect(mark.Right - 3, mark.Bottom - 3, 6, 6));
            // While the handle is dragged, the target area is outlined with a dashed line.
            if (_dra == Dra.Fyll && FyllMål() is { } mål) dc.DrawRectangle(Fyllinje, Synlig(mål));
            // Each header cell of the filter gets its button, highlighted when that column is
            // filtered.
            if (Blad.Filter is { } filter)
                for (int k = filter.Område.Start.Kolumn; k <= filter.Område.Slut.Kolumn; k++)
                    if (Filterknapp(k) is { } fk) Pilknapp(dc, fk, filter.ÄrFiltrerad(k));
            // The list arrow is hidden while the cell is being edited.
            if (Listpil() is { } pil && !Redigerar) Pilknapp(dc, pil, false);
        }
        // Headers are drawn after the cells and outside their clip, so nothing in the cells covers
        // them.
        RitaRubriker(dc, bredd, höjd);
    }

    /// <summary>Hur långt åt höger vänsterställd text får flöda ut över tomma grannceller.</summary>
    private double Överflöd(CellAdress a, double högerkant)
    {
        // Text flows right over empty neighbours until a filled or merged cell; e.g. text in A1
        // with B1 empty and C1 filled may reach B1's right edge.
        int i = _kolumner.FindIndex(l => l.Index == a.Kolumn);
        for (int j = i + 1; j < _kolumner.Count; j++)
        {
            var granne = new CellAdress(a.Rad, _kolumner[j].Index);
            // A neighbour that is part of a merge also stops the flow, even if its value is empty.
            if (!Blad.HämtaVärde(granne).ÄrTom || Blad.SammanfogatVid(granne) is not null) break;
            högerkant = _kolumner[j].Pos + _kolumner[j].Storlek;
        }
        return högerkant;
    }

    private void RitaText(DrawingContext dc, CellAdress a, Rect r, double högerkant)
    {
        var v = Blad.HämtaVärde(a);
        // Empty cells, and values whose shown text is empty, draw nothing.
        if (v.ÄrTom) return;
        var f = Blad.VisatFormat(a);
        var visat = Blad.Visningstext(a);
        if (visat.Text.Length == 0) return;
        var typsnitt = new Typeface(f.Typsnitt is { } t ? new FontFamily(t) : Avalonia.Controls.Documents.TextElement.GetFontFamily(this),
            f.Kursiv ? FontStyle.Italic : FontStyle.Normal, f.Fet ? FontWeight.Bold : FontWeight.Normal);
        // Font size is in points and drawn as points × 4/3 pixels; the colour comes from the
        // display text, then the format, then a fixed default.
        var text = new FormattedText(visat.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typsnitt,
            (f.Storlek ?? Cellformat.Standardstorlek) * 4 / 3, Färg(visat.Färg ?? f.Textfärg ?? 0xFF1F2933));
        if (f.Understruken) text.SetTextDecorations(TextDecorations.Underline);
        // Wrapped text uses the cell width minus a little padding.
        if (f.Radbryt) text.MaxTextWidth = Math.Max(1, r.Width - 6);
        // Standard alignment puts numbers right and text left; any other value is centred.
        var justering = f.Justering != Justering.Standard ? f.Justering
            : v.ÄrTal ? Justering.Höger : v.ÄrText ? Justering.Vänster : Justering.Centrerad;
        double x = justering switch
        {
            Justering.Höger => r.Right - 4 - text.Width,
            Justering.Centrerad => r.X + (r.Width - text.Width) / 2,
            _ => r.X + 3,
        };
        // Text sits 3 pixels above the bottom edge but never above the top edge plus 1.
        double y = Math.Max(r.Y + 1, r.Bottom - text.Height - 3);
        // Left-aligned unwrapped text is clipped at its overflow edge; everything else stays
        // inside its cell.
        var klipp = justering == Justering.Vänster && !f.Radbryt ? r.WithWidth(högerkant - r.X) : r;
        using (dc.PushClip(klipp)) dc.DrawText(text, new Point(x, y));
    }

    private static void RitaKanter(DrawingContext dc, Cellformat f, Rect r)
    {
        // Cells without any border are skipped quickly.
        if (!f.HarKanter) return;
        void Linje(Kantlinje? k, Point a, Point b, Vector dubbel)
        {
            if (k is null) return;
            // A double border is two 1-pixel lines; the second is drawn 2 pixels further into the
            // cell.
            var penna = new Pen(Färg(k.Färg), k.Typ == Linjetyp.Dubbel ? 1 : k.Bredd);
            dc.DrawLine(penna, a, b);
            if (k.Typ == Linjetyp.Dubbel) dc.DrawLine(penna, a + dubbel, b + dubbel);
        }
        Linje(f.Överkant, r.TopLeft, r.TopRight, new Vector(0, 2));
        // Bottom and right lines are shifted half a pixel inward so they fall on the cell's own
        // edge.
        Linje(f.Underkant, r.BottomLeft - new Vector(0, 0.5), r.BottomRight - new Vector(0, 0.5), new Vector(0, -2));
        Linje(f.Vänsterkant, r.TopLeft, r.BottomLeft, new Vector(2, 0));
        Linje(f.Högerkant, r.TopRight - new Vector(0.5, 0), r.BottomRight - new Vector(0.5, 0), new Vector(-2, 0));
    }

    private static void Pilknapp(DrawingContext dc, Rect r, bool aktiv)
    {
        // A highlighted button background marks an active filter on that column.
        dc.DrawRectangle(aktiv ? RubrikMarkerad : Brushes.White, Rubriklinje, r);
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            // The arrow is a filled triangle pointing down, inset from the button's edges.
            gc.BeginFigure(new Point(r.X + 4, r.Y + 6), true);
            gc.LineTo(new Point(r.Right - 4, r.Y + 6));
            gc.LineTo(new Point(r.Center.X, r.Bottom - 5));
            gc.EndFigure(true);
        }
        dc.DrawGeometry(Accent, null, g);
    }

    private void RitaRubriker(DrawingContext dc, double bredd, double höjd)
    {
        var m = Markering;
        dc.FillRectangle(Rubrikbakgrund, new Rect(0, 0, bredd, Kolumnrubrik));
        dc.FillRectangle(Rubrikbakgrund, new Rect(0, 0, Radrubrik, höjd));
        // Column letters are clipped to the area right of the row numbers, so scrolled headers
        // never cover the corner.
        using (dc.PushClip(new Rect(Radrubrik, 0, Math.Max(0, bredd - Radrubrik), Kolumnrubrik)))
            foreach (var (k, x, b) in _kolumner)
                Rubrik(dc, CellAdress.KolumnNamn(k), new Rect(x, 0, b, Kolumnrubrik), k >= m.Start.Kolumn && k <= m.Slut.Kolumn);
        using (dc.PushClip(new Rect(0, Kolumnrubrik, Radrubrik, Math.Max(0, höjd - Kolumnrubrik))))
            foreach (var (r, y, h) in _rader)
                Rubrik(dc, (r + 1).ToString(CultureInfo.InvariantCulture), new Rect(0, y, Radrubrik, h), r >= m.Start.Rad && r <= m.Slut.Rad);
        // Separator lines between the headers and the cells, half a pixel in for sharpness.
        dc.DrawLine(Rubriklinje, new Point(0, Kolumnrubrik - 0.5), new Point(bredd, Kolumnrubrik - 0.5));
        dc.DrawLine(Rubriklinje, new Point(Radrubrik - 0.5, 0), new Point(Radrubrik - 0.5, höjd));
    }

    private static void Rubrik(DrawingContext dc, string text, Rect r, bool markerad)
    {
        if (markerad) dc.FillRectangle(RubrikMarkerad, r);
        dc.DrawLine(Rubriklinje, new Point(r.Right - 0.5, r.Y), new Point(r.Right - 0.5, r.Bottom));
        dc.DrawLine(Rubriklinje, new Point(r.X, r.Bottom - 0.5), new Point(r.Right, r.Bottom - 0.5));
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11,
            markerad ? Accent : Färg(0xFF66727F));
        // The label is centred in its header cell.
        dc.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
    }
}
