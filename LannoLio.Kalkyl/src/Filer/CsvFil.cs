using System.Globalization;
using System.Text;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Läsa och skriva CSV som ett kalkylblad.
///
/// CSV är bara text med kolumner åtskilda av tecken och rader av radbrytning – det finns ingen
/// formatering, inga formler och ingen teckenkodning i själva filen, så kodningen avgörs med
/// standarden <em>utf-8-sig</em>: läsning godtar både BOM och utan, och fastnar inte för att en
/// fil från Excel i Sverige ligger i CP1252 (utan giltig UTF-8-sekvens faller den tillbaka på
/// Latin‑1, så åäö blir åäö i stället för skräptecken). När vi sparar använder vi UTF-8 med BOM,
/// så Excel öppnar filen rätt.
///
/// Tal skrivs med decimalkomma (sv-SE).
///
/// Fält som börjar med = men inte går att tolka som formel läses in som text med ett ledande '.
/// </summary>
public static class CsvFil
{
    public const char Avgränsare = ';';

    public static void Skriv(Kalkylblad blad, string sökväg)
    {
        // Bokstavligt UTF-8 utan BOM är "utf-8", med BOM ("utf-8-sig" i Pythons språk, som
        // ofta används för CSV mot Excel) läses även av Excel på andra språk korrekt.
        File.WriteAllText(sökväg, TillText(blad), Utf8MedBom);
    }

    /// <summary>Skriver bladet från A1 till slutet av det använda området.</summary>
    public static string TillText(Kalkylblad blad)
    {
        var sb = new StringBuilder();
        if (blad.AnväntOmråde() is not { } område) return "";

        for (var r = 0; r <= område.Slut.Rad; r++)
        {
            for (var k = 0; k <= område.Slut.Kolumn; k++)
            {
                if (k > 0) sb.Append(Avgränsare);
                sb.Append(Citera(Text(blad.HämtaVärde(new CellAdress(r, k)))));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Text(Värde v) => v.Typ == VärdeTyp.Tal && !v.ÄrDatum
        ? v.Tal.ToString("R", CultureInfo.InvariantCulture).Replace('.', ',')  // sv-SE
        : v.Visa();

    // RFC 4180: fält som innehåller avgränsaren, anförandetecken eller radbrytning citeras, och
    // anförandetecken i fältet fördubblas. Fält med blanktecken först eller sist citeras också.
    private static string Citera(string s)
    {
        if (s.IndexOfAny(new[] { Avgränsare, '"', '\n', '\r' }) < 0
            && (s.Length == 0 || (!char.IsWhiteSpace(s[0]) && !char.IsWhiteSpace(s[^1]))))
            return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    public static Inläsning Läs(string sökväg) => FrånText(LäsText(File.ReadAllBytes(sökväg)));

    /// <summary>
    /// Läser filens byte: UTF-8 med eller utan BOM ("utf-8-sig") när den är giltig, annars
    /// Latin‑1. "utf-8-sig" finns i Pythons csv-modul som kodningen för
    /// Excels CSV; .NET har inget sådant namn, så vi testar UTF-8 och faller tillbaka.
    /// </summary>
    internal static string LäsText(byte[] data)
    {
        try
        {
            var text = new UTF8Encoding(false, true).GetString(data);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(data);
        }
    }

    public static Inläsning FrånText(string text)
    {
        var blad = new Kalkylblad();
        var varningar = new List<string>();

        var avgränsare = GissaAvgränsare(text);
        if (avgränsare != Avgränsare)
            varningar.Add($"Filen verkar använda {(avgränsare == '\t' ? "tabb" : $"\"{avgränsare}\"")} som avgränsare i stället för semikolon, så den lästes in så.");

        var rader = Tolka(text, avgränsare);

        var förkortad = false;
        var alla = new List<(CellAdress, string)>();
        for (var r = 0; r < rader.Count; r++)
        {
            for (var k = 0; k < rader[r].Count; k++)
            {
                var adress = new CellAdress(r, k);
                if (!adress.ÄrGiltig) { förkortad = true; continue; }        // bortom ZZ
                var innehåll = rader[r][k];
                if (innehåll.Length == 0) continue;
                alla.Add((adress, ÄrGiltigFormel(innehåll) || innehåll[0] != '=' ? innehåll : "'" + innehåll));
            }
        }
        blad.SättFlera(alla, false);

        if (förkortad)
            varningar.Add("Filen har fler rader eller kolumner än vad som får plats (A–ZZ). Det som inte fick plats lästes inte in.");

        return new Inläsning(blad, varningar);
    }

    /// <summary>
    /// Ett fält som börjar med = och parsar som Kalkyls formelspråk. Andra fält som börjar med =
    /// läses in som text.
    /// </summary>
    private static bool ÄrGiltigFormel(string s)
    {
        if (s.Length < 2 || s[0] != '=') return false;
        try { LannoLio.Kalkyl.Motor.Formler.Parser.Tolka(s, LannoLio.Kalkyl.Motor.Formler.Dialekt.Svensk); return true; }
        catch (LannoLio.Kalkyl.Motor.Formler.FormelFel) { return false; }
    }

    private static char GissaAvgränsare(string text)
    {
        // Räknar bara i den första raden (eller de första 4096 tecknen utan radbrytning): annars
        // slår vanliga decimalkomman i 0,5 över semikolon som standardavgränsare.
        var fönster = text.AsSpan(0, Math.Min(text.Length, 4096));
        var slut = fönster.IndexOfAny('\r', '\n');
        if (slut >= 0) fönster = fönster[..slut];

        var semikolon = fönster.Count(';');
        var tabb = fönster.Count('\t');
        var komma = fönster.Count(',');
        if (semikolon > 0) return ';';
        if (tabb > 0) return '\t';
        if (komma > 0) return ',';
        return ';';
    }

    /// <summary> Fält-för-fält-tolkning enligt RFC 4180: citat bara som första tecken i fältet,
    /// anförandetecken i följd (""), och CRLF/LF/CR som radbrytning utanför citat; inom citat
    /// hör radbrytningen till fältet. </summary>
    internal static List<List<string>> Tolka(string text, char avgränsare)
    {
        var rader = new List<List<string>>();
        var rad = new List<string>();
        var fält = new StringBuilder();
        var inCitat = false;
        var rörFält = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inCitat)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { fält.Append('"'); i++; continue; }
                if (c == '"') { inCitat = false; continue; }
                fält.Append(c);
            }
            else if (c == '"' && fält.Length == 0)
            {
                inCitat = true;
                rörFält = true;
            }
            else if (c == avgränsare)
            {
                rad.Add(fält.ToString());
                fält.Clear();
                rörFält = true;
            }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                rad.Add(fält.ToString());
                fält.Clear();
                rader.Add(rad);
                rad = new List<string>();
                rörFält = false;
            }
            else
            {
                fält.Append(c);
                rörFält = true;
            }
        }
        if (rörFält || fält.Length > 0) { rad.Add(fält.ToString()); rader.Add(rad); }
        return rader;
    }

    private static readonly Encoding Utf8MedBom = new UTF8Encoding(true);
}
