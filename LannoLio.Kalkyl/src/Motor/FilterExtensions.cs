namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Autofilter: med aktiva kolumnfilter gömmer tillämpningen (<see cref="FilterExtensions"/>)
/// icke-matchande rader. Ifyllda rader direkt under området tas med i området.
/// </summary>
public sealed class Autofilter(Område område)
{
    public Område Område { get; private set; } = område;
    public Dictionary<int, HashSet<string>> Kolumnfilter { get; } = [];
    public int Rubrikrad => Område.Start.Rad;
    public bool ÄrFiltrerad(int kolumn) => Kolumnfilter.ContainsKey(kolumn);

    /// <summary>
    /// Utökar området nedåt med de rader direkt under det som har minst en ifylld cell
    /// inom områdets kolumner.
    /// </summary>
    internal void Utöka(Kalkylblad blad)
    {
        if (blad.AnväntOmråde() is not Område an) return;
        int rad = Område.Slut.Rad;
        while (rad < an.Slut.Rad)
        {
            int nästa = rad + 1;
            bool fylldNästa = false;
            for (int kolumn = Område.Start.Kolumn; kolumn <= Område.Slut.Kolumn && !fylldNästa; kolumn++)
                fylldNästa = !blad.HämtaVärde(new CellAdress(nästa, kolumn)).ÄrTom;
            if (!fylldNästa)
                break;
            rad = nästa;
        }
        Område = new Område(Område.Start, new CellAdress(rad, Område.Slut.Kolumn));
    }

    /// <summary>
    /// Texten som jämförs i filterlistan: formaterat visningsvärde, eller <see cref="Tomma"/> för tomma celler.
    /// </summary>
    public static string Nyckel(Kalkylblad blad, CellAdress a)
    {
        string visning = blad.Visningstext(a).Text;
        return visning.Length == 0 ? Tomma : visning;
    }

    public const string Tomma = "(Tomma)";

    /// <summary>Kolumnens olika värden i dataraderna, ordnade med <see cref="Sortering"/>.</summary>
    public IReadOnlyList<string> OlikaVärden(Kalkylblad blad, int kolumn)
    {
        var värden = new Dictionary<string, Värde>();
        for (int rad = Område.Start.Rad + 1; rad <= Område.Slut.Rad; rad++)
        {
            var a = new CellAdress(rad, kolumn);
            värden.TryAdd(Nyckel(blad, a), blad.HämtaVärde(a));
        }
        return värden.OrderBy(kv => kv.Value, Comparer<Värde>.Create((x, y) => Sortering.Jämför(x, y, false)))
            .Select(kv => kv.Key).ToList();
    }

    public bool Visar(Kalkylblad blad, int rad)
    {
        foreach (var (kolumn, tillåtna) in Kolumnfilter)
            if (!tillåtna.Contains(Nyckel(blad, new CellAdress(rad, kolumn))))
                return false;
        return true;
    }
}

public static class FilterExtensions
{
    public static void TillämpaFilter(this Kalkylblad blad)
    {
        var f = blad.Filter;
        if (f is null) return;
        f.Utöka(blad);
        for (int rad = f.Område.Start.Rad + 1; rad <= f.Område.Slut.Rad; rad++)
            blad.SättDold(rad, !f.Visar(blad, rad));
        blad.MeddelaÄndring();
    }

    public static void SkapaFilter(this Kalkylblad blad, Område område)
    {
        blad.TaBortFilter();
        blad.Filter = new Autofilter(område);
        blad.MeddelaÄndring();
    }

    public static void TaBortFilter(this Kalkylblad blad)
    {
        if (blad.Filter is { } f)
            for (int rad = f.Område.Start.Rad + 1; rad <= f.Område.Slut.Rad; rad++)
                blad.SättDold(rad, false);
        blad.Filter = null;
        blad.MeddelaÄndring();
    }
}
