/*
 * Searches a sheet's cells for text, matching either the displayed text or the raw input, and
 * computes replacement input. Hitta returns matching addresses in row-then-column order; Ersätt
 * works on one input string and returns null when nothing would change.
 */
namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Sök och ersätt över indata och visningstext i ett blad.
/// </summary>
public static class Cellsökning
{
    public static List<CellAdress> Hitta(Kalkylblad blad, string text, bool skiftläge, bool helaCellen)
    {
        // Without this, every cell would match, since any string contains the empty string.
        if (text.Length == 0)
        {
            return [];
        }

        // A cell matches on either its display text or its input; sorting gives B1 before A2.
        return blad.Celler
            .Where(kv => Träffar(blad.Visningstext(kv.Key).Text, text, skiftläge, helaCellen)
                         || Träffar(kv.Value.Indata, text, skiftläge, helaCellen))
            .Select(kv => kv.Key)
            .OrderBy(a => a.Rad)
            .ThenBy(a => a.Kolumn)
            .ToList();
    }

    private static bool Träffar(string i, string sök, bool skiftläge, bool hela)
    {
        // skiftläge true means case-sensitive.
        StringComparison jämför = skiftläge ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
        return hela ? string.Equals(i, sök, jämför) : i.Contains(sök, jämför);
    }

    /// <summary>
    /// Indatan med träffen ersatt, eller null om indatan inte ändras.
    /// </summary>
    public static string? Ersätt(string indata, string sök, string med, bool skiftläge, bool helaCellen)
    {
        if (sök.Length == 0)
        {
            return null;
        }

        string ny;
        if (helaCellen)
        {
            ny = Träffar(indata, sök, skiftläge, hela: true) ? med : indata;
        }
        else
        {
            // med ska behandlas som vanlig text, inte som ersättningsmönster.
            string ersättning = med.Replace("$", "$$");
            // Escaping makes the search text literal, so "a.b" matches only "a.b"; a replacement
            // "$5" becomes "$$5" and inserts "$5".
            ny = System.Text.RegularExpressions.Regex.Replace(
                indata,
                System.Text.RegularExpressions.Regex.Escape(sök),
                ersättning,
                skiftläge
                    ? System.Text.RegularExpressions.RegexOptions.None
                    : System.Text.RegularExpressions.RegexOptions.IgnoreCase
                      | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        // Null also covers replacements that reproduce the same text.
        return ny == indata ? null : ny;
    }
}
