using System.Globalization;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// En listregel: en rullgardinslista med valen för cellerna i ett område. Källa är
/// områdesreferensen som valen hämtades från, om det finns någon.
/// </summary>
public sealed record Listregel(Område Område, IReadOnlyList<string> Val, string? Källa = null)
{
    public bool Equals(Listregel? o) =>
        o is not null && Område == o.Område && Källa == o.Källa && Val.SequenceEqual(o.Val);

    public override int GetHashCode() => HashCode.Combine(Område, Källa, Val.Count);

    /// <summary>
    /// Tolkar en källa som "=Blad!A1:A10", "'Mitt blad'!B2" eller "A1:A5". Bladnamnet
    /// blir null när källan saknar blad. Större områden än 10 000 celler godtas inte.
    /// </summary>
    public static bool FörsökTolkaKälla(string text, out string? blad, out Område område)
    {
        blad = null;
        område = default;
        string rest = text.Trim().TrimStart('=');
        int utrop = rest.LastIndexOf('!');
        if (utrop >= 0)
        {
            blad = rest[..utrop].Trim();
            if (blad.Length >= 2 && blad[0] == '\'' && blad[^1] == '\'')
                blad = blad[1..^1].Replace("''", "'");
            rest = rest[(utrop + 1)..];
        }

        string[] delar = rest.Split(':');
        if (delar.Length is < 1 or > 2 || !CellAdress.FörsökTolka(delar[0], out CellAdress från))
            return false;
        CellAdress till = från;
        if (delar.Length == 2 && !CellAdress.FörsökTolka(delar[1], out till))
            return false;

        område = new Område(från, till);
        return område.AntalCeller <= 10000;
    }
}

/// <summary>
/// En kolumn att sortera efter, stigande om inte <see cref="Fallande"/> är satt.
/// </summary>
public sealed record Sorteringsnyckel(int Kolumn, bool Fallande = false);

/// <summary>
/// Sortering av ett områdes rader efter en eller flera kolumner. Indata och eget
/// format följer med raderna.
/// </summary>
public static class Sortering
{
    /// <summary>
    /// Sorterar områdets rader, utom den första om den är en rubrik
    /// (<paramref name="harRubrik"/>). Sorteringen är stabil.
    /// </summary>
    public static Ändring Sortera(
        Kalkylblad blad, Område område, IReadOnlyList<Sorteringsnyckel> nycklar, bool harRubrik)
    {
        int start = område.Start.Rad + (harRubrik ? 1 : 0);
        Ändring ändring = new() { Markering = område };
        if (start >= område.Slut.Rad || nycklar.Count == 0)
            return ändring;

        List<int> rader = Enumerable.Range(start, område.Slut.Rad - start + 1).ToList();

        // Nyckelvärdena i förväg, så att varje cell bara slås upp en gång.
        Dictionary<int, Värde[]> nyckelvärden = rader.ToDictionary(
            rad => rad,
            rad => nycklar.Select(n => blad.HämtaVärde(new CellAdress(rad, n.Kolumn))).ToArray());

        int Jämför(int a, int b)
        {
            for (int nyckel = 0; nyckel < nycklar.Count; nyckel++)
            {
                int c = Sortering.Jämför(
                    nyckelvärden[a][nyckel], nyckelvärden[b][nyckel], nycklar[nyckel].Fallande);
                if (c != 0) return c;
            }
            return 0;
        }

        List<int> ordning = rader.OrderBy(rad => rad, Comparer<int>.Create(Jämför)).ToList();

        // Bara indata följer med, formlerna ska mäta sina egna rader igen och värden
        // är en följd av dem.
        List<(CellAdress Cell, string Indata)> byten = [];
        for (int läge = 0; läge < ordning.Count; läge++)
        {
            int ny = start + läge;
            int gammal = ordning[läge];
            for (int kol = område.Start.Kolumn; kol <= område.Slut.Kolumn; kol++)
            {
                CellAdress frånRad = new(gammal, kol), tillRad = new(ny, kol);
                byten.Add((tillRad,
                    Formler.Flyttning.FlyttaIndata(blad.HämtaIndata(frånRad), ny - gammal, 0)));
            }
        }
        ändring.Celler.AddRange(Ändring.AvCeller(blad, byten, område).Celler);

        for (int läge = 0; läge < ordning.Count; läge++)
            for (int kol = område.Start.Kolumn; kol <= område.Slut.Kolumn; kol++)
                ändring.LäggFormat(blad,
                    new CellAdress(start + läge, kol), blad.EgetFormat(new CellAdress(ordning[läge], kol)));

        return ändring;
    }

