/*
 * Holds an immutable word-processor document as a list of paragraphs, and gives every edit back as
 * a new document, often with a new cursor Position. A table is not a separate object: it is a run
 * of consecutive paragraphs whose Cell is set, and each of those paragraphs carries its own copy
 * of the Tabell, which must be replaced in all of them together. Row and column edits go through a
 * grid built by Nät, are changed in that grid and are written back with MedNät, which renumbers
 * every Cellplats. The sum row, word counts, copy and paste, and comment lookups all read this
 * same paragraph list.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LannoLio.Skriv.Modell;

/// <summary>
/// En text med möjlighet till stiländringar och bilder.
/// </summary>
public sealed record Textdokument(ImmutableList<Stycke> Stycken)
{
    /// <summary>
    /// Comment bodies are kept here, but text is tied to a comment only through the Kommentar id in
    /// a bit's Teckenformat, so an entry with no marked text is left out of LevandeKommentarer.
    /// </summary>
    public ImmutableList<Kommentar> Kommentarer { get; init; } = ImmutableList<Kommentar>.Empty;

    /// <summary>
    /// Ett dokument med ett enda tomt stycke.
    /// </summary>
    public static readonly Textdokument Tomt = new(ImmutableList.Create(Stycke.Tomt));

    /// <summary>
    /// Alla kommentar-id:n som det än finns text knuten till.
    /// </summary>
    public HashSet<string> KommentarIdIText()
        => new(Stycken.SelectMany(s => s.Bitar).Select(b => b.Format.Kommentar).OfType<string>());

    /// <summary>
    /// De kvarvarande kommentarerna, i den ordning de dyker upp i texten.
    /// </summary>
    public IReadOnlyList<Kommentar> LevandeKommentarer()
    {
        // Ids are collected in order of first appearance, duplicates skipped, and ids with no
        // matching Kommentar are dropped. A comment that spans three paragraphs is therefore
        // listed once, at its first paragraph.
        List<string> ids = [];
        foreach (string? id in Stycken.SelectMany(s => s.Bitar).Select(b => b.Format.Kommentar))
        {
            if (id != null && !ids.Contains(id)) ids.Add(id);
        }
        List<Kommentar> levande = [.. ids.Select(id => Kommentarer.FirstOrDefault(k => k.Id == id)).OfType<Kommentar>()];
        return [.. levande];
    }

    /// <summary>
    /// Det sammanhängande område som kommentarens id finns på, om det än finns text kvar.
    /// </summary>
    public (Position A, Position B)? KommentarensText(string id)
    {
        // Only the first paragraph that has the id counts. The range runs from the start of its
        // first marked bit to the end of its last one, so for bits "ab", "cd"(id), "ef"(id) it is
        // (i,2) to (i,6). Text in later paragraphs is not included.
        for (int i = 0; i < Stycken.Count; i++)
        {
            Stycke s = Stycken[i];
            int? start = null, slut = null;
            int? p = 0;
            foreach (Textbit b in s.Bitar)
            {
                if (b.Format.Kommentar == id)
                {
                    start ??= p;
                    slut = p + b.Text.Length;
                }
                p += b.Text.Length;
            }
            if (start is int a && slut is int e) return (new Position(i, a), new Position(i, e));
        }
        return null;
    }

    /// <summary>
    /// Dokumentet där kommentarens text är borta och kommentaren därmed otillgänglig.
    /// </summary>
    public Textdokument UtanKommentar(string id)
    {
        // Paragraphs without the id keep the same instance, and only the bits that carry the id
        // lose it. The comment body is removed from Kommentarer in the same step, so no marked
        // text is left that points at a missing comment.
        ImmutableList<Stycke> nya = Stycken;
        for (int i = 0; i < nya.Count; i++)
        {
            Stycke s = nya[i];
            if (s.Bitar.Any(b => b.Format.Kommentar == id))
            {
                nya = nya.SetItem(i, s with
                {
                    Bitar = [.. s.Bitar.Select(b => b.Format.Kommentar != id ? b : b with
                    {
                        Format = b.Format with { Kommentar = null }
                    })]
                });
            }
        }
        return this with { Stycken = nya, Kommentarer = Kommentarer.RemoveAll(k => k.Id == id) };
    }

    /// <summary>
    /// Vilka stycken som tabellen i stycket börjar och slutar på.
    /// </summary>
    public (int Start, int Slut)? TabellVid(int i)
    {
        // A table is the longest run of consecutive paragraphs with Cell set around i. The result
        // is null when i is out of range or not in a cell.
        if (i < 0 || i >= Stycken.Count || Stycken[i].Cell == null) return null;
        int start = i;
        while (start > 0 && Stycken[start - 1].Cell != null) start--;
        int slut = i;
        while (slut < Stycken.Count - 1 && Stycken[slut + 1].Cell != null) slut++;
        return (start, slut);
    }
    
    /// <summary>
    /// Antalet rader i tabellen i stycket start står i.
    /// </summary>
    public int Rader(int start) => Stycken[TabellVid(start)!.Value.Slut].Cell!.Rad + 1;

    /// <summary>
    /// Stycket den angivna cellen börjar och slutar på.
    /// </summary>
    public (int Start, int Slut) Cellstycken(int tabellstart, int rad, int kolumn)
    {
        // tabellstart must be the table's first paragraph. A cell's paragraphs are consecutive, so
        // the scan stops at the end of the first matching run, and (-1, -1) comes back when no
        // paragraph has that row and column.
        int slut = TabellVid(tabellstart)!.Value.Slut;
        int cellstart = -1, cellslut = -1;
        for (int i = tabellstart; i <= slut; i++)
        {
            Cellplats p = Stycken[i].Cell!;
            if (p.Rad == rad && p.Kolumn == kolumn)
            {
                if (cellstart < 0) cellstart = i;
                cellslut = i;
            }
            else if (cellstart >= 0)
            {
                break;
            }
        }
        return (cellstart, cellslut);
    }

    /// <summary>
    /// Tabellens celler som rader av kolumner av stycken; tomma celler får ett tomt stycke.
    /// </summary>
    private List<List<List<Stycke>>> Nät(int start, int slut, int kolumner)
    {
        // The row count comes from the last paragraph's row, so the last paragraph must belong to
        // the last row. Paragraphs with a row or column outside the grid are left out.
        int radantal = Stycken[slut].Cell!.Rad + 1;
        List<List<List<Stycke>>> nät = Enumerable.Range(0, radantal)
            .Select(_ => Enumerable.Range(0, kolumner).Select(_ => new List<Stycke>()).ToList()).ToList();
        for (int i = start; i <= slut; i++)
        {
            Cellplats p = Stycken[i].Cell!;
            if (p.Rad < radantal && p.Kolumn < kolumner) nät[p.Rad][p.Kolumn].Add(Stycken[i]);
        }
        foreach (List<Stycke> cell in nät.SelectMany(r => r))
        {
            // Every cell gets at least one paragraph, and callers depend on that when they read
            // c[0] or cell[0] as the formatting model for a new cell.
            if (cell.Count == 0) cell.Add(Stycke.Tomt);
        }
        return nät;
    }

    /// <summary>
    /// Dokumentet med tabellen ersatt med det angivna nätet.
    /// </summary>
    private Textdokument MedNät(int start, int slut, Tabell tabell, List<List<List<Stycke>>> nät)
    {
        // Row and column numbers are taken from each list's place in the grid, not from the old
        // Cellplats. Inserting or removing a grid row or column therefore renumbers all later
        // cells, and every paragraph gets the new Tabell.
        List<Stycke> nya = [];
        for (int r = 0; r < nät.Count; r++)
        {
            for (int k = 0; k < nät[r].Count; k++)
            {
                nya.AddRange(nät[r][k].Select(s => s with { Cell = new Cellplats(tabell, r, k) }));
            }
        }
        return this with { Stycken = Stycken.RemoveRange(start, slut - start + 1).InsertRange(start, nya) };
    }

    /// <summary>
    /// The new cell copies the template and alignment of the model paragraph but has no text, so an
    /// inserted row or column looks like its neighbour.
    /// </summary>
    private static List<Stycke> TomCell(Stycke förebild) => [new Stycke { Mall = förebild.Mall, Justering = förebild.Justering, Bitar = ImmutableArray<Textbit>.Empty }];

    /// <summary>
    /// Dokumentet med en ny tabell inlagd, samt markören i cellen som ska skrivas i.
    /// </summary>
    public (Textdokument D, Position P) InfogaTabell(Position p, int rader, int kolumner)
    {
        // No table is inserted inside a cell, so tables are never nested.
        if (Stycken[p.Stycke].Cell != null) return (this, p);
        Tabell tabell = Tabell.Jämn(kolumner);
        List<Stycke> nya = [];
        for (int r = 0; r < rader; r++)
            for (int k = 0; k < kolumner; k++)
                nya.Add(new Stycke { Cell = new Cellplats(tabell, r, k) });
        (Stycke före, Stycke efter) = Stycken[p.Stycke].Dela(p.Index);
        // With the cursor at the start of a paragraph, the empty part before it is dropped and the
        // table takes its place. It is kept when it carries a page break or a rule, or when the paragraph
        // before is a cell, because otherwise the new cells would join the earlier table's run and
        // TabellVid would see one table. The part after the cursor is always kept, so the table
        // ends before a paragraph. For example, 2 rows and 3 columns add six empty cell
        // paragraphs, and the cursor goes to the first one.
        bool medFörstaCell = p.Index == 0 && !före.NySidaFöre && !före.LinjeFöre && (p.Stycke == 0 || Stycken[p.Stycke - 1].Cell == null);
        List<Stycke> styckena = medFörstaCell ? [.. nya, efter] : [före, .. nya, efter];
        int första = medFörstaCell ? p.Stycke : p.Stycke + 1;
        return (this with { Stycken = Stycken.RemoveAt(p.Stycke).InsertRange(p.Stycke, styckena) },
                new Position(första, 0));
    }

    /// <summary>
    /// Dokumentet med en rad inlagd över eller under markören, samt markören mitt i den nya raden.
    /// </summary>
    public (Textdokument D, Position P) InfogaRad(Position p, bool under)
    {
        Cellplats? plats = Stycken[p.Stycke].Cell;
        if (plats == null || TabellVid(p.Stycke) is not (int start, int slut)) return (this, p);
        List<List<List<Stycke>>> nät = Nät(start, slut, plats.Tabell.Kolumner);
        // The new row copies the first paragraph of each cell in the cursor's row. Its index is
        // the current row for a row above, or the next row for a row below, and the cursor lands
        // in the same column of the new row.
        List<List<Stycke>> nyRad = nät[plats.Rad].Select(c => TomCell(c[0])).ToList();
        int index = under ? plats.Rad + 1 : plats.Rad;
        nät.Insert(index, nyRad);
        Textdokument d = MedNät(start, slut, plats.Tabell.MedNyRad(index), nät);
        return (d, new Position(d.Cellstycken(start, index, plats.Kolumn).Start, 0));
    }

    /// <summary>
    /// Dokumentet med en kolumn inlagd till höger eller vänster om markören, samt markören i den nya cellen.
    /// </summary>
    public (Textdokument D, Position P) InfogaKolumn(Position p, bool höger)
    {
        Cellplats? plats = Stycken[p.Stycke].Cell;
        if (plats == null || TabellVid(p.Stycke) is not (int start, int slut)) return (this, p);
        List<List<List<Stycke>>> nät = Nät(start, slut, plats.Tabell.Kolumner);
        int index = höger ? plats.Kolumn + 1 : plats.Kolumn;
        foreach (List<List<Stycke>> rad in nät) rad.Insert(index, TomCell(rad[plats.Kolumn][0]));
        List<double> bredder = plats.Tabell.Kolumnbredder.ToList();
        // The current column's width is split evenly with the new one, so the table's total width
        // stays the same. For example, widths [2, 4, 2] with the cursor in column 1 and a column
        // added to the right become [2, 2, 2, 2].
        double halv = bredder[plats.Kolumn] / 2;
        bredder[plats.Kolumn] = halv;
        bredder.Insert(index, halv);
        Textdokument d = MedNät(start, slut, plats.Tabell.MedNyKolumn(index).MedBredder(bredder), nät);
        return (d, new Position(d.Cellstycken(start, plats.Rad, index).Start, 0));
    }

    /// <summary>
    /// Dokumentet med raden markören står i borttagen. Raderas den sista tas hela tabellen bort.
    /// </summary>
    public (Textdokument D, Position P) TaBortRad(Position p)
    {
        Cellplats? plats = Stycken[p.Stycke].Cell;
        if (plats == null || TabellVid(p.Stycke) is not (int start, int slut)) return (this, p);
        List<List<List<Stycke>>> nät = Nät(start, slut, plats.Tabell.Kolumner);
        // Deleting the only row deletes the whole table.
        if (nät.Count == 1) return TaBortTabell(p);
        nät.RemoveAt(plats.Rad);
        Textdokument d = MedNät(start, slut, plats.Tabell.UtanRad(plats.Rad), nät);
        // The cursor stays on the same row number, capped at the new last row. Deleting row 2 of
        // three leaves the cursor on row 1.
        return (d, new Position(d.Cellstycken(start, Math.Min(plats.Rad, nät.Count - 1), plats.Kolumn).Start, 0));
    }

    /// <summary>
    /// Dokumentet med kolumnen markören står i borttagen, som Word gör med sina kolumner,
    /// med kolumnens bredd på grannen.
    /// </summary>
    public (Textdokument D, Position P) TaBortKolumn(Position p)
    {
        Cellplats? plats = Stycken[p.Stycke].Cell;
        if (plats == null || TabellVid(p.Stycke) is not (int start, int slut)) return (this, p);
        if (plats.Tabell.Kolumner == 1) return TaBortTabell(p);
        List<List<List<Stycke>>> nät = Nät(start, slut, plats.Tabell.Kolumner);
        foreach (List<List<Stycke>> rad in nät) rad.RemoveAt(plats.Kolumn);
        List<double> bredder = plats.Tabell.Kolumnbredder.ToList();
        // The removed width goes to the left neighbour, or to column 1 when column 0 is removed.
        // Widths [2, 3, 5] without column 0 become [5, 5]. The sum of the widths does not change.
        int granne = plats.Kolumn > 0 ? plats.Kolumn - 1 : 1;
        bredder[granne] += bredder[plats.Kolumn];
        bredder.RemoveAt(plats.Kolumn);
        Textdokument d = MedNät(start, slut, plats.Tabell.UtanKolumn(plats.Kolumn).MedBredder(bredder), nät);
        return (d, new Position(d.Cellstycken(start, plats.Rad, Math.Min(plats.Kolumn, bredder.Count - 1)).Start, 0));
    }

    /// <summary>
    /// Dokumentet med tabellen i stycket markören står i borttagen.
    /// </summary>
    public (Textdokument D, Position P) TaBortTabell(Position p)
    {
        if (TabellVid(p.Stycke) is not (int start, int slut)) return (this, p);
        ImmutableList<Stycke> nya = Stycken.RemoveRange(start, slut - start + 1);
        // A document always keeps at least one paragraph, because Slutet and Kläm index the last
        // one. If the table was all there was, a single empty paragraph takes its place.
        if (nya.Count == 0)
        {
            return (this with { Stycken = ImmutableList.Create(Stycke.Tomt) }, new Position(0, 0));
        }
        // The cursor goes to the paragraph that followed the table, or to the new last paragraph
        // when the table was at the end.
        return (this with { Stycken = nya }, new Position(Math.Min(start, nya.Count - 1), 0));
    }

    /// <summary>
    /// Dokumentet med kolumnernas bredder i tabellen i stycket utbytta.
    /// </summary>
    public Textdokument SättKolumnbredder(int stycke, IEnumerable<double> bredder)
    {
        if (TabellVid(stycke) is not (int start, int slut)) return this;
        Tabell nyaBredder = Stycken[start].Cell!.Tabell.MedBredder(bredder);
        ImmutableList<Stycke> nya = Stycken;
        // Each cell paragraph holds its own Tabell, so all of them in the run are replaced. If any
        // were skipped, the table's paragraphs would disagree about its widths.
        for (int i = start; i <= slut; i++) nya = nya.SetItem(i, nya[i] with { Cell = nya[i].Cell! with { Tabell = nyaBredder } });
        return this with { Stycken = nya };
    }

    /// <summary>
    /// Dokumentet med en summarad under tabellen i stycket; null om det inte finns något att summera.
    /// </summary>
    public Textdokument LäggTillSummarad(int stycke)
    {
        // The signature is non-nullable but null is returned, both when the paragraph is not in a
        // table and when no column holds only numbers. Callers must check for it.
        if (TabellVid(stycke) is not (int start, int slut)) return null!;
        // If the table already has a sum row, the existing row is only recalculated and no second
        // one is added.
        if (Stycken[start].Cell!.Tabell.Summarad) return RäknaOmSummor(stycke);
        (double, int, bool)?[] summor = Summor(start, slut, Rader(start));
        if (!summor.Any(s => s != null)) return null!;
        Textdokument d = InfogaRad(new Position(slut, 0), true).D
            .ÄndraTabell(start, x => x with { Summarad = true });
        // The first column that cannot be summed, usually a text column, gets the label "Summa" in
        // the new last row. If every column has a sum, no label is written.
        int överträdande = Array.FindIndex(summor, s => s == null);
        if (överträdande >= 0 && d.TabellVid(start) is (int nystart, int nyslut))
        {
            int nyRad = d.Rader(start) - 1;
            for (int i = nystart; i <= nyslut; i++)
            {
                Cellplats nycell = d.Stycken[i].Cell!;
                if (nycell.Rad == nyRad && nycell.Kolumn == överträdande)
                {
                    d = d with { Stycken = d.Stycken.SetItem(i, MedText(d.Stycken[i], "Summa")) };
                    break;
                }
            }
        }
        return d.RäknaOmSummor(start);
    }

    /// <summary>
    /// Dokumentet med tabellens summarad borttagen.
    /// </summary>
    public (Textdokument D, Position P) TaBortSummarad(int stycke)
    {
        if (TabellVid(stycke) is not (int start, int slut) || !Stycken[start].Cell!.Tabell.Summarad)
        {
            return (this, new Position(stycke, 0));
        }
        return ÄndraTabell(start, x => x with { Summarad = false }).TaBortRad(new Position(slut, 0));
    }

    /// <summary>
    /// Dokumentet med summorna under tabellen i stycket uträknade på nytt.
    /// </summary>
    public Textdokument RäknaOmSummor(int stycke)
    {
        if (TabellVid(stycke) is not (int start, int slut) || !Stycken[start].Cell!.Tabell.Summarad) return this;
        int rader = Rader(start);
        // A table with only the sum row has nothing above it to sum.
        if (rader < 2) return this;
        (double SUMMA, int Decimaler, bool Kronor)?[] slutsummor = Summor(start, slut, rader - 1);
        ImmutableList<Stycke> styckena = Stycken;
        for (int i = start; i <= slut; i++)
        {
            Cellplats p = styckena[i].Cell!;
            // Cells hidden by a merge get no sum. Only the first paragraph of each cell is
            // written, which the SammaCell check against the previous paragraph ensures.
            if (p.Rad != rader - 1 || p.Tabell.ÄrTäckt(p.Rad, p.Kolumn)) continue;
            if (i > start && Cellplats.SammaCell(styckena[i - 1].Cell, p)) continue;
            string? summa = p.Kolumn < slutsummor.Length && slutsummor[p.Kolumn] is var s && s != null ? Format(s.Value) : null;
            if (summa == null)
            {
                // In a column without a sum, the cell is cleared only if it still holds a number,
                // such as an old total. A label like "Summa" stays.
                if (Tal(styckena[i].Text) != null) styckena = styckena.SetItem(i, MedText(styckena[i], ""));
            }
            else if (styckena[i].Text != summa)
            {
                styckena = styckena.SetItem(i, MedText(styckena[i], summa));
            }
        }
        // The list is only replaced when a cell's text actually changes, so reference equality
        // means nothing changed and the same document is returned.
        return ReferenceEquals(styckena, Stycken) ? this : this with { Stycken = styckena };
    }

    /// <summary>
    /// Summan, antalet decimaler och om det gäller kronor för cellerna i varje kolumn; null i den kolumn som inte har nåt att summera.
    /// </summary>
    private (double SUMMA, int Decimaler, bool Kronor)?[] Summor(int start, int slut, int antal)
    {
        Tabell t = Stycken[start].Cell!.Tabell;
        int kolumner = t.Kolumner;
        Dictionary<(int, int), string> textPerCell = [];
        for (int i = start; i <= slut; i++)
        {
            Cellplats p = Stycken[i].Cell!;
            // A cell with several paragraphs is read as one text joined by spaces. So "12" and
            // "kr" in two paragraphs are read as "12 kr".
            textPerCell[(p.Rad, p.Kolumn)] = textPerCell.TryGetValue((p.Rad, p.Kolumn), out string? tidigare) ? tidigare + " " + Stycken[i].Text : Stycken[i].Text;
        }
        (double, int, bool)?[] summor = new (double, int, bool)?[kolumner];
        for (int k = 0; k < kolumner; k++)
        {
            double SUMMA = 0;
            int decimaler = 0, antalTal = 0;
            bool kronor = false, trasig = false;
            // With Rubrikrad set, row 0 is a header and is not summed. antal limits the rows,
            // which lets RäknaOmSummor leave out the sum row.
            for (int rad = t.Rubrikrad ? 1 : 0; rad < antal; rad++)
            {
                // Cells hidden by a merge, missing cells and blank cells are skipped and do not
                // break the column.
                if (t.ÄrTäckt(rad, k) || !textPerCell.TryGetValue((rad, k), out string? text) || text.Trim().Length == 0) continue;
                // A single non-numeric cell makes the whole column unsummable, so text mixed with
                // numbers never gets a partial total.
                if (Tal(text) is not var (tal, d, kr)) { trasig = true; break; }
                SUMMA += tal;
                decimaler = Math.Max(decimaler, d);
                kronor |= kr;
                antalTal++;
            }
            // A column gets the largest number of decimals used in it, at most 4, and is shown as
            // money if any cell was. For example, "10,5" and "2,25 kr" give (12.75, 2, true).
            summor[k] = trasig || antalTal == 0 ? null : (SUMMA, Math.Min(decimaler, 4), kronor);
        }
        return summor;
    }

    /// <summary>
    /// Ur en cells innehåll: talets värde, antalet decimaler det skrevs med och om det skrevs som pengar.
    /// </summary>
    public static (double SUMMA, int Decimaler, bool Kronor)? Tal(string s)
    {
        // All whitespace is removed, including the group separators that Format writes, so a total
        // it printed can be read back. The Unicode minus sign is accepted as well as the hyphen.
        string text = new(s.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        text = text.Replace('−', '-');
        if (text.Length == 0) return null;
        bool kronor = false;
        // One currency suffix is stripped, without regard to case, and marks the value as money,
        // so "150kr", "150:-" and "150 SEK" all give 150 with Kronor set.
        foreach (string slut in new[] { "kr", ":-", "sek" })
        {
            if (text.EndsWith(slut, StringComparison.OrdinalIgnoreCase))
            {
                kronor = true;
                text = text[..^slut.Length];
                break;
            }
        }
        string siffror;
        int decimaler;
        // Dots are thousands separators only in groups of three after one to three digits, with an
        // optional decimal comma. "1.234,50" becomes 1234.50 with 2 decimals, and "1.234" becomes
        // 1234, not 1.234.
        if (Regex.IsMatch(text, @"^-?\d{1,3}(\.\d{3})+(,\d+)?$"))
        {
            decimaler = text.Contains(',') ? text[(text.IndexOf(',') + 1)..].Length : 0;
            siffror = text.Replace(".", "").Replace(',', '.');
        }
        else if (Regex.IsMatch(text, @"^-?\d+([.,]\d+)?$"))
        {
            // Otherwise one dot or comma is the decimal mark, and the decimals are counted after
            // it. "3,5" and "3.5" both give 3.5 with 1 decimal, and "1,2,3" matches neither
            // pattern.
            int av = text.IndexOfAny(['.', ',']);
            decimaler = av >= 0 ? text.Length - av - 1 : 0;
            siffror = text.Replace(',', '.');
        }
        else
        {
            return null;
        }
        // Parsing uses the invariant culture on a text that now has a dot as its decimal mark.
        // Results that are not finite are rejected.
        return double.TryParse(siffror, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v)
            ? (v, decimaler, kronor) : null;
    }

    /// <summary>
    /// Writes the sum with Swedish digit grouping and decimal comma at the chosen number of
    /// decimals, then " kr" for money. (1234.5, 2, true) becomes "1 234,50 kr" in that culture.
    /// </summary>
    private static string Format((double SUMMA, int Decimaler, bool Kronor) s)
        => s.SUMMA.ToString("N" + s.Decimaler, CultureInfo.GetCultureInfo("sv-SE")) + (s.Kronor ? " kr" : "");

    /// <summary>
    /// Stycket med texten utbytt, skriven i fetstil.
    /// </summary>
    private static Stycke MedText(Stycke s, string text)
        => s with { Bitar = text.Length == 0
            ? ImmutableArray<Textbit>.Empty
            : Stycke.AvText(text, Teckenformat.Standard with { Fet = true }, Formatmall.Normal).Bitar };

    /// <summary>
    /// Dokumentet med tabellen i stycket ändrad.
    /// </summary>
    public Textdokument ÄndraTabell(int stycke, Func<Tabell, Tabell> ändra)
    {
        if (TabellVid(stycke) is not (int start, int slut)) return this;
        // The change is applied once to the table as stored in its first paragraph. The result is
        // then given to every cell paragraph, so they all stay the same.
        Tabell nya = ändra(Stycken[start].Cell!.Tabell);
        ImmutableList<Stycke> styckena = Stycken;
        for (int i = start; i <= slut; i++)
            styckena = styckena.SetItem(i, styckena[i] with { Cell = styckena[i].Cell! with { Tabell = nya } });
        return this with { Stycken = styckena };
    }

    /// <summary>
    /// Det rektangulära område som cellerna mellan markörerna täcker,
    /// utvidgat tills ingen sammanfogning korsar kanten. Tabellens första stycke, rader och kolumner.
    /// </summary>
    public (int Tabell, int Rad1, int Kolumn1, int Rad2, int Kolumn2)? Cellområde(Position a, Position b)
    {
        // Both positions must be cells of the same table, which is checked by requiring b to lie
        // inside a's table run.
        if (Stycken[a.Stycke].Cell is not Cellplats ca
            || Stycken[b.Stycke].Cell is not Cellplats cb
            || TabellVid(a.Stycke) is not (int start, int slut)
            || b.Stycke < start || b.Stycke > slut)
        {
            return null;
        }
        int rad1 = Math.Min(ca.Rad, cb.Rad), rad2 = Math.Max(ca.Rad, cb.Rad);
        int kol1 = Math.Min(ca.Kolumn, cb.Kolumn), kol2 = Math.Max(ca.Kolumn, cb.Kolumn);
        // Growing the rectangle can make it overlap spans it did not touch before, so the loop
        // runs until one pass changes nothing. For example, cells (0,0) to (0,1), with a span over
        // rows 0–1 and columns 1–2, become rows 0–1 and columns 0–2.
        bool ändrat = true;
        while (ändrat)
        {
            ändrat = false;
            foreach (Cellspann s in ca.Tabell.Sammanfogade)
            {
                if (s.Rad <= rad2 && s.SistaRad >= rad1 && s.Kolumn <= kol2 && s.SistaKolumn >= kol1)
                {
                    (int r1, int c1, int r2, int c2) = (Math.Min(rad1, s.Rad), Math.Min(kol1, s.Kolumn), Math.Max(rad2, s.SistaRad), Math.Max(kol2, s.SistaKolumn));
                    if ((r1, c1, r2, c2) != (rad1, kol1, rad2, kol2))
                    {
                        (rad1, kol1, rad2, kol2) = (r1, c1, r2, c2);
                        ändrat = true;
                    }
                }
            }
        }
        return (start, rad1, kol1, rad2, kol2);
    }

    /// <summary>
    /// Dokumentet med alla celler i rektangeln mellan a och b sammanfogade till en.
    /// </summary>
    public (Textdokument D, Position P) SammanfogaCeller(Position a, Position b)
    {
        // A rectangle of a single cell is not merged.
        if (Cellområde(a, b) is not var (start, r1, k1, r2, k2) || (r1 == r2 && k1 == k2)) return (this, a);
        int slut = TabellVid(start)!.Value.Slut;
        Tabell t = Stycken[start].Cell!.Tabell;
        List<List<List<Stycke>>> nät = Nät(start, slut, t.Kolumner);
        List<Stycke> alla = [];
        for (int rad = r1; rad <= r2; rad++)
        {
            for (int kolumn = k1; kolumn <= k2; kolumn++)
            {
                List<Stycke> cell = nät[rad][kolumn];
                // The paragraphs of non-empty cells are gathered in row-major order, so merged
                // text reads left to right and then top to bottom. Empty cells add no blank
                // paragraphs.
                if (cell.Any(s => s.Längd > 0)) alla.AddRange(cell);
                // Every cell except the top-left is emptied but keeps an empty paragraph, so the
                // grid stays complete and MedNät can still place the hidden cells.
                if (rad != r1 || kolumn != k1) nät[rad][kolumn] = TomCell(cell[0]);
            }
        }
        // If every cell was empty, the top-left cell keeps its own paragraph, which keeps its
        // formatting.
        nät[r1][k1] = alla.Count > 0 ? alla : nät[r1][k1];
        // After Cellområde, any span that touches the rectangle lies inside it, so removing the
        // spans that are fully inside removes all of them before the new span is added. Colours
        // are kept only on the top-left cell.
        Tabell nya = t with
        {
            Sammanfogade = [.. t.Sammanfogade.Where(s => s.Rad < r1 || s.SistaRad > r2 || s.Kolumn < k1 || s.SistaKolumn > k2)
                .Concat([new Cellspann(r1, k1, r2 - r1 + 1, k2 - k1 + 1)])],
            Cellfärger = t.Cellfärger.RemoveRange(t.Cellfärger.Keys
                .Where(p => p != (r1, k1) && p.Rad >= r1 && p.Rad <= r2 && p.Kolumn >= k1 && p.Kolumn <= k2).ToList())
        };
        Textdokument d = MedNät(start, slut, nya, nät);
        return (d, new Position(d.Cellstycken(start, r1, k1).Start, 0));
    }

    /// <summary>
    /// Dokumentet med alla sammanfogningar i rektangeln mellan a och b delade igen.
    /// </summary>
    public Textdokument DelaCeller(Position a, Position b)
    {
        if (Cellområde(a, b) is not var (start, r1, k1, r2, k2)) return this;
        // Every span that overlaps the rectangle is removed. The text stays in the top-left cell,
        // because the cells that were hidden were emptied when they were merged.
        return ÄndraTabell(start, t => t with { Sammanfogade = [.. t.Sammanfogade.Where(s =>
            s.Rad > r2 || s.SistaRad < r1 || s.Kolumn > k2 || s.SistaKolumn < k1)] });
    }

    /// <summary>
    /// Dokumentet med bakgrundsfärgen i cellerna i rektangeln mellan a och b utbytt;
    /// null tar bort färgen.
    /// </summary>
    public Textdokument SättCellfärg(Position a, Position b, uint? färg)
    {
        if (Cellområde(a, b) is not var (start, r1, k1, r2, k2)) return this;
        return ÄndraTabell(start, t =>
        {
            // Hidden cells are skipped, so a merged area takes its colour from its top-left cell
            // only. A null colour removes the entries instead of setting them.
            ImmutableDictionary<(int Rad, int Kolumn), uint> färger = t.Cellfärger;
            for (int rad = r1; rad <= r2; rad++)
                for (int kolumn = k1; kolumn <= k2; kolumn++)
                    if (!t.ÄrTäckt(rad, kolumn))
                        färger = färg is uint f ? färger.SetItem((rad, kolumn), f) : färger.Remove((rad, kolumn));
            return t with { Cellfärger = färger };
        });
    }

    /// <summary>
    /// Moves a position out of a cell hidden by a merge, to the end of the last paragraph of the
    /// span's top-left cell. Positions outside cells, or in the top-left cell itself, stay as they
    /// are.
    /// </summary>
    private Position UtanförTäckt(Position p)
    {
        // The slut >= 0 check leaves the position unchanged if the top-left cell's paragraphs
        // cannot be found.
        if (Stycken[p.Stycke].Cell is { } cell
            && cell.Tabell.SpannVid(cell.Rad, cell.Kolumn) is { } s && (s.Rad != cell.Rad || s.Kolumn != cell.Kolumn)
            && TabellVid(p.Stycke) is { } tabell
            && Cellstycken(tabell.Start, s.Rad, s.Kolumn) is var (_, slut) && slut >= 0)
        {
            return new Position(slut, Stycken[slut].Längd);
        }
        return p;
    }

    /// <summary>
    /// Tar bort texten mellan a och b. Tabeller som helt ligger inom området tas bort i sin helhet.
    /// </summary>
    public Textdokument TaBort(Position a, Position b)
    {
        (Position från, Position till) = (Position.Min(a, b), Position.Max(a, b));
        // The groups are runs of consecutive paragraphs that SammaCell treats as one cell and that
        // are all inside or all outside a table. Each group is deleted on its own, so text is
        // never joined across a cell border.
        if (från == till) return this;
        List<(int Första, int Sista)> grupper = [];
        for (int i = från.Stycke; i <= till.Stycke; i++)
        {
            if (grupper.Count > 0 && Cellplats.SammaCell(Stycken[i - 1].Cell, Stycken[i].Cell)
                && (Stycken[i].Cell == null) == (Stycken[i - 1].Cell == null))
            {
                grupper[^1] = (grupper[^1].Första, i);
            }
            else
            {
                grupper.Add((i, i));
            }
        }
        // A selection inside a single group is an ordinary deletion, which joins its first and
        // last paragraph.
        if (grupper.Count == 1) return TaBortInom(från, till);
        Textdokument d = this;
        int? borttagenTabell = null;
        // Groups are handled from last to first, so removing later paragraphs does not shift the
        // indexes of the groups still to be handled, which come from this document.
        for (int j = grupper.Count - 1; j >= 0; j--)
        {
            (int första, int sista) = grupper[j];
            if (Stycken[första].Cell != null && TabellVid(första) is (int start, int slut))
            {
                // A table whose groups come up again after it was removed is skipped, so it is not
                // removed a second time.
                if (borttagenTabell == start) continue;
                // A table is removed whole only when the selection covers it from its first
                // character to its last. A table that is only partly selected just has the
                // selected text removed from each of its cells.
                if (från <= new Position(start, 0) && till >= new Position(slut, Stycken[slut].Längd))
                {
                    d = d with { Stycken = d.Stycken.RemoveRange(start, slut - start + 1) };
                    borttagenTabell = start;
                    continue;
                }
            }
            // Inner groups are deleted in full. Only the first and last groups are cut at the
            // selection's ends.
            Position gruppFrån = första == från.Stycke ? från : new Position(första, 0);
            Position gruppTill = sista == till.Stycke ? till : new Position(sista, Stycken[sista].Längd);
            d = d.TaBortInom(gruppFrån, gruppTill);
        }
        // If removing tables emptied the document, a single empty paragraph keeps the rule that
        // there is at least one.
        return d.Stycken.Count != 0 ? d : d with { Stycken = ImmutableList.Create(Stycke.Tomt) };
    }

    /// <summary>
    /// Infogar stycken som innehåller tabellceller så att raderna i tabellen inte sprängs sönder.
    /// </summary>
    private (Textdokument D, Position P) InfogaMedTabell(Position p, IReadOnlyList<Stycke> nya)
    {
        // Used for paste outside a table when the pasted paragraphs include table cells. The
        // caller has already made sure the list is not empty.
        var (före, efter) = Stycken[p.Stycke].Dela(p.Index);
        List<Stycke> styckena = [];
        List<Stycke> mitten = [.. nya];

        // A leading non-table paragraph is joined onto the text before the cursor, or replaces it
        // when that text is empty. If the paste starts with a cell, the text before stays its own
        // paragraph, so the table starts on a new line.
        if (mitten[0].Cell == null)
        {
            styckena.Add(före.Längd == 0 ? mitten[0] : före.Lägg(mitten[0]));
            mitten.RemoveAt(0);
        }
        else
        {
            styckena.Add(före);
        }

        // A trailing non-table paragraph is joined to the text after the cursor. Otherwise the
        // text after stays a separate paragraph, so the pasted table is followed by a plain
        // paragraph.
        Stycke? överblivetStycke = mitten.Count > 0 && mitten[^1].Cell == null ? mitten[^1] : null;
        if (överblivetStycke != null) mitten.RemoveAt(mitten.Count - 1);

        styckena.AddRange(mitten);

        Stycke sistaKvar = överblivetStycke == null ? efter : överblivetStycke.Lägg(efter);
        styckena.Add(sistaKvar);

        ImmutableList<Stycke> nyaStycken = Stycken.RemoveAt(p.Stycke).InsertRange(p.Stycke, styckena);
        int slutstyckena = p.Stycke + styckena.Count - 1;
        // The cursor goes into the last paragraph, after the joined trailing text, or at its start
        // when the paste ended with a cell.
        int förblivetIndex = överblivetStycke?.Längd ?? 0;
        return (this with { Stycken = nyaStycken }, new Position(slutstyckena, förblivetIndex));
    }

    public Sidtext Sidhuvud { get; init; } = Sidtext.Tom;

    public Sidtext Sidfot { get; init; } = Sidtext.Tom;

    public Sidnumrering Sidnumrering { get; init; } = Sidnumrering.Standard;

    public Sidformat Sidformat { get; init; } = Sidformat.Standard;

    public Dokumenttema Tema { get; init; } = Dokumenttema.Standard;

    /// <summary>
    /// Ett dokument med ett stycke per rad i texten.
    /// </summary>
    public static Textdokument AvText(string text)
        => new(text.ReplaceLineEndings("\n").Split('\n').Select(r => Stycke.AvText(r, null, Formatmall.Normal)).ToImmutableList());

    /// <summary>
    /// Dokumentets första position.
    /// </summary>
    public Position Början => new(0, 0);

    /// <summary>
    /// Dokumentets sista position.
    /// </summary>
    public Position Slutet => new(Stycken.Count - 1, Stycken[^1].Längd);

    /// <summary>
    /// Positionen flyttad in i dokumentet, och ut ur celler som täcks av en sammanfogning.
    /// </summary>
    public Position Kläm(Position p)
    {
        // The paragraph is clamped first, because the allowed index range depends on that
        // paragraph's length. The position is then moved out of any hidden cell.
        int stycke = Math.Clamp(p.Stycke, 0, Stycken.Count - 1);
        return UtanförTäckt(new Position(stycke, Math.Clamp(p.Index, 0, Stycken[stycke].Längd)));
    }

    /// <summary>
    /// Infogar text på positionen.
    /// </summary>
    public Textdokument Infoga(Position p, string text, Teckenformat format)
        => this with { Stycken = Stycken.SetItem(p.Stycke, Stycken[p.Stycke].Infoga(p.Index, text, format)) };   

    /// <summary>
    /// Infogar bild på positionen.
    /// </summary>
    public Textdokument InfogaBild(Position p, Bild bild, Teckenformat format)
        => this with { Stycken = Stycken.SetItem(p.Stycke, Stycken[p.Stycke].InfogaBild(p.Index, bild, format)) };

    /// <summary>
    /// Ändrar bilden som startar på positionen.
    /// </summary>
    public Textdokument ÄndraBild(Position p, Func<Bild, Bild> ändra)
        => this with { Stycken = Stycken.SetItem(p.Stycke, Stycken[p.Stycke].ÄndraBild(p.Index, ändra)) };
    
    /// <summary>
    /// Tar bort texten däremellan.
    /// </summary>
    private Textdokument TaBortInom(Position från, Position till)
    {
        // Both positions must already be in order.
        if (från == till) return this;
        if (från.Stycke == till.Stycke)
        {
            return this with { Stycken = Stycken.SetItem(från.Stycke, Stycken[från.Stycke].TaBort(från.Index, till.Index)) };
        }
        // Across paragraphs, the head of the first and the tail of the last are kept and joined,
        // and everything in between goes. From (1,3) to (3,2), the result is paragraph 1's first
        // three characters followed by paragraph 3 from index 2.
        Stycke förstaKvar = Stycken[från.Stycke].TaBort(från.Index, Stycken[från.Stycke].Längd);
        Stycke sistaKvar = Stycken[till.Stycke].TaBort(0, till.Index);
        Stycke sammanslaget = förstaKvar.Lägg(sistaKvar);
        return this with
        {
            Stycken = Stycken.RemoveRange(från.Stycke, till.Stycke - från.Stycke + 1).Insert(från.Stycke, sammanslaget)
        };
    }

    /// <summary>
    /// Delar texten på positionen.
    /// </summary>
    public (Textdokument D, Position P) DelaStycke(Position p)
    {
        (Stycke före, Stycke efter) = Stycken[p.Stycke].Dela(p.Index);
        // Pressing Enter at the end of a heading or other non-Normal paragraph starts a Normal
        // paragraph. A split inside the text keeps the template on both halves.
        if (före.Mall != Formatmall.Normal
            && efter.Längd == 0)
        {
            efter = efter with { Mall = Formatmall.Normal };
        }
        return (this with { Stycken = Stycken.SetItem(p.Stycke, före).Insert(p.Stycke + 1, efter) }, new Position(p.Stycke + 1, 0));
    }

    /// <summary>
    /// Ändrar formatet i a-b.
    /// </summary>
    public Textdokument Formatera(Position a, Position b, Func<Teckenformat, Teckenformat> ändra)
    {
        (Position från, Position till) = (Position.Min(a, b), Position.Max(a, b));
        // Inner paragraphs are formatted in full, and only the first and last are cut at the
        // positions.
        ImmutableList<Stycke> nya = Stycken;
        for (int i = från.Stycke; i <= till.Stycke; i++)
        {
            Stycke s = nya[i];
            int start = i == från.Stycke ? från.Index : 0;
            int slut = i == till.Stycke ? till.Index : s.Längd;
            nya = nya.SetItem(i, s.Formatera(start, slut, ändra));
        }
        return this with { Stycken = nya };
    }

    /// <summary>
    /// Ändrar styckeformatet i a-b.
    /// </summary>
    public Textdokument ÄndraStycken(Position a, Position b, Func<Stycke, Stycke> ändra)
    {
        (Position från, Position till) = (Position.Min(a, b), Position.Max(a, b));
        // Every paragraph that the range touches is changed whole, even when the range covers only
        // part of it.
        ImmutableList<Stycke> nya = Stycken;
        for (int i = från.Stycke; i <= till.Stycke; i++)
        {
            nya = nya.SetItem(i, ändra(nya[i]));
        }
        return this with { Stycken = nya };
    }

    /// <summary>
    /// Styckena i a-b med alla attribut.
    /// </summary>
    public IReadOnlyList<Stycke> Utdrag(Position a, Position b)
    {
        (Position från, Position till) = (Position.Min(a, b), Position.Max(a, b));
        // The excerpts keep all paragraph and character attributes so that InfogaStycken can
        // restore them.
        List<Stycke> delat = [];
        for (int i = från.Stycke; i <= till.Stycke; i++)
        {
            Stycke s = Stycken[i];
            Stycke utdrag = s.Utdrag(i == från.Stycke ? från.Index : 0, i == till.Stycke ? till.Index : s.Längd);
            // Cell information is kept only when the selection covers the whole table. Part of a
            // table is copied as plain paragraphs, so pasting it cannot create broken tables.
            if (s.Cell != null && TabellVid(i) is var tabell && tabell != null
                && (från > new Position(tabell.Value.Start, 0) || till < new Position(tabell.Value.Slut, Stycken[tabell.Value.Slut].Längd)))
            {
                utdrag = utdrag with { Cell = null };
            }
            delat.Add(utdrag);
        }
        return delat;
    }

    /// <summary>
    /// Dokumentet med text med attribut infogad på en viss position.
    /// Markören blir placerad sist i den nya texten.
    /// </summary>
    public (Textdokument D, Position P) InfogaStycken(Position p, IReadOnlyList<Stycke> nya)
    {
        // An empty paste returns the same document and cursor.
        if (nya.Count == 0) return (this, p);
        // Pasting inside a cell gives every pasted paragraph the cursor's cell. The text joins
        // that cell, and copied tables become plain text in it, so tables are never nested.
        if (Stycken[p.Stycke].Cell is Cellplats cell)
        {
            List<Stycke> bundet = [];
            bundet.AddRange(nya.Select(s => s with { Cell = cell }));
            nya = [.. bundet];
        }
        else if (nya.Any(s => s.Cell != null))
        {
            return InfogaMedTabell(p, nya);
        }
        var (före, efter) = Stycken[p.Stycke].Dela(p.Index);
        // A single paragraph is placed inside the current one, and the cursor moves forward by its
        // length.
        if (nya.Count == 1)
        {
            Stycke sammanslaget = före.Lägg(nya[0]).Lägg(efter);
            return (this with { Stycken = Stycken.SetItem(p.Stycke, sammanslaget) }, new Position(p.Stycke, p.Index + nya[0].Längd));
        }
        // When the cursor is at the start of a paragraph, the first pasted paragraph is used as it
        // is, with its own attributes. Otherwise it is joined onto the text before the cursor. The
        // last pasted paragraph takes the text after the cursor, and the cursor stays right after
        // the pasted text.
        Stycke förstaKvar = före.Längd == 0 ? nya[0] : före.Lägg(nya[0]);
        Stycke sistaKvar = nya[^1].Lägg(efter);
        ImmutableList<Stycke> nyaStycken
            = Stycken.RemoveAt(p.Stycke).InsertRange(p.Stycke, [förstaKvar, .. nya.Skip(1).Take(nya.Count - 2), sistaKvar]);
        return (this with { Stycken = nyaStycken }, new Position(p.Stycke + nya.Count - 1, nya[^1].Längd));
    }

    /// <summary>
    /// Text i a-b.
    /// </summary>
    public string Text(Position a, Position b)
    {
        // Builds on Utdrag, so a partly selected table loses its cell information first.
        StringBuilder s = new();
        Stycke? föregående = null;
        foreach (Stycke utdrag in Utdrag(a, b))
        {
            if (föregående != null)
            {
                // A tab goes between cells of the same row and a line break goes everywhere else,
                // so a copied table pastes as tab-separated rows into plain-text programs.
                s.Append(föregående.Cell is { Rad: var rad } && utdrag.Cell is { Rad: var raden, Kolumn: var kolumn }
                    && rad == raden && kolumn != föregående.Cell.Kolumn
                    ? "\t" : Environment.NewLine);
            }
            // The Unicode object replacement character is removed, and line breaks within a
            // paragraph become the platform's line ending.
            s.Append(utdrag.Text.Replace("￼", "").Replace("\n", Environment.NewLine));
            föregående = utdrag;
        }
        return s.ToString();
    }

    /// <summary>
    /// All text i dokumentet.
    /// </summary>
    public string AllText => Text(Början, Slutet);

    /// <summary>
    /// Hur många ord texten består av.
    /// </summary>
    public int Ordantal => Stycken.Sum(s => Ord(s.Text));

    /// <summary>
    /// Hur många tecken (mellanslag inkluderade) texten består av.
    /// </summary>
    public int Teckenantal => Stycken.Sum(s => s.Längd - s.Bitar.Count(b => b.Bild != null));

    /// <summary>
    /// Antalet ord i texten.
    /// </summary>
    internal static int Ord(string text)
    {
        // A word starts at a letter or digit. An apostrophe or hyphen continues a word only when
        // it follows a word character, so "don't stop-now 'x" counts three words.
        int antal = 0;
        bool ordtecken = false;
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c) || ((c == '\'' || c == '-') && ordtecken))
            {
                if (!ordtecken) antal += 1;
                ordtecken = true;
            }
            else ordtecken = false;
        }
        return antal;
    }

    /// <summary>
    /// Numret som stycket ska skrivas ut med, med hänsyn till de överordnade styckena.
    /// </summary>
    public int Listnummer(int stycke)
    {
        // The count goes back through the unbroken run of numbered paragraphs and counts those on
        // the same level. Deeper levels are passed over, and a shallower level or a paragraph that
        // is not numbered ends the run. With levels [0,0,1,1,0], paragraph 4 gets 3 and paragraph
        // 3 gets 2.
        int nivå = Stycken[stycke].Nivå;
        int nummer = 0;
        for (int i = stycke; i >= 0 && Stycken[i].Lista == Listtyp.Numrerad; i--)
        {
            if (Stycken[i].Nivå < nivå) break;
            if (Stycken[i].Nivå == nivå) nummer += 1;
        }
        return nummer;
    }

    /// <summary>
    /// Tecknet som ett stycke på given nivå skrivs ut med.
    /// </summary>
    public static string Punkttecken(int nivå) => (nivå % 3) switch
    {
        0 => "•",
        1 => "◦",
        _ => "▪"
    };

    /// <summary>
    /// The paragraphs are compared one by one by content, since equal ImmutableList instances would
    /// otherwise be compared only by reference. Along with them the header, footer, page numbering
    /// and page format are compared.
    /// </summary>
    public bool Equals(Textdokument? o)
        => o is not null && Sidhuvud == o.Sidhuvud && Sidfot == o.Sidfot && Sidnumrering == o.Sidnumrering
            && Sidformat == o.Sidformat && Stycken.SequenceEqual(o.Stycken);

    /// <summary>
    /// Equal documents always have the same number of paragraphs, so this hash code agrees with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => Stycken.Count;

    /// <summary>
    /// One line per paragraph, using each paragraph's own text form.
    /// </summary>
    public override string ToString()
    {
        StringBuilder s = new();
        foreach (Stycke stycke in Stycken) s.AppendLine(stycke.ToString());
        return s.ToString();
    }
}
