using System.Text;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Urklipp som tabbseparerad text: kolumnerna med tabb mellan, raderna med radbrytning,
/// cellerna med sin visningstext. Innehåll med tabb, radbrytning eller citattecken
/// citeras, som Excel.
/// </summary>
public static class Urklipp
{
    /// <summary>Områdets visningstext som urklippstext.</summary>
    public static string TillText(Kalkylblad blad, Område o)
    {
        var sb = new StringBuilder();
        for (int r = o.Start.Rad; r <= o.Slut.Rad; r++)
        {
            // Dolda rader kopieras inte (som Excel):
            if (blad.ÄrDold(r))
            {
                continue;
            }
            for (int k = o.Start.Kolumn; k <= o.Slut.Kolumn; k++)
            {
                if (k > o.Start.Kolumn)
                {
                    sb.Append('\t');
                }
                sb.Append(Citera(blad.Visningstext(new CellAdress(r, k)).Text));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Citera(string s)
    {
        if (s.IndexOfAny(new[] { '\t', '\n', '\r', '"' }) < 0)
        {
            return s;
        }
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Tolkar urklippstext till rader och celler: tabb skiljer celler, radbrytning
    /// skiljer rader, och citerade celler tolkas som Excel skriver dem.
    /// </summary>
    public static List<List<string>> FrånText(string text)
    {
        var rader = new List<List<string>>();
        var rad = new List<string>();
        var cell = new StringBuilder();
        bool citat = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (citat)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    citat = false;
                }
                else
                {
                    cell.Append(c);
                }
                continue;
            }
            if (c == '"' && cell.Length == 0)
            {
                citat = true;
            }
            else if (c == '\t')
            {
                rad.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                rad.Add(cell.ToString());
                cell.Clear();
                rader.Add(rad);
                rad = new List<string>();
            }
            else
            {
                cell.Append(c);
            }
        }
        if (cell.Length > 0 || rad.Count > 0)
        {
            rad.Add(cell.ToString());
            rader.Add(rad);
        }
        return rader;
    }
}
