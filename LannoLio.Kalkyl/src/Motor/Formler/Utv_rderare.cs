using System.Globalization;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Utvärderar ett uttrycks värde för ett bestämt blad.<br/>
/// Fel uppstår som värden i uttrycket; undantag kastas inte för matematiska fel.
/// </summary>
public sealed class Utvärderare(ICellKälla källa, Func<string, ICellKälla?>? andraBlad = null)
{
    /// <summary>Den källa som cellreferenserna löses mot.</summary>
    public ICellKälla Källa { get; } = källa;

    // En utvärderare per bladnamn, eftersom ICellKälla inte bär sitt bladnamn.
    private readonly Dictionary<string, (ICellKälla Källa, Utvärderare Utvärderare)> _för =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>En utvärderare som löser bladnamn i korsreferenser mot bladen i kalkylfilen.</summary>
    public Utvärderare För(string? blad)
    {
        if (blad is null) return this;
        ICellKälla? källa = andraBlad?.Invoke(blad);
        // Cache per blad, kontrollerad mot bladets källa: ett ombyggt blad med samma namn får ny källa
        // och därmed ny utvärderare.
        if (_för.TryGetValue(blad, out (ICellKälla Källa, Utvärderare Utvärderare) cachad)
            && ReferenceEquals(cachad.Källa, källa))
            return cachad.Utvärderare;
        Utvärderare ny = källa is null ? new Utvärderare(SaknatBlad.Instans)
            : ReferenceEquals(källa, Källa) ? this : new Utvärderare(källa, andraBlad);
        _för[blad] = (källa!, ny);
        return ny;
    }

    /// <summary>En utvärderare som löser ett argument — en cellanvändning mot argumentets eget blad, i övrigt detta.</summary>
    public Utvärderare För(Uttryck argument) => argument switch
    {
        CellReferens r => För(r.Blad),
        OmrådesReferens r => För(r.Start.Blad),
        ParentesUttryck p => För(p.Inre),
        _ => this,
    };

    /// <summary>
    /// Värdet av en formel som helhet — det enda ställe där en tom formels noll ska förekomma.
    /// </summary>
    public Värde Formel(Uttryck uttryck)
    {
        Värde v = Värdera(uttryck);
        return v.ÄrTom ? Värde.FrånTal(0, false) : v;
    }

    /// <summary>Värdet av ett uttryck.</summary>
    public Värde Värdera(Uttryck uttryck) => uttryck switch
    {
        TalUttryck t => Värde.FrånTal(t.Tal, false),
        TextUttryck t => Värde.FrånText(t.Text),
        LogisktUttryck l => Värde.FrånBool(l.Värde),
        FelUttryck f => Värde.FrånFel(f.Fel),
        TomtArgument => Värde.Tom,
        // Parenteser påverkar inte värdet (#DIV/0! i parenteser är alltjämt #DIV/0!).
        ParentesUttryck p => Värdera(p.Inre),
        CellReferens r => För(r.Blad).Källa.HämtaVärde(r.Adress),
        // Ett områdes värde som skalvärde är dess enda cell; större områden ger #VÄRDE!.
        OmrådesReferens r => r.Område.ÄrEnCell
            ? För(r.Start.Blad).Källa.HämtaVärde(r.Område.Start)
            : Värde.FrånFel(Feltyp.Värdefel),
        // Okända namn ska aldrig nå motorn (de fångas vid tolkning eller inläsning),
        // men om de ändå gör det ger de #NAMN? i stället för att krascha.
        NamnUttryck => Värde.FrånFel(Feltyp.Namn),
        UnärtUttryck u => Unär(u),
        ProcentUttryck p => Procent(p),
        BinärtUttryck b => Binär(b),
        // En funktion vars namn inte finns bland de inbyggda funktionerna värderas till #NAMN?.
        FunktionsAnrop { Funktion: { } fn } a => fn.Beräkna(this, a.Argument),
        FunktionsAnrop => Värde.FrånFel(Feltyp.Namn),
        _ => Värde.FrånFel(Feltyp.Värdefel),
    };

