namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Byter bladnamnet i formelträdets referenser när ett blad döps om: referenser till
/// det gamla namnet får det nya, allt annat lämnas orört.
/// </summary>
public static class Bladbyte
{
    public static Uttryck Byt(Uttryck u, string gammalt, string nytt) => u switch
    {
        CellReferens r => BytRef(r, gammalt, nytt),
        OmrådesReferens o => o with { Start = BytRef(o.Start, gammalt, nytt), Slut = BytRef(o.Slut, gammalt, nytt) },
        UnärtUttryck un => un with { Operand = Byt(un.Operand, gammalt, nytt) },
        ProcentUttryck pr => pr with { Operand = Byt(pr.Operand, gammalt, nytt) },
        BinärtUttryck bi => bi with { Vänster = Byt(bi.Vänster, gammalt, nytt), Höger = Byt(bi.Höger, gammalt, nytt) },
        ParentesUttryck pa => pa with { Inre = Byt(pa.Inre, gammalt, nytt) },
        FunktionsAnrop fn => fn with { Argument = fn.Argument.Select(a => Byt(a, gammalt, nytt)).ToList() },
        _ => u,
    };

    private static CellReferens BytRef(CellReferens r, string gammalt, string nytt)
        => string.Equals(r.Blad, gammalt, StringComparison.OrdinalIgnoreCase) ? r with { Blad = nytt } : r;
}
