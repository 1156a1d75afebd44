namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Formelspråket: decimaltecken, argumentavgränsare, sant/falskt och funktionsnamn.
/// Svenskt, engelskt och OpenFormula (engelskt med hakparenteser kring referenserna).
/// </summary>
public sealed class Dialekt
{
    public static readonly Dialekt Svensk = new(',', ';', "SANT", "FALSKT", svensk: true);
    public static readonly Dialekt Engelsk = new('.', ',', "TRUE", "FALSE", svensk: false);
    public static readonly Dialekt OpenFormula = new('.', ';', "TRUE()", "FALSE()", svensk: false, hakparenteser: true);

    private readonly bool _svensk;

    private Dialekt(char decimaltecken, char argumentavgränsare, string sant, string falskt, bool svensk,
        bool hakparenteser = false)
    {
        Decimaltecken = decimaltecken;
        Argumentavgränsare = argumentavgränsare;
        Sant = sant;
        Falskt = falskt;
        _svensk = svensk;
        Hakparenteser = hakparenteser;
    }

    public char Decimaltecken { get; }
    public char Argumentavgränsare { get; }
    public string Sant { get; }
    public string Falskt { get; }

    /// <summary>
    /// Hakparenteser omger referenserna (OpenFormula); funktionsnamnet skrivs då med
    /// sitt ODF-namn om det finns, annars det engelska.
    /// </summary>
    public bool Hakparenteser { get; }

    public string Funktionsnamn(Funktion f) => _svensk ? f.Svenska : Hakparenteser ? (f.OdfNamn ?? f.Engelska) : f.FilPrefix + f.Engelska;

    public string Felkod(Feltyp fel) => _svensk ? Värde.SvenskFelkod(fel) : Värde.EngelskFelkod(fel);

    /// <summary>Söker namnet bland funktionerna (svenska dialekten söker både svenska och engelska namn).</summary>
    public Funktion? HittaFunktion(string namn) => _svensk
        ? Funktioner.HittaSvensk(namn) ?? Funktioner.HittaEngelsk(namn)
        : Funktioner.HittaEngelsk(namn);

    /// <summary>
    /// Tolkar namnet som dialektens sant eller falskt (utan parenteser);
    /// <c>null</c> om det inte är något av dem.
    /// </summary>
    public bool? TolkaLogiskt(string namn)
    {
        if (namn.Equals(Sant.TrimEnd('(', ')'), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (namn.Equals(Falskt.TrimEnd('(', ')'), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return null;
    }
}
