namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// De inbyggda funktionerna, som slås upp på svenskt eller engelskt namn utan skillnad mellan stora och små
/// bokstäver. Resultat och felvärden följer Excel.
/// </summary>
public static class Funktioner
{
    private static readonly Funktion[] Alla =
    [
        new() { Svenska = "SUMMA", Engelska = "SUM", MinArgument = 1, MaxArgument = 255, Beräkna = Summa },
        new() { Svenska = "MEDEL", Engelska = "AVERAGE", MinArgument = 1, MaxArgument = 255, Beräkna = Medel },
        new() { Svenska = "MIN", Engelska = "MIN", MinArgument = 1, MaxArgument = 255, Beräkna = (u, a) => Ytterst(u, a, -1) },
        new() { Svenska = "MAX", Engelska = "MAX", MinArgument = 1, MaxArgument = 255, Beräkna = (u, a) => Ytterst(u, a, 1) },
        new() { Svenska = "ANTAL", Engelska = "COUNT", MinArgument = 1, MaxArgument = 255, Beräkna = Antal },
        new() { Svenska = "AVRUNDA", Engelska = "ROUND", MinArgument = 2, MaxArgument = 2, Beräkna = Avrunda },
        new() { Svenska = "OM", Engelska = "IF", MinArgument = 2, MaxArgument = 3, Beräkna = Om },
        new() { Svenska = "OCH", Engelska = "AND", MinArgument = 1, MaxArgument = 255, Beräkna = (u, a) => Logik(u, a, och: true) },
        new() { Svenska = "ELLER", Engelska = "OR", MinArgument = 1, MaxArgument = 255, Beräkna = (u, a) => Logik(u, a, och: false) },
        new() { Svenska = "ICKE", Engelska = "NOT", MinArgument = 1, MaxArgument = 1, Beräkna = Icke },
        new() { Svenska = "SANT", Engelska = "TRUE", MaxArgument = 0, Beräkna = (_, _) => Värde.Sant },
        new() { Svenska = "FALSKT", Engelska = "FALSE", MaxArgument = 0, Beräkna = (_, _) => Värde.Falskt },
        new() { Svenska = "DATUM", Engelska = "DATE", MinArgument = 3, MaxArgument = 3, Beräkna = Datum },
        new() { Svenska = "IDAG", Engelska = "TODAY", MaxArgument = 0, Flyktig = true,
            Beräkna = (_, _) => Värde.FrånTal(DateTime.Today.ToOADate(), true) },
        new() { Svenska = "NU", Engelska = "NOW", MaxArgument = 0, Flyktig = true,
            Beräkna = (_, _) => Värde.FrånTal(DateTime.Now.ToOADate(), true) },
        new() { Svenska = "RÄKNA.OM", Engelska = "COUNTIF", MinArgument = 2, MaxArgument = 2, Beräkna = RäknaOm },
        new() { Svenska = "SUMMA.OM", Engelska = "SUMIF", MinArgument = 2, MaxArgument = 3, Beräkna = SummaOm },
    ];

    private static readonly Dictionary<string, Funktion> Svenska =
        Alla.ToDictionary(f => f.Svenska, StringComparer.OrdinalIgnoreCase);

    // Engelska namn och ODF-namn, som filerna skriver dem.
    private static readonly Dictionary<string, Funktion> Engelska = Alla
        .SelectMany(f => new[] { f.Engelska, f.OdfNamn }.OfType<string>().Distinct().Select(n => (n, f)))
        .ToDictionary(p => p.n, p => p.f, StringComparer.OrdinalIgnoreCase);

    public static Funktion? HittaSvensk(string namn) => Svenska.GetValueOrDefault(namn);

    /// <summary>Engelskt namn, också med filernas prefix (<c>_xlfn.</c>, <c>_xlws.</c>) eller ODF-namnet.</summary>
    public static Funktion? HittaEngelsk(string namn)
    {
        foreach (string prefix in new[] { "_xlfn.", "_xlws." })
            if (namn.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) namn = namn[prefix.Length..];
        return Engelska.GetValueOrDefault(namn);
    }

