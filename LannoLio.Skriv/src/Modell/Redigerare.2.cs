using System.Collections.Immutable;

namespace LannoLio.Skriv.Modell;

/// <summary>
/// Ögonblicksbilderna är oföränderliga dokument och markörlägen, så ångra/gör om blir ett par stackar lägen.
/// Löpande skrivning sparas inte punkt för punkt: en följd av skrivna bokstäver slås samman till en ångra-post
/// (som Word), och en följd av raderingar likaså.
/// </summary>
public sealed class Redigerare
{
    private enum Slag { Annat, Skriva, Radera }

    /// <param name="Ankare">Där markeringens ursprung är — fäst medan markören följer med.</param>
    private readonly record struct Ögonblicksbild(Textdokument Dokument, Position Ankare, Position Markör);

    private const int MaxÅngra = 1000;

    private readonly Stack<Ögonblicksbild> _ångra = new();
    private readonly Stack<Ögonblicksbild> _görOm = new();
    private Slag _senaste = Slag.Annat;

    public Redigerare(Textdokument? dokument = null)
    {
        Dokument = dokument ?? Textdokument.Tomt;
    }

    public Textdokument Dokument { get; private set; }
    public Position Ankare { get; private set; }
    public Position Markör { get; private set; }

    /// <summary>Markeringen är det mellan ankare och markör — tom när de är lika.</summary>
    public bool HarMarkering => Ankare != Markör;
    public Position Från => Position.Min(Ankare, Markör);
    public Position Till => Position.Max(Ankare, Markör);

    /// <summary>Ett format som satts med tomma markören gäller bara till nästa skrivning (som i Word).</summary>
    public Teckenformat? VäntandeFormat { get; private set; }

    public event EventHandler? Ändrad;

    /// <summary>Sant efter varje ändring, falskt när ett nytt dokument har ersatt det gamla.</summary>
    public bool ÄrÄndrad { get; set; }