    /// <summary>
    /// Argumentet som en lista av värden — ett områdes icke-tomma celler, en cellreferens som ett värde,
    /// övriga argument som ett värde. Flaggan anger om värdet kom från en referens.
    /// </summary>
    public IEnumerable<(Värde Värde, bool IReferens)> Platta(Uttryck argument)
    {
        switch (argument)
        {
            case OmrådesReferens r:
                foreach (Värde v in För(r.Start.Blad).Källa.IckeTommaVärden(r.Område))
                    yield return (v, true);
                yield break;
            case CellReferens r:
                yield return (För(r.Blad).Källa.HämtaVärde(r.Adress), true);
                yield break;
            case ParentesUttryck { Inre: OmrådesReferens or CellReferens }:
                foreach ((Värde v, bool n) in Platta(((ParentesUttryck)argument).Inre))
                    yield return (v, n);
                yield break;
        }
        yield return (Värdera(argument), false);
    }

    /// <summary>Argumentets område, om argumentet är ett område eller en cell — underlaget till områdesfunktionerna.</summary>
    public static Område? OmrådeAv(Uttryck argument) => argument switch
    {
        OmrådesReferens r => r.Område,
        CellReferens r => new Område(r.Adress),
        ParentesUttryck { Inre: { } i } => OmrådeAv(i),
        _ => null,
    };

    /// <summary>
    /// Området begränsat till bladets använda område, så att hela kolumner inte gås igenom i onödan.
    /// Ett blad utan använt område ger områdets startcell.
    /// </summary>
    public Område Begränsa(Område o)
    {
        Område? använt = Källa.AnväntOmråde();
        if (använt is not { } a) return new Område(o.Start);
        CellAdress slut = new(
            Math.Max(o.Start.Rad, Math.Min(o.Slut.Rad, a.Slut.Rad)),
            Math.Max(o.Start.Kolumn, Math.Min(o.Slut.Kolumn, a.Slut.Kolumn)));
        return new Område(o.Start, slut);
    }

    private Värde Unär(UnärtUttryck u)
    {
        Värde v = TillTal(Värdera(u.Operand));
        if (v.ÄrFel || u.Operator == '+') return v;
        return Värde.FrånTal(-v.Tal, v.ÄrDatum);
    }

    private Värde Procent(ProcentUttryck p)
    {
        Värde v = TillTal(Värdera(p.Operand));
        return v.ÄrFel ? v : Värde.FrånTal(v.Tal / 100.0, false);
    }

    private Värde Binär(BinärtUttryck b)
    {
        Värde vänster = Värdera(b.Vänster);
        Värde höger = Värdera(b.Höger);
        if (vänster.ÄrFel) return vänster;
        if (höger.ÄrFel) return höger;

        switch (b.Operator)
        {
            case "&":
                return Värde.FrånText(TillText(vänster) + TillText(höger));

            case "=":
            case "<>":
            case "<":
            case ">":
            case "<=":
            case ">=":
                {
                    int jfr = Jämför(vänster, höger);
                    return Värde.FrånBool(b.Operator switch
                    {
                        "=" => jfr == 0,
                        "<>" => jfr != 0,
                        "<" => jfr < 0,
                        ">" => jfr > 0,
                        "<=" => jfr <= 0,
                        _ => jfr >= 0,
                    });
                }
        }

        Värde x = TillTal(vänster);
        if (x.ÄrFel) return x;
        Värde y = TillTal(höger);
        if (y.ÄrFel) return y;
        double a = x.Tal, c = y.Tal;

        switch (b.Operator)
        {
            case "+":
                return Värde.FrånTal(a + c, x.ÄrDatum ^ y.ÄrDatum);
            case "-":
                return Värde.FrånTal(a - c, x.ÄrDatum && !y.ÄrDatum);
            case "*":
                return Värde.FrånTal(a * c, false);
            case "/":
                return c == 0 ? Värde.FrånFel(Feltyp.Division0) : Värde.FrånTal(a / c, false);
            case "^":
                return Potens(a, c);
            default:
                return Värde.FrånFel(Feltyp.Värdefel);
        }
    }

