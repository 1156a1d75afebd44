/*
 * Keeps one document together with an anchor and a cursor, and turns every editing command into a
 * call to Ändra. Ändra saves the previous document and selection as a snapshot, applies a function
 * that returns the new document and cursor, and raises Ändrad. Commands that must keep a selection
 * set Ankare again after Ändra has collapsed it, and then raise Ändrad a second time. Single
 * characters typed or deleted in a row share one snapshot through _senaste, while a cursor move, a
 * space or any other command starts a new one. Undo and redo move snapshots between two stacks,
 * and Ersätt clears both.
 */
using System.Collections.Immutable;

namespace LannoLio.Skriv.Modell;

/// <summary>
/// En markering är två positioner: <see cref="Ankare"/> och <see cref="Markör"/>. Ankaret
/// sitter kvar där du började, markören följer med piltangenterna och med musen. Är de olika
/// positioner finns det en markering.
///
/// Varje ändring ger ett nytt dokument, och det gamla sparas som ögonblicksbild med markeringen
/// som gällde då. Ångra och gör om flyttar ögonblicksbilder mellan två stackar, och en ny ändring
/// efter ett ångra tömmer gör om-stacken.
/// </summary>
public sealed class Redigerare
{
    /// <summary>
    /// Bounds the undo stack: when a push makes it longer than this, TrimÅngra keeps the newest
    /// 500. Steg also uses it as the limit on how many covered cell positions it skips.
    /// </summary>
    private const int MaxÅngra = 1000;

    /// <summary>Vad som gjorts sist, för att bilda ordgränser i ångra-historiken.</summary>
    private Slag _senaste = Slag.Annat;

    /// <summary>
    /// Only Skriva and Radera can merge with a preceding edit of the same kind; Annat always gets
    /// its own undo entry.
    /// </summary>
    private enum Slag { Annat, Skriva, Radera }

    /// <summary>Dokumentet och markeringen vid ett tillfälle i historiken.</summary>
    private readonly record struct Ögonblicksbild(Textdokument Dokument, Position Ankare, Position Markör);

    /// <summary>
    /// Newest entry on top; Ångra pops from here and pushes the current state onto _görOm, and
    /// GörOm does the reverse.
    /// </summary>
    private readonly Stack<Ögonblicksbild> _ångra = new();
    /// <summary>
    /// Cleared whenever Ändra pushes a new undo entry, so redo works only until the next separate
    /// edit.
    /// </summary>
    private readonly Stack<Ögonblicksbild> _görOm = new();

    /// <summary>
    /// A null argument starts the editor from Textdokument.Tomt.
    /// </summary>
    public Redigerare(Textdokument? dokument = null) => Dokument = dokument ?? Textdokument.Tomt;

    public Textdokument Dokument { get; private set; }

    public Position Ankare { get; private set; }

    public Position Markör { get; private set; }

    /// <summary>
    /// A collapsed selection is just the cursor; every edit that goes through Ändra ends in that
    /// state.
    /// </summary>
    public bool HarMarkering => Ankare != Markör;

    /// <summary>
    /// Från and Till order the two ends, so a backwards selection still gives the earlier position
    /// first; edits insert at Från.
    /// </summary>
    public Position Från => Position.Min(Ankare, Markör);

    public Position Till => Position.Max(Ankare, Markör);

    /// <summary>
    /// Format som nästa tecken som skrivs ska få. Det sätts när ett format ändras utan markering,
    /// och gäller i stället för formatet vid markören tills markören flyttas eller något skrivs.
    /// </summary>
    public Teckenformat? VäntandeFormat { get; private set; }

    /// <summary>Dokumentet eller markeringen har ändrats.</summary>
    public event EventHandler? Ändrad;

    /// <summary>Sant efter varje ändring, falskt när dokumentet byts ut.</summary>
    public bool ÄrÄndrad { get; set; }

