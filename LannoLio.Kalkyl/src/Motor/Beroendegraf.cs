using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Vilka formler i bladet som läser av vilka celler och områden — så att ändringen i en cell
/// bara trampar på det som faktiskt kan ha berörts.
///
/// Ett område lagras som ett område och inte cell för cell, och slås upp via varje kolumn
/// som det täcker.
/// </summary>
internal sealed class Beroendegraf
{
    private readonly Dictionary<CellAdress, Läser> _läser = [];
    private readonly Dictionary<CellAdress, HashSet<CellAdress>> _lästAvCell = [];
    private readonly Dictionary<int, List<(Område Om, CellAdress Läsare)>> _lästAvOmråde = [];

    /// <param name="egetBlad">Bladet formeln står på; referenser som nämner det bladet räknas som lokala.</param>
    public void Sätt(CellAdress formelcell, Uttryck? formel, string? egetBlad = null)
    {
        bool påAnnatBlad(string? b) => b is not null && !string.Equals(b, egetBlad, StringComparison.OrdinalIgnoreCase);
        TaBort(formelcell);
        if (formel is null)
            return;

        var läser = new Läser();
        foreach (var n in formel.AllaNoder())
        {
            if (n is CellReferens cr)
            {
                // Celler på andra blad hör inte till det här bladets graf.
                if (påAnnatBlad(cr.Blad))
                    continue;
                if (!ÄrDelAvOmråde(formel, cr))
                    läser.Celler.Add(cr.Adress);
            }
            else if (n is OmrådesReferens omr)
            {
                // Områden på andra blad hör inte heller hit.
                if (påAnnatBlad(omr.Start.Blad))
                    continue;
                läser.Områden.Add(omr.Område);
            }
        }

        if (läser.Celler.Count == 0 && läser.Områden.Count == 0)
            return;

        _läser[formelcell] = läser;
        foreach (var a in läser.Celler)
        {
            if (!_lästAvCell.TryGetValue(a, out var läsare))
                _lästAvCell[a] = läsare = [];
            läsare.Add(formelcell);
        }
        foreach (var o in läser.Områden)
        {
            for (int kolumn = o.Start.Kolumn; kolumn <= o.Slut.Kolumn; kolumn++)
            {
                if (!_lästAvOmråde.TryGetValue(kolumn, out var lista))
                    _lästAvOmråde[kolumn] = lista = [];
                lista.Add((o, formelcell));
            }
        }
    }

    internal static bool ÄrDelAvOmråde(Uttryck formel, CellReferens r) =>
        formel.AllaNoder().OfType<OmrådesReferens>().Any(o => ReferenceEquals(o.Start, r) || ReferenceEquals(o.Slut, r));

    private void TaBort(CellAdress formelcell)
    {
        if (!_läser.Remove(formelcell, out var läser))
            return;
        foreach (var a in läser.Celler)
        {
            if (_lästAvCell.TryGetValue(a, out var läsare))
            {
                läsare.Remove(formelcell);
                if (läsare.Count == 0)
                    _lästAvCell.Remove(a);
            }
        }
        foreach (var o in läser.Områden)
        {
            for (int kolumn = o.Start.Kolumn; kolumn <= o.Slut.Kolumn; kolumn++)
            {
                if (_lästAvOmråde.TryGetValue(kolumn, out var lista))
                {
                    lista.RemoveAll(x => x.Läsare == formelcell && x.Om == o);
                    if (lista.Count == 0)
                        _lästAvOmråde.Remove(kolumn);
                }
            }
        }
    }

    /// <returns>Formelcellerna som borde ha ändrats av det som hänt i <paramref name="a"/>.</returns>
    public HashSet<CellAdress> Läsare(CellAdress a)
    {
        var ut = new HashSet<CellAdress>();
        if (_lästAvCell.TryGetValue(a, out var cellvis))
            ut.UnionWith(cellvis);
        if (_lästAvOmråde.TryGetValue(a.Kolumn, out var områden))
            foreach (var (om, läsare) in områden)
                if (om.Innehåller(a))
                    ut.Add(läsare);
        return ut;
    }

    /// <summary>Cellerna i <paramref name="mängd"/> som formelcellen läser, direkt eller genom ett
    /// område, så långt det ligger inom <paramref name="ram"/>.</summary>
    public HashSet<CellAdress> FöregångareI(CellAdress formelcell, HashSet<CellAdress> mängd, Område ram)
    {
        var ut = new HashSet<CellAdress>();
        if (!_läser.TryGetValue(formelcell, out var läser))
            return ut;
        foreach (var c in läser.Celler)
            if (mängd.Contains(c))
                ut.Add(c);
        foreach (var om in läser.Områden)
        {
            if (Överlapp(om, ram) is not { } o)
                continue;
            if (o.AntalCeller <= mängd.Count)
                foreach (var c in o.Celler())
                {
                    if (mängd.Contains(c))
                        ut.Add(c);
                }
            else
                foreach (var c in mängd)
                {
                    if (o.Innehåller(c))
                        ut.Add(c);
                }
        }
        return ut;
    }

    public static Område Ram(IEnumerable<CellAdress> celler)
    {
        int rad0 = int.MaxValue, kol0 = int.MaxValue, rad1 = 0, kol1 = 0;
        foreach (var c in celler)
        {
            rad0 = Math.Min(rad0, c.Rad);
            kol0 = Math.Min(kol0, c.Kolumn);
            rad1 = Math.Max(rad1, c.Rad);
            kol1 = Math.Max(kol1, c.Kolumn);
        }
        return rad0 == int.MaxValue ? new Område(default) : new Område(new CellAdress(rad0, kol0), new CellAdress(rad1, kol1));
    }

    /// <summary>Den del som två områden har gemensam, eller null om de inte möts.</summary>
    private static Område? Överlapp(Område a, Område b)
    {
        int rad0 = Math.Max(a.Start.Rad, b.Start.Rad);
        int kol0 = Math.Max(a.Start.Kolumn, b.Start.Kolumn);
        int rad1 = Math.Min(a.Slut.Rad, b.Slut.Rad);
        int kol1 = Math.Min(a.Slut.Kolumn, b.Slut.Kolumn);
        return rad0 > rad1 || kol0 > kol1 ? null : new Område(new CellAdress(rad0, kol0), new CellAdress(rad1, kol1));
    }

    private sealed class Läser
    {
        public readonly HashSet<CellAdress> Celler = [];
        public readonly List<Område> Områden = [];
    }
}
