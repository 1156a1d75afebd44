/*
 * Lays out a text document onto pages. Bygg walks the paragraphs in order, gets a wrapped Avalonia
 * TextLayout for each through Layout and Skapa, and appends one Radplats per visual line with its
 * page, position and height. It moves to a new page when a line would cross the bottom edge. Table
 * paragraphs go through ByggTabell instead, which sizes each table row by its tallest cell and
 * records a Cellruta per cell. The caret, click, arrow-key, image and selection methods all read
 * Rader and _styckeStart, so they need Bygg to have run for the current Dokument.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Beräknar hur varje stycke faller på sidorna (glyfpositioner för hela dokumentet).
/// </summary>
public sealed class Sidlayout
{
    /// <summary>
    /// Keyed by the paragraph object itself. An entry is reused only while its wrap width still
    /// matches; see Layout.
    /// </summary>
    private readonly ConditionalWeakTable<Stycke, Styckelayout> _cache = [];

    /// <summary>
    /// Renderingens enhet är bildpunkt, men dokumentets mått är utskriftspunkter.
    /// Mallen och inställningarna uttrycker allt i punkter och omräknas här innan
    /// något ritas eller mäts.
    /// </summary>
    public const double PunktTillBildpunkt = 96d / 72;
    /// <summary>Varje listnivå indrar punktlistan (och textens vänsterkant med den).</summary>
    public const double Listindrag = 24;
    /// <summary>Varje nivå indrar raden.</summary>
    public const double Nivåindrag = 48;
    public const double Tabbsteg = 47.24409448818898;
    public const double Sidnummerplats = 48;
    /// <summary>
    /// Cellmarginalen i tabeller: vänster och höger respektive över och under texten.
    /// </summary>
    public const double CellmarginalX = 7;
    public const double CellmarginalY = 3;
    /// <summary>
    /// Setting new measurements clears the whole cache, because every cached layout was wrapped
    /// against the old content width.
    /// </summary>
    public Sidmått Mått
    {
        get => _mått;
        set { _mått = value; _cache.Clear(); }
    }
    private Sidmått _mått = new Sidmått(793.7, 1122.5, 94.5, 94.5, 94.5, 94.5);

    public Textdokument Dokument { get; private set; } = Textdokument.Tomt;
    /// <summary>
    /// Holds one entry per visual line in document order. The lines of paragraph i are contiguous
    /// and start at _styckeStart[i].
    /// </summary>
    public List<Radplats> Rader { get; } = [];
    public List<Cellruta> Celler { get; } = [];
    public int AntalSidor { get; private set; } = 1;
    /// <summary>
    /// Holds the index in Rader of each paragraph's first line.
    /// </summary>
    private int[] _styckeStart = [];
    /// <summary>
    /// Holds the wrap width per paragraph in pixels. Zero means unset, and Layout then falls back
    /// to the content width.
    /// </summary>
    private double[] _tillgänglig = [];

    public static readonly FontFamily Typsnitt = new FontFamily("Calibri, Carlito, Liberation Sans, Arial");

    /// <summary>
    /// Returns the page of the paragraph's first line. The index is clamped to the last line, and
    /// page 0 is returned when nothing has been laid out.
    /// </summary>
    public int SidaFör(int stycke) =>
        Rader.Count == 0 ? 0 : Rader[Math.Min(_styckeStart[stycke], Rader.Count - 1)].Sida;

    public void Bygg(Textdokument dok)
    {
        var mått = Sidmått.Från(dok.Sidformat);
        // Assigns only on a real change, since the setter drops every cached layout.
        if (mått != _mått) Mått = mått;
        Dokument = dok;
        Rader.Clear();
        Celler.Clear();
        // Both arrays are reallocated on every build, so widths set during a previous build do not
        // carry over.
        _styckeStart = new int[dok.Stycken.Count];
        _tillgänglig = new double[dok.Stycken.Count];

        int sida = 0;
        // Tracks the running vertical position in pixels from the page top; it resets to Överst on
        // each new page.
        var y = _mått.Överst;
        var slutY = _mått.Nederkant;

        for (int i = 0; i < dok.Stycken.Count; i++)
        {
            var s = dok.Stycken[i];
            if (s.Cell != null)
            {
                // ByggTabell consumes every paragraph of the table and returns the index of its
                // last one, so the loop's i++ continues after the table.
                i = ByggTabell(i, ref sida, ref y);
                continue;
            }
            var info = Mallinfo.För(s.Mall);
            // The width must be stored before Layout is called, because Layout reads it to wrap
            // and to decide whether the cached layout fits.
            _tillgänglig[i] = _mått.Innehållsbredd;
            Styckelayout l = Layout(i);

            // The forced break happens only when the current page already holds content, so a
            // paragraph already at the page top does not produce a blank page.
            if (s.NySidaFöre && Rader.Count > 0 && Rader[^1].Sida == sida && y > _mått.Överst)
            { sida++; y = _mått.Överst; }

            // Space before a paragraph is dropped at the top of a page. Otherwise it is converted
            // from points, so 12 pt adds 16 px.
            if (y > _mått.Överst) y += s.Avstånd.FöreFör(info) * PunktTillBildpunkt;
            _styckeStart[i] = Rader.Count;

            for (int r = 0; r < l.Layout.TextLines.Count; r++)
            {
                double h = l.Radhöjd(r);
                // Breaking is decided per line, so one paragraph can span pages. The y > Överst
                // check keeps a line taller than the page on its page instead of pushing it on
                // again.
                if (y + h > slutY && y > _mått.Överst) { sida++; y = _mått.Överst; }
                // X is the left margin plus the paragraph indent. Vänster and Höger give the
                // line's horizontal span, which click and arrow-key code use to filter lines.
                Rader.Add(new Radplats(i, r, sida, _mått.Vänster + l.Indrag, y, h,
                    _mått.Vänster, _mått.Bredd - _mått.Höger));
                y += h;
            }
            // Space after is added unless the next paragraph continues the same list form; in that
            // case only a 2 px gap keeps list items together.
            if (s.Lista == Listform.Inget || i + 1 >= dok.Stycken.Count ||
                dok.Stycken[i + 1].Lista != s.Lista)
                y += s.Avstånd.EfterFör(info) * PunktTillBildpunkt;
            else y += 2; // ordnade listor och punktlistor hålls samman
        }
        // The page count is the last page index plus one, so an empty document still has one page.
        AntalSidor = sida + 1;
    }

    /// <summary>
    /// En tabell bryts mellan raderna, aldrig inuti. En rad väger så mycket som
    /// sin högsta cell.
    /// </summary>
    private int ByggTabell(int start, ref int sida, ref double y)
    {
        var dok = Dokument;
        // Gets the index of the table's last paragraph.
        var slut = dok.TabellVid(start)!.Value.Slut;
        var tabell = dok.Stycken[start].Cell!.Tabell;
        var slutY = _mått.Nederkant;
        // Holds the cumulative column edges in pixels from the left margin, with Kolumnbredder as
        // fractions of the content width. Example: fractions 0.5 and 0.5 with a 600 px content
        // width give edges 0, 300 and 600.
        var stopp = new double[tabell.Kolumner + 1];
        for (int k = 0; k < tabell.Kolumner; k++)
            stopp[k + 1] = stopp[k] + tabell.Kolumnbredder[k] * _mått.Innehållsbredd;

        if (dok.Stycken[start].NySidaFöre && Rader.Count > 0 && y > _mått.Överst)
        { sida++; y = _mått.Överst; }

        // Each pass handles one table row. The inner loop advances cell, not the for statement.
        for (int cell = start; cell <= slut;)
        {
            int r = dok.Stycken[cell].Cell!.Rad;
            var rader = new List<List<int>>();
            // Takes consecutive paragraphs with the same row, and groups runs with the same column
            // into one cell. Example: (row 0, col 0), (row 0, col 0), (row 0, col 1) give [[p0,
            // p1], [p2]].
            for (; cell <= slut && dok.Stycken[cell].Cell!.Rad == r; cell++)
            {
                int k = dok.Stycken[cell].Cell!.Kolumn;
                if (rader.Count == 0 || dok.Stycken[cell - 1].Cell!.Kolumn != k ||
                    dok.Stycken[cell - 1].Cell!.Rad != r)
                    rader.Add([]);
                rader[^1].Add(cell);
                // The wrap width is the column width minus both side margins, with a minimum of
                // 20. A 300 px column gives 286. Out-of-range columns are clamped to the last
                // column.
                _tillgänglig[cell] = Math.Max(20, stopp[Math.Min(k + 1, tabell.Kolumner)] -
                    stopp[Math.Min(k, tabell.Kolumner - 1)] - CellmarginalX * 2);
            }
            // The row height is the tallest cell's stacked content plus the top and bottom
            // margins. Cellhöjd lays out each paragraph using the widths just set.
            double höjd = rader.Max(Cellhöjd) + CellmarginalY * 2;
            // Tables break only between rows. A row that starts at the page top stays there even
            // if it is taller than the page.
            if (y + höjd > slutY && y > _mått.Överst)
            {
                sida++;
                y = _mått.Överst;
            }
            foreach (var cellrad in rader)
            {
                int k0 = Math.Min(dok.Stycken[cellrad[0]].Cell!.Kolumn, tabell.Kolumner - 1);
                double vänster = _mått.Vänster + stopp[k0];
                double höger = _mått.Vänster + stopp[k0 + 1];
                // Copies the page and top into locals because ref parameters cannot be captured by
                // the lambda below. Every line of the cell gets this one page.
                int s0 = sida;
                double y0 = y;
                // A second Placera pass, this time with a callback, puts each paragraph's lines at
                // exactly the offsets that Cellhöjd measured.
                Placera(cellrad, (j, dy) =>
                {
                    var l = Layout(j);
                    _styckeStart[j] = Rader.Count;
                    double ty = y0 + CellmarginalY + dy;
                    for (int rd = 0; rd < l.Layout.TextLines.Count; rd++)
                    {
                        double h = l.Radhöjd(rd);
                        Rader.Add(new Radplats(j, rd, s0, vänster + CellmarginalX + l.Indrag, ty, h,
                            vänster, höger));
                        ty += h;
                    }
                });
                // Each cell box spans the full row height, so every cell in a row is drawn the
                // same height.
                Celler.Add(new Cellruta(sida, new Rect(vänster, y, höger - vänster, höjd), start, r,
                    k0, tabell.Kolumner));
            }
            y += höjd;
        }
        // Adds a fixed 4 px gap after the table; no space-after from the cells is used here.
        y += 4;
        return slut;

        double Cellhöjd(List<int> cellrad) => Placera(cellrad, null);

        // Stacks a cell's paragraphs and returns their total height. Between paragraphs the gap is
        // 2 px for the same list form, otherwise the previous paragraph's space after. Space
        // before is not used, and heights include the line-spacing factor.
        double Placera(List<int> stycken, Action<int, double>? placera)
        {
            double dy = 0;
            for (int i = 0; i < stycken.Count; i++)
            {
                int j = stycken[i];
                if (i > 0)
                {
                    var a = dok.Stycken[stycken[i - 1]];
                    dy += a.Lista != Listform.Inget && a.Lista == dok.Stycken[j].Lista
                        ? 2
                        : a.Avstånd.EfterFör(Mallinfo.För(a.Mall)) * PunktTillBildpunkt;
                }
                placera?.Invoke(j, dy);
                dy += Layout(j).Höjd;
            }
            return dy;
        }
    }

    public Styckelayout Layout(int i)
    {
        var s = Dokument.Stycken[i];
        // Reuses the cached layout only if its width is within 0.01 px of the wanted width.
        // Otherwise it builds a new layout and replaces the cached entry.
        double tillgänglig = _tillgänglig[i] > 0 ? _tillgänglig[i] : _mått.Innehållsbredd;
        if (_cache.TryGetValue(s, out var befintligt) && Math.Abs(befintligt.Tillgänglig - tillgänglig) < .01)
            return befintligt;
        var l = Skapa(s, tillgänglig);
        _cache.AddOrUpdate(s, l);
        return l;
    }

    Styckelayout Skapa(Stycke s, double tillgänglig)
    {
        var info = Mallinfo.För(s.Mall);
        // The indent is the template indent plus the list or level indent. List paragraphs get 24
        // px per level counting level 0 as one step (level 1 gives 48). Other paragraphs get Nivå
        // × 48 px.
        double indrag = info.Indrag + (s.Lista != Listform.Inget
            ? Listindrag * (s.Nivå + 1) : s.Nivå * Nivåindrag);
        double tabultabb = 0;
        var innehåll = s.Innehåll;
        if (innehåll != null && innehåll.Nivå > 0)
        {
            // Each Innehåll level above the first adds 18 pt, which is 24 px. The wrap width also
            // loses another Nivåindrag.
            indrag += (innehåll.Nivå - 1) * 18 * PunktTillBildpunkt;
            tabultabb = Nivåindrag;
        }
        // An empty paragraph is still laid out with a zero-width space from Textkälla, so it gets
        // one line with a real height.
        bool tom = s.Längd == 0;
        double bredd = Math.Max(20, tillgänglig - indrag - tabultabb);
        var standard = Egenskaper(info, Teckenformat.Standard);
        var justering = s.Justering switch
        {
            Styckejustering.Centrerad => TextAlignment.Center,
            Styckejustering.Höger => TextAlignment.Right,
            Styckejustering.Marginaler => TextAlignment.Justify,
            _ => TextAlignment.Left
        };
        var props = new Styckeegenskaper(FlowDirection.LeftToRight, justering, true, false, standard,
            TextWrapping.Wrap, double.NaN, 0, 0);
        // The height is unbounded, so every wrapped line is produced.
        var layout = new TextLayout(new Textkälla(s, info, bredd, standard), props,
            TextTrimming.None, bredd, double.PositiveInfinity, 0);
        // Holds each line's top relative to the paragraph, unscaled by line spacing, in TextLayout
        // coordinates. Heights of 20 and 18 give 0 and 20.
        var radY = new double[layout.TextLines.Count];
        double y = 0;
        for (int j = 0; j < radY.Length; j++)
        {
            radY[j] = y;
            y += layout.TextLines[j].Height;
        }
        return new Styckelayout
        {
            Layout = layout, RadY = radY, Indrag = indrag, Tom = tom,
            Bredd = bredd, Tillgänglig = tillgänglig, Radavstånd = s.Avstånd.Rad
        };
    }

    /// <summary>
    /// Egenskaper för ett teckenformat i en given mall.
    /// </summary>
    static GenericTextRunProperties Egenskaper(Mallinfo info, Teckenformat f)
    {
        var direkt = f.Typsnitt;
        // A direct font on the format is tried first, with the fallback families listed after it.
        var typsnitt = direkt != null ? new FontFamily($"{direkt}, Calibri, Carlito, Arial") : Typsnitt;
        // A run is italic or bold if either the format or the template says so, so a format cannot
        // switch off a template's bold.
        var typeface = new Typeface(typsnitt,
            f.Kursiv || info.Kursiv ? FontStyle.Italic : FontStyle.Normal,
            f.Fet || info.Fet ? FontWeight.Bold : FontWeight.Normal,
            FontStretch.Normal);
        TextDecorationCollection? decorations = null;
        // Links are underlined even when Understruken is not set.
        if (f.Understruken || f.Genomstruken || f.Länk != null)
        {
            decorations = new TextDecorationCollection();
            if (f.Understruken || f.Länk != null)
                foreach (var d in Avalonia.Media.TextDecorations.Underline) decorations.Add(d);
            if (f.Genomstruken)
                foreach (var d in Avalonia.Media.TextDecorations.Strikethrough) decorations.Add(d);
        }
        // The size in points comes from the format, or else the template, and is converted to
        // pixels: 11 pt gives about 14.67 px.
        double storlek = (f.Storlek ?? info.Storlek) * PunktTillBildpunkt;
        // An explicit colour wins. Links without one get the fixed link colour, and other text
        // gets the template colour.
        var textfarg = f.Färg ?? (f.Länk != null ? 0xFF0563C1u : info.Färg);
        // Överstrykning, when set, becomes the run's background brush.
        return new GenericTextRunProperties(typeface, storlek,
            decorations,
            new SolidColorBrush(Color.FromUInt32(textfarg)),
            f.Överstrykning is { } streck ? new SolidColorBrush(Color.FromUInt32(streck)) : null,
            BaselineAlignment.Baseline);
    }

    // ** Markörer
    private int RadFör(Position p, Styckelayout l)
    {
        var linjer = l.Layout.TextLines;
        for (int i = 0; i < linjer.Count; i++)
        {
            int slut = linjer[i].FirstTextSourceIndex + linjer[i].Length;
            if (p.Index < slut || i == linjer.Count - 1) return i;
        }
        return 0;
    }

    /// <summary>Markörens sida och ruta för en position.</summary>
    public (int Sida, Rect Ruta) Markörplats(Position p)
    {
        // The layout's x offset is added to the line's X. An empty paragraph uses the line's
        // alignment start instead of a hit test.
        var l = Layout(p.Stycke);
        int r = RadFör(p, l);
        var rad = Rader[_styckeStart[p.Stycke] + r];
        double x = l.Tom ? AlignX(l, 0) : l.Layout.HitTestTextPosition(p.Index).X;
        var linje = l.Layout.TextLines[r];
        return (rad.Sida, new Rect(rad.X + x, rad.Y, 1, linje.Height));
    }

    /// <summary>
    /// Justeringsförskjutning för en rad i stycket.
    /// </summary>
    static double AlignX(Styckelayout l, int rad) => l.Layout.TextLines[rad].Start;

    // ** Klick och piltangenter
    /// <summary>Dokumentposition intill en punkt på en given sida.</summary>
    public Position PositionVid(int sida, Point p)
    {
        // Looks only at lines on this page. A page without lines gives the document end if it lies
        // past the last page, otherwise the start.
        var rader = Rader.Where(r => r.Sida == sida).ToList();
        if (rader.Count == 0)
            return sida >= AntalSidor ? Dokument.Slutet : Dokument.Början;
        // Vid klick utanför raderna gäller närmaste rad, både när höjden och när
        // horisonten hamnar utanför.
        var dentreandenvad = rader.Where(r => p.X >= r.Vänster && p.X < r.Höger).ToList();
        // Prefers lines whose horizontal span holds the point, which picks the right table column.
        if (dentreandenvad.Count > 0) rader = dentreandenvad;
        // The distance is 0 inside a line, the gap to the top above it, and the gap to the bottom
        // plus .001 below it. So a point exactly on a boundary picks the line starting there.
        var rad = rader.MinBy(r => p.Y < r.Y ? r.Y - p.Y : p.Y >= r.Y + r.Höjd ? p.Y - r.Y - r.Höjd + .001 : 0)!;
        return PositionPåRad(rad, p.X);
    }

    /// <summary>
    /// Närmsta dokumentposition till en horisontell plats på en given rad.
    /// </summary>
    Position PositionPåRad(Radplats rad, double x)
    {
        var s = Dokument.Stycken[rad.Stycke];
        var l = Layout(rad.Stycke);
        if (l.Tom) return new Position(rad.Stycke, 0);
        var lay = l.Layout;
        // Hit-tests at the vertical middle of the line in layout coordinates, with x made relative
        // to the line's start.
        var hit = lay.HitTestPoint(new Point(x - rad.X, l.RadY[rad.Rad] + l.Layout.TextLines[rad.Rad].Height / 2));
        int i = Math.Clamp(hit.TextPosition, 0, s.Längd);
        // En position precis vid brytgränsen ritas av nästa rad.
        var linje = l.Layout.TextLines[rad.Rad];
        int slut = linje.FirstTextSourceIndex + linje.Length;
        // On every line but the last, a hit at or past the line end is pulled back onto this line.
        // Example: a line ending at 10 turns 10 into 9, since RadFör puts 10 on the next line.
        if (rad.Rad < l.Layout.TextLines.Count - 1 && i >= slut)
            i = Math.Max(linje.FirstTextSourceIndex, slut - 1);
        return new Position(rad.Stycke, i);
    }

    /// <summary>Position en visuell rad upp eller ner, med samma horisontell plats.</summary>
    public Position RadUppNer(Position p, int riktning, double x)
    {
        var nu = Rader[_styckeStart[p.Stycke] + RadFör(p, Layout(p.Stycke))];
        // Candidates lie strictly below (or above) the current line on the same page or on later
        // (or earlier) pages, with a 0.5 px tolerance.
        var kandidater = Rader.Where(r => riktning > 0
            ? r.Sida > nu.Sida || (r.Sida == nu.Sida && r.Y >= nu.Y + nu.Höjd - .5)
            : r.Sida < nu.Sida || (r.Sida == nu.Sida && r.Y + r.Höjd <= nu.Y + .5)).ToList();
        if (kandidater.Count == 0)
            return riktning > 0 ? Dokument.Slutet : Dokument.Början;
        var intill = kandidater.Where(r => x >= r.Vänster && x < r.Höger).ToList();
        if (intill.Count > 0) kandidater = intill;
        // Picks the nearest line: the smallest (page, Y) going down, the largest going up.
        var rad = riktning > 0 ? kandidater.MinBy(r => (r.Sida, r.Y))! : kandidater.MaxBy(r => (r.Sida, r.Y))!;
        return PositionPåRad(rad, x);
    }

    /// <summary>Radens början eller slut, för markören.</summary>
    public Position Radkant(Position p, bool slut)
    {
        var s = Dokument.Stycken[p.Stycke];
        var l = Layout(p.Stycke);
        if (l.Tom) return p with { Index = 0 };
        var linje = l.Layout.TextLines[RadFör(p, l)];
        if (!slut) return p with { Index = linje.FirstTextSourceIndex };
        int i = linje.FirstTextSourceIndex + linje.Length;
        // The end of a non-final line is pulled back one character so the caret stays on that
        // line. Example: a line covering 0 to 9 in a 30-character paragraph gives 9, and the last
        // line gives 30.
        if (i < s.Längd) i = Math.Max(linje.FirstTextSourceIndex, i - 1);
        return p with { Index = Math.Min(i, s.Längd) };
    }

    // ** Bilder
    /// <summary>Bildens storlek i dokumentet, som aldrig är bredare än radfältet.</summary>
    public static Size Bildstorlek(Bild bild, double maxBredd)
    {
        // Converts from points to pixels and scales down with the aspect ratio kept. Example:
        // 300×150 pt is 400×200 px, and a 200 px limit gives 200×100.
        double b = bild.Bredd * PunktTillBildpunkt;
        double h = bild.Höjd * PunktTillBildpunkt;
        if (b <= maxBredd) return new Size(b, h);
        return new Size(maxBredd, maxBredd / b * h);
    }

    /// <summary>
    /// Caches each decoded bitmap against its image byte array so it is reused across draws.
    /// </summary>
    static readonly ConditionalWeakTable<byte[], Bitmap> Bitmappar = [];

    public static void RitaBild(DrawingContext dc, Bild bild, Rect ruta)
    {
        var källa = Bitmappar.GetValue(bild.Data, d =>
        {
            // A decode failure stores null, and a grey box with a cross is drawn in its place.
            try { return new Bitmap(new MemoryStream(d)); } catch { return null!; }
        });
        if (källa != null) dc.DrawImage(källa, ruta);
        else
        {
            var pen = new Pen(Brushes.Gray);
            dc.DrawRectangle(Brushes.Gainsboro, pen, ruta);
            dc.DrawLine(pen, ruta.TopLeft, ruta.BottomRight);
            dc.DrawLine(pen, ruta.TopRight, ruta.BottomLeft);
        }
    }

    /// <summary>Bildens ruta på sidan.</summary>
    public (int Sida, Rect Ruta)? Bildruta(Position p)
    {
        if (Dokument.Stycken[p.Stycke].BildVid(p.Index) is not { } bild) return null;
        var l = Layout(p.Stycke);
        // Bilden står på radens baslinje.
        int r = RadFör(p, l);
        var rad = Rader[_styckeStart[p.Stycke] + r];
        // Computes the same size that Bildkörning gave the run, using the paragraph's wrap width.
        var storlek = Bildstorlek(bild, l.Bredd);
        double x = l.Layout.HitTestTextPosition(p.Index).X;
        var linje = l.Layout.TextLines[r];
        // Puts the image's bottom edge on the baseline: line top plus baseline minus image height.
        double y = rad.Y + linje.Baseline - storlek.Height;
        return (rad.Sida, new Rect(new Point(rad.X + x, y), storlek));
    }

    /// <summary>Bildens position om muspunkten ligger över den, annars null.</summary>
    public Position? BildVid(int sida, Point punkt)
    {
        // Checks each paragraph with a line on this page once.
        foreach (int stycke in Rader.Where(r => r.Sida == sida).Select(r => r.Stycke).Distinct())
        {
            if (Dokument.Stycken[stycke] is not { HarBilder: true } s) continue;
            int index = 0;
            foreach (var bit in s.Bitar)
            {
                if (bit.Bild != null && Bildruta(new Position(stycke, index)) is (var bsida, var ruta)
                    && bsida == sida && ruta.Contains(punkt))
                    return new Position(stycke, index);
                // Advances the index by each bit's text length, the same way Textkälla counts
                // positions.
                index += bit.Text.Length;
            }
        }
        return null;
    }

    /// <summary>
    /// Markerade rektanglar (med sida) för ett textintervall.
    /// </summary>
    public IEnumerable<(int Sida, Rect Ruta)> Markering(Position a, Position b)
    {
        var min = Position.Min(a, b);
        var max = Position.Max(a, b);
        // An empty selection yields no rectangles.
        if (min == max) yield break;
        for (int i = min.Stycke; i <= max.Stycke; i++)
        {
            var s = Dokument.Stycken[i];
            var l = Layout(i);
            int fran = i == min.Stycke ? min.Index : 0;
            int till = i == max.Stycke ? max.Index : s.Längd;
            var rader = Rader.Skip(_styckeStart[i]).Take(l.Layout.TextLines.Count).ToList();
            if (!l.Tom && till > fran)
                foreach (var b2 in l.Layout.HitTestTextRange(fran, till - fran))
                {
                    // Maps each hit rectangle to a line by comparing its Y with RadY (0.5 px
                    // tolerance), clamped to the paragraph's lines. The drawn height is the full
                    // scaled line height.
                    int r = Array.FindLastIndex(l.RadY, y => y <= b2.Y + .5);
                    if (r < 0) r = 0;
                    var rad = rader[Math.Min(r, rader.Count - 1)];
                    yield return (rad.Sida, new Rect(rad.X + b2.X, rad.Y, b2.Width, rad.Höjd));
                }
            // Every paragraph except the last gets a 6 px box at its end, so the selected
            // paragraph break shows.
            if (i < max.Stycke)
            {
                var (sida, ruta) = Markörplats(new Position(i, s.Längd));
                yield return (sida, new Rect(ruta.X, ruta.Y, 6, ruta.Height));
            }
        }
    }

    public sealed class Styckelayout
    {
        public required TextLayout Layout { get; init; }
        public required double[] RadY { get; init; }
        public required double Indrag { get; init; }
        public required double Bredd { get; init; }
        public required double Tillgänglig { get; init; }
        public bool Tom { get; init; }
        /// <summary>
        /// Line and paragraph heights are scaled by Radavstånd; RadY is not.
        /// </summary>
        public double Radhöjd(int r) => Layout.TextLines[r].Height * Radavstånd;
        public double Höjd => Layout.Height * Radavstånd;
        public double Radavstånd { get; init; } = 1;
    }

    /// <summary>
    /// Feeds runs to TextLayout. Each request returns a run from the index to the end of the bit
    /// that holds it.
    /// </summary>
    private sealed class Textkälla(Stycke s, Mallinfo info, double maxBredd, TextRunProperties standard) : ITextSource
    {
        /// <summary>
        /// A zero-width space stands in for an empty paragraph so it still yields one line at the
        /// default size.
        /// </summary>
        readonly string _text = s.Längd == 0 ? "\u200B" : s.Text;
        public TextRun GetTextRun(int index)
        {
            if (index >= _text.Length) return new TextEndOfParagraph();
            if (s.Längd == 0) return new TextCharacters(_text, standard);
            int i = 0;
            foreach (var bit in s.Bitar)
            {
                int slut = i + bit.Text.Length;
                if (index < slut)
                {
                    var props = Egenskaper(info, bit.Format);
                    return bit.Bild is { } bild
                        ? new Bildkörning(bild, maxBredd, props)
                        : new TextCharacters(_text.AsMemory(index, slut - index), props);
                }
                i = slut;
            }
            return new TextEndOfParagraph();
        }
    }

    /// <summary>
    /// Draws an image inline as one text position, sized by Bildstorlek at the paragraph's wrap
    /// width.
    /// </summary>
    private sealed class Bildkörning(Bild bild, double maxBredd, TextRunProperties egenskaper) : DrawableTextRun
    {
        private readonly Size _storlek = Bildstorlek(bild, maxBredd);
        public override Size Size => _storlek;
        public override int Length => 1;
        public override TextRunProperties Properties => egenskaper;
        public override void Draw(DrawingContext dc, Avalonia.Point origin) => RitaBild(dc, bild, new Rect(origin, _storlek));
    }
}
