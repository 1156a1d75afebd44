namespace LannoLio.Kalkyl.Motor;

using LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Justering av formler och områden när rader eller kolumner infogas eller tas bort.
/// Adressen i formeln följer med cellen, och ett område som försvinner helt blir #REF.
/// </summary>
public sealed record Omflyttning(bool Rader, int Från, int Antal, bool Infoga)
{
    public static Omflyttning InfogaRader(int från, int antal) => new(true, från, antal, true);
    public static Omflyttning TaBortRader(int från, int antal) => new(true, från, antal, false);
    public static Omflyttning InfogaKolumner(int från, int antal) => new(false, från, antal, true);
    public static Omflyttning TaBortKolumner(int från, int antal) => new(false, från, antal, false);

    private int Max => Rader ? CellAdress.MaxRader : CellAdress.MaxKolumner;

    ///<summary>Nytt index, eller null när indexet tas bort eller hamnar utanför bladet.</summary>
    public int? Flytta(int i)
    {
        if (i < Från) return i;
        if (Infoga)
        {
            if (i + Antal >= Max) return null;
            return i + Antal;
        }
        return i >= Från + Antal ? i - Antal : null;
    }

    public CellAdress? Flytta(CellAdress a)
    {
        if (Flytta(Rader ? a.Rad : a.Kolumn) is not int i) return null;
        return Rader ? a with { Rad = i } : a with { Kolumn = i };
    }

    public Område? Flytta(Område o)
    {
        int Del(CellAdress a) => Rader ? a.Rad : a.Kolumn;
        int från = Del(o.Start), till = Del(o.Slut);
        int från2, till2;
        if (Infoga)
        {
            // En rad som infogas inuti området får området att växa, som i Excel.
            från2 = Flytta(från) ?? Max - 1;
            till2 = Flytta(till) ?? Max - 1;
        }
        else
        {
            från2 = Flytta(från) ?? Från;
            till2 = Flytta(till) ?? (Från - 1);
            if (till2 < från2) return null;
        }
        return Rader
            ? new Område(o.Start with { Rad = från2 }, o.Slut with { Rad = till2 })
            : new Område(o.Start with { Kolumn = från2 }, o.Slut with { Kolumn = till2 });
    }

    public Formler.Uttryck Justera(Formler.Uttryck u, System.Func<string, bool> gällerBladet) => u switch
    {
        CellReferens c when gällerBladet(c.Blad) => Flytta(c.Adress) is CellAdress a2 ? c with { Adress = a2 } : new FelUttryck(Feltyp.Referens),
        OmrådesReferens o when o.HelaKolumner && Rader => o,
        OmrådesReferens o when gällerBladet(o.Start.Blad) => Flytta(o.Område) is Område o2
            ? o with { Start = o.Start with { Adress = o2.Start }, Slut = o.Slut with { Adress = o2.Slut } }
            : new FelUttryck(Feltyp.Referens),
        UnärtUttryck u2 => u2 with { Operand = Justera(u2.Operand, gällerBladet) },
        ProcentUttryck p => p with { Operand = Justera(p.Operand, gällerBladet) },
        BinärtUttryck b => b with { Vänster = Justera(b.Vänster, gällerBladet), Höger = Justera(b.Höger, gällerBladet) },
        ParentesUttryck p => p with { Inre = Justera(p.Inre, gällerBladet) },
        FunktionsAnrop f => f with { Argument = f.Argument.Select(a => Justera(a, gällerBladet)).ToList() },
        _ => u,
    };

    /// <summary>
    /// Justerar en källa i textform. Bladdelen behålls och adressdelen skrivs om med
    /// absoluta adresser. Kan källan inte tolkas, eller försvinner området, ges null.
    /// </summary>
    public string? JusteraText(string källa)
    {
        if (!Listregel.FörsökTolkaKälla(källa, out _, out var o) || Flytta(o) is not Område o2) return null;
        string Abs(CellAdress a) => "$" + CellAdress.KolumnNamn(a.Kolumn) + "$" + (a.Rad + 1);
        string präfix = källa.Contains('!') ? källa[..(källa.LastIndexOf('!') + 1)] : "";
        return präfix + (o2.ÄrEnCell ? Abs(o2.Start) : Abs(o2.Start) + ":" + Abs(o2.Slut));
    }
}