    private static Värde Potens(double x, double y)
    {
        // 0 upphöjt till 0 är odefinierat, och 0 upphöjt till ett negativt tal är division med noll.
        if (x == 0 && y == 0) return Värde.FrånFel(Feltyp.Ogiltigt);
        if (x == 0 && y < 0) return Värde.FrånFel(Feltyp.Division0);
        return Värde.FrånTal(Math.Pow(x, y), false);
    }

    /// <summary>Tal ur ett värde. Text som inte kan tolkas som tal ger #VÄRDE!.</summary>
    public static Värde TillTal(Värde v) => v.Typ switch
    {
        VärdeTyp.Tal => v,
        VärdeTyp.Tom => Värde.FrånTal(0, false),
        VärdeTyp.Logiskt => Värde.FrånTal(v.Tal, false),
        VärdeTyp.Text => Kalkylblad.TolkaKonstant(v.Text.Trim()) is { ÄrTal: true } t ? t : Värde.FrånFel(Feltyp.Värdefel),
        _ => v,
    };

    /// <summary>Text ur ett värde.</summary>
    public static string TillText(Värde v) => v.Visa();

    /// <summary>Logiskt värde ur ett värde; #VÄRDE! för text som inte är ett logiskt värde.</summary>
    public static Värde TillLogiskt(Värde v) => v.Typ switch
    {
        VärdeTyp.Logiskt => v,
        VärdeTyp.Tal => Värde.FrånBool(v.Tal != 0),
        VärdeTyp.Tom => Värde.Falskt,
        VärdeTyp.Text when v.Text.Equals("SANT", StringComparison.OrdinalIgnoreCase)
                        || v.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) => Värde.Sant,
        VärdeTyp.Text when v.Text.Equals("FALSKT", StringComparison.OrdinalIgnoreCase)
                        || v.Text.Equals("FALSE", StringComparison.OrdinalIgnoreCase) => Värde.Falskt,
        VärdeTyp.Fel => v,
        _ => Värde.FrånFel(Feltyp.Värdefel),
    };

    /// <summary>
    /// Jämförelse enligt svensk sortering: tal före text, text utan skillnad mellan stora och små bokstäver.
    /// En tom cell jämförs som det andra värdets slag.
    /// </summary>
    public static int Jämför(Värde a, Värde b)
    {
        // En tom cell antar det andra värdets slag: att jämföra den som 0.0 mot ett textvärde skulle ge
        // tal-mot-text-rangordningen i stället för likhet med tom text.
        if (a.ÄrTom) a = b.ÄrText ? Värde.FrånText("") : b.ÄrLogiskt ? Värde.Falskt : Värde.FrånTal(0, false);
        if (b.ÄrTom) b = a.ÄrText ? Värde.FrånText("") : a.ÄrLogiskt ? Värde.Falskt : Värde.FrånTal(0, false);

        static int Rang(Värde v) => v.Typ switch
        {
            VärdeTyp.Tal => 0,
            VärdeTyp.Text => 1,
            _ => 2,
        };
        int ra = Rang(a), rb = Rang(b);
        if (ra != rb) return ra.CompareTo(rb);
        return a.ÄrText
            ? string.Compare(a.Text, b.Text, Värde.SvenskKultur, CompareOptions.IgnoreCase)
            : a.Tal.CompareTo(b.Tal);
    }

    private sealed class SaknatBlad : ICellKälla
    {
        public static readonly SaknatBlad Instans = new();
        private static readonly Värde Fel = Värde.FrånFel(Feltyp.Referens);
        public Värde HämtaVärde(CellAdress adress) => Fel;
        public IEnumerable<Värde> IckeTommaVärden(Område område) => new[] { Fel };
        public IEnumerable<(CellAdress Adress, Värde Värde)> IckeTommaCeller(Område område) => new[] { (område.Start, Fel) };
        // Ett blad som saknas har inget använt område.
        public Område? AnväntOmråde() => null;
    }
}
