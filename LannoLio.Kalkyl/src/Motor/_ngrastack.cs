/*
 * Undo and redo for a sheet, where each Ändring holds before/after pairs for cells, sizes, hidden
 * rows and columns, formats, and sheet-wide lists. Tillämpa writes the after values when framåt is
 * true and the before values when it is false. Ångrastack keeps at most 500 undoable changes in a
 * linked list and the redone changes on a stack; Ångra moves a change from the list to the stack,
 * GörOm moves it back, and any newly registered change clears the redo stack.
 */
namespace LannoLio.Kalkyl.Motor;

/// <summary>Ångra/gör om med strukturell information — inget formelset.</summary>
public sealed class Ändring
{
    /// <summary>
    /// Stores the raw input text of each cell, not its computed value.
    /// </summary>
    public List<(CellAdress A, string Före, string Efter)> Celler { get; } = new();
    public List<(int Kolumn, double Före, double Efter)> Bredder { get; } = new();
    public List<(int Rad, double Före, double Efter)> Höjder { get; } = new();
    public List<(bool Rad, int Index, bool Före, bool Efter)> Dolda { get; } = new();
    public List<(CellAdress A, Cellformat? Före, Cellformat? Efter)> Format { get; } = new();
    public List<(int Kolumn, Cellformat? Före, Cellformat? Efter)> Kolumnformat { get; } = new();
    public List<(int Rad, Cellformat? Före, Cellformat? Efter)> Radformat { get; } = new();

    /// <summary>Sammanfogade områden före och efter.</summary>
    public (IReadOnlyList<Område> Före, IReadOnlyList<Område> Efter)? Sammanfogade { get; set; }

    /// <summary>Diagrammen före och efter.</summary>
    public (IReadOnlyList<Diagram> Före, IReadOnlyList<Diagram> Efter)? Diagram { get; set; }

    /// <summary>Villkorsstyrd formatering före och efter.</summary>
    public (IReadOnlyList<Formatregel> Före, IReadOnlyList<Formatregel> Efter)? Formatregler { get; set; }

    /// <summary>Rullgardinslistorna före och efter.</summary>
    public (IReadOnlyList<Listregel> Före, IReadOnlyList<Listregel> Efter)? Listregler { get; set; }

    /// <summary>Strukturell ändring: funktionen gör ändringen och returnerar den omvända.</summary>
    public Func<Action>? Struktur { get; set; }
    private Action? _ångraStruktur;

    /// <summary>Markeringen efter ändringen.</summary>
    public Område? Markering { get; set; }

    /// <summary>
    /// Markering is not checked, so a change that only carries a selection counts as empty and is
    /// never registered.
    /// </summary>
    public bool ÄrTom => Celler.Count == 0 && Bredder.Count == 0 && Höjder.Count == 0 && Dolda.Count == 0
        && Format.Count == 0 && Kolumnformat.Count == 0 && Radformat.Count == 0
        && Diagram == null && Formatregler == null && Listregler == null && Sammanfogade == null && Struktur == null;

    /// <summary>Lägger till cellens format i ändringen (Null = rensa hela formatet).</summary>
    public void LäggFormat(Kalkylblad blad, CellAdress a, Cellformat? nytt)
    {
        // Kolumn-/radformat ÄR formatet, inte ett cellöverskrivande format.
        if (nytt is not null && nytt.ÄrStandard && blad.Radformat(a.Rad) == null && blad.Kolumnformat(a.Kolumn) == null)
        {
            nytt = null;
        }
        var före = blad.EgetFormat(a);
        if (före != nytt)
        {
            Format.Add((a, före, nytt));
        }
    }

    /// <summary>Ändringen för att klistra in/klippa ut de cellvisa fälten.</summary>
    public static Ändring AvCeller(Kalkylblad blad, IEnumerable<(CellAdress A, string Text)> nya, Område markering)
    {
        var ä = new Ändring { Markering = markering };
        foreach (var (a, text) in nya)
        {
            var före = blad.HämtaIndata(a);
            // Unchanged cells are skipped. If every cell is unchanged, the result is empty and
            // Utför ignores it.
            if (före != text)
            {
                ä.Celler.Add((a, före, text));
            }
        }
        return ä;
    }