    /// <summary>
    /// Talen i argumenten som SUMMA, MEDEL, MIN och MAX ser dem: ur referenser bara tal, skrivna värden omvandlade
    /// (SANT är 1, text som är ett tal). Det första felet ges tillbaka.
    /// </summary>
    private static Värde? Tal(Utvärderare u, IReadOnlyList<Uttryck> args, List<Värde> tal)
    {
        foreach (Uttryck arg in args)
            foreach ((Värde v, bool iReferens) in u.Platta(arg))
            {
                if (v.ÄrFel) return v;
                if (v.ÄrTal) tal.Add(v);
                else if (!iReferens && !v.ÄrTom)
                {
                    Värde t = Utvärderare.TillTal(v);
                    if (t.ÄrFel) return t;
                    tal.Add(t);
                }
            }
        return null;
    }

    private static Värde Summa(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        List<Värde> tal = [];
        return Tal(u, args, tal) ?? Värde.FrånTal(tal.Sum(v => v.Tal));
    }

    private static Värde Medel(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        List<Värde> tal = [];
        if (Tal(u, args, tal) is { } fel) return fel;
        return tal.Count == 0 ? Värde.FrånFel(Feltyp.Division0) : Värde.FrånTal(tal.Average(v => v.Tal));
    }

    // MIN (riktning -1) och MAX (1): 0 utan tal; ett datum behåller sitt datumformat.
    private static Värde Ytterst(Utvärderare u, IReadOnlyList<Uttryck> args, int riktning)
    {
        List<Värde> tal = [];
        if (Tal(u, args, tal) is { } fel) return fel;
        if (tal.Count == 0) return Värde.FrånTal(0);
        Värde bäst = tal[0];
        foreach (Värde v in tal)
            if (Math.Sign(v.Tal.CompareTo(bäst.Tal)) == riktning) bäst = v;
        return bäst;
    }

    // ANTAL räknar tal i referenser, och skrivna värden som går att läsa som tal. Fel räknas inte.
    private static Värde Antal(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        int antal = 0;
        foreach (Uttryck arg in args)
            foreach ((Värde v, bool iReferens) in u.Platta(arg))
                if (v.ÄrTal || !iReferens && (v.ÄrLogiskt || v.ÄrText && Utvärderare.TillTal(v).ÄrTal)) antal++;
        return Värde.FrånTal(antal);
    }

    // AVRUNDA avrundar bort från noll; negativa decimaler avrundar till tiotal, hundratal …
    private static Värde Avrunda(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        Värde x = Utvärderare.TillTal(u.Värdera(args[0]));
        if (x.ÄrFel) return x;
        Värde n = Utvärderare.TillTal(u.Värdera(args[1]));
        if (n.ÄrFel) return n;
        int decimaler = (int)Math.Clamp(Math.Truncate(n.Tal), -308, 308);
        if (decimaler >= 0)
            return Math.Abs(x.Tal) < 1e15
                ? Värde.FrånTal((double)Math.Round((decimal)x.Tal, Math.Min(decimaler, 15), MidpointRounding.AwayFromZero))
                : Värde.FrånTal(x.Tal);
        double steg = Math.Pow(10, -decimaler);
        return Värde.FrånTal(double.IsInfinity(steg) ? 0 : Math.Round(x.Tal / steg, MidpointRounding.AwayFromZero) * steg);
    }

    // OM värderar bara den gren som väljs; utan annars-gren ges FALSKT.
    private static Värde Om(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        Värde villkor = Utvärderare.TillLogiskt(u.Värdera(args[0]));
        if (villkor.ÄrFel) return villkor;
        if (villkor.Logiskt) return u.Värdera(args[1]);
        return args.Count > 2 ? u.Värdera(args[2]) : Värde.Falskt;
    }