    public void Markera(Position ankare, Position markör)
    {
        Ankare = Dokument.Kläm(ankare);
        Markör = Dokument.Kläm(markör);
        VäntandeFormat = null;
        _senaste = Slag.Annat;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    public void FlyttaTill(Position p, bool utöka)
    {
        Markera(utöka ? Ankare : p, p);
    }

    public void MarkeraAllt()
    {
        Markera(Dokument.Början, Dokument.Slutet);
    }

    public Position Steg(Position p, int riktning)
    {
        Stycke s = Dokument.Stycken[p.Stycke];
        if (riktning < 0)
        {
            if (p.Index > 0) return p with { Index = p.Index - 1 };
            return p.Stycke > 0 ? new Position(p.Stycke - 1, Dokument.Stycken[p.Stycke - 1].Längd) : p;
        }
        if (p.Index < s.Längd) return p with { Index = p.Index + 1 };
        return p.Stycke < Dokument.Stycken.Count - 1 ? new Position(p.Stycke + 1, 0) : p;
    }

    /// <summary>Ett ordsteg: åt vänster till ordets början, åt höger förbi ordet och mellanrummet till nästa ords början.</summary>
    public Position Ordsteg(Position p, int riktning)
    {
        string t = Dokument.Stycken[p.Stycke].Text;
        static bool ord(char c) => char.IsLetterOrDigit(c) || c == '_';
        int i = p.Index;
        if (riktning < 0)
        {
            if (i == 0) return Steg(p, -1);
            while (i > 0 && !ord(t[i - 1])) i--;
            while (i > 0 && ord(t[i - 1])) i--;
        }
        else
        {
            if (i == t.Length) return Steg(p, 1);
            while (i < t.Length && ord(t[i])) i++;
            while (i < t.Length && !ord(t[i])) i++;
        }
        return p with { Index = i };
    }

    /// <summary>Ordet kring ett läge och med det efterföljande mellanslagen — dubbelklick markerar så (som Word).</summary>
    public (Position Från, Position Till) OrdVid(Position p)
    {
        string t = Dokument.Stycken[p.Stycke].Text;
        static bool ord(char c) => char.IsLetterOrDigit(c) || c == '_';
        int i = p.Index, j = p.Index;
        if (i < t.Length && !ord(t[i]) && (i == 0 || !ord(t[i - 1])))
            return (p, p with { Index = Math.Min(t.Length, i + 1) });
        while (i > 0 && ord(t[i - 1])) i--;
        while (j < t.Length && ord(t[j])) j++;
        while (j < t.Length && t[j] == ' ') j++;
        return (p with { Index = i }, p with { Index = j });
    }

    /// <summary>
    /// Gör redigeringen på dokumentet och sätter markören där den slutar. En sammanhängande följd av samma slag —
    /// körande bokstäver, körande raderingar — blir en ångra-post; mellanslag och allt annat går för sig.
    /// </summary>
    private void Ändra(Slag slag, Func<Textdokument, (Textdokument Dokument, Position Markör)> gör)
    {
        if (slag == Slag.Annat || slag != _senaste)
        {
            _ångra.Push(new Ögonblicksbild(Dokument, Ankare, Markör));
            if (_ångra.Count > MaxÅngra) TrimÅngra();
            _görOm.Clear();
        }
        var (nytt, markör) = gör(Dokument);
        Dokument = nytt;
        Ankare = Markör = nytt.Kläm(markör);
        _senaste = slag;
        ÄrÄndrad = true;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Kapar ångra-stacken till de 500 senaste.</summary>
    private void TrimÅngra()
    {
        var stack = _ångra.Take(500).Reverse().ToList();
        _ångra.Clear();
        foreach (var s in stack) _ångra.Push(s);
    }

    public void Skriv(string text)
    {
        if (text.Length == 0) return;
        Teckenformat format = VäntandeFormat ?? FormatFörSkrivning();
        Slag slag = text.Length == 1 && !HarMarkering && text != " " ? Slag.Skriva : Slag.Annat;
        Ändra(slag, dok =>
        {
            Position p = Från;
            dok = dok.TaBort(Ankare, Markör);
            string[] rader = text.ReplaceLineEndings("\n").Split('\n');
            for (int i = 0; i < rader.Length; i++)
            {
                if (i > 0) (dok, p) = dok.DelaStycke(p);
                dok = dok.Infoga(p, rader[i], format);
                p = p with { Index = p.Index + rader[i].Length };
            }
            return (dok, p);
        });
        // smak: ett mellanslag är slutet på ett ord (som autokorrigeringen i Word) — nästa bokstav ska inte
        // gå i samma ångra-post som ordet före. (Bokstav + mellanslag i samma drag ryms i nästa post då;
        // det tål världen, och det är en smal kant.)
        if (text == " ") _senaste = Slag.Annat;
        VäntandeFormat = null;
    }

    public void Radbrytning()
    {
        Ändra(Slag.Annat, dok =>
        {
            Position p = Från;
            dok = dok.TaBort(Ankare, Markör);
            dok = dok.Infoga(p, "\n", FormatFörSkrivning());
            return (dok, p with { Index = p.Index + 1 });
        });
    }

    /// <summary>Enter — i ett tomt listpunktsstycke lämnas listan, annars delas stycket (Word: ett nytt stycke av samma slag).</summary>
    public void NyttStycke()
    {
        Position p = Från;
        Stycke s = Dokument.Stycken[p.Stycke];
        if (!HarMarkering && s.Lista != Listtyp.Ingen && s.Längd == 0) { SättLista(Listtyp.Ingen); return; }
        Ändra(Slag.Annat, dok => dok.TaBort(Ankare, Markör).DelaStycke(p));
    }

    /// <summary>Ctrl+Enter — ny sida (i dokumentet; i en tabell är det som Enter).</summary>
    public void Sidbrytning()
    {
        if (AktuellCell != null)
        {
            NyttStycke();
            return;
        }

        Position p = Från;
        Ändra(Slag.Annat, dok =>
        {
            var (d, np) = dok.TaBort(Ankare, Markör).DelaStycke(p);
            return (d with { Stycken = d.Stycken.SetItem(np.Stycke, d.Stycken[np.Stycke] with { NySidaFöre = true }) }, np);
        });
    }

    public void InfogaBild(Bild bild)
    {
        Position p = Från;
        Ändra(Slag.Annat, dok => (dok.TaBort(Ankare, Markör).InfogaBild(p, bild, FormatFörSkrivning()), p with { Index = p.Index + 1 }));
        Ankare = p;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Den markerade bildens plats och bild — tom om markeringen inte är precis en bild.</summary>
    public (Position Bit, Bild Bild)? MarkeradBild
    {
        get
        {
            Position från = Från, till = Till;
            if (från.Stycke != till.Stycke || till.Index != från.Index + 1) return null;
            Bild? bild = Dokument.Stycken[från.Stycke].BildVid(från.Index);
            return bild == null ? null : (från, bild);
        }
    }

    /// <summary>Ändrar bildens inställningar (skala, byttext) som en ångra-post av egen sort — markören stannar.</summary>
    public void ÄndraBild(Position p, Func<Bild, Bild> ändra)
    {
        Position ankare = Ankare, markör = Markör;
        Ändra(Slag.Annat, dok => (dok.ÄndraBild(p, ändra), markör));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cellen markören står i — null vid vanlig text. Kan vara fler stycken (radbrytning i cellen).</summary>
    public Cellplats? AktuellCell => Dokument.Stycken[Markör.Stycke].Cell;

    public void InfogaTabell(int rader, int kolumner)
    {
        if (AktuellCell != null) return;               // ingen tabell i en tabell
        Position p = Från;
        Ändra(Slag.Annat, dok => dok.TaBort(Ankare, Markör).InfogaTabell(p, rader, kolumner));
    }

    /// <summary>Ny rad i tabellen, under eller ovanför (i cellens kolumnbredd). Utanför cell: ingenting.</summary>
    public void InfogaRad(bool under)
    {
        if (AktuellCell != null) Ändra(Slag.Annat, dok => dok.InfogaRad(Markör, under));
    }

    public void InfogaKolumn(bool höger)
    {
        if (AktuellCell != null) Ändra(Slag.Annat, dok => dok.InfogaKolumn(Markör, höger));
    }

    public void TaBortRad()
    {
        if (AktuellCell != null) Ändra(Slag.Annat, dok => dok.TaBortRad(Markör));
    }

    public void TaBortKolumn()
    {
        if (AktuellCell != null) Ändra(Slag.Annat, dok => dok.TaBortKolumn(Markör));
    }

    public void TaBortTabell()
    {
        if (AktuellCell != null) Ändra(Slag.Annat, dok => dok.TaBortTabell(Markör));
    }

    /// <summary>Dra i en gränslinje: kolumnbredderna på tabellen vid stycke (markören stannar).</summary>
    public void SättKolumnbredder(int stycke, IReadOnlyList<double> bredder)
    {
        Position ankare = Ankare, markör = Markör;
        Ändra(Slag.Annat, dok => (dok.SättKolumnbredder(stycke, bredder), markör));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Tab eller Shift+Tab i tabellen: till nästa cell — i slutet av tabellen en ny rad.</summary>
    public bool TillCell(bool bakåt)
    {
        if (AktuellCell is not { } c || Dokument.TabellVid(Markör.Stycke) is not (int tbl, _)) return false;
        int kolumner = c.Tabell.Kolumner;
        int plats = c.Rad * kolumner + c.Kolumn + (bakåt ? -1 : 1);
        if (plats < 0) return true;
        if (plats >= Dokument.Rader(tbl) * kolumner)
        {
            int sista = Dokument.Cellstycken(tbl, c.Rad, kolumner - 1).Item2;
            FlyttaTill(new Position(sista, 0), false);
            Ändra(Slag.Annat, dok => dok.InfogaRad(Markör, true));
            FlyttaTill(new Position(Dokument.Cellstycken(tbl, c.Rad + 1, 0).Item1, 0), false);
            return true;
        }
        var (först, sist) = Dokument.Cellstycken(tbl, plats / kolumner, plats % kolumner);
        Markera(new Position(först, 0), new Position(sist, Dokument.Stycken[sist].Längd));
        return true;
    }

    public void SättSidinställningar(Sidtext sidhuvud, Sidtext sidfot, Sidnumrering numrering)
    {
        Ändra(Slag.Annat, dok => (dok with { Sidhuvud = sidhuvud, Sidfot = sidfot, Sidnumrering = numrering }, Markör));
    }

    public void SättSidformat(Sidformat format)
    {
        Ändra(Slag.Annat, dok => (dok with { Sidformat = format }, Markör));
    }

    public void SättSidtexter(Sidtext sidhuvud, Sidtext sidfot)
    {
        Ändra(Slag.Annat, dok => (dok with { Sidhuvud = sidhuvud, Sidfot = sidfot }, Markör));
    }

    public void Backsteg(bool ord = false)
    {
        if (HarMarkering) { RaderaMarkering(); return; }
        Position p = Markör, från = ord ? Ordsteg(p, -1) : Steg(p, -1);
        // i en lista: backsteg i början — loss ur listan först
        if (p.Index == 0 && Dokument.Stycken[p.Stycke].Lista != Listtyp.Ingen)
        {
            SättLista(Listtyp.Ingen);
            return;
        }

        // i början av en sida: backsteg tar först bort sidbrytningen
        if (p.Index == 0 && Dokument.Stycken[p.Stycke].NySidaFöre)
        {
            ÄndraStycken(x => x with { NySidaFöre = false });
            return;
        }

        if (från == p) return;
        if (från.Stycke != p.Stycke && Cellgräns(från.Stycke, p.Stycke)) { FlyttaTill(från, false); return; }
        Ändra(Slag.Radera, dok => (dok.TaBort(från, p), från));
    }

    public void Radera(bool ord = false)
    {
        if (HarMarkering) { RaderaMarkering(); return; }
        Position p = Markör, till = ord ? Ordsteg(p, 1) : Steg(p, 1);
        if (till == p) return;
        if (till.Stycke != p.Stycke && Cellgräns(p.Stycke, till.Stycke)) { FlyttaTill(till, false); return; }
        Ändra(Slag.Radera, dok => (dok.TaBort(p, till), p));
    }

    /// <summary>Att svepa gränsen mellan två celler — eller in i en tabell från vanlig text — blir markering.</summary>
    private bool Cellgräns(int a, int b) =>
        !Cellplats.SammaCell(Dokument.Stycken[a].Cell, Dokument.Stycken[b].Cell);

    public void RaderaMarkering()
    {
        if (!HarMarkering) return;
        Position från = Från;
        Ändra(Slag.Annat, dok => (dok.TaBort(Ankare, Markör), från));
    }

    /// <summary>
    /// Formatet vid markörens läge (tecknet före) — i kanten av en länk ärvs inte länken.
    /// </summary>
    public Teckenformat FormatFörSkrivning()
    {
        Stycke s = Dokument.Stycken[Från.Stycke];
        Teckenformat f = s.FormatVid(Från.Index);
        if (f.Länk != null && (Från.Index == 0 || Från.Index >= s.Längd || s.FormatVid(Från.Index + 1).Länk != f.Länk))
            f = f with { Länk = null };                // kanten av en länk ärvs inte
        return f;
    }

    /// <summary>Länkadressen för tecknet efter läget — null i vanlig text.</summary>
    public string? LänkVid(Position p)
    {
        Stycke s = Dokument.Stycken[p.Stycke];
        return p.Index < s.Längd ? s.FormatVid(p.Index + 1).Länk : null;
    }

    /// <summary>Lägger in en innehållsförteckning vid markörens stycke och ställer markören i dess början.</summary>
    public void InfogaInnehåll(Func<Textdokument, Func<int, int>> sidor)
    {
        Ändra(Slag.Annat, dok =>
        {
            Textdokument nytt = Innehåll.Lägg(dok, Markör.Stycke, sidor);
            int början = Innehåll.Hitta(nytt).Value.Item1;
            return (nytt, new Position(början, 0));
        });
    }

    /// <summary>Tomma markören på en länk: hela länken som markering.</summary>
    public bool MarkeraLänkVid(Position p)
    {
        if (LänkVid(p) is not { } adress) return false;
        Stycke s = Dokument.Stycken[p.Stycke];
        int första = p.Index, sista = p.Index;
        while (första > 0 && s.FormatVid(första).Länk == adress) första--;
        while (sista < s.Längd && s.FormatVid(sista + 1).Länk == adress) sista++;
        Markera(new Position(p.Stycke, första), new Position(p.Stycke, sista));
        return true;
    }

    /// <summary>Länk på markeringen — eller, med tom markering, på det som ska skrivas nu (då med adressen som text).</summary>
    public void SättLänk(string? adress, string? text = null)
    {
        if (!HarMarkering && adress != null)
        {
            VäntandeFormat = FormatFörSkrivning() with { Länk = adress };
            Skriv(string.IsNullOrEmpty(text) ? adress : text);
            return;
        }
        Formatera(f => f with { Länk = adress });
    }

    /// <summary>Markörens format — vid markering: formatet i markeringens början.</summary>
    public Teckenformat AktuelltFormat
    {
        get
        {
            if (VäntandeFormat != null) return VäntandeFormat;
            if (!HarMarkering) return FormatFörSkrivning();
            return Dokument.Stycken[Från.Stycke].FormatI(Från.Index, Från.Stycke == Till.Stycke ? Till.Index : int.MaxValue).FirstOrDefault()
                   ?? FormatFörSkrivning();
        }
    }

    public Stycke AktuelltStycke => Dokument.Stycken[Markör.Stycke];

    public void Formatera(Func<Teckenformat, Teckenformat> ändra)
    {
        if (!HarMarkering)
        {
            VäntandeFormat = ändra(AktuelltFormat);
            Ändrad?.Invoke(this, EventArgs.Empty);
            return;
        }

        Position ankare = Ankare, markör = Markör;
        Ändra(Slag.Annat, dok => (dok.Formatera(ankare, markör, ändra), markör));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Knapparna i kommandofältet (Word-vis): har markören eller markeringen egenskapen sätts den bort, annars på.</summary>
    public void Växla(Func<Teckenformat, bool> läs, Func<Teckenformat, bool, Teckenformat> sätt)
    {
        bool alla = HarMarkering
            ? Dokument.Utdrag(Från, Till).SelectMany(s => s.Bitar).Select(b => b.Format).DefaultIfEmpty(AktuelltFormat).All(läs)
            : läs(AktuelltFormat);
        Formatera(f => sätt(f, !alla));
    }

    public void ÄndraStycken(Func<Stycke, Stycke> ändra)
    {
        Position ankare = Ankare, markör = Markör;
        Ändra(Slag.Annat, dok => (dok.ÄndraStycken(ankare, markör, ändra), markör));
        Ankare = ankare;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    public void SättMall(Formatmall mall) => ÄndraStycken(s => s with { Mall = mall });
    public void SättJustering(Styckejustering j) => ÄndraStycken(s => s with { Justering = j });
    public void SättLista(Listtyp lista) => ÄndraStycken(s => s with { Lista = lista });
    public void SättRadavstånd(double rad) => ÄndraStycken(s => s with { Avstånd = s.Avstånd with { Rad = rad } });
    public void SättStyckeavstånd(double? före, double? efter) => ÄndraStycken(s => s with { Avstånd = s.Avstånd with { Före = före, Efter = efter } });
    public void ÄndraNivå(int steg) => ÄndraStycken(s => s with { Nivå = Math.Clamp(s.Nivå + steg, 0, 8) });

    /// <summary>Tab i början av ett listpunktsstycke (eller i markerade listpunktsstycken) ändrar nivån i stället för intag (som i Word).</summary>
    public bool TabÄndrarNivå => AktuelltStycke.Lista != Listtyp.Ingen && AktuelltStycke.Cell == null
                                 && (Från.Index == 0 && !HarMarkering
                                     ? true                                    // i början av stycket trycks Tab som nivåsteg (Word)
                                     : Från.Stycke != Till.Stycke);            // markerade stycken — en markering inuti lämnas orörd

    public void VäxlaLista(Listtyp lista)
    {
        bool redan = Dokument.Stycken.Skip(Från.Stycke).Take(Till.Stycke - Från.Stycke + 1).All(s => s.Lista == lista);
        SättLista(redan ? Listtyp.Ingen : lista);
    }

    public bool KanÅngra => _ångra.Count > 0;
    public bool KanGöraOm => _görOm.Count > 0;

    public void Ångra()
    {
        if (!_ångra.TryPop(out Ögonblicksbild b)) return;
        _görOm.Push(new Ögonblicksbild(Dokument, Ankare, Markör));
        Återställ(b);
    }

    public void GörOm()
    {
        if (!_görOm.TryPop(out Ögonblicksbild b)) return;
        _ångra.Push(new Ögonblicksbild(Dokument, Ankare, Markör));
        Återställ(b);
    }

    private void Återställ(Ögonblicksbild b)
    {
        Dokument = b.Dokument;
        Ankare = b.Ankare;
        Markör = b.Markör;
        VäntandeFormat = null;
        _senaste = Slag.Annat;
        ÄrÄndrad = true;                       // sidbrytningen måste räknas om även efter ångra
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    public (string Text, IReadOnlyList<Stycke> Utdrag) Kopiera()
    {
        return (Dokument.Text(Från, Till), Dokument.Utdrag(Från, Till));
    }

    public void KlistraIn(IReadOnlyList<Stycke> stycken)
    {
        Ändra(Slag.Annat, dok =>
        {
            Position från = Från;
            return dok.TaBort(Ankare, Markör).InfogaStycken(från, stycken);
        });
    }

    /// <summary>Ersätter den markerade texten — formatet efter den ersatta delens första tecken.</summary>
    public void ErsättMarkering(string ny)
    {
        if (!HarMarkering) return;
        Position från = Från;
        Teckenformat format = Dokument.Stycken[från.Stycke].FormatVid(från.Index + 1);
        Ändra(Slag.Annat, dok =>
        {
            dok = dok.TaBort(Ankare, Markör).Infoga(från, ny, format);
            return (dok, från with { Index = från.Index + ny.Length });
        });
        Ankare = från;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Markerar texten mellan två lägen i samma stycke och byter den mot ny.</summary>
    public void ErsättOrd(Position från, Position till, string ny)
    {
        Markera(från, till);
        ErsättMarkering(ny);
        FlyttaTill(Till, false);
    }

    /// <summary>Byter alla träffar från sist till först — varje bytes format följer den ersatta delen (Word-vis).</summary>
    public int ErsättAlla(string sök, string ny, bool skiftläge)
    {
        var träffar = Sökning.Sök(Dokument, sök, skiftläge);
        if (träffar.Count == 0) return 0;
        Ändra(Slag.Annat, dok =>
        {
            foreach (Träff t in träffar.AsEnumerable().Reverse())
            {
                Teckenformat format = dok.Stycken[t.Från.Stycke].FormatVid(t.Från.Index + 1);
                dok = dok.TaBort(t.Från, t.Till).Infoga(t.Från, ny, format);
            }
            return (dok, Markör);
        });
        return träffar.Count;
    }

    /// <summary>Nytt dokument — markören i början, ångra- och gör om-historiken töms.</summary>
    public void Ersätt(Textdokument dokument)
    {
        Dokument = dokument.Stycken.Count == 0 ? Textdokument.Tomt : dokument;
        Ankare = Markör = Dokument.Början;
        _senaste = Slag.Annat;
        _ångra.Clear();
        _görOm.Clear();
        ÄrÄndrad = false;
        Ändrad?.Invoke(this, EventArgs.Empty);
    }
}
