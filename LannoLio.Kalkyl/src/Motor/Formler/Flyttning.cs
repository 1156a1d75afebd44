namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Att flytta en formel med sina celler. En relativ del av en referens följer med mot målet; en
/// absolut del (med <c>$</c>) står kvar, liksom konstanter. Om formeln inte går att tolka lämnas
/// den som den är.
/// </summary>
public static class Flyttning
{
    /// <summary>
    /// Flyttar referenserna i en sparad formelsträng <paramref name="rader"/> rader och
    /// <paramref name="kolumner"/> kolumner. En text som inte är en formel, eller som inte går att
    /// tolka, lämnas oförändrad.
    /// </summary>
    public static string FlyttaIndata(string indata, int rader, int kolumner)
    {
        if (indata.Length < 2 || indata[0] != '=' || (rader == 0 && kolumner == 0))
            return indata;
        try
        {
            return "=" + Flytta(Parser.Tolka(indata, Dialekt.Svensk), rader, kolumner)
                .Skriv(Dialekt.Svensk);
        }
        catch (FormelFel)
        {
            return indata;
        }
    }

    /// <summary>
    /// Det nya trädet för <paramref name="u"/> förflyttat <paramref name="dr"/> rader och
    /// <paramref name="dk"/> kolumner, med samma klass. En relativ referens som hamnar utanför
    /// bladet blir en #REF!.
    /// </summary>
    public static Uttryck Flytta(Uttryck u, int dr, int dk) => u switch
    {
        CellReferens r => FlyttaReferens(r, dr, dk) is CellReferens flyttad
            ? flyttad : new FelUttryck(Feltyp.Referens),
        OmrådesReferens o => FlyttaReferens(o.Start, dr, dk) is { } a
            && FlyttaReferens(o.Slut, dr, dk) is { } b
                ? o with { Start = a, Slut = b }
                : new FelUttryck(Feltyp.Referens),

        UnärtUttryck un => un with { Operand = Flytta(un.Operand, dr, dk) },
        ProcentUttryck pr => pr with { Operand = Flytta(pr.Operand, dr, dk) },
        BinärtUttryck bi => bi with
        {
            Vänster = Flytta(bi.Vänster, dr, dk),
            Höger = Flytta(bi.Höger, dr, dk),
        },
        ParentesUttryck pu => pu with { Inre = Flytta(pu.Inre, dr, dk) },
        FunktionsAnrop fn => fn with
        {
            Argument = fn.Argument.Select(a => Flytta(a, dr, dk)).ToList(),
        },

        _ => u, // Konstanter utan referenser är lika med sig själva.
    };

    private static CellReferens? FlyttaReferens(CellReferens r, int dr, int dk)
    {
        int rad = r.AbsolutRad ? r.Adress.Rad : r.Adress.Rad + dr;
        int kol = r.AbsolutKolumn ? r.Adress.Kolumn : r.Adress.Kolumn + dk;
        var adress = new CellAdress(rad, kol);
        return adress.ÄrGiltig ? r with { Adress = adress } : null;
    }
}
