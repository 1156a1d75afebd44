/*
 * Lays out a document's paragraphs and tables as a flat list of placed lines on fixed-size pages,
 * then answers cursor, hit-test and selection queries against that list. Bygg walks the paragraphs
 * top to bottom, carrying a page index and a y coordinate, and starts a new page whenever a line,
 * rule or table row would cross the bottom edge; tables go to ByggTabell, which sizes each row
 * from its tallest visible cell and records cell rectangles. Each paragraph's Avalonia TextLayout
 * is built by Skapa from a custom text source and is cached per paragraph instance together with
 * the width it was wrapped to. The query methods combine TextLayout hit testing with Rader, using
 * _styckeStart to turn a paragraph-local line number into an index in Rader, so they rely on Bygg
 * having run for the current document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Sidlayouten — delar dokumentets stycken och tabeller i rader på sidor.
///
/// Alla längder i modellen är i punkter; layouten görs i bildpunkter vid 96 dpi,
/// så skalan är 96/72.
/// </summary>
public sealed class Sidlayout
{
    // Skalan från punkter till bildpunkter vid 96 dpi.
    public const double PunktTillBildpunkt = 96.0 / 72.0;

    /// <summary>
    /// Default family list, used by Egenskaper only when neither the character format nor the theme
    /// supplies a font name.
    /// </summary>
    public static readonly FontFamily Typsnitt = new("Calibri, Carlito, Liberation Sans, Arial");

    // Indraget per listnivå i bildpunkter.
    public const double Listindrag = 24;

    public const double Tabbsteg = 47.24409448818898;
    public const double Nivåindrag = 48;

    public const double Sidnummerplats = 48;
    /// <summary>
    /// Vertical band reserved for a rule before a paragraph; Bygg records the rule 8 pixels down,
    /// in the middle of this band.
    /// </summary>
    public const double Linjehöjd = 16;
    // Cellernas inre marginaler i bildpunkter.
    public const double CellmarginalX = 7;
    /// <summary>
    /// Both margins are applied twice: X narrows a cell's wrapping width by 14 pixels, Y adds 6
    /// pixels to every row's height.
    /// </summary>
    public const double CellmarginalY = 3;

    // Sidmåtten i bildpunkter: A4 med 25 mm marginaler.
    private Sidmått _mått = new(793.7, 1122.5, 94.5, 94.5, 94.5, 94.5);

    // Layouten per stycke, cachad på styckets instans; den byggs om när den
    // tillgängliga bredden ändras.
    private readonly ConditionalWeakTable<Stycke, Styckelayout> _cache = new();

    public Textdokument Dokument { get; private set; } = Textdokument.Tomt;
    // Alla rader i dokumentets ordning, med sida och plats i bildpunkter.
    public List<Radplats> Rader { get; } = [];

    // Tabellcellernas rutor; en cell som fortsätter på nästa sida får en ny ruta där.
    public List<Cellruta> Celler { get; } = [];

    // Linjerna före stycken: sida och y i bildpunkter.
    public List<(int Sida, double Y)> Linjer { get; } = [];
    /// <summary>
    /// For each paragraph, the index in Rader of its first placed line; every query adds a local
    /// line number from RadFör to this to find the placed line.
    /// </summary>
    private int[] _styckeStart = [];
    /// <summary>
    /// Wrapping width per paragraph, written before Layout is called: the content width for body
    /// paragraphs and the cell width minus margins for cell paragraphs; a zero entry makes Layout
    /// fall back to the content width.
    /// </summary>
    private double[] _tillgänglig = [];
    public int AntalSidor { get; private set; } = 1;

    /// <summary>Sidmåtten i bildpunkter för pappersformatet.</summary>
    public Sidmått Mått
    {
        get { return _mått; }
        set
        {
            _mått = value;
            // Cached layouts were wrapped under the old measures, so all of them are discarded.
            _cache.Clear();
        }
    }

    // Sidan för ett stycke (dess första rad).
    public int SidaFör(int stycke) => Rader.Count == 0 ? 0 : Rader[Math.Min(_styckeStart[stycke], Rader.Count - 1)].Sida;

    /// <summary>
    /// Rebuilds all placed lines, cell rectangles and rules from scratch; y is the top of the next
    /// free line on page sida, and every page-break check also requires y to be below the top
    /// margin, so content taller than a page is placed at the top of a page instead of pushing
    /// forever.
    /// </summary>
    public void Bygg(Textdokument dok)
    {
        var d = Sidmått.Från(dok.Sidformat);
        // Going through the Mått setter only when the measures changed keeps the layout cache
        // across rebuilds with the same paper format.
        if (d != _mått) Mått = d;
        Dokument = dok;
        Rader.Clear();
        Celler.Clear();
        Linjer.Clear();
        _styckeStart = new int[dok.Stycken.Count];
        _tillgänglig = new double[dok.Stycken.Count];
        int sida = 0;
        double y = _mått.Överst;
        double bottenKant = _mått.Nederkant;

        for (int i = 0; i < dok.Stycken.Count; i++)
        {
            Stycke s = dok.Stycken[i];

            // Hela tabellen byggs från sitt första stycke; slingan fortsätter efter tabellens sista.
            if (s.Cell is not null)
            {
                // ByggTabell advances sida and y through ref and returns the table's last
                // paragraph, so the loop's i++ resumes right after the table.
                i = ByggTabell(i, ref sida, ref y);
                continue;
            }

            Mallinfo info = Mallinfo.För(s.Mall, dok.Tema);
            // Set before Layout(i) so the cached layout is checked against the page content width.
            _tillgänglig[i] = _mått.Innehållsbredd;
            Styckelayout layout = Layout(i);

            // Sidbrytning före stycket, om sidan redan har innehåll.
            if (s.NySidaFöre && Rader.Count > 0 && Rader[^1].Sida == sida && y > _mått.Överst)
            {
                sida++;
                y = _mått.Överst;
            }

            // Space before is dropped at the top of a page; otherwise 12 pt of space becomes 16
            // pixels.
            if (y > _mått.Överst) y += s.Avstånd.FöreFör(info) * PunktTillBildpunkt;

            if (s.LinjeFöre)
            {
                // Linjen flyttas till nästa sida om den inte får plats.
                if (y + Linjehöjd > bottenKant && y > _mått.Överst)
                {
                    sida++;
                    y = _mått.Överst;
                }
                Linjer.Add((sida, y + 8));
                y += Linjehöjd;
            }

            // Recorded before the lines are added, so it is the index of this paragraph's first
            // line.
            _styckeStart[i] = Rader.Count;

            for (int r = 0; r < layout.Layout.TextLines.Count; r++)
            {
                double h = layout.Radhöjd(r);
                // Each line is checked on its own, so a paragraph can split across pages between
                // any two lines.
                if (y + h > bottenKant && y > _mått.Överst)
                {
                    sida++;
                    y = _mått.Överst;
                }
                // The left and right bounds span the full content area, which lets hit testing
                // tell body lines apart from the narrower table-cell lines.
                Rader.Add(new(i, r, sida, _mått.Vänster + layout.Indrag, y, h, _mått.Vänster, _mått.Bredd - _mått.Höger));
                y += h;
            }

            // Avståndet efter ett stycke läggs till, men mellan stycken i samma
            // lista blir det bara två bildpunkter.
            bool iLista = s.Lista != Listtyp.Ingen && i + 1 < dok.Stycken.Count && dok.Stycken[i + 1].Lista == s.Lista;
            // Only the next paragraph's list type is compared, so two consecutive items of the
            // same list get 2 pixels while the last item gets its full space after, e.g. 6 pt as 8
            // pixels.
            y += iLista ? 2 : s.Avstånd.EfterFör(info) * PunktTillBildpunkt;
        }

        // Always at least 1, even for a document with no lines.
        AntalSidor = sida + 1;
    }

    /// <summary>
    /// Bygger tabellen som börjar vid stycket <paramref name="start"/> rad för rad och
    /// returnerar tabellens sista stycke. En rad som inte får plats flyttas till nästa sida.
    /// </summary>
    private int ByggTabell(int start, ref int sida, ref double y)
    {
        Textdokument dok = Dokument;
        // Slut is the table's last paragraph, inclusive.
        int slut = dok.TabellVid(start)!.Value.Slut;
        Tabell tabell = dok.Stycken[start].Cell!.Tabell;
        double bottenKant = _mått.Nederkant;
        // Kolumnernas gränser i bildpunkter från innehållets vänsterkant.
        double[] gräns = new double[tabell.Kolumner + 1];
        for (int k = 0; k < tabell.Kolumner; k++)
            gräns[k + 1] = gräns[k] + tabell.Kolumnbredder[k] * _mått.Innehållsbredd;
        // Same page-break rule as for a paragraph, applied once for the whole table.
        if (dok.Stycken[start].NySidaFöre && Rader.Count > 0 && y > _mått.Överst) { sida++; y = _mått.Överst; }
        // Celler som spänner över flera rader: deras ruta i Celler förlängs för varje
        // rad som cellen fortsätter i.
        var löpande = new Dictionary<(int Rad, int Kolumn), int>();

        // j is advanced only by the inner while, which consumes one whole table row per pass.
        for (int j = start; j <= slut;)
        {
            // Styckena i cellraden, grupperade per kolumn.
            int rad = dok.Stycken[j].Cell!.Rad;
            var kolumner = new List<List<int>>();
            // Consecutive paragraphs with the same row number form one table row, and a run of
            // paragraphs with the same column forms one cell.
            while (j <= slut && dok.Stycken[j].Cell!.Rad == rad)
            {
                // Clamping keeps a column index past the last column from reading outside gräns.
                int k = Math.Min(dok.Stycken[j].Cell!.Kolumn, tabell.Kolumner - 1);
                // The first test short-circuits when kolumner is empty, so Stycken[j - 1] is not
                // read for the table's first paragraph.
                if (kolumner.Count == 0 || dok.Stycken[j - 1].Cell!.Kolumn != dok.Stycken[j].Cell!.Kolumn || dok.Stycken[j - 1].Cell!.Rad != rad)
                    kolumner.Add([]);
                kolumner[^1].Add(j);
                int sp = Spann(tabell, rad, k);
                // A cell spanning two columns of 150 and 450 gets 600 - 14 = 586 pixels to wrap
                // in; the width never goes below 20.
                double bredd = gräns[Math.Min(k + sp, tabell.Kolumner)] - gräns[k];
                _tillgänglig[j] = Math.Max(20, bredd - 2 * CellmarginalX);
                j++;
            }

            // Radens höjd är den högsta synliga cellens.
            double höjd = kolumner.Where(c => !Täckt(tabell, c[0])).Select(c => Uppmätthöjd(c)).DefaultIfEmpty(0).Max() + 2 * CellmarginalY;
            // Rows are never split: the whole row moves to the next page if it does not fit.
            if (y + höjd > bottenKant && y > _mått.Överst) { sida++; y = _mått.Överst; }

            // Löpande celler förlängs, eller får en ny ruta när raden hamnar på en ny sida.
            foreach ((int Rad, int Kolumn) k in löpande.Keys.ToList())
            {
                int i = löpande[k];
                // A merged cell stays running while the current row is within its last row; after
                // that it is dropped.
                if (tabell.SpannVid(k.Rad, k.Kolumn) is { } spann && rad <= spann.SistaRad)
                {
                    Cellruta ruta = Celler[i];
                    // On the same page the existing rectangle grows by this row's height; on a new
                    // page a fresh rectangle starts at the row's y and replaces the tracked index,
                    // so later rows extend the new one.
                    if (ruta.Sida == sida)
                        Celler[i] = ruta with { Rekt = new Rect(ruta.Rekt.X, ruta.Rekt.Y, ruta.Rekt.Width, ruta.Rekt.Height + höjd) };
                    else
                    {
                        Celler.Add(ruta with { Sida = sida, Rekt = new Rect(ruta.Rekt.X, y, ruta.Rekt.Width, höjd) });
                        löpande[k] = Celler.Count - 1;
                    }
                }
                else löpande.Remove(k);
            }

            foreach (List<int> cell in kolumner)
            {
                int k = Math.Min(dok.Stycken[cell[0]].Cell!.Kolumn, tabell.Kolumner - 1);
                // En täckt cell får rader utan höjd och ingen egen ruta.
                bool täckt = Täckt(tabell, cell[0]);
                // A covered cell is treated as one column wide.
                int sp = täckt ? 1 : Spann(tabell, rad, k);
                double vänster = _mått.Vänster + gräns[k];
                double höger = _mått.Vänster + gräns[Math.Min(k + sp, tabell.Kolumner)];
                // Copies are needed because ref parameters cannot be captured by the lambda; all
                // of a cell's lines go on the row's page, even if the row overflows it.
                int sida0 = sida; double y0 = y;
                Placera(cell, (j0, dy) =>
                {
                    Styckelayout l = Layout(j0);
                    _styckeStart[j0] = Rader.Count;
                    double ry = y0 + CellmarginalY + dy;
                    for (int r = 0; r < l.Layout.TextLines.Count; r++)
                    {
                        // Lines of a covered cell get zero height, so they take no vertical space.
                        double h = täckt ? 0 : l.Radhöjd(r);
                        Rader.Add(new(j0, r, sida0, vänster + CellmarginalX + l.Indrag, ry, h, vänster, höger));
                        ry += h;
                    }
                });
                if (!täckt)
                {
                    // Only visible cells get a rectangle, sized to the full row height so all
                    // cells in the row line up.
                    Celler.Add(new(sida, new(vänster, y, höger - vänster, höjd), start, rad, k, tabell.Kolumner, tabell, sp));
                    // Only merges covering more than one row are tracked for extension on later
                    // rows.
                    if (tabell.SpannVid(rad, k) is { Rader: > 1 }) löpande[(rad, k)] = Celler.Count - 1;
                }
            }
            y += höjd;
        }

        // A fixed 4 pixel gap follows every table, whatever the last paragraph's space after is.
        y += 4; // mellanrum efter tabellen
        return slut;
    }

    // Om cellen täcks av en sammanslagen cell.
    private bool Täckt(Tabell tabell, int j)
    {
        Cellplats? cell = Dokument.Stycken[j].Cell;
        // A paragraph outside any table is never covered.
        return cell is not null && tabell.ÄrTäckt(cell.Rad, cell.Kolumn);
    }

    // Antal kolumner som cellen med sitt övre vänstra hörn vid (rad, k) spänner över.
    private int Spann(Tabell tabell, int rad, int k)
    {
        // Only the top-left corner of a merged area reports its column count; every other cell
        // counts as one column.
        if (tabell.SpannVid(rad, k) is { } cell && cell.Rad == rad && cell.Kolumn == k) return cell.Kolumner;
        return 1;
    }

    // Höjden för en cells stycken.
    private double Uppmätthöjd(List<int> stycken) => Placera(stycken, null);

    /// <summary>
    /// Lägger cellens stycken under varandra och anropar <paramref name="placera"/> med
    /// varje stycke och dess y inom cellen. Returnerar den sammanlagda höjden.
    /// </summary>
    private double Placera(List<int> stycken, Action<int, double>? placera)
    {
        // Paragraphs in a cell get no space before; between them comes 2 pixels inside one list,
        // or the previous paragraph's space after.
        double y = 0;
        for (int i = 0; i < stycken.Count; i++)
        {
            int sj = stycken[i];
            // Mellan stycken i samma lista två bildpunkter, annars föregående styckes avstånd efter.
            if (i > 0)
            {
                Stycke förra = Dokument.Stycken[stycken[i - 1]];
                y += förra.Lista != Listtyp.Ingen && förra.Lista == Dokument.Stycken[sj].Lista
                    ? 2
                    : förra.Avstånd.EfterFör(Mallinfo.För(förra.Mall, Dokument.Tema)) * PunktTillBildpunkt;
            }
            // With a null callback this only measures, which is how Uppmätthöjd works.
            placera?.Invoke(sj, y);
            y += Layout(sj).Höjd;
        }
        return y;
    }

    /// <summary>
    /// One paragraph's cached layout; Tillgänglig is the width it was built for and is what Layout
    /// compares to decide whether it can be reused.
    /// </summary>
    public sealed class Styckelayout
    {
        public required TextLayout Layout { get; init; }
        /// <summary>
        /// Line tops inside the TextLayout, unscaled by line spacing, so they are in the layout's
        /// own coordinates rather than page positions.
        /// </summary>
        public required double[] RadY { get; init; }
        public required double Indrag { get; init; }
        public required double Bredd { get; init; }
        public required double Tillgänglig { get; init; }
        public bool Tom { get; init; }

        /// <summary>
        /// Only placement on the page is scaled: a 20 pixel line with spacing 1.15 takes 23 pixels,
        /// while the TextLayout itself stays unscaled.
        /// </summary>
        public double Radhöjd(int r) => Layout.TextLines[r].Height * Radavstånd;
        public double Höjd => Layout.Height * Radavstånd;
        public double Radavstånd { get; init; } = 1;
    }

    /// <summary>
    /// Returns the cached layout when it was built for a width within 0.01 pixels of the current
    /// one; otherwise it rebuilds it and replaces the cache entry.
    /// </summary>
    public Styckelayout Layout(int i)
    {
        Stycke s = Dokument.Stycken[i];
        double tillgänglig = _tillgänglig[i] > 0 ? _tillgänglig[i] : _mått.Innehållsbredd;
        if (_cache.TryGetValue(s, out Styckelayout? kvar) && Math.Abs(kvar.Tillgänglig - tillgänglig) < 0.01)
            return kvar;

        kvar = Skapa(s, tillgänglig);
        _cache.AddOrUpdate(s, kvar);
        return kvar;
    }

    private Styckelayout Skapa(Stycke s, double tillgänglig)
    {
        Mallinfo info = Mallinfo.För(s.Mall, Dokument.Tema);

        // A plain paragraph at level 2 gets 96 extra pixels; list items are indented one step more
        // than their level, so level 0 gets 24 and level 1 gets 48.
        double indrag = info.Indrag + (s.Lista == Listtyp.Ingen ? s.Nivå * Nivåindrag : (s.Nivå + 1) * Listindrag);

        // Innehållsförteckningens rader dras in per nivå och lämnar plats till höger
        // för sidnumret.
        double etiketthöger = 0;
        if (s.Innehåll is { Nivå: > 0 })
        {
            // Each level past the first adds 18 pt, so level 3 adds 48 pixels.
            indrag += (s.Innehåll.Nivå - 1) * 18 * PunktTillBildpunkt;
            etiketthöger = Sidnummerplats;
        }

        bool tomt = s.Längd == 0;
        // The wrap width never drops below 20 pixels, even when indents exceed the available
        // width.
        double bredd = Math.Max(20, tillgänglig - indrag - etiketthöger);

        GenericTextRunProperties standard = Egenskaper(info, Teckenformat.Standard);

        var justering = s.Justering switch
        {
            Styckejustering.Centrerad => TextAlignment.Center,
            Styckejustering.Höger => TextAlignment.Right,
            Styckejustering.Marginaler => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };
        var pp = new Styckeegenskaper(FlowDirection.LeftToRight, justering, true, false, standard, TextWrapping.Wrap,
            double.NaN, 0, 0);

        // The layout wraps at bredd with no height limit, so every line is produced; the text
        // source gets the same width so images are shrunk to fit a line.
        var layout = new TextLayout(new Textkälla(s, info, bredd, standard), pp, TextTrimming.None, bredd, double.PositiveInfinity);

        // Radernas överkant inom stycket.
        double[] radY = new double[layout.TextLines.Count];
        // Line tops are running sums of the unscaled line heights, starting at 0.
        double y = 0;
        for (int r = 0; r < radY.Length; r++)
        {
            radY[r] = y;
            y += layout.TextLines[r].Height;
        }

        return new Styckelayout
        {
            Layout = layout,
            RadY = radY,
            Indrag = indrag,
            Tom = tomt,
            Bredd = bredd,
            Tillgänglig = tillgänglig,
            Radavstånd = s.Avstånd.Rad,
        };
    }

    /// <summary>
    /// Decoded bitmaps are shared by all layouts, keyed by the image's byte array instance.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Avalonia.Media.Imaging.Bitmap> Bitmappar = new();

    /// <summary>
    /// Bildens storlek i bildpunkter, förminskad med bibehållna proportioner så att
    /// den inte blir bredare än <paramref name="maxBredd"/>.
    /// </summary>
    public static Size Bildstorlek(Bild bild, double maxBredd)
    {
        // An image of 600 by 300 pt becomes 800 by 400 pixels; with maxBredd 500 it becomes 500 by
        // 250.
        double b = bild.Bredd * PunktTillBildpunkt;
        double h = bild.Höjd * PunktTillBildpunkt;
        // Written as a negation so that a NaN maxBredd also leaves the size unscaled.
        if (!(b > maxBredd)) return new(b, h);
        return new(maxBredd, maxBredd / b * h);
    }

    /// <summary>
    /// Ritar bilden i rutan, eller en grå ruta med kryss om bilddata inte kan avkodas.
    /// </summary>
    public static void RitaBild(DrawingContext dc, Bild bild, Rect ruta)
    {
        Avalonia.Media.Imaging.Bitmap? bitmap = Bitmappar.GetValue(bild.Data, data =>
        {
            // Any decoding exception makes the factory return null, which leads to the placeholder
            // below.
            try { return new Avalonia.Media.Imaging.Bitmap(new MemoryStream(data)); }
            catch { return null!; }
        });
        if (bitmap is not null) dc.DrawImage(bitmap, ruta);
        else
        {
            var rampenna = new Pen(Brushes.Gray);
            dc.DrawRectangle(Brushes.Gainsboro, rampenna, ruta);
            dc.DrawLine(rampenna, ruta.TopLeft, ruta.BottomRight);
            dc.DrawLine(rampenna, ruta.TopRight, ruta.BottomLeft);
        }
    }

    // Styckets text som textkörningar, en per textbit; en bild blir en egen körning.
    // Ett tomt stycke får ett nollbrett tecken så att raden får höjd.
    private sealed class Textkälla : ITextSource
    {
        private readonly Stycke _s;
        private readonly Mallinfo _info;
        private readonly double _maxBredd;
        private readonly TextRunProperties _standard;
        private readonly string _text;

        public Textkälla(Stycke s, Mallinfo info, double maxBredd, TextRunProperties standard)
        {
            _s = s;
            _info = info;
            _maxBredd = maxBredd;
            _standard = standard;
            // The full paragraph text is kept, so indices from the TextLayout are the same as
            // positions in the paragraph.
            _text = _s.Längd == 0 ? "\u200B" : _s.Text;
        }

        public TextRun GetTextRun(int index)
        {
            // Each request returns a run from index to the end of the bit containing it, so a bit
            // broken across lines is resumed in the middle.
            if (index >= _text.Length) return new TextEndOfParagraph();
            if (_s.Längd == 0) return new TextCharacters(_text, _standard);

            int start = 0;
            foreach (Textbit bit in _s.Bitar)
            {
                int slut = start + bit.Text.Length;
                if (index < slut)
                {
                    var props = Sidlayout.Egenskaper(_info, bit.Format);
                    // An image run reports a length of 1, so the next request starts one position
                    // later.
                    if (bit.Bild is { } bild) return new Bildkörning(bild, _maxBredd, props);
                    return new TextCharacters(_text.AsMemory(index, slut - index), props);
                }
                start = slut;
            }
            return new TextEndOfParagraph();
        }
    }

    /// <summary>
    /// En bild som en körning i textraden, ett tecken lång.
    /// </summary>
    private sealed class Bildkörning : DrawableTextRun
    {
        private readonly Bild _bild;
        private readonly Size _storlek;
        private readonly TextRunProperties _egenskaper;

        public Bildkörning(Bild bild, double maxBredd, TextRunProperties egenskaper)
        {
            _bild = bild;
            // Sized with the paragraph's wrap width, so an inline image is never wider than a
            // line; Bildruta computes the same size.
            _storlek = Bildstorlek(bild, maxBredd);
            _egenskaper = egenskaper;
        }

        public override Size Size => _storlek;
        // Bildens nederkant står på baslinjen (som i Bildruta).
        public override double Baseline => _storlek.Height;
        public override int Length => 1;
        public override TextRunProperties Properties => _egenskaper;
        public override void Draw(DrawingContext dc, Point origin) => RitaBild(dc, _bild, new Rect(origin, _storlek));
    }

    private static GenericTextRunProperties Egenskaper(Mallinfo info, Teckenformat f)
    {
        // An explicit font in the character format wins, then the theme's list for the style's
        // font, each with fallback families appended.
        FontFamily familj = f.Typsnitt is { } namn ? new FontFamily(namn + ", Calibri, Carlito, Arial")
            : Dokumenttema.Typsnittslista(info.Typsnitt) is { } tema ? new FontFamily(tema + ", Calibri, Carlito, Arial") : Typsnitt;
        // Bold and italic are on if either the style or the character format sets them, so a
        // format cannot turn off the style's bold.
        var typeface = new Typeface(
            familj,
            f.Kursiv || info.Kursiv ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal,
            f.Fet || info.Fet ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal,
            FontStretch.Normal);

        TextDecorationCollection? dekorationer = null;
        // Links are always underlined, whether or not the format sets underline.
        if (f.Understruken || f.Genomstruken || f.Länk is not null)
        {
            dekorationer = new TextDecorationCollection();
            if (f.Understruken || f.Länk is not null) dekorationer.AddRange(TextDecorations.Underline);
            if (f.Genomstruken) dekorationer.AddRange(TextDecorations.Strikethrough);
        }

        // Länkar utan egen färg ritas blå; text med kommentar får en ljusgul bakgrund.
        var förgrund = new SolidColorBrush(Color.FromUInt32(f.Färg ?? (f.Länk is not null ? Teckenformat.Länkfärg : info.Färg)), 1);
        // An explicit highlight colour takes precedence over the comment background.
        SolidColorBrush? bakgrund = f.Överstrykning is { } öfärg ? new SolidColorBrush(Color.FromUInt32(öfärg), 1)
            : f.Kommentar is not null ? new SolidColorBrush(Color.FromUInt32(0xFFFFF1B8), 1) : null;

        // Sizes are in points; 11 pt becomes about 14.67 pixels.
        return new GenericTextRunProperties(typeface, (f.Storlek ?? info.Storlek) * PunktTillBildpunkt, dekorationer, förgrund, bakgrund);
    }

    // Raden i styckets layout som positionen hamnar på.
    private int RadFör(Position p, Styckelayout l)
    {
        var rader = l.Layout.TextLines;
        for (int r = 0; r < rader.Count; r++)
        {
            int slut = rader[r].FirstTextSourceIndex + rader[r].Length;
            if (p.Index < slut || r == rader.Count - 1) return r;
        }
        return 0;
    }

    public (int Sida, Rect Markör) Markörplats(Position p)
    {
        Styckelayout l = Layout(p.Stycke);
        int r = RadFör(p, l);
        // The placed line is the paragraph's first entry in Rader plus the local line number.
        Radplats rad = Rader[_styckeStart[p.Stycke] + r];
        // Ett tomt stycke har ingen text att träffa; markören står vid radens början.
        double x = l.Tom ? AlignX(l, 0) : l.Layout.HitTestTextPosition(p.Index).X;
        return (rad.Sida, new(rad.X + x, rad.Y, 1, l.Layout.TextLines[r].Height));
    }

    /// <summary>
    /// The line's Start is its horizontal offset from alignment, so centered or right-aligned empty
    /// paragraphs put the caret where the text would start.
    /// </summary>
    private static double AlignX(Styckelayout l, int rad) => l.Layout.TextLines[rad].Start;

    public Position PositionVid(int sida, Point p)
    {
        // A page with no lines gives the document's start if it is a valid page, otherwise its
        // end.
        var påSidan = Rader.Where(r => r.Sida == sida).ToList();
        if (påSidan.Count == 0) return sida < AntalSidor ? Dokument.Början : Dokument.Slutet;

        // Lines whose horizontal band contains x are preferred, so a click in a table column picks
        // that column's lines.
        var iBandet = påSidan.Where(r => p.X >= r.Vänster && p.X < r.Höger).ToList();
        if (iBandet.Count > 0) påSidan = iBandet;

        // Distance is 0 inside a line, the gap to its top above it, and the gap to its bottom plus
        // 0.001 below it; at y 102, between a line ending at 100 and one starting at 104, that
        // gives 2.001 against 2, so the lower line wins.
        Radplats rad = påSidan.MinBy(r => p.Y < r.Y ? r.Y - p.Y : p.Y >= r.Y + r.Höjd ? p.Y - (r.Y + r.Höjd) + 0.001 : 0)!;
        return PositionPåRad(rad, p.X);
    }

    private Position PositionPåRad(Radplats rad, double x)
    {
        Stycke s = Dokument.Stycken[rad.Stycke];
        Styckelayout l = Layout(rad.Stycke);
        if (l.Tom) return new(rad.Stycke, 0);

        var layout = l.Layout;
        // The layout is hit-tested at the vertical middle of the line in its own coordinates, with
        // x made relative to the line's indented start.
        var träff = layout.HitTestPoint(new(x - rad.X, l.RadY[rad.Rad] + l.Layout.TextLines[rad.Rad].Height / 2));
        int index = Math.Clamp(träff.TextPosition, 0, s.Längd);

        // Vid en radbrytning hör positionen till radens sista tecken, inte nästa rads början.
        var radtext = l.Layout.TextLines[rad.Rad];
        int radslut = radtext.FirstTextSourceIndex + radtext.Length;
        // On a line of indices 0 to 9, a hit past its end gives 10, which is moved back to 9; the
        // last line keeps its end position.
        if (rad.Rad < l.Layout.TextLines.Count - 1 && index >= radslut) index = Math.Max(radtext.FirstTextSourceIndex, radslut - 1);

        return new(rad.Stycke, index);
    }

    /// <summary>
    /// Bildens ruta och sida för en bild vid positionen, eller null om där inte finns någon bild.
    /// </summary>
    public (int Sida, Rect Ruta)? Bildruta(Position p)
    {
        Bild? bild = Dokument.Stycken[p.Stycke].BildVid(p.Index);
        if (bild is null) return null;

        Styckelayout l = Layout(p.Stycke);
        int r = RadFör(p, l);
        Radplats rad = Rader[_styckeStart[p.Stycke] + r];
        // Computed the same way as the inline run's size, so the box matches the drawn image.
        Size storlek = Bildstorlek(bild, l.Bredd);
        double x = l.Layout.HitTestTextPosition(p.Index).X;
        // Bilden står på radens grundlinje.
        double y = rad.Y + l.Layout.TextLines[r].Baseline - storlek.Height;
        return (rad.Sida, new(new(rad.X + x, y), storlek));
    }

    /// <summary>Positionen för en bild på sidan, om punkten träffar en.</summary>
    public Position? BildVid(int sida, Point punkt)
    {
        // Only paragraphs with a line on this page are searched; start tracks each bit's offset,
        // and the first image whose box contains the point wins.
        foreach (int i in Rader.Where(r => r.Sida == sida).Select(r => r.Stycke).Distinct())
        {
            Stycke s = Dokument.Stycken[i];
            if (!s.HarBilder) continue;
            int start = 0;
            foreach (Textbit bit in s.Bitar)
            {
                if (bit.Bild is not null && Bildruta(new Position(i, start)) is { } ruta && ruta.Sida == sida && ruta.Ruta.Contains(punkt))
                    return new Position(i, start);
                start += bit.Text.Length;
            }
        }
        return null;
    }

    /// <summary>
    /// Markeringens rutor mellan två positioner, rad för rad med sida. Vid varje
    /// styckeslut utom det sista visas en smal ruta för styckebrytningen.
    /// </summary>
    public IEnumerable<(int Sida, Rect Ruta)> Markering(Position a, Position b)
    {
        Position från = Position.Min(a, b), till = Position.Max(a, b);
        // Equal positions select nothing, so no rectangles are produced.
        if (från == till) yield break;

        for (int i = från.Stycke; i <= till.Stycke; i++)
        {
            Stycke s = Dokument.Stycken[i];
            Styckelayout l = Layout(i);
            int start = i == från.Stycke ? från.Index : 0;
            int slut = i == till.Stycke ? till.Index : s.Längd;
            // This paragraph's placed lines, in the same order as its layout lines.
            var rader = Rader.Skip(_styckeStart[i]).Take(l.Layout.TextLines.Count).ToList();

            // An empty paragraph contributes no text rectangle but still gets the break marker
            // below.
            if (!l.Tom && slut > start)
            foreach (Rect r in l.Layout.HitTestTextRange(start, slut - start))
            {
                // Each rectangle is mapped back to its layout line by its top, with half a pixel
                // of slack, then redrawn at the placed line's y and full scaled height.
                int rad = Array.FindLastIndex(l.RadY, y => y <= r.Y + 0.5);
                if (rad < 0) rad = 0;
                Radplats p = rader[Math.Min(rad, rader.Count - 1)];
                yield return (p.Sida, new Rect(p.X + r.X, p.Y, r.Width, p.Höjd));
            }

            if (i < till.Stycke)
            {
                (int sida, Rect markör) = Markörplats(new Position(i, s.Längd));
                // Every paragraph except the last gets a 6 pixel block at its end to show the
                // selected paragraph break.
                yield return (sida, new Rect(markör.X, markör.Y, 6, markör.Height));
            }
        }
    }

    ///<summary>
    /// Positionen på raden ovanför (<paramref name="riktning"/> &lt;= 0) eller nedanför,
    /// närmast <paramref name="x"/>.
    /// </summary>
    public Position RadUppNer(Position p, int riktning, double x)
    {
        // The placed line the position is currently on.
        Radplats nu = Rader[_styckeStart[p.Stycke] + RadFör(p, Layout(p.Stycke))];
        // Going down keeps lines on later pages or starting at or below the current line's bottom;
        // going up keeps lines ending at or above its top, both with half a pixel of slack.
        var kvar = Rader.Where(r => riktning > 0
            ? r.Sida > nu.Sida || (r.Sida == nu.Sida && r.Y >= nu.Y + nu.Höjd - 0.5)
            : r.Sida < nu.Sida || (r.Sida == nu.Sida && r.Y + r.Höjd <= nu.Y + 0.5)).ToList();
        if (kvar.Count == 0) return riktning > 0 ? Dokument.Slutet : Dokument.Början;

        // Rader vars bredd omfattar x föredras, så att markören stannar i samma tabellkolumn.
        var iBandet = kvar.Where(r => x >= r.Vänster && x < r.Höger).ToList();
        if (iBandet.Count > 0) kvar = iBandet;

        // The nearest line in reading order: the smallest page and y going down, the largest going
        // up.
        Radplats rad = riktning > 0
            ? kvar.MinBy(r => (r.Sida, r.Y))!
            : kvar.MaxBy(r => (r.Sida, r.Y))!;
        return PositionPåRad(rad, x);
    }

    /// <summary>Positionen vid början eller slutet av raden där positionen står.</summary>
    public Position Radkant(Position p, bool slut)
    {
        Stycke s = Dokument.Stycken[p.Stycke];
        Styckelayout l = Layout(p.Stycke);
        if (l.Tom) return p with { Index = 0 };
        TextLine rad = l.Layout.TextLines[RadFör(p, l)];
        if (!slut) return p with { Index = rad.FirstTextSourceIndex };
        int i = rad.FirstTextSourceIndex + rad.Length;
        // Före styckets slut står radens slut på dess sista tecken.
        if (i < s.Längd) i = Math.Max(rad.FirstTextSourceIndex, i - 1);
        return p with { Index = Math.Min(i, s.Längd) };
    }
}
