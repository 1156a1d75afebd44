using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// En arbetsbok: flera blad med egna namn, som formler kan hänvisa till.
/// </summary>
public sealed class Arbetsbok
{
    private readonly List<Kalkylblad> _blad = [];

    public IReadOnlyList<Kalkylblad> Blad => _blad;

    /// <summary>Bladen i boken har ändrats: lagts till, tagits bort, flyttats, bytt namn eller räknats om.</summary>
    public event EventHandler? BladÄndrade;

    public Arbetsbok() { }

    public Arbetsbok(IEnumerable<Kalkylblad> blad)
    {
        foreach (var b in blad)
            LäggTill(b);
        if (_blad.Count == 0)
            LäggTill(new Kalkylblad());
    }

    public static Arbetsbok Ny() => new([new Kalkylblad()]);

    public Kalkylblad? Hitta(string namn) =>
        _blad.FirstOrDefault(b => string.Equals(b.Namn, namn, StringComparison.OrdinalIgnoreCase));

    public int IndexAv(Kalkylblad blad) => _blad.IndexOf(blad);

    /// <summary>Lägger till ett blad, sist eller på en viss plats. Ett tomt eller upptaget namn byts mot ett nytt.</summary>
    public Kalkylblad LäggTill(Kalkylblad blad, int? index = null)
    {
        if (Hitta(blad.Namn) is not null || string.IsNullOrWhiteSpace(blad.Namn))
            blad.Namn = NyttNamn();
        blad.Bok = this;
        _blad.Insert(index ?? _blad.Count, blad);

        // Formler i de andra bladen som redan nämner detta blad räknas om.
        foreach (var annat in _blad)
            if (!ReferenceEquals(annat, blad))
                annat.RäknaOmExterna(n => string.Equals(n, blad.Namn, StringComparison.OrdinalIgnoreCase));

        BladÄndrade?.Invoke(this, EventArgs.Empty);
        return blad;
    }

    public Kalkylblad NyttBlad(int? index = null) =>
        LäggTill(new Kalkylblad { Namn = NyttNamn() }, index);

    public string NyttNamn()
    {
        int n = 1;
        while (Hitta("Blad" + n) is not null) n++;
        return "Blad" + n;
    }

    /// <summary>En arbetsbok kan inte bli utan blad.</summary>
    public bool TaBort(Kalkylblad blad)
    {
        if (_blad.Count <= 1 || !_blad.Remove(blad))
            return false;
        blad.Bok = null;
        foreach (var annat in _blad)
            annat.RäknaOmExterna(n => string.Equals(n, blad.Namn, StringComparison.OrdinalIgnoreCase));
        BladÄndrade?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Flytta(Kalkylblad blad, int index)
    {
        if (!_blad.Remove(blad))
            return;
        _blad.Insert(Math.Clamp(index, 0, _blad.Count), blad);
        BladÄndrade?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Felet i ett bladnamn, eller null om namnet går bra. [ ] : * ? / \ får inte stå i ett bladnamn.</summary>
    public string? Namnfel(string namn, Kalkylblad? förBlad = null)
    {
        namn = namn.Trim();
        if (namn.Length == 0) return "Bladet måste ha ett namn.";
        if (namn.Length > 31) return "Ett bladnamn får vara högst 31 tecken.";
        if (namn.IndexOfAny([':', '\\', '/', '?', '*', '[', ']']) >= 0)
            return "Ett bladnamn får inte innehålla : \\ / ? * [ eller ].";
        if (namn[0] == '\'' || namn[^1] == '\'')
            return "Ett bladnamn får inte börja eller sluta med en apostrof.";
        var annat = Hitta(namn);
        if (annat is not null && !ReferenceEquals(annat, förBlad))
            return "Det finns redan ett blad som heter \"" + annat.Namn + "\".";
        return null;
    }

    /// <summary>Byter namn på bladet, och i alla formler som nämner det gamla namnet — i alla blad,
    /// för då pekar de ju på det.</summary>
    public void BytNamn(Kalkylblad blad, string nytt)
    {
        nytt = nytt.Trim();
        if (Namnfel(nytt, blad) is { } fel)
            throw new ArgumentException(fel);
        string gammalt = blad.Namn;
        if (gammalt == nytt) return;

        blad.Namn = nytt;
        foreach (var b in _blad)
            b.BytBladnamnIFormler(gammalt, nytt);
        foreach (var b in _blad)
            b.RäknaOmExterna(n => string.Equals(n, nytt, StringComparison.OrdinalIgnoreCase));
        BladÄndrade?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Flyttar om i bladet och justerar formlerna i de andra bladen som pekar på det.
    /// Returnerar en åtgärd som rullar allt tillbaka.</summary>
    public Action Omflytta(Kalkylblad blad, Omflyttning f) => Omflytta(this, blad, f);

    public static Action Omflytta(Arbetsbok? bok, Kalkylblad blad, Omflyttning f)
    {
        var bild = blad.Ögonblick();
        blad.Omflytta(f);

        var andra = new List<(Kalkylblad blad, List<(CellAdress, Uttryck)> ändrade)>();
        foreach (var annat in bok?.Blad ?? [])
            if (!ReferenceEquals(annat, blad))
            {
                var ändrade = annat.JusteraExterna(blad.Namn, f);
                if (ändrade is not null && ändrade.Count > 0)
                    andra.Add((annat, ändrade));
            }

        RäknaOm(bok, blad);

        return () =>
        {
            blad.Återställ(bild);
            foreach (var (annat, ändrade) in andra)
                annat.SättTillbakaFormler(ändrade);
            RäknaOm(bok, blad);
        };
    }

    private static void RäknaOm(Arbetsbok? bok, Kalkylblad blad)
    {
        if (bok is null) blad.RäknaOmAllt(); else bok.RäknaOmAllt();
        bok?.BladÄndrade?.Invoke(bok, EventArgs.Empty);
    }

    // ------------------------------------------------------------
    // Ändringar sprids i varv: varje varv får alla blad att räkna om det
    // som berördes av förra varvets ändringar. Ändringar som görs under
    // ett varv samlas ihop till nästa.
    // ------------------------------------------------------------

    private const int MaxVarv = 64;
    private Dictionary<Kalkylblad, HashSet<CellAdress>>? _väntande;

    public void RäknaOmAllt()
    {
        if (_väntande is not null)
        {
            foreach (var b in _blad)
                b.RäknaOmAllt();
            return;
        }
        _väntande = new();
        try
        {
            foreach (var b in _blad)
                b.RäknaOmAllt();
            KörVarv();
        }
        finally
        {
            _väntande = null;
        }
    }

    internal void BladÄndrades(Kalkylblad källa, IReadOnlyCollection<CellAdress> adresser)
    {
        if (adresser.Count == 0)
            return;
        if (_väntande is not null)
        {
            Lägg(källa, adresser);
            return;
        }
        _väntande = new();
        Lägg(källa, adresser);
        try
        {
            KörVarv();
        }
        finally
        {
            _väntande = null;
        }
    }

    private void KörVarv()
    {
        for (int varv = 0; varv < MaxVarv && _väntande!.Count > 0; varv++)
        {
            var omgång = _väntande;
            _väntande = new();
            foreach (var (blad, adresser) in omgång)
                foreach (var annat in _blad.ToList())
                    annat.ExterntÄndrat(blad.Namn, adresser);
        }
    }

    private void Lägg(Kalkylblad blad, IEnumerable<CellAdress> adresser)
    {
        if (!_väntande!.TryGetValue(blad, out var samlade))
            _väntande[blad] = samlade = [];
        samlade.UnionWith(adresser);
    }
}
