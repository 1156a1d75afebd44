using System.Text;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Cachen över tolkade formler. Den innehåller inget värde, bara trädet. Trädet sparas som det
/// tolkades på sin plats och flyttas till varje cells plats vid uppslag, så att samma formel i
/// flera celler bara behöver tolkas en gång.
/// </summary>
public sealed class Formelcache
{
    private readonly Dictionary<string, Post> _poster = [];

    /// <summary>Hur många gånger en formel som inte går att tolka har sparats eller hämtats.</summary>
    public int Otolkade { get; private set; }

    /// <summary>
    /// Exempel på formler som inte gick att tolka med felet, för felsökning.
    /// </summary>
    public List<string> Exempel { get; } = [];

    /// <summary>
    /// Formelns träd flyttat till <paramref name="plats"/>, eller <c>false</c> om
    /// <paramref name="nyckel"/> inte står med i cachen. Med <c>true</c> men utan träd är det en
    /// formel som inte går att tolka.
    /// </summary>
    internal bool FörsökHämta(string nyckel, CellAdress plats, out Uttryck? träd)
    {
        träd = null;
        if (!_poster.TryGetValue(nyckel, out var post)) return false;
        if (post.Träd is null) { Otolkade++; return true; }
        // Trädet flyttas från platsen det tolkades på till den här.
        träd = Flyttning.Flytta(post.Träd, plats.Rad - post.Plats.Rad, plats.Kolumn - post.Plats.Kolumn);
        return true;
    }
    internal void Spara(string nyckel, CellAdress plats, Uttryck träd)
        => _poster[nyckel] = new(träd, plats);

    /// <summary>En formel som inte går att tolka. Den sparas utan träd, så att samma försök inte
    /// görs igen, och räknas i <see cref="Otolkade"/>.</summary>
    internal void SparaFel(string nyckel, CellAdress plats, string formel, string fel)
    {
        _poster[nyckel] = new(null!, plats, fel);
        Otolkade++;
        if (Exempel.Count < 5) Exempel.Add("=" + formel + " (" + fel + ")");
    }