    public void Markera(Position ankare, Position markör)
    {
        // Both ends go through Dokument.Kläm before they are stored, the same as the cursor that
        // Ändra stores.
        Ankare = Dokument.Kläm(ankare);
        Markör = Dokument.Kläm(markör);
        // Any selection change drops the pending format and ends the current typing or deleting
        // run, so the next keystroke gets its own undo entry.
        VäntandeFormat = null;
        _senaste = Slag.Annat;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Flyttar markören, och markerar i mellan om <paramref name="utöka"/>.</summary>
    public void FlyttaTill(Position p, bool utöka) => Markera(utöka ? Ankare : p, p);

    public void MarkeraAllt() => Markera(Dokument.Början, Dokument.Slutet);

    /// <summary>Markörens position ett tecken åt sidan, hoppande över täckta cellpositioner.</summary>
    public Position Steg(Position p, int riktning)
    {
        // Takes one plain step, then keeps stepping in the same direction while the result lies in
        // a position that Tabell.ÄrTäckt reports as covered.
        var q = EttSteg(p, riktning);
        // The loop ends after MaxÅngra extra steps or when EttSteg stops moving.
        for (var i = 0; i < MaxÅngra && ÄrTäckt(q); i++)
        {
            var n = EttSteg(q, riktning);
            // At the start or end of the document EttSteg returns its input, so there is nothing
            // further to skip.
            if (n == q) break;
            q = n;
        }
        return q;
    }

    /// <summary>
    /// A position is covered when its paragraph belongs to a table cell that the table reports as
    /// covered for that row and column; paragraphs outside tables are never covered.
    /// </summary>
    private bool ÄrTäckt(Position p) =>
        Dokument.Stycken[p.Stycke].Cell is { } c && c.Tabell.ÄrTäckt(c.Rad, c.Kolumn);

    /// <summary>
    /// One step crosses paragraph boundaries: backwards from index 0 it goes to the end of the
    /// previous paragraph, and forwards from the end it goes to index 0 of the next. At the very
    /// start or end of the document it returns p unchanged, which Backsteg and Radera use to detect
    /// that there is nothing to delete.
    /// </summary>
    private Position EttSteg(Position p, int riktning)
    {
        var s = Dokument.Stycken[p.Stycke];
        if (riktning < 0)
        {
            if (p.Index > 0) return p with { Index = p.Index - 1 };
            return p.Stycke > 0 ? new Position(p.Stycke - 1, Dokument.Stycken[p.Stycke - 1].Längd) : p;
        }
        if (p.Index < s.Längd) return p with { Index = p.Index + 1 };
        return p.Stycke < Dokument.Stycken.Count - 1 ? new Position(p.Stycke + 1, 0) : p;
    }

    /// <summary>
    /// Markörens position vid nästa eller förra ordgräns. Framåt går steget förbi ordet och
    /// mellanrummet efter det, bakåt till början av ordet. I början eller slutet av stycket går
    /// steget till grannstycket.
    /// </summary>
    public Position Ordsteg(Position p, int riktning)
    {
        var text = Dokument.Stycken[p.Stycke].Text;
        var index = p.Index;
        // Example with the text "hej du": forwards from 0, the first loop passes "hej" to 3 and
        // the second passes the space to 4. Backwards from 4, the first loop passes the space to 3
        // and the second passes "hej" to 0. Only at a paragraph edge does the step leave the
        // paragraph, through Steg.
        if (riktning >= 0)
        {
            // Förbi ordet och mellanrummet, till början av nästa ord.
            if (index == text.Length) return Steg(p, 1);
            while (index < text.Length && Ordtecken(text[index])) index++;
            while (index < text.Length && !Ordtecken(text[index])) index++;
        }
        else
        {
            // Bakåt till början av ordet.
            if (index == 0) return Steg(p, -1);
            while (index > 0 && !Ordtecken(text[index - 1])) index--;
            while (index > 0 && Ordtecken(text[index - 1])) index--;
        }
        return p with { Index = index };
    }

    /// <summary>
    /// Ordet vid positionen med mellanslagen efter det. Står positionen mellan två tecken som inte
    /// hör till något ord blir det bara tecknet efter positionen.
    /// </summary>
    public (Position Från, Position Till) OrdVid(Position p)
    {
        var text = Dokument.Stycken[p.Stycke].Text;
        var början = p.Index;
        var slutet = p.Index;
        // This branch is taken only when the position has non-word characters on both sides, or
        // sits at index 0 before one. Example "hej  du": at 4 both neighbours are spaces, so the
        // result is 4 to 5. At 3, right after "hej", the word before counts, and the result is 0
        // to 5: the word plus both spaces. At the paragraph end the test fails, so the range holds
        // only the word before it, or is empty after a space.
        if (början < text.Length && !Ordtecken(text[början]) && (början == 0 || !Ordtecken(text[början - 1])))
            return (p, p with { Index = Math.Min(text.Length, början + 1) });
        while (början > 0 && Ordtecken(text[början - 1])) början--;
        while (slutet < text.Length && Ordtecken(text[slutet])) slutet++;
        while (slutet < text.Length && text[slutet] == ' ') slutet++;
        return (p with { Index = början }, p with { Index = slutet });
    }

    /// <summary>
    /// Ett redigeringssteg: tar det nuvarande dokumentet och ger det nya med markörens plats.
    /// Det gamla dokumentet sparas i ångra-historiken.
    /// </summary>
    private void Ändra(Slag slag, Func<Textdokument, (Textdokument Dokument, Position Markör)> gör)
    {
        // Tecken som skrivs eller raderas i följd blir en enda ångra-post.
        if (slag == Slag.Annat || slag != _senaste)
        {
            // The snapshot is taken before gör runs, so it holds the state that undo returns to; a
            // merged run keeps only the snapshot from its first keystroke. Example: typing h, e
            // and j as single characters pushes once at h, and one undo removes all three.
            _ångra.Push(new Ögonblicksbild(Dokument, Ankare, Markör));
            if (_ångra.Count > MaxÅngra) TrimÅngra();
            _görOm.Clear();
        }
        // gör receives the current document and returns the new one together with the cursor
        // position. While it runs, Ankare, Markör and Från still hold their old values, and the
        // lambdas in this class read them there.
        var (d, m) = gör(Dokument);
        // The cursor goes through the new document's Kläm before it is used for the summary row
        // test and before it is stored.
        var markör = d.Kläm(m);
        // Ändras en cell ovanför summaraden räknas summorna om.
        if (d.Stycken[markör.Stycke].Cell is { Tabell.Summarad: true } c && c.Rad < d.Rader(markör.Stycke) - 1)
            d = d.RäknaOmSummor(markör.Stycke);
        Dokument = d;
        // Every edit collapses the selection onto the cursor; callers that need the selection
        // afterwards set Ankare again and raise Ändrad a second time.
        Ankare = Markör = markör;
        // Remembering the kind lets the next call of the same Skriva or Radera kind skip the push.
        _senaste = slag;
        ÄrÄndrad = true;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Behåller de femhundra senaste posterna när historiken har blivit för lång.</summary>
    private void TrimÅngra()
    {
        // Enumerating a Stack starts at the top, so Take gets the 500 newest snapshots, newest
        // first. Reverse puts the oldest of them first, so pushing them one by one rebuilds the
        // stack with the newest on top. Example: with 1001 entries after a push, 501 are dropped
        // and the next undo still returns the latest snapshot.
        var kvar = _ångra.Take(MaxÅngra / 2).Reverse().ToList();
        _ångra.Clear();
        foreach (var p in kvar) _ångra.Push(p);
    }

    // ---- Skrivning ----

    /// <summary>
    /// Skriver <paramref name="text"/> på markörens plats: ersätter en markering om det finns någon,
    /// annars infogar. Text med flera tecken blir en egen post i ångra-historiken.
    /// </summary>
    public void Skriv(string text)
    {
        // Empty text changes nothing and makes no undo entry.
        if (text.Length == 0) return;
        // The format is fixed before the edit, from the pending format or from the position before
        // Från, so all the inserted text gets one format.
        var format = VäntandeFormat ?? FormatFörSkrivning();
        // Only a single non-space character typed with no selection can merge with the previous
        // keystroke. Pasting several characters, replacing a selection or typing a space always
        // starts a new undo entry.
        var slag = text.Length == 1 && !HarMarkering && text != " " ? Slag.Skriva : Slag.Annat;
        Ändra(slag, dok =>
        {
            // Från is the start of the selection, which is where the text lands after TaBort
            // removes the selected range.
            var p = Från;
            dok = dok.TaBort(Ankare, Markör);
            // Line endings of any kind become \n, and each piece after the first starts a new
            // paragraph. Example: "ab\r\ncd" at index 5 inserts "ab" and moves to 7. It then
            // splits the paragraph there and inserts "cd" at the start of the new paragraph,
            // leaving the cursor after "cd".
            var rader = text.ReplaceLineEndings("\n").Split('\n');
            for (var i = 0; i < rader.Length; i++)
            {
                // DelaStycke also returns where the new paragraph starts, and that position
                // replaces p.
                if (i > 0) (dok, p) = dok.DelaStycke(p);
                dok = dok.Infoga(p, rader[i], format);
                p = p with { Index = p.Index + rader[i].Length };
            }
            return (dok, p);
        });
        // Ett mellanslag avslutar ordet i ångra-historiken.
        if (text == " ") _senaste = Slag.Annat;
        // The pending format is used up by this text; the next keystroke takes the format at the
        // cursor again.
        VäntandeFormat = null;
    }

    /// <summary>
    /// Skriv splits text on \n into paragraphs, but this passes \n to Infoga as a single character
    /// in the current format and places the cursor one position after it.
    /// </summary>
    public void Radbrytning() =>
        Ändra(Slag.Annat, dok =>
        {
            var p = Från;
            dok = dok.TaBort(Ankare, Markör);
            dok = dok.Infoga(p, "\n", FormatFörSkrivning());
            return (dok, p with { Index = p.Index + 1 });
        });

    /// <summary>
    /// Nytt stycke på markörens plats. På ett tomt stycke med en lista tas listan bort i stället,
    /// som i Word.
    /// </summary>
    public void NyttStycke()
    {
        var p = Från;
        var s = Dokument.Stycken[p.Stycke];
        // An empty list paragraph with no selection loses its list instead of being split, so a
        // second Enter at the end of a list ends the list.
        if (!HarMarkering && s.Lista != Listtyp.Ingen && s.Längd == 0)
        {
            SättLista(Listtyp.Ingen);
            return;
        }
        // The selection is removed first, and the cursor goes to where DelaStycke says the new
        // paragraph starts.
        Ändra(Slag.Annat, dok => dok.TaBort(Ankare, Markör).DelaStycke(p));
    }

    public void InfogaLinje()
    {
        // Inside a table cell the call does nothing.
        if (AktuellCell is not null) return;
        var p = Från;
        Ändra(Slag.Annat, dok =>
        {
            var d = dok.TaBort(Ankare, Markör);
            var q = p;
            // In the middle of a paragraph it is split first, so the line goes before the text
            // after the cursor; at index 0 the current paragraph gets the flag directly.
            if (p.Index > 0) (d, q) = d.DelaStycke(p);
            // LinjeFöre is set on the paragraph where the cursor ends; Backsteg at index 0 of that
            // paragraph clears it again.
            return (d with { Stycken = d.Stycken.SetItem(q.Stycke, d.Stycken[q.Stycke] with { LinjeFöre = true }) }, q);
        });
    }

    public void Sidbrytning()
    {
        // Inside a cell a page break becomes a plain new paragraph.
        if (AktuellCell is not null) { NyttStycke(); return; }
        var p = Från;
        Ändra(Slag.Annat, dok =>
        {
            // The paragraph is always split, even at index 0, and the new paragraph gets
            // NySidaFöre, which Backsteg at its start removes.
            var (d, q) = dok.TaBort(Ankare, Markör).DelaStycke(p);
            return (d with { Stycken = d.Stycken.SetItem(q.Stycke, d.Stycken[q.Stycke] with { NySidaFöre = true }) }, q);
        });
    }

    /// <summary>Infogar en bild på markörens plats, i stället för en eventuell markering.</summary>
    public void InfogaBild(Bild bild)
    {
        // Ändra leaves the cursor one position past the image at p; setting Ankare back to p
        // afterwards makes the selection exactly the one-character span that MarkeradBild
        // recognises.
        var p = Från;
        Ändra(Slag.Annat, dok =>
            (dok.TaBort(Ankare, Markör).InfogaBild(p, bild, FormatFörSkrivning()), p with { Index = p.Index + 1 }));
        // Den infogade bilden blir markerad.
        Ankare = p;
        // A second Ändrad lets listeners see the restored selection, since Ändra raised its event
        // with the selection collapsed.
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Bilden och platsen den står på, om markeringen är exakt den bilden.</summary>
    public (Position Plats, Bild Bild)? MarkeradBild
    {
        get
        {
            // An image counts as one character, so its selection spans exactly one index within
            // one paragraph; BildVid decides whether that character is an image.
            if (Från.Stycke == Till.Stycke && Till.Index == Från.Index + 1
                && Dokument.Stycken[Från.Stycke].BildVid(Från.Index) is { } bild)
                return (Från, bild);
            return null;
        }
    }

    /// <summary>Ändrar bilden på positionen, med markeringen kvar där den stod.</summary>
    public void ÄndraBild(Position p, Func<Bild, Bild> ändra)
    {
        // Saved because Ändra collapses the selection onto m; the anchor is set back afterwards,
        // so the selection stays where it stood.
        var ankare = Ankare;
        var m = Markör;
        Ändra(Slag.Annat, dok => (dok.ÄndraBild(p, ändra), m));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    // ---- Tabell ----

    /// <summary>Cellen markören står i, eller null.</summary>
    public Cellplats? AktuellCell => Dokument.Stycken[Markör.Stycke].Cell;

    public void InfogaTabell(int rader, int kolumner)
    {
        // Tables are not inserted inside a cell; there the call does nothing.
        if (AktuellCell is not null) return;
        var p = Från;
        // InfogaTabell returns the new document together with the cursor position, in the shape
        // that gör expects.
        Ändra(Slag.Annat, dok => dok.TaBort(Ankare, Markör).InfogaTabell(p, rader, kolumner));
    }

    /// <summary>Infogar en rad ovanför eller under markören.</summary>
    public void InfogaRad(bool under)
    {
        if (AktuellCell is not { } c) return;
        // I summaraden infogas raden alltid ovanför, så att summaraden förblir sist.
        var iSumman = c.Tabell.Summarad && c.Rad == Dokument.Rader(Markör.Stycke) - 1;
        // Example: in a table with 4 rows whose last row is the summary row, a cursor in row 3
        // (Rader minus 1) with under set still inserts above, so the sums stay in the final row.
        Ändra(Slag.Annat, dok => dok.InfogaRad(Markör, under && !iSumman));
    }

    /// <summary>Infogar en kolumn till vänster eller höger om markören.</summary>
    public void InfogaKolumn(bool höger)
    {
        // Outside a table nothing happens.
        if (AktuellCell is not null) Ändra(Slag.Annat, dok => dok.InfogaKolumn(Markör, höger));
    }

    public void TaBortRad()
    {
        if (AktuellCell is not { } c) return;
        // The summary row goes through TaBortSummarad instead of TaBortRad.
        if (c.Tabell.Summarad && c.Rad == Dokument.Rader(Markör.Stycke) - 1) TaBortSummarad();
        else Ändra(Slag.Annat, dok => dok.TaBortRad(Markör));
    }

    /// <summary>Om markören står i en tabell utan summarad som kan få en.</summary>
    public bool KanSummarad => AktuellCell is { } c && !c.Tabell.Summarad
        && Dokument.LäggTillSummarad(Markör.Stycke) is not null;

    /// <summary>Om markören står i en tabell som har summarad.</summary>
    public bool HarSummarad => AktuellCell?.Tabell.Summarad == true;

    /// <summary>Lägger till en summarad i tabellen markören står i. Sant om det gick.</summary>
    public bool LäggTillSummarad()
    {
        // The new document is built once here, both to test whether a summary row is possible and
        // to serve as the result; KanSummarad builds the same candidate only to test it for null.
        if (AktuellCell is null || Dokument.LäggTillSummarad(Markör.Stycke) is not { } ny) return false;
        var p = Markör;
        // gör ignores its argument and returns ny, which was built from the same Dokument that
        // Ändra passes in; the cursor stays where it was.
        Ändra(Slag.Annat, _ => (ny, p));
        return true;
    }

    public void TaBortSummarad()
    {
        // The cursor position comes from what TaBortSummarad returns.
        if (AktuellCell is not null) Ändra(Slag.Annat, dok => dok.TaBortSummarad(Markör.Stycke));
    }

    public void TaBortKolumn()
    {
        if (AktuellCell is not null) Ändra(Slag.Annat, dok => dok.TaBortKolumn(Markör));
    }

    public void TaBortTabell()
    {
        if (AktuellCell is not null) Ändra(Slag.Annat, dok => dok.TaBortTabell(Markör));
    }

    /// <summary>Om markeringen spänner över fler än en cell.</summary>
    public bool KanSammanfoga
    {
        get
        {
            // When Cellområde gives no range, the pattern fails and merging is not offered; a
            // selection inside one cell gives equal bounds.
            if (Dokument.Cellområde(Ankare, Markör) is not (_, var r1, var k1, var r2, var k2)) return false;
            // Example: row 1 to 1 and columns 0 to 2 differ in columns, so three cells can be
            // merged.
            return r1 != r2 || k1 != k2;
        }
    }

    /// <summary>Om markeringen rör minst en sammanfogad cell.</summary>
    public bool KanDela
    {
        get
        {
            if (Dokument.Cellområde(Ankare, Markör) is not (_, var r1, var k1, var r2, var k2)) return false;
            // Two rectangles overlap when each one starts no later than the other ends, in both
            // rows and columns. Example: a merged block at rows 1 to 2 and columns 0 to 1, and a
            // selection of row 2, column 1, give 1≤2, 2≥2, 0≤1 and 1≥1, so splitting is offered.
            return AktuellCell is { } c && c.Tabell.Sammanfogade.Any(s =>
                s.Rad <= r2 && s.SistaRad >= r1 && s.Kolumn <= k2 && s.SistaKolumn >= k1);
        }
    }

    public void SammanfogaCeller()
    {
        if (KanSammanfoga) Ändra(Slag.Annat, dok => dok.SammanfogaCeller(Ankare, Markör));
    }

    public void DelaCeller()
    {
        // The cursor stays at p after splitting.
        if (KanDela) { var p = Markör; Ändra(Slag.Annat, dok => (dok.DelaCeller(Ankare, Markör), p)); }
    }

    /// <summary>Sätter bakgrundsfärgen i de markerade cellerna, eller tar bort den med null.</summary>
    public void SättCellfärg(uint? färg)
    {
        if (AktuellCell is null) return;
        var ankare = Ankare;
        var m = Markör;
        // The cells are chosen from the anchor and cursor saved before Ändra, and the cursor is
        // kept so the selection can be restored below.
        Ändra(Slag.Annat, dok => (dok.SättCellfärg(ankare, m, färg), m));
        // Markeringen ligger kvar.
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sätter stilen på tabellen markören står i.</summary>
    public void SättTabellstil(Tabellstil stil)
    {
        if (AktuellCell is not null)
            Ändra(Slag.Annat, dok => (dok.ÄndraTabell(Markör.Stycke, t => t with { Stil = stil }), Markör));
    }

    public void VäxlaRubrikrad()
    {
        // Flips the header row flag from its current value; the cursor stays.
        if (AktuellCell is not null)
            Ändra(Slag.Annat, dok => (dok.ÄndraTabell(Markör.Stycke, t => t with { Rubrikrad = !t.Rubrikrad }), Markör));
    }

    /// <summary>Sätter kolumnbredderna i tabellen vid stycket, med markeringen kvar där den stod.</summary>
    public void SättKolumnbredder(int stycke, IReadOnlyList<double> bredder)
    {
        // Unlike the other table commands there is no AktuellCell check; stycke picks the table,
        // and the selection is kept as in ÄndraBild.
        var ankare = Ankare;
        var m = Markör;
        Ändra(Slag.Annat, dok => (dok.SättKolumnbredder(stycke, bredder), m));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Flyttar markören till nästa eller förra cell och markerar innehållet där.
    /// Sant om markören stod i en tabell.
    /// </summary>
    public bool TillCell(bool bakåt)
    {
        // Both the cell at the cursor and the table's paragraph index are needed; outside a table
        // the call returns false.
        if (AktuellCell is not { } c || Dokument.TabellVid(Markör.Stycke) is not (var stycke, _)) return false;
        // Cells are numbered row by row. Example: with 3 columns, a cursor in row 1, column 2
        // gives 1×3+2 = 5, so forwards is 6 and backwards is 4.
        var i = c.Rad * c.Tabell.Kolumner + c.Kolumn + (bakåt ? -1 : 1);
        // Before the first cell nothing moves, but true is still returned because the cursor is in
        // a table.
        if (i < 0) return true;
        // Example continued: in a table with 2 rows, 6 ≥ 2×3, so the cursor is past the last cell
        // and a row is added.
        if (i >= Dokument.Rader(stycke) * c.Tabell.Kolumner)
        {
            // Efter sista cellen läggs en ny rad till.
            var (_, sista) = Dokument.Cellstycken(stycke, c.Rad, c.Tabell.Kolumner - 1);
            // The cursor first moves into the last column's cell of the current row, because
            // InfogaRad inserts relative to Markör; Cellstycken is then asked again on the new
            // document for the first cell of the row below.
            FlyttaTill(new Position(sista, 0), false);
            var iSumman = c.Tabell.Summarad && c.Rad == Dokument.Rader(stycke) - 1;
            Ändra(Slag.Annat, dok => dok.InfogaRad(Markör, !iSumman));
            var (första, _) = Dokument.Cellstycken(stycke, iSumman ? c.Rad : c.Rad + 1, 0);
            FlyttaTill(new Position(första, 0), false);
            return true;
        }
        // Covered cells are skipped in the chosen direction; if only covered cells remain, i runs
        // past either end and the call just returns true.
        while (i >= 0 && i < Dokument.Rader(stycke) * c.Tabell.Kolumner
            && c.Tabell.ÄrTäckt(i / c.Tabell.Kolumner, i % c.Tabell.Kolumner)) i += bakåt ? -1 : 1;
        if (i < 0) return true;
        if (i >= Dokument.Rader(stycke) * c.Tabell.Kolumner) return true;
        var (f, till) = Dokument.Cellstycken(stycke, i / c.Tabell.Kolumner, i % c.Tabell.Kolumner);
        // The whole target cell is selected, from index 0 of its first paragraph to the end of its
        // last one, so typing replaces its contents.
        Markera(new Position(f, 0), new Position(till, Dokument.Stycken[till].Längd));
        return true;
    }

    /// <summary>Sidhuvud, sidfot och sidnumreringen, som en ändring i historiken.</summary>
    public void SättSidinställningar(Sidtext sidhuvud, Sidtext sidfot, Sidnumrering numrering) =>
        Ändra(Slag.Annat, dok => (dok with { Sidhuvud = sidhuvud, Sidfot = sidfot, Sidnumrering = numrering }, Markör));

    /// <summary>Pappersformatet, som en ändring i historiken.</summary>
    public void SättSidformat(Sidformat format) =>
        Ändra(Slag.Annat, dok => (dok with { Sidformat = format }, Markör));

    /// <summary>
    /// Leaves Sidnumrering as it was, unlike SättSidinställningar; each of the page setters keeps
    /// the cursor and makes one undo entry.
    /// </summary>
    public void SättSidtexter(Sidtext sidhuvud, Sidtext sidfot) =>
        Ändra(Slag.Annat, dok => (dok with { Sidhuvud = sidhuvud, Sidfot = sidfot }, Markör));

    // ---- Radering ----

    public void Backsteg(bool ord = false)
    {
        // A selection is deleted as a whole in one undo entry, whether or not ord is set.
        if (HarMarkering) { RaderaMarkering(); return; }
        var p = Markör;
        var stycke = Dokument.Stycken[p.Stycke];
        // At the start of a paragraph, Backspace first removes the list, then a page break, then a
        // line, one per press, and only after that joins paragraphs. Example: a list paragraph
        // with NySidaFöre needs two presses before a third joins it to the paragraph above.
        if (p.Index == 0 && stycke.Lista != Listtyp.Ingen) { SättLista(Listtyp.Ingen); return; }
        if (p.Index == 0 && stycke.NySidaFöre)
        {
            ÄndraStycken(s => s with { NySidaFöre = false });
            return;
        }
        if (p.Index == 0 && stycke.LinjeFöre)
        {
            ÄndraStycken(s => s with { LinjeFöre = false });
            return;
        }
        // With ord, the step goes back to the start of the word via Ordsteg; otherwise it goes
        // back one position via Steg, which also skips covered cell positions.
        var från = ord ? Ordsteg(p, -1) : Steg(p, -1);
        // At the start of the document there is nothing before the cursor.
        if (från == p) return;
        // Crossing into a different cell only moves the cursor there, so Backspace never joins
        // paragraphs from two cells.
        if (från.Stycke != p.Stycke && Cellgräns(från.Stycke, p.Stycke)) { FlyttaTill(från, false); return; }
        // The Radera kind lets consecutive presses share one undo entry; the cursor ends at the
        // start of the removed range.
        Ändra(Slag.Radera, dok => (dok.TaBort(från, p), från));
    }

    public void Radera(bool ord = false)
    {
        if (HarMarkering) { RaderaMarkering(); return; }
        var p = Markör;
        var till = ord ? Ordsteg(p, 1) : Steg(p, 1);
        if (till == p) return;
        // Delete at the end of a cell moves into the next cell instead of pulling its text across.
        if (till.Stycke != p.Stycke && Cellgräns(p.Stycke, till.Stycke)) { FlyttaTill(till, false); return; }
        // The cursor stays at p; Backsteg and Radera share the Radera kind, so alternating between
        // them also merges into one entry.
        Ändra(Slag.Radera, dok => (dok.TaBort(p, till), p));
    }

    /// <summary>
    /// SammaCell gets the Cell of each paragraph, which is null outside tables, and decides whether
    /// both lie in the same cell.
    /// </summary>
    private bool Cellgräns(int a, int b) => !Cellplats.SammaCell(Dokument.Stycken[a].Cell, Dokument.Stycken[b].Cell);

    public void RaderaMarkering()
    {
        if (!HarMarkering) return;
        var från = Från;
        // Unlike single-character deletes, removing a selection never merges with a neighbouring
        // edit.
        Ändra(Slag.Annat, dok => (dok.TaBort(Ankare, Markör), från));
    }

    // ---- Format ----

    /// <summary>Formatet som det nya tecknet ska ha: teckenformatet vid markören.</summary>
    public Teckenformat FormatFörSkrivning()
    {
        // The format comes from Från, where the new text will go. In this class FormatVid(i + 1)
        // is used for the character after position i, so FormatVid(i) reads the character before
        // it.
        var s = Dokument.Stycken[Från.Stycke];
        // Example: a link covers indexes 2 to 4. At index 5, FormatVid(5) has the link but
        // FormatVid(6) does not, so the link is dropped. At index 3, FormatVid(3) and FormatVid(4)
        // both carry it, so it is kept. At index 0 it is always dropped.
        var format = s.FormatVid(Från.Index);
        // En länk följer bara med när man skriver inne i länken, inte i dess början eller slut.
        if (format.Länk is not null
            && (Från.Index == 0 || Från.Index >= s.Längd || s.FormatVid(Från.Index + 1).Länk != format.Länk))
            format = format with { Länk = null };
        // Samma för en kommentar: bara text som skrivs inne i det kommenterade får kommentaren.
        if (format.Kommentar is not null
            && (Från.Index == 0 || Från.Index >= s.Längd || s.FormatVid(Från.Index + 1).Kommentar != format.Kommentar))
            format = format with { Kommentar = null };
        return format;
    }

    /// <summary>Om markeringen ligger i ett och samma stycke och inte är blank.</summary>
    public bool KanKommentera => HarMarkering && Ankare.Stycke == Markör.Stycke
        && Dokument.Stycken[Markör.Stycke].Text.Substring(Math.Min(Ankare.Index, Markör.Index),
            Math.Abs(Ankare.Index - Markör.Index)).Trim().Length > 0;

    /// <summary>Den markerade texten inom ett stycke, utan bildtecken och högst <paramref name="max"/> tecken.</summary>
    public string MarkeradText(int max = 160)
    {
        // A selection across paragraphs gives an empty string.
        if (!HarMarkering || Ankare.Stycke != Markör.Stycke) return "";
        var text = Dokument.Stycken[Markör.Stycke].Text;
        var från = Math.Min(Ankare.Index, Markör.Index);
        // U+FFFC characters, which the summary calls image characters, and the surrounding white
        // space are dropped before the length cut. Example: 200 remaining characters with max 160
        // return the first 160.
        var del = text.Substring(från, Math.Abs(Ankare.Index - Markör.Index)).Replace("\uFFFC", "").Trim();
        return del.Length <= max ? del : del[..max];
    }

    /// <summary>
    /// Kommenterar markeringen: kommentarens id sätts i teckenformatet och kommentaren läggs i
    /// dokumentet i ett och samma steg, så att ett ångra tar bort båda. Returnerar id:t, eller null
    /// om markeringen inte kan kommenteras eller texten är blank.
    /// </summary>
    public string? NyKommentar(string text, string av)
    {
        // Blank comment text is refused, as is any selection that KanKommentera rejects.
        if (!KanKommentera || text.Trim().Length == 0) return null;
        var id = Kommentar.NyttId();
        // The text is trimmed and cut to 2000 characters; MarkeradText is read here, before Ändra
        // collapses the selection.
        var kommentar = new Kommentar(id, text.Trim()[..Math.Min(text.Trim().Length, 2000)], av, DateTimeOffset.Now, MarkeradText());
        // från holds the anchor, not Från; together with m it covers the selection in either
        // direction, and setting it back as Ankare afterwards keeps the commented text selected.
        var från = Ankare;
        var m = Markör;
        Ändra(Slag.Annat, dok =>
        {
            // The id in the character format and the entry in Kommentarer are added in the same
            // gör call, so one undo entry removes both.
            var d = dok.Formatera(från, m, f => f with { Kommentar = id });
            return (d with { Kommentarer = d.Kommentarer.Add(kommentar) }, m);
        });
        Ankare = från;
        Ändrad?.Invoke(this, EventArgs.Empty);
        return id;
    }

    /// <summary>
    /// Tar bort kommentaren med id:t. Finns den varken bland kommentarerna eller i texten görs ingenting.
    /// </summary>
    public void TaBortKommentar(string id)
    {
        // Returns only when the id is absent from both the list and the text; a comment present in
        // just one of them is still removed through UtanKommentar.
        if (Dokument.Kommentarer.All(k => k.Id != id) && Dokument.KommentarensText(id) is null) return;
        var p = Markör;
        // The cursor stays where it was.
        Ändra(Slag.Annat, dok => (dok.UtanKommentar(id), p));
    }

    /// <summary>
    /// Markerar texten kommentaren hör till. Sant om kommentaren fanns kvar i texten, falskt annars.
    /// </summary>
    public bool VisaKommentar(string id)
    {
        // The call stops here when KommentarensText gives no range, meaning the id no longer marks
        // any text.
        if (Dokument.KommentarensText(id) is not (var från, var till)) return false;
        // The first call collapses onto the start, and the second extends from there, leaving the
        // comment's text selected with the cursor at its end.
        FlyttaTill(från, false);
        FlyttaTill(till, true);
        return true;
    }

    /// <summary>Kommentaren vid markörens plats i texten, eller null.</summary>
    public string? KommentarVidMarkören
    {
        get
        {
            var stycke = Dokument.Stycken[Markör.Stycke];
            // The character before the cursor is checked first, then the one after it, so a cursor
            // at either edge of commented text still finds the comment; at index 0 only the
            // character after counts.
            return (Markör.Index > 0 ? stycke.FormatVid(Markör.Index).Kommentar : null)
                ?? (Markör.Index < stycke.Längd ? stycke.FormatVid(Markör.Index + 1).Kommentar : null);
        }
    }

    /// <summary>Webbadressen som tecknet efter positionen är länkat till, eller null.</summary>
    public string? LänkVid(Position p)
    {
        var s = Dokument.Stycken[p.Stycke];
        // At the end of a paragraph there is no character after the position, so the result is
        // null.
        return p.Index < s.Längd ? s.FormatVid(p.Index + 1).Länk : null;
    }

    /// <summary>Lägger en innehållsförteckning vid markören.</summary>
    public void InfogaInnehåll(Func<Textdokument, Func<int, int>> sidor) =>
        Ändra(Slag.Annat, dok =>
        {
            // Markör.Stycke is read when gör runs, before any change. The cursor moves to index 0
            // of the paragraph given as the first element of what Innehåll.Hitta returns for the
            // new document.
            var nytt = Innehåll.Lägg(dok, Markör.Stycke, sidor);
            return (nytt, new Position(Innehåll.Hitta(nytt)!.Value.Item1, 0));
        });

    /// <summary>Markerar hela länken med den webbadress som finns vid positionen.</summary>
    public bool MarkeraLänkVid(Position p)
    {
        if (LänkVid(p) is not { } adress) return false;
        var s = Dokument.Stycken[p.Stycke];
        // Both ends grow outwards from p while the neighbouring character has the same address.
        // Example: with a link on indexes 2 to 4 and p at 3, från stops at 2 because FormatVid(2),
        // the character at index 1, differs. till climbs to 5 because FormatVid(6) differs, so 2
        // to 5 is selected.
        var från = p.Index;
        var till = p.Index;
        while (från > 0 && s.FormatVid(från).Länk == adress) från--;
        while (till < s.Längd && s.FormatVid(till + 1).Länk == adress) till++;
        // Markera also clears any pending format.
        Markera(new Position(p.Stycke, från), new Position(p.Stycke, till));
        return true;
    }

    /// <summary>Sätter eller tar bort en länk på markeringen, eller skriver in ny länkad text vid markören.</summary>
    public void SättLänk(string? adress, string? text = null)
    {
        // Without a selection, the link goes into the pending format and Skriv inserts linked
        // text, or the address itself when text is null or empty.
        if (!HarMarkering && adress is not null)
        {
            VäntandeFormat = FormatFörSkrivning() with { Länk = adress };
            Skriv(string.IsNullOrEmpty(text) ? adress : text);
            return;
        }
        // With a selection the link is set on it, and a null adress removes it; without a
        // selection a null adress only clears the link from the pending format.
        Formatera(f => f with { Länk = adress });
    }

    /// <summary>Teckenformatet som gäller nu: det väntande, annars det första i markeringen.</summary>
    public Teckenformat AktuelltFormat => VäntandeFormat
        ?? (HarMarkering
            ? Dokument.Stycken[Från.Stycke].FormatI(Från.Index, Från.Stycke == Till.Stycke ? Till.Index : int.MaxValue).FirstOrDefault() ?? FormatFörSkrivning()
            : FormatFörSkrivning());

    /// <summary>Stycket markören står i.</summary>
    public Stycke AktuelltStycke => Dokument.Stycken[Markör.Stycke];

    /// <summary>Ändrar teckenformatet på markeringen, eller det väntande formatet vid markören.</summary>
    public void Formatera(Func<Teckenformat, Teckenformat> ändra)
    {
        // Without a selection nothing in the document changes and no undo entry is made; only the
        // pending format is set, and the next Skriv uses it.
        if (!HarMarkering)
        {
            // Builds on AktuelltFormat, so repeated changes add up: bold and then italic gives a
            // pending format with both.
            VäntandeFormat = ändra(AktuelltFormat);
            Ändrad?.Invoke(this, EventArgs.Empty);
            return;
        }
        var ankare = Ankare;
        var m = Markör;
        // The saved anchor and cursor mark the range, and the anchor is set back below so the
        // formatted text stays selected.
        Ändra(Slag.Annat, dok => (dok.Formatera(ankare, m, ändra), m));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Växlar ett format: på om det inte redan gäller överallt.</summary>
    public void Växla(Func<Teckenformat, bool> läs, Func<Teckenformat, bool, Teckenformat> sätt)
    {
        // With a selection, every formatted piece in the extract must pass läs, and an empty
        // extract falls back to AktuelltFormat. Example: if half the selection is bold, alla is
        // false and sätt gets true, making all of it bold; a second call then turns bold off.
        var alla = HarMarkering
            ? Dokument.Utdrag(Från, Till).SelectMany(s => s.Bitar).Select(b => b.Format).DefaultIfEmpty(AktuelltFormat).All(läs)
            : läs(AktuelltFormat);
        Formatera(f => sätt(f, !alla));
    }

    /// <summary>Ändrar styckeformatet på de markerade styckena.</summary>
    public void ÄndraStycken(Func<Stycke, Stycke> ändra)
    {
        var ankare = Ankare;
        var m = Markör;
        // The paragraphs between the saved anchor and cursor are changed, and the selection is
        // restored afterwards.
        Ändra(Slag.Annat, dok => (dok.ÄndraStycken(ankare, m, ändra), m));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    public void SättMall(Formatmall mall) => ÄndraStycken(s => s with { Mall = mall });

    public void SättJustering(Styckejustering j) => ÄndraStycken(s => s with { Justering = j });

    public void SättLista(Listtyp lista) => ÄndraStycken(s => s with { Lista = lista });

    public void SättRadavstånd(double rad) =>
        ÄndraStycken(s => s with { Avstånd = s.Avstånd with { Rad = rad } });

    public void SättStyckeavstånd(double? före, double? efter) =>
        ÄndraStycken(s => s with { Avstånd = s.Avstånd with { Före = före, Efter = efter } });

    /// <summary>
    /// Om Tab och Skift+Tab ändrar listnivån: i ett liststycke utanför tabeller, när markören står
    /// först i stycket utan markering eller när markeringen spänner över flera stycken.
    /// </summary>
    public bool TabÄndrarNivå => AktuelltStycke.Lista != Listtyp.Ingen && AktuelltStycke.Cell is null
        && ((Från.Index == 0 && !HarMarkering) || Från.Stycke != Till.Stycke);

    /// <summary>
    /// Levels stay within 0 to 8. Example: level 8 plus 1 stays 8, and level 0 minus 1 stays 0.
    /// </summary>
    public void ÄndraNivå(int steg) => ÄndraStycken(s => s with { Nivå = Math.Clamp(s.Nivå + steg, 0, Stycke.MaxNivå) });

    /// <summary>
    /// Växlar listan: har alla markerade stycken redan den typen tas listan bort, annars sätts typen.
    /// </summary>
    public void VäxlaLista(Listtyp lista)
    {
        // Covers every paragraph from Från.Stycke to Till.Stycke inclusive. Example: of three
        // selected paragraphs, if one lacks the type, all three get it; only when all three
        // already have it is the list removed.
        var alla = Dokument.Stycken.Skip(Från.Stycke).Take(Till.Stycke - Från.Stycke + 1).All(s => s.Lista == lista);
        SättLista(alla ? Listtyp.Ingen : lista);
    }

    // ---- Ångra ----

    public bool KanÅngra => _ångra.Count > 0;

    public bool KanGöraOm => _görOm.Count > 0;

    public void Ångra()
    {
        if (!_ångra.TryPop(out var b)) return;
        // The current state goes onto the redo stack before the snapshot is restored, so GörOm can
        // come back to it.
        _görOm.Push(new Ögonblicksbild(Dokument, Ankare, Markör));
        Återställ(b);
    }

    public void GörOm()
    {
        if (!_görOm.TryPop(out var b)) return;
        // The current state goes back onto the undo stack directly, without clearing the redo
        // stack, so several redos in a row work.
        _ångra.Push(new Ögonblicksbild(Dokument, Ankare, Markör));
        Återställ(b);
    }

    private void Återställ(Ögonblicksbild b)
    {
        Dokument = b.Dokument;
        Ankare = b.Ankare;
        Markör = b.Markör;
        // Restoring ends any pending format and any typing run, so the next keystroke makes a
        // fresh entry.
        VäntandeFormat = null;
        _senaste = Slag.Annat;
        // ÄrÄndrad becomes true even when undo returns to the state that Ersätt set.
        ÄrÄndrad = true;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    // ---- Klippbordet ----

    /// <summary>Texten i markeringen och styckena den omfattar, för klippbordet.</summary>
    public (string Text, IReadOnlyList<Stycke> Stycken) Kopiera() =>
        (Dokument.Text(Från, Till), Dokument.Utdrag(Från, Till));

    /// <summary>Klistrar in stycken på markörens plats, i stället för en eventuell markering.</summary>
    public void KlistraIn(IReadOnlyList<Stycke> stycken)
    {
        Ändra(Slag.Annat, dok =>
        {
            // Från is read when gör runs, before the selection is removed; InfogaStycken returns
            // both the document and the cursor position.
            var p = Från;
            return dok.TaBort(Ankare, Markör).InfogaStycken(p, stycken);
        });
    }

    /// <summary>Ersätter markeringen med ny text i markeringens format. Efteråt är den nya texten markerad.</summary>
    public void ErsättMarkering(string ny)
    {
        if (!HarMarkering) return;
        var från = Från;
        // The format comes from the first selected character, so the replacement keeps its look.
        var format = Dokument.Stycken[från.Stycke].FormatVid(från.Index + 1);
        // Afterwards the new text is selected, from från to från plus ny.Length. Example:
        // replacing "hus" at 4 with "huset" selects 4 to 9.
        Ändra(Slag.Annat, dok =>
            (dok.TaBort(Ankare, Markör).Infoga(från, ny, format), från with { Index = från.Index + ny.Length }));
        Ankare = från;
        // A second Ändrad reports the restored selection.
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ersätter ordet mellan positionerna med nytt, i det format ordet hade. Ordet behöver inte
    /// ligga under markören.
    /// </summary>
    public void ErsättOrd(Position från, Position till, string ny)
    {
        // Selecting the range first lets ErsättMarkering do the work, so the range need not
        // contain the cursor.
        Markera(från, till);
        ErsättMarkering(ny);
        // Markören hamnar efter det nya ordet.
        FlyttaTill(Till, false);
    }

    /// <summary>Ersätter alla förekomster av sökningen, från slutet så att positionerna håller sig.</summary>
    public int ErsättAlla(string sök, string ny, bool skiftläge)
    {
        // All matches are found in the document before the change.
        var träffar = Sökning.Sök(Dokument, sök, skiftläge);
        if (träffar.Count == 0) return 0;
        Ändra(Slag.Annat, dok =>
        {
            // Working from the last match backwards keeps earlier positions valid. Example:
            // matches at 2 and 10 in one paragraph, replacing 3 characters with 5. Handling 10
            // first leaves 2 where it was, while handling 2 first would move the later match to
            // 12.
            foreach (var t in träffar.AsEnumerable().Reverse())
            {
                // Den nya texten får formatet från träffens första tecken.
                var format = dok.Stycken[t.Från.Stycke].FormatVid(t.Från.Index + 1);
                dok = dok.TaBort(t.Från, t.Till).Infoga(t.Från, ny, format);
            }
            // The cursor stays where it was and passes through Kläm in Ändra; all replacements
            // form one undo entry.
            return (dok, Markör);
        });
        return träffar.Count;
    }

    /// <summary>Byter ut dokumentet och nollställer ångra-historiken och ärÄndrad. För ny fil och öppna.</summary>
    public void Ersätt(Textdokument dokument)
    {
        // Ett dokument utan stycken ersätts med ett tomt.
        Dokument = dokument.Stycken.Count == 0 ? Textdokument.Tomt : dokument;
        // The cursor starts at the document's beginning with no selection.
        Ankare = Markör = Dokument.Början;
        // History is dropped because its snapshots belong to the previous document, and ÄrÄndrad
        // false marks the new one as unchanged.
        _ångra.Clear();
        _görOm.Clear();
        _senaste = Slag.Annat;
        ÄrÄndrad = false;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    // Vilka tecken som hör till ett ord, för ordsteg och ordmarkering.
    internal static bool Ordtecken(char c) => char.IsLetterOrDigit(c) || c == '_';
}