    private static readonly CompareInfo Svenska = Värde.SvenskKultur.CompareInfo;

    /// <summary>
    /// Jämför två värden, samma ordning som i Excel: tal före text före logiska värden,
    /// och tomma sist i både stigande och fallande ordning.
    /// </summary>
    public static int Jämför(Värde a, Värde b, bool fallande)
    {
        if (a.ÄrTom || b.ÄrTom)
            return a.ÄrTom == b.ÄrTom ? 0 : (a.ÄrTom ? 1 : -1);

        static int Rang(Värde v) => v.Typ switch
        {
            VärdeTyp.Tal => 0,
            VärdeTyp.Text => 1,
            VärdeTyp.Logiskt => 2,
            _ => 3,
        };

        int c = Rang(a).CompareTo(Rang(b));
        if (c == 0)
            c = a.Typ switch
            {
                VärdeTyp.Text => Svenska.Compare(a.Text, b.Text, CompareOptions.IgnoreCase),
                VärdeTyp.Fel => 0,
                _ => a.Tal.CompareTo(b.Tal),
            };
        return fallande ? -c : c;
    }

    /// <summary>
    /// Vad som sorteras vid Data &gt; Sortera när inget är markerat: den sammanhängande
    /// rektangeln av ifyllda celler runt markören. Är bladet tomt blir det bara cellen.
    /// </summary>
    public static Område AktuelltOmråde(Kalkylblad blad, CellAdress cell)
    {
        Område? använt = blad.AnväntOmråde();
        if (använt is null)
            return new Område(cell);

        // Om någon cell i rutan är ifylld.
        bool NågotI(int ra, int rb, int ka, int kb)
        {
            for (int rad = Math.Max(0, ra); rad <= Math.Min(rb, använt.Value.Slut.Rad); rad++)
                for (int kol = Math.Max(0, ka); kol <= Math.Min(kb, använt.Value.Slut.Kolumn); kol++)
                    if (!blad.HämtaVärde(new CellAdress(rad, kol)).ÄrTom)
                        return true;
            return false;
        }

        int r1 = cell.Rad, r2 = cell.Rad, k1 = cell.Kolumn, k2 = cell.Kolumn;
        bool flyttar = true;
        while (flyttar)
        {
            flyttar = false;
            if (r1 > 0 && NågotI(r1 - 1, r1 - 1, k1 - 1, k2 + 1))
            { r1--; flyttar = true; }
            if (r2 < använt.Value.Slut.Rad && NågotI(r2 + 1, r2 + 1, k1 - 1, k2 + 1))
            { r2++; flyttar = true; }
            if (k1 > 0 && NågotI(r1 - 1, r2 + 1, k1 - 1, k1 - 1))
            { k1--; flyttar = true; }
            if (k2 < använt.Value.Slut.Kolumn && NågotI(r1 - 1, r2 + 1, k2 + 1, k2 + 1))
            { k2++; flyttar = true; }
        }
        return new Område(new CellAdress(r1, k1), new CellAdress(r2, k2));
    }

    /// <summary>
    /// Om områdets första rad ser ut som en rubrik: bara text, och antingen fet eller
    /// med något annat än text på raden under.
    /// </summary>
    public static bool HarRubrik(Kalkylblad blad, Område område)
    {
        if (område.Rader < 2)
            return false;

        List<CellAdress> rubrik =
            [.. Enumerable.Range(område.Start.Kolumn, område.Kolumner)
                .Select(k => new CellAdress(område.Start.Rad, k))];
        List<Värde> värden = [.. rubrik.Select(blad.HämtaVärde).Where(v => !v.ÄrTom)];
        if (värden.Count == 0 || !värden.All(v => v.ÄrText))
            return false;
        if (rubrik.Any(a => blad.Format(a).Fet))
            return true;
        for (int kol = område.Start.Kolumn; kol <= område.Slut.Kolumn; kol++)
        {
            Värde under = blad.HämtaVärde(new CellAdress(område.Start.Rad + 1, kol));
            if (!under.ÄrTom && !under.ÄrText)
                return true;
        }
        return false;
    }
}