    // OCH och ELLER: text och tomma celler i referenser hoppas över; utan något logiskt värde blir det #VÄRDEFEL!.
    private static Värde Logik(Utvärderare u, IReadOnlyList<Uttryck> args, bool och)
    {
        bool? svar = null;
        foreach (Uttryck arg in args)
            foreach ((Värde v, bool iReferens) in u.Platta(arg))
            {
                if (v.ÄrTom || iReferens && v.ÄrText) continue;
                Värde l = Utvärderare.TillLogiskt(v);
                if (l.ÄrFel) return l;
                svar = och ? (svar ?? true) && l.Logiskt : (svar ?? false) || l.Logiskt;
            }
        return svar is { } s ? Värde.FrånBool(s) : Värde.FrånFel(Feltyp.Värdefel);
    }

    private static Värde Icke(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        Värde l = Utvärderare.TillLogiskt(u.Värdera(args[0]));
        return l.ÄrFel ? l : Värde.FrånBool(!l.Logiskt);
    }

    // DATUM(år; månad; dag): år under 1900 räknas från 1900, och månader och dagar utanför sina gränser går
    // vidare till nästa eller förra månad och år.
    private static Värde Datum(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        int[] delar = new int[3];
        for (int i = 0; i < 3; i++)
        {
            Värde v = Utvärderare.TillTal(u.Värdera(args[i]));
            if (v.ÄrFel) return v;
            delar[i] = (int)Math.Clamp(Math.Truncate(v.Tal), -1e6, 1e6);
        }
        int år = delar[0] < 1900 ? delar[0] + 1900 : delar[0];
        if (delar[0] < 0 || år > 9999) return Värde.FrånFel(Feltyp.Ogiltigt);
        try
        {
            DateTime dag = new DateTime(år, 1, 1).AddMonths(delar[1] - 1).AddDays(delar[2] - 1);
            return dag.Year < 1900 ? Värde.FrånFel(Feltyp.Ogiltigt) : Värde.FrånTal(dag.ToOADate(), true);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Värde.FrånFel(Feltyp.Ogiltigt);
        }
    }

    // RÄKNA.OM(område; villkor): tomma celler räknas när villkoret träffar dem, utan att gås igenom en och en.
    private static Värde RäknaOm(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        if (Utvärderare.OmrådeAv(args[0]) is not { } område) return Värde.FrånFel(Feltyp.Värdefel);
        Villkor villkor = Villkor.Tolka(u.Värdera(args[1]));
        long träffar = 0, ickeTomma = 0;
        foreach ((_, Värde v) in u.För(args[0]).Källa.IckeTommaCeller(område))
        {
            ickeTomma++;
            if (villkor.Gäller(v)) träffar++;
        }
        if (villkor.Gäller(Värde.Tom)) träffar += område.AntalCeller - ickeTomma;
        return Värde.FrånTal(träffar);
    }

    // SUMMA.OM(område; villkor; [summaområde]): summaområdet har villkorsområdets storlek från sitt övre vänstra hörn.
    private static Värde SummaOm(Utvärderare u, IReadOnlyList<Uttryck> args)
    {
        if (Utvärderare.OmrådeAv(args[0]) is not { } område) return Värde.FrånFel(Feltyp.Värdefel);
        Villkor villkor = Villkor.Tolka(u.Värdera(args[1]));
        ICellKälla källa = u.För(args[0]).Källa;
        Område summor = område;
        ICellKälla summakälla = källa;
        if (args.Count > 2 && Utvärderare.OmrådeAv(args[2]) is { } s)
        {
            summor = new Område(s.Start, s.Start.Flytta(område.Rader - 1, område.Kolumner - 1));
            summakälla = u.För(args[2]).Källa;
        }
        double summa = 0;
        foreach ((CellAdress a, Värde v) in summakälla.IckeTommaCeller(summor))
        {
            if (!v.ÄrTal && !v.ÄrFel) continue;
            CellAdress motsvarande = new(område.Start.Rad + a.Rad - summor.Start.Rad,
                område.Start.Kolumn + a.Kolumn - summor.Start.Kolumn);
            if (!villkor.Gäller(källa.HämtaVärde(motsvarande))) continue;
            if (v.ÄrFel) return v;
            summa += v.Tal;
        }
        return Värde.FrånTal(summa);
    }
}
