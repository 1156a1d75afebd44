/*
 * Finds every occurrence of a search text, paragraph by paragraph, and picks which hit to jump to
 * from a position. Sök returns hits in document order, which Nästa relies on when scanning forward
 * or backward with wraparound.
 */
namespace LannoLio.Skriv.Modell;

/// <summary>En sökträff – intervall i dokumentet.</summary>
public readonly record struct Träff(Position Från, Position Till);

/// <summary>Sökning i och utbyte av text i dokumentet.</summary>
public static class Sökning
{
    /// <summary>Alla förekomster av texten, utan överlapp.</summary>
    public static List<Träff> Sök(Textdokument dok, string text, bool skiftläge)
    {
        var träffar = new List<Träff>();
        if (string.IsNullOrEmpty(text)) return träffar;
        // Exact ordinal comparison when case matters, otherwise current-culture case-insensitive.
        var jämför = skiftläge ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
        for (int i = 0; i < dok.Stycken.Count; i++)
        {
            string s = dok.Stycken[i].Text;
            int p = s.IndexOf(text, jämför);
            while (p >= 0)
            {
                träffar.Add(new Träff(new Position(i, p), new Position(i, p + text.Length)));
                if (p + text.Length >= s.Length) break;
                // Resumes after the whole hit, so "aa" in "aaaa" gives hits at 0 and 2, not 1.
                p = s.IndexOf(text, p + Math.Max(1, text.Length), jämför);
            }
        }
        return träffar;
    }

    /// <summary>Index till träffen från läget (bakåt-läget om begärt).</summary>
    public static int Nästa(IReadOnlyList<Träff> träffar, Position från, bool bakåt)
    {
        if (träffar.Count == 0) return -1;
        if (!bakåt)
        {
            for (int i = 0; i < träffar.Count; i++)
                if (träffar[i].Från >= från) return i;
            // No hit at or after the position, so wrap to the first.
            return 0;
        }
        for (int i = träffar.Count - 1; i >= 0; i--)
            if (träffar[i].Till <= från) return i;
        // Nothing ends before the position, so wrap to the last.
        return träffar.Count - 1;
    }
}