    /// <summary>
    /// Formeln som den står i texten, med referenserna uttryckta relativt platsen, så att formler
    /// som bara skiljer sig åt i var de står får samma nyckel. En absolut del skrivs med <c>$</c>,
    /// en relativ kolumn med <c>C</c> (eller <c>K</c> i ett kolumnområde) och en relativ rad med
    /// <c>R</c>, följt av avståndet. Dialekten ingår i nyckeln.
    /// </summary>
    public static string Nyckel(string formel, CellAdress plats, Dialekt dialekt)
    {
        var sb = new StringBuilder(formel.Length + 16).Append(dialekt.GetHashCode()).Append('#');
        int i = 0;
        while (i < formel.Length)
        {
            char c = formel[i];
            if (c is '"' or '\'')
            {
                // En sträng eller ett namn inom citattecken skrivs av som det står, med
                // dubblerade citattecken.
                int slut = formel.IndexOf(c, i + 1);
                while (slut >= 0 && slut + 1 < formel.Length && formel[slut + 1] == c)
                    slut = formel.IndexOf(c, slut + 2);
                if (slut < 0) slut = formel.Length - 1;
                sb.Append(formel, i, slut - i + 1);
                i = slut + 1;
                continue;
            }
            if (FörsökKolumner(formel, i, out int längd, out bool aKol, out int aKn, out bool bKol,
                               out int bKn))
            {
                sb.Append('«').Append(aKol ? '$' + aKn.ToString() : "K" + (aKn - plats.Kolumn))
                    .Append(':').Append(bKol ? '$' + bKn.ToString() : "K" + (bKn - plats.Kolumn))
                    .Append('»');
                i += längd;
                continue;
            }
            if (FörsökReferens(formel, i, out int len, out bool absKol, out int kol, out bool absRad, out int rad))
            {
                sb.Append('«');
                if (absKol) sb.Append('$').Append(kol); else sb.Append('C').Append(kol - plats.Kolumn);
                if (absRad) sb.Append('$').Append(rad); else sb.Append('R').Append(rad - plats.Rad);
                sb.Append('»');
                i += len;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>Om det i <paramref name="i"/> står ett kolumnområde som <c>A:C</c> (med eller
    /// utan <c>$</c>).</summary>
    private static bool FörsökKolumner(string formel, int i, out int längd, out bool absKol1, out int kn1,
                                       out bool absKol2, out int kn2)
    {
        längd = 0;
        absKol1 = absKol2 = false;
        kn1 = kn2 = 0;
        // Tecknet före får inte höra till ett ord, ett tal eller en annan referens.
        if (i > 0 && ((char.IsLetterOrDigit(formel[i - 1]) || formel[i - 1] is '$' or '_') ||
                      (formel[i - 1] == '.' && (i < 2 || formel[i - 2] is not (':' or '[')))))
            return false;
        kn1 = LäsKolumn(i, out absKol1, out int slut1);
        if (kn1 < 0 || slut1 >= formel.Length || formel[slut1] != ':') return false;
        int andra = slut1 + 1;
        if (andra < formel.Length && formel[andra] == '.') andra++;  // ODF skriver en punkt före varje ände.
        kn2 = LäsKolumn(andra, out absKol2, out int slut2);
        // Efter kolumnen är det inte ett namn, ett funktionsanrop eller ett ord till.
        if (kn2 < 0 || slut2 < formel.Length && (char.IsLetterOrDigit(formel[slut2]) || formel[slut2] is '!' or '(' or '_'))
            return false;
        längd = slut2 - i;
        return true;

        int LäsKolumn(int start, out bool abs, out int slut)
        {
            int j = start; abs = j < formel.Length && formel[j] == '$'; if (abs) j++;
            int b = j;
            while (j < formel.Length && char.IsAsciiLetter(formel[j]) && j - b < 3) j++;
            slut = j;
            return j == b ? -1 : CellAdress.KolumnNummer(formel[b..j].ToUpperInvariant());
        }
    }

    /// <summary>Om det i <paramref name="i"/> står en cellreferens som <c>A1</c> eller
    /// <c>$B$2</c>.</summary>
    private static bool FörsökReferens(string formel, int i, out int längd, out bool absKol, out int kol,
                                       out bool absRad, out int rad)
    {
        längd = 0; absKol = absRad = false; kol = rad = 0;
        if (i > 0 && (char.IsLetterOrDigit(formel[i - 1]) || formel[i - 1] is '$' or '.' or '_') &&
            !(formel[i - 1] == '.' && (i < 2 || formel[i - 2] is ':' or '[')))
            return false;
        int j = i;
        if (j < formel.Length && formel[j] == '$') { absKol = true; j++; }
        int b = j;
        while (j < formel.Length && char.IsAsciiLetter(formel[j]) && j - b < 3) j++;
        int bokstäver = j - b;
        if (bokstäver == 0) return false;
        if (j < formel.Length && formel[j] == '$') { absRad = true; j++; }
        int d = j;
        while (j < formel.Length && char.IsAsciiDigit(formel[j])) j++;
        if (j == d || j - d > 7) return false;
        // Efter referensen är det inte ett namn, ett funktionsanrop eller ett ord till.
        if (j < formel.Length && (char.IsLetterOrDigit(formel[j]) || formel[j] is '!' or '(' or '_'))
            return false;
        kol = CellAdress.KolumnNummer(formel.Substring(b, bokstäver).ToUpperInvariant());
        if (kol < 0) return false;
        rad = int.Parse(formel.AsSpan(d, j - d)) - 1;
        längd = j - i;
        return true;
    }

    private sealed record Post(Uttryck? Träd, CellAdress Plats, string? Fel = null);
}