    internal void Tillämpa(Kalkylblad blad, bool framåt)
    {
        // A structural change excludes every other field. Going forward runs Struktur and keeps
        // the inverse it returns; undo runs that inverse. A redo calls Struktur again and stores a
        // fresh inverse. Undo before any forward run does nothing.
        if (Struktur != null)
        {
            if (framåt)
            {
                _ångraStruktur = Struktur();
            }
            else
            {
                _ångraStruktur?.Invoke();
            }
            return;
        }
        // Sizes, hidden state and formats are applied first, then the sheet-wide lists, and the
        // cell texts last.
        foreach (var (kolumn, före, efter) in Bredder)
        {
            blad.SättKolumnbredd(kolumn, framåt ? efter : före);
        }
        foreach (var (rad, före, efter) in Höjder)
        {
            blad.SättRadhöjd(rad, framåt ? efter : före);
        }
        foreach (var (ärRad, index, före, efter) in Dolda)
        {
            if (ärRad)
            {
                blad.SättDold(index, framåt ? efter : före);
            }
            else
            {
                blad.SättKolumnDold(index, framåt ? efter : före);
            }
        }
        foreach (var (kolumn, före, efter) in Kolumnformat)
        {
            blad.SättKolumnformat(kolumn, framåt ? efter : före);
        }
        foreach (var (rad, före, efter) in Radformat)
        {
            blad.SättRadformat(rad, framåt ? efter : före);
        }
        foreach (var (a, före, efter) in Format)
        {
            blad.SättFormat(a, framåt ? efter : före);
        }
        if (Diagram != null)
        {
            blad.SättDiagram(framåt ? Diagram.Value.Efter : Diagram.Value.Före);
        }
        if (Formatregler != null)
        {
            blad.SättFormatregler(framåt ? Formatregler.Value.Efter : Formatregler.Value.Före);
        }
        if (Listregler != null)
        {
            blad.SättListregler(framåt ? Listregler.Value.Efter : Listregler.Value.Före);
        }
        if (Sammanfogade != null)
        {
            blad.SättSammanfogade(framåt ? Sammanfogade.Value.Efter : Sammanfogade.Value.Före);
        }
        // Without cell entries, a plain change notice is sent instead of the cell write.
        if (Celler.Count == 0)
        {
            blad.MeddelaÄndring();
            return;
        }
        blad.SättFlera(Celler.Select(c => (c.A, framåt ? c.Efter : c.Före)), true);
    }
}

/// <summary>Linjär ång­rastack. Ny ändring kasserar omgjord-högen.</summary>
public sealed class Ångrastack
{
    private const int MaxSteg = 500;
    private readonly LinkedList<Ändring> _ångra = new();
    private readonly Stack<Ändring> _görOm = new();

    public bool KanÅngra => _ångra.Count > 0;
    public bool KanGöraOm => _görOm.Count > 0;

    /// <summary>Utför ändringen och lägger den på ång­ra-högen.</summary>
    public void Utför(Kalkylblad blad, Ändring ä)
    {
        if (ä.ÄrTom)
        {
            return;
        }
        ä.Tillämpa(blad, true);
        Registrera(ä);
    }

    /// <summary>Känner redan till ändringen (värdet är redan gjort) — bara ånger-historiken.</summary>
    public void Registrera(Ändring ä)
    {
        if (ä.ÄrTom)
        {
            return;
        }
        _ångra.AddLast(ä);
        // The 501st change drops the oldest one, so the list never holds more than 500.
        if (_ångra.Count > MaxSteg)
        {
            _ångra.RemoveFirst();
        }
        // A new change makes the redone history invalid.
        _görOm.Clear();
    }

    public Ändring? Ångra(Kalkylblad blad)
    {
        if (_ångra.Last is not { } node)
        {
            return null;
        }
        _ångra.RemoveLast();
        node.Value.Tillämpa(blad, false);
        _görOm.Push(node.Value);
        return node.Value;
    }

    public Ändring? GörOm(Kalkylblad blad)
    {
        if (!_görOm.TryPop(out var ändring))
        {
            return null;
        }
        ändring.Tillämpa(blad, true);
        // There is no cap check here. Every change on the redo stack was first removed from the
        // undo list, and registration clears the stack, so the two together never exceed 500.
        _ångra.AddLast(ändring);
        return ändring;
    }
}
