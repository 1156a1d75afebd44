namespace LannoLio.Kalkyl.Motor;

using LannoLio.Kalkyl.Motor.Formler;

using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Ett kalkylblad – rutnätet med sina celler.
///
/// Cellerna lagras glest, bara de som faktiskt har något i sig: tomma rader kostar
/// ingenting förrän något skrivs. Varje kolumn har dessutom ett sorterat index över
/// sina skrivna rader, så att ett område kan läsas utan att varje tom ruta slås upp.
/// </summary>
public sealed class Kalkylblad : ICellKälla
{
    public const double StandardBredd = 90;
    public const double StandardRadhöjd = 24;

    private readonly Dictionary<CellAdress, Cell> _celler = new();

    /// <summary>Indexet över raderna: ett sorterat rad-index för varje kolumn som finns.</summary>
    private readonly Dictionary<int, SortedSet<int>> _kolumnrader = new();

    private readonly Utvärderare _utvärderare;

    public Kalkylblad()
    {
        _utvärderare = new Utvärderare(this, namn => Bok?.Hitta(namn));
    }

    /// <summary>Arbetsboken som bladet hör till.</summary>
    public Arbetsbok? Bok { get; internal set; }

    /// <summary>Hur många <i>rader</i> överst som är låsta. 0 = inga.</summary>
    public int LåstaRader { get; set; }

    /// <summary>Hur många <i>kolumner</i> längst till vänster som är låsta. 0 = inga.</summary>
    public int LåstaKolumner { get; set; }

    /// <summary>Kolumnbredderna – bara de som faktiskt avviker från <see cref="StandardBredd"/>.</summary>
    private readonly Dictionary<int, double> _kolumnbredder = new();

    /// <summary>Cellernas utseende – glesa, som cellerna själva. De som inget sägs om bär ingenting.</summary>
    private readonly Dictionary<CellAdress, Cellformat> _format = new();

    /// <summary>Kolumnerna som helhet, räknat från 0 (A). Cell- och radformaten går före.</summary>
    private readonly Dictionary<int, Cellformat> _kolumnformat = new();

    /// <summary>Raderna som helhet, räknat från 0 (1). Cellformaten går före.</summary>
    private readonly Dictionary<int, Cellformat> _radformat = new();

    private readonly Beroendegraf _graf = new();

    /// <summary>Cellerna med flyktiga funktioner, som alltid räknas om.</summary>
    private readonly HashSet<CellAdress> _flyktiga = new();

    /// <summary>Cellerna som innehåller en formel – allt som ska räknas om, ingen konstant.</summary>
    private readonly HashSet<CellAdress> _formelceller = new();

    /// <summary>Vad cellerna läser utanför sitt eget blad – för att svara när det andra bladet ändras.</summary>
    private readonly Dictionary<CellAdress, List<(string blad, Område område)>> _externa = new();

    /// <summary>Dolda rader.</summary>
    private readonly SortedSet<int> _dolda = new();

    /// <summary>Radernas höjd – bara de som avviker från <see cref="StandardRadhöjd"/>.</summary>
    private readonly Dictionary<int, double> _radhöjder = new();
    private readonly SortedSet<int> _doldaKolumner = new();

    /// <summary>Största rad och kolumn med innehåll – giltiga så länge <see cref="_använtGiltigt"/> är satt.</summary>
    private int _maxRad = -1;
    private int _maxKolumn = -1;
    private bool _använtGiltigt = true;

    public string Namn { get; set; } = "Blad1";

    /// <summary>Bladets diagram.</summary>
    public IReadOnlyList<Diagram> Diagrammen { get; private set; } = Array.Empty<Diagram>();

    /// <summary>Villkorsstyrd formatering – flera regler tillämpas i ordning.</summary>
    public IReadOnlyList<Formatregel> Formatregler { get; private set; } = Array.Empty<Formatregel>();

    /// <summary>Rullgardinslistor.</summary>
    public IReadOnlyList<Listregel> Listregler { get; private set; } = Array.Empty<Listregel>();

    /// <summary>Sammanfogade områden, som visas under sin översta vänstra cell.</summary>
    public IReadOnlyList<Område> Sammanfogade { get; private set; } = Array.Empty<Område>();

    public void SättDiagram(IReadOnlyList<Diagram> diagram) { Diagrammen = diagram; MeddelaÄndring(); }
    public void SättSammanfogade(IReadOnlyList<Område> områden) { Sammanfogade = områden; MeddelaÄndring(); }
    public void SättFormatregler(IReadOnlyList<Formatregel> regler) { Formatregler = regler; MeddelaÄndring(); }
    public void SättListregler(IReadOnlyList<Listregel> regler) { Listregler = regler; MeddelaÄndring(); }

    /// <summary>Det sammanfogade område som cellen ligger i, om något.</summary>
    public Område? SammanfogatVid(CellAdress a)
    {
        foreach (Område o in Sammanfogade)
            if (o.Innehåller(a)) return o;
        return null;
    }

    /// <summary>Färgskalornas minsta och största värde per regel – töms vid varje ändring.</summary>
    private readonly Dictionary<Formatregel, (double min, double max)?> _skalor = new();

    /// <summary>Formatet som cellen visas med – det egna formatet med de villkorsstyrda reglerna påförda.</summary>
    public Cellformat VisatFormat(CellAdress a)
    {
        Cellformat grund = Format(a);
        if (Formatregler.Count == 0) return grund;
        Värde? v = null;
        for (int i = Formatregler.Count - 1; i >= 0; i--)
        {
            Formatregel r = Formatregler[i];
            if (!r.Område.Innehåller(a)) continue;
            v ??= HämtaVärde(a);
            if (r.Villkor == Villkor.Färgskala)
            {
                // En färgskala tonar cellen efter var dess värde ligger mellan det minsta och det största i regelns område.
                if (v.Value.ÄrTal && Skala(r) is var s && s is not null)
                    grund = grund with { Fyllning = r.Skalfärg(v.Value.Tal, s.Value.min, s.Value.max) };
            }
            else if (r.Träffar(v.Value)) grund = (r.Stil ?? Formatstil.Röd).Påförd(grund);
        }
        return grund;
    }

    public bool HarVisatFormat => HarFormat || Formatregler.Count > 0;

    /// <summary>Det minsta och största talet i regelns område, eller null om där inte finns några tal.</summary>
    private (double min, double max)? Skala(Formatregel r)
    {
        if (_skalor.TryGetValue(r, out (double min, double max)? gjord)) return gjord;
        double min = double.MaxValue, max = double.MinValue;
        foreach (var (_, cell) in CellerI(r.Område)) if (cell.Värde.ÄrTal)
        {
            min = Math.Min(min, cell.Värde.Tal);
            max = Math.Max(max, cell.Värde.Tal);
        }
        return _skalor[r] = min <= max ? (min, max) : null;
    }

    /// <summary>Listregeln som gäller för cellen – den senast tillagda som täcker den.</summary>
    public Listregel? ListregelFör(CellAdress a)
    {
        for (int i = Listregler.Count - 1; i >= 0; i--)
            if (Listregler[i].Område.Innehåller(a)) return Listregler[i];
        return null;
    }

    /// <summary>Valen i cellens rullgardinslista, eller null om cellen saknar lista. Med ett källområde hämtas valen därifrån, utan tomma och dubbletter.</summary>
    public IReadOnlyList<string>? Listval(CellAdress a)
    {
        Listregel? regel = ListregelFör(a);
        if (regel is null) return null;
        if (regel.Källa is null) return regel.Val;
        if (!Listregel.FörsökTolkaKälla(regel.Källa, out string? blad, out Område område)) return Array.Empty<string>();
        Kalkylblad? källblad = blad is null ? this : Bok?.Hitta(blad);
        if (källblad is null) return Array.Empty<string>();
        List<string> val = [];
        foreach (CellAdress c in område.Celler())
        {
            string text = källblad.Visningstext(c).Text;
            if (text.Length > 0 && !val.Contains(text)) val.Add(text);
        }
        return val;
    }

    /// <summary>Texten som får skrivas i cellen – oförändrad om cellen saknar lista, annars det listval som texten motsvarar, eller null.</summary>
    public string? TillåtetListval(CellAdress a, string text)
    {
        if (text.Length == 0 || Listval(a) is not { } val) return text;
        return val.FirstOrDefault(v => string.Equals(v, text.Trim(), StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Bladets autofilter, om det har något.</summary>
    public Autofilter? Filter { get; set; }

    public IReadOnlyCollection<int> DoldaRader => _dolda;

    public bool ÄrDold(int rad) => _dolda.Count > 0 && _dolda.Contains(rad);

    public void SättDold(int rad, bool dold)
    {
        if (dold) _dolda.Add(rad);
        else _dolda.Remove(rad);
    }

    public int AntalCeller => _celler.Count;

    /// <summary>Alla icke-tomma celler. Tömda celler plockas bort med en gång de töms.</summary>
    public IEnumerable<KeyValuePair<CellAdress, Cell>> Celler => _celler;

    public Cell? HämtaCell(CellAdress a) => _celler.GetValueOrDefault(a);

    /// <summary>Cellens värde. Tom cell = tomt värde.</summary>
    public Värde HämtaVärde(CellAdress a) => _celler.TryGetValue(a, out Cell? c) ? c.Värde : Värde.Tom;

    /// <summary>Cellens egen indata – vad som sparas och redigeras (formeln med inledande <c>=</c>, konstanten som den skrevs).</summary>
    public string HämtaIndata(CellAdress a) => _celler.TryGetValue(a, out Cell? c) ? c.Indata : "";

    /// <summary>Cellens formel på engelska, som den skrivs i en fil – eller null om cellen inte är en formel.</summary>
    public string? EngelskFormel(CellAdress a)
        => Filformel(a, Dialekt.Engelsk);

    /// <summary>Formeln i den angivna dialekten. En tolkad formel skrivs om; en otolkad visas bara i den dialekt
    /// den lästes in på.</summary>
    public string? Filformel(CellAdress a, Dialekt dialekt)
    {
        if (!_celler.TryGetValue(a, out Cell? c)) return null;
        if (c.Formel is { } f) return f.Skriv(dialekt);
        return c.OtolkadFormel is { } t && (c.OtolkadDialekt ?? Dialekt.Engelsk) == dialekt ? t : null;
    }

    /// <summary>Sätter cellen från ren text – konstant eller <c>=formel</c>.</summary>
    public void SättIndata(CellAdress a, string text) => SättFlera([(a, text)]);

    public void SättFlera(IEnumerable<(CellAdress, string)> ändringar, bool tålig = false)
    {
        List<CellAdress> ändrade = [];
        try
        {
            foreach (var (a, text) in ändringar)
            {
                try { SättEnCell(a, text); }
                // Från en källfil – med *tålig*, så att en formel som inte tolkas blir kvar otolkad i stället för att tappas.
                catch (FormelFel) when (tålig)
                {
                    Cell c = NyCell(a);
                    c.OtolkadFormel = text[1..];
                    c.OtolkadDialekt = Dialekt.Svensk;
                    c.Värde = Värde.FrånFel(Feltyp.Namn);
                }
                ändrade.Add(a);
            }
        }
        finally
        {
            var påverkade = RäknaOm(ändrade);
            MeddelaÄndring();
            Bok?.BladÄndrades(this, [.. ändrade, .. påverkade]);
        }
    }

    /// <summary>Ett annat blad i arbetsboken har ändrats – räkna om det som uttrycken där hämtar från det andra bladet.</summary>
    internal void ExterntÄndrat(string blad, IReadOnlySet<CellAdress> adresser)
    {
        if (_externa.Count == 0 || adresser.Count == 0) return;
        // Bara formler vars område överlappar de ändrade cellernas omslutande rektangel behöver prövas närmare.
        Område innesluter = new(new CellAdress(adresser.Min(a => a.Rad), adresser.Min(a => a.Kolumn)), new CellAdress(adresser.Max(a => a.Rad), adresser.Max(a => a.Kolumn)));
        List<CellAdress> smutsiga = [];
        foreach (var (a, refererar) in _externa)
        {
            foreach ((string b, Område o) in refererar)
                if (string.Equals(b, blad, StringComparison.OrdinalIgnoreCase) && o.Överlappar(innesluter) && Berör(o, adresser))
                {
                    smutsiga.Add(a);   // refererar uttrycket till den *ändrade* delen, och i så fall bara dit
                    break;
                }
        }
        if (smutsiga.Count == 0) return;
        var påverkade = RäknaOm(smutsiga);
        MeddelaÄndring();
        Bok?.BladÄndrades(this, [.. smutsiga, .. påverkade]);
    }

    /// <summary>Om området innehåller någon av de ändrade cellerna.</summary>
    private static bool Berör(Område o, IReadOnlySet<CellAdress> ändrade)
    {
        // Gå igenom den mindre av de två: området ruta för ruta, eller de ändrade cellerna.
        if (o.AntalCeller <= ändrade.Count)
        {
            for (int r = o.Start.Rad; r <= o.Slut.Rad; r++)
                for (int k = o.Start.Kolumn; k <= o.Slut.Kolumn; k++)
                    if (ändrade.Contains(new CellAdress(r, k))) return true;
            return false;
        }
        foreach (CellAdress a in ändrade)
            if (o.Innehåller(a)) return true;
        return false;
    }

    /// <summary>Räknar om de formler som läser från ett blad som villkoret godtar.</summary>
    internal void RäknaOmExterna(Func<string, bool> blad)
    {
        List<CellAdress> smutsiga = _externa
            .Where(kv => kv.Value.Any(r => blad(r.blad)))
            .Select(kv => kv.Key).ToList();
        if (smutsiga.Count == 0) return;
        RäknaOm(smutsiga);
        MeddelaÄndring();
    }

    /// <summary>Byter ett bladnamn i de formler som hänvisar till bladet med det gamla namnet.</summary>
    internal void BytBladnamnIFormler(string gammalt, string nytt)
    {
        foreach (CellAdress a in _externa.Where(kv => kv.Value.Any(r =>
            string.Equals(r.blad, gammalt, StringComparison.OrdinalIgnoreCase))
        ).Select(kv => kv.Key).ToList())
        {
            Cell cell = _celler[a];
            SättFormelträd(a, Bladbyte.Byt(cell.Formel!, gammalt, nytt));
        }
    }

    private void SättEnCell(CellAdress a, string text)
    {
        if (string.IsNullOrEmpty(text)) { TaBort(a); return; }
        if (Format(a).Talformat == "@") { Cell c0 = NyCell(a); c0.Konstanttext = text; c0.Värde = Värde.FrånText(text); return; }
        if (text.Length > 1 && text[0] == '=')
        {
            SättFormelträd(a, Parser.Tolka(text, Dialekt.Svensk));
            return;
        }
        Cell c = NyCell(a);
        c.Konstanttext = text;
        c.Värde = TolkaKonstant(text);
    }

    /// <summary>En formel inläst från fil, på engelska.</summary>
    public void SättEngelskFormel(CellAdress a, string formel, Värde? sparatVärde = null, Formelcache? cache = null)
        => SättFilformel(a, formel, Dialekt.Engelsk, sparatVärde, cache);

    /// <summary>
    /// En formel inläst från fil. Med en cache tolkas likadana formler bara en gång. En formel som inte går att
    /// tolka – eller som använder okända funktioner när filen har ett sparat värde – blir kvar otolkad och visar
    /// det sparade värdet.
    /// </summary>
    public void SättFilformel(CellAdress a, string formel, Dialekt dialekt, Värde? sparatVärde = null,
        Formelcache? cache = null)
    {
        formel = formel.StartsWith('=') ? formel[1..] : formel;     // lagras utan inledande =
        string? nyckel = cache is null ? null : Formelcache.Nyckel(formel, a, dialekt);
        Uttryck? tolkad;
        // En träff i cachen ger en klon med just den här cellens hänvisningar.
        if (nyckel is not null && cache!.FörsökHämta(nyckel, a, out Uttryck? klon)) tolkad = klon;
        else
        {
            try
            {
                tolkad = Parser.Tolka(formel, dialekt);
                if (nyckel is not null) cache!.Spara(nyckel, a, tolkad);
            }
            catch (FormelFel fel)
            {
                tolkad = null;
                if (nyckel is not null) cache!.SparaFel(nyckel, a, formel, fel.Message);
            }
        }
        // Okända funktioner behåller filens sparade värde i stället för att räknas om till ett fel.
        if (tolkad is not null && !(sparatVärde is { ÄrTom: false }
            && tolkad.AllaNoder().Any(n => n is FunktionsAnrop { Funktion: null })))
            { SättFormelträd(a, tolkad); return; }
        Cell cell = NyCell(a);
        cell.OtolkadFormel = formel;
        cell.OtolkadDialekt = dialekt;
        cell.Värde = sparatVärde is { ÄrTom: false } v ? v : Värde.FrånFel(Feltyp.Namn);
    }

    public void SättVärde(CellAdress a, Värde v)
    {
        if (v.ÄrTom) TaBort(a);
        else NyCell(a).Värde = v;
    }

    private void SättFormelträd(CellAdress a, Uttryck formel)
    {
        NyCell(a).Formel = formel;
        _formelceller.Add(a);
        _graf.Sätt(a, formel, Namn);
        // Det andra bladets celler formeln läser från, så att bladet kan räknas om när de ändras. Jämförelsen med bladnamnet är skiftlägesokänslig.
        List<(string blad, Område område)> refererar = formel.AllaNoder()
            .Select(n => n switch
            {
                OmrådesReferens o when o.Start?.Blad is { } b && !b.Equals(Namn, StringComparison.OrdinalIgnoreCase) => ((string, Område)?)(b, o.Område),
                CellReferens c when c.Blad is { } b && !b.Equals(Namn, StringComparison.OrdinalIgnoreCase) && !Beroendegraf.ÄrDelAvOmråde(formel, c) => (b, new Område(c.Adress)),
                _ => null,
            }).OfType<(string, Område)>().ToList();
        if (refererar.Count > 0) _externa[a] = refererar;
        if (formel.AllaNoder().Any(n => n is FunktionsAnrop { Funktion.Flyktig: true })) _flyktiga.Add(a);
    }

    private Cell NyCell(CellAdress a)
    {
        TaBort(a);   // den gamla cellen ut, också ur indexet
        var c = new Cell();
        _celler[a] = c;
        if (!_kolumnrader.TryGetValue(a.Kolumn, out var rader)) _kolumnrader[a.Kolumn] = rader = new SortedSet<int>();
        rader.Add(a.Rad);
        if (_använtGiltigt) { _maxRad = Math.Max(_maxRad, a.Rad); _maxKolumn = Math.Max(_maxKolumn, a.Kolumn); }
        return c;
    }

    private void TaBort(CellAdress a)
    {
        if (!_celler.Remove(a, out Cell? c)) return;
        if (_kolumnrader.TryGetValue(a.Kolumn, out var rader)) rader.Remove(a.Rad);
        if (a.Rad == _maxRad || a.Kolumn == _maxKolumn) _använtGiltigt = false;   // någon kant kan ha tagits bort
        if (c.Formel is not null)
        {
            _externa.Remove(a);
            _graf.Sätt(a, null, null);
            _flyktiga.Remove(a);
            _formelceller.Remove(a);
        }
    }

    /// <summary>Hur många formelceller som hittills har räknats ut.</summary>
    internal long AntalUträkningar { get; private set; }

    /// <summary>
    /// Räknar om allt från grunden – alla formelceller i beroendeordning.
    /// </summary>
    public void RäknaOmAllt()
    {
        var påverkade = RäknaOm([.. _formelceller]);
        MeddelaÄndring();
        Bok?.BladÄndrades(this, påverkade);   // så att andra blad som läser härifrån räknas om
    }

    /// <summary>Räknar om de ändrade cellerna och allt som beror på dem; returnerar de omräknade formelcellerna.</summary>
    private IReadOnlyCollection<CellAdress> RäknaOm(IReadOnlyCollection<CellAdress> ändrade)
    {
        var smutsiga = new HashSet<CellAdress>();
        var kö = new Queue<CellAdress>();
        void Lägg(CellAdress a)
        {
            if (!_celler.TryGetValue(a, out Cell? c) || c.Formel is null) return;
            if (smutsiga.Add(a)) kö.Enqueue(a);
        }
        foreach (CellAdress a in ändrade) { Lägg(a); kö.Enqueue(a); }
        foreach (CellAdress a in _flyktiga) Lägg(a);
        var besökta = new HashSet<CellAdress>();   // en cell kan köas av fler ingångar
        while (kö.Count > 0 && smutsiga.Count < _formelceller.Count)
        {
            CellAdress a = kö.Dequeue();
            if (!besökta.Add(a)) continue;
            foreach (CellAdress b in _graf.Läsare(a)) Lägg(b);
        }
        if (smutsiga.Count == 0) return smutsiga;

        // Först räknas allt som går i beroendeordning. Det som blir kvar ligger i en cirkel
        // eller beror på en.
        HashSet<CellAdress> cirkulära = RäknaITurOrdning(smutsiga);
        if (cirkulära.Count == 0) return smutsiga;
        // Cellerna i själva cirklarna får cirkelfel. Det som bara beror på dem räknas sedan ut,
        // och det som ändå inte går får samma fel.
        foreach (CellAdress a in HittaCykler(cirkulära))
        {
            _celler[a].Värde = Värde.FrånFel(Feltyp.Cirkel);
            cirkulära.Remove(a);
        }
        foreach (CellAdress a in RäknaITurOrdning(cirkulära))
            _celler[a].Värde = Värde.FrånFel(Feltyp.Cirkel);
        return smutsiga;
    }

    /// <summary>Räknar ut cellerna i beroendeordning med Kahns algoritm. Returnerar de celler som inte kunde
    /// räknas ut – de som ligger i en cirkel eller beror på en.</summary>
    private HashSet<CellAdress> RäknaITurOrdning(HashSet<CellAdress> celler)
    {
        var utestående = new Dictionary<CellAdress, int>();   // föregångare som ännu inte räknats ut
        var färdig = new Queue<CellAdress>();                 // alla föregångare uträknade
        Område ram = Beroendegraf.Ram(celler);      // rektangeln som omsluter cellerna
        foreach (CellAdress a in celler)
        {
            int f = _graf.FöregångareI(a, celler, ram).Count;
            utestående[a] = f;
            if (f == 0) färdig.Enqueue(a);
        }
        var räknadeUt = 0;
        while (färdig.Count > 0)
        {
            CellAdress a = färdig.Dequeue();
            Cell c = _celler[a];
            c.Värde = _utvärderare.Formel(c.Formel!);
            AntalUträkningar++;
            räknadeUt++;
            foreach (CellAdress b in _graf.Läsare(a))
                if (utestående.TryGetValue(b, out int kvar) && --utestående[b] == 0 && b != a) färdig.Enqueue(b);
        }
        return räknadeUt == celler.Count
            ? []                                              // alla räknade ut – ingen cirkel alls
            : utestående.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToHashSet();
    }

    /// <summary>Tarjans algoritm – alla celler som ingår i en cykel: en starkt sammanhängande komponent med mer
    /// än en cell, eller en cell som läser sig själv.
    /// </summary>
    private List<CellAdress> HittaCykler(HashSet<CellAdress> celler)
    {
        var index = new Dictionary<CellAdress, int>();
        var lägst = new Dictionary<CellAdress, int>();
        var påStacken = new HashSet<CellAdress>();
        var stack = new Stack<CellAdress>();
        var cykliska = new List<CellAdress>();
        int nästaIndex = 0;

        // Efterföljarna inom mängden.
        List<CellAdress> Efterföljare(CellAdress a) =>
            _graf.Läsare(a).Where(celler.Contains).ToList();

        foreach (CellAdress start in celler)
        {
            if (index.ContainsKey(start)) continue;
            // Besöket görs iterativt med en egen stack, så att djupa beroendekedjor klaras:
            var arbete = new Stack<(CellAdress nod, List<CellAdress> barn, int nästa)>();
            void Besök(CellAdress a)
            {
                index[a] = lägst[a] = nästaIndex++;
                stack.Push(a);
                påStacken.Add(a);
                arbete.Push((a, Efterföljare(a), 0));
            }
            Besök(start);
            while (arbete.Count > 0)
            {
                var (a, barn, nästa) = arbete.Pop();
                if (nästa < barn.Count)
                {
                    arbete.Push((a, barn, nästa + 1));
                    CellAdress b = barn[nästa];
                    if (!index.ContainsKey(b)) Besök(b);
                    else if (påStacken.Contains(b)) lägst[a] = Math.Min(lägst[a], index[b]);
                    continue;
                }
                if (lägst[a] == index[a])     // roten i en komponent
                {
                    var cykel = new List<CellAdress>();
                    CellAdress ö;
                    do { ö = stack.Pop(); påStacken.Remove(ö); cykel.Add(ö); } while (ö != a);
                    // En ensam cell är bara en cykel om den läser sig själv.
                    if (cykel.Count > 1 || _graf.Läsare(a).Contains(a)) cykliska.AddRange(cykel);
                }
                if (arbete.Count > 0) { var förälder = arbete.Peek().nod; lägst[förälder] = Math.Min(lägst[förälder], lägst[a]); }
            }
        }
        return cykliska;
    }

    /// <summary>Värdena i områdets icke-tomma celler, rad för rad.</summary>
    public IEnumerable<Värde> IckeTommaVärden(Område o)
    {
        foreach (var (_, v) in IckeTommaCeller(o)) yield return v;
    }

    // ── Cellformat ──────────────────────────────────────────────
    // Formatet slås upp i cellen, sedan i dess rad, sedan i dess kolumn.

    /// <summary>Cellens format – det egna, annars radens, annars kolumnens, annars standard.</summary>
    public Cellformat Format(CellAdress a)
        => _format.TryGetValue(a, out Cellformat? f) ? f
         : _radformat.TryGetValue(a.Rad, out Cellformat? rf) ? rf
         : _kolumnformat.TryGetValue(a.Kolumn, out Cellformat? kf) ? kf
         : Cellformat.Standard;

    /// <summary>Cellens egna format – om cellen har något.</summary>
    public Cellformat? EgetFormat(CellAdress a) => _format.GetValueOrDefault(a);

    public Cellformat? Kolumnformat(int kolumn) => _kolumnformat.GetValueOrDefault(kolumn);
    public Cellformat? Radformat(int rad) => _radformat.GetValueOrDefault(rad);

    public void SättFormat(CellAdress a, Cellformat? f) => Sätt(_format, a, f);
    public void SättKolumnformat(int kolumn, Cellformat? f) => Sätt(_kolumnformat, kolumn, f);
    public void SättRadformat(int rad, Cellformat? f) => Sätt(_radformat, rad, f);

    private static void Sätt<T>(Dictionary<T, Cellformat> lista, T nyckel, Cellformat? f)
    {
        if (f is null) lista.Remove(nyckel);
        else lista[nyckel] = f;
    }

    public IReadOnlyDictionary<CellAdress, Cellformat> AllaCellformat => _format;
    public IReadOnlyDictionary<int, Cellformat> AllaKolumnformat => _kolumnformat;
    public IReadOnlyDictionary<int, Cellformat> AllaRadformat => _radformat;

    /// <summary>Bladet har format som en sparfil ska bära.</summary>
    public bool HarFormat => _format.Count > 0 || _kolumnformat.Count > 0 || _radformat.Count > 0;

    public FormateratVärde Visningstext(CellAdress a)
        => Talformat.Formatera(HämtaVärde(a), Format(a).Talformat);

    public void MeddelaÄndring()
    {
        _skalor.Clear();        // färgskalorna räknas om efter ändringen
        Ändrat?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? Ändrat;

    // ── Kolumnbredder ──────────────────────────────────────────────
    public double Kolumnbredd(int kolumn)
        => _kolumnbredder.GetValueOrDefault(kolumn, StandardBredd);

    public void SättKolumnbredd(int kolumn, double bredd)
    {
        bredd = Math.Clamp(bredd, 12, 1200);
        if (Math.Abs(bredd - StandardBredd) < 0.5)   // nära standard räknas som standard
            _kolumnbredder.Remove(kolumn);
        else _kolumnbredder[kolumn] = bredd;
    }

    public IReadOnlyDictionary<int, double> Kolumnbredder => _kolumnbredder;

    /// <summary>Radens höjd – <see cref="StandardRadhöjd"/> om inget annat satts.</summary>
    public double Radhöjd(int rad)
        => _radhöjder.GetValueOrDefault(rad, StandardRadhöjd);

    public void SättRadhöjd(int rad, double höjd)
    {
        höjd = Math.Clamp(höjd, 8, 600);
        if (Math.Abs(höjd - StandardRadhöjd) < 0.5)
            _radhöjder.Remove(rad);
        else _radhöjder[rad] = höjd;
    }
    public IReadOnlyDictionary<int, double> Radhöjder => _radhöjder;
    public IReadOnlyCollection<int> DoldaKolumner => _doldaKolumner;

    public bool ÄrKolumnDold(int kolumn) => _doldaKolumner.Count > 0 && _doldaKolumner.Contains(kolumn);

    public void SättKolumnDold(int kolumn, bool dold)
    {
        if (dold) _doldaKolumner.Add(kolumn);
        else _doldaKolumner.Remove(kolumn);
    }

    /// <summary>Bladets använda område – från A1 till den sista raden och kolumnen med innehåll, eller null för ett tomt blad.</summary>
    public Område? AnväntOmråde()
    {
        if (!_använtGiltigt)
        {
            _maxRad = _maxKolumn = -1;
            foreach (CellAdress a in _celler.Keys)
            {
                if (a.Rad > _maxRad) _maxRad = a.Rad;
                if (a.Kolumn > _maxKolumn) _maxKolumn = a.Kolumn;
            }
            _använtGiltigt = true;
        }
        return _celler.Count == 0 ? null : new Område(new CellAdress(0, 0), new CellAdress(_maxRad, _maxKolumn));
    }

    /// <summary>Områdets icke-tomma celler, rad för rad. Små områden slås upp ruta för ruta, större läses via
    /// kolumnindexet.</summary>
    public IEnumerable<(CellAdress, Värde)> IckeTommaCeller(Område o)
    {
        if (o.AntalCeller <= 256)
            for (int r = o.Start.Rad; r <= o.Slut.Rad; r++)
                for (int k = o.Start.Kolumn; k <= o.Slut.Kolumn; k++)
                {
                    var a = new CellAdress(r, k);
                    if (_celler.TryGetValue(a, out Cell? c) && !c.Värde.ÄrTom) yield return (a, c.Värde);
                }
        else if (o.Kolumner == 1) // En enda kolumn kommer redan i radordning ur indexet.
        {
            if (_kolumnrader.TryGetValue(o.Start.Kolumn, out var rader) && rader.Count > 0)
                foreach (int r in rader.GetViewBetween(o.Start.Rad, o.Slut.Rad))
                {
                    var a = new CellAdress(r, o.Start.Kolumn);
                    if (_celler.TryGetValue(a, out Cell? c) && !c.Värde.ÄrTom) yield return (a, c.Värde);
                }
        }
        // Flera kolumner: samla via kolumnindexet och sortera rad för rad.
        else
        {
            var ut = new List<(CellAdress adress, Värde värde)>();
            for (int k = o.Start.Kolumn; k <= o.Slut.Kolumn; k++)
            {
                if (!_kolumnrader.TryGetValue(k, out SortedSet<int>? rader) || rader.Count == 0) continue;
                foreach (int r in rader.GetViewBetween(o.Start.Rad, o.Slut.Rad))
                {
                    var a = new CellAdress(r, k);
                    if (_celler.TryGetValue(a, out Cell? c) && !c.Värde.ÄrTom) ut.Add((a, c.Värde));
                }
            }
            ut.Sort((x, y) => x.adress.Rad != y.adress.Rad ? x.adress.Rad.CompareTo(y.adress.Rad) : x.adress.Kolumn.CompareTo(y.adress.Kolumn));
            foreach (var par in ut) yield return par;
        }
    }
    public IEnumerable<KeyValuePair<CellAdress, Cell>> CellerIRad(int rad)
        => CellerI(new Område(new CellAdress(rad, 0), new CellAdress(rad, CellAdress.MaxKolumner - 1)));

    /// <summary>Cellerna som finns i ett område, rad för rad – uppslag ruta för ruta när området är litet jämfört
    /// med antalet celler, annars ett svep över alla celler.</summary>
    public IEnumerable<KeyValuePair<CellAdress, Cell>> CellerI(Område o)
    {
        if (o.AntalCeller <= _celler.Count)
        {
            foreach (CellAdress a in o.Celler()) if (_celler.TryGetValue(a, out Cell? c)) yield return new(a, c);
            yield break;
        }
        foreach (var kv in _celler.Where(kv => o.Innehåller(kv.Key)).OrderBy(kv => kv.Key.Rad).ThenBy(kv => kv.Key.Kolumn).ToList())
            yield return kv;
    }

    // ── Tolkning ──

    /// <summary>
    /// Tolkar det som skrivs i en vanlig cell, utan <c>=</c>: tal, procent, kronor, SANT/FALSKT, felkoder och
    /// datum på formen ÅÅÅÅ-MM-DD. Allt annat är text.
    /// </summary>
    public static Värde TolkaKonstant(string text)
    {
        if (text.Length == 0) return Värde.Tom;
        if (text[0] == '\'') return Värde.FrånText(text[1..]);          // ett ' tvingar fram text
        string trimmad = text.Trim();
        if (FörsökTolkaTal(trimmad, out double tal)) return Värde.FrånTal(tal);
        if (trimmad.EndsWith('%') && FörsökTolkaTal(trimmad[..^1].TrimEnd(), out double kvot)) return Värde.FrånTal(kvot / 100);
        if (trimmad.EndsWith("kr", StringComparison.OrdinalIgnoreCase) && trimmad.Length > 2 && FörsökTolkaTal(trimmad[..^2].TrimEnd(), out double kr)) return Värde.FrånTal(kr);
        if (trimmad.Equals("SANT", StringComparison.OrdinalIgnoreCase)) return Värde.Sant;
        if (trimmad.Equals("FALSKT", StringComparison.OrdinalIgnoreCase)) return Värde.Falskt;
        if (trimmad.StartsWith('#') && Värde.FörsökTolkaFelkod(trimmad, out Feltyp felTyp)) return Värde.FrånFel(felTyp);
        // Datum tolkas oberoende av kultur.
        if (trimmad.Length >= 10 && char.IsAsciiDigit(trimmad[0])
            && DateTime.TryParseExact(trimmad,["yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime datum))
            return Värde.FrånTal(datum.ToOADate(), true);
        return Värde.FrånText(text);
    }

    public static bool FörsökTolkaTal(string text, out double tal)
        => double.TryParse(text.Replace(' ', '\u00A0').Replace('−', '-'),
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
            | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            Värde.Svenska, out tal);

    /// <summary>Indata som ger tillbaka värdet – tal med decimalkomma, datum som datum, text med inledande ' när
    /// den annars skulle tolkas som något annat. <see cref="TolkaKonstant"/> läser tillbaka utan förlust.</summary>
    public static string IndataFörVärde(Värde v) => v.Typ switch
    {
        VärdeTyp.Tal when v.ÄrDatum => Värde.VisaDatum(v.Tal),
        VärdeTyp.Tal           => v.Tal.ToString("R", CultureInfo.InvariantCulture).Replace('.', ','),   // indatan ska bli samma värde
        VärdeTyp.Text when (v.Text ?? "") is var t
            && (t.Length == 0 || (t[0] is not ('\'' or '=') && TolkaKonstant(t).ÄrText)) => t,   // utan citat när det inte behövs...
        VärdeTyp.Text          => "'" + v.Text,                                                 // ...annars med
        _                      => v.Visa(),
    };

    // ── Ögonblicksbilder och omflyttning ──

    /// <summary>Bladets innehåll som det ser ut nu, för att kunna återställas senare.</summary>
    internal Ögonblicksbild Ögonblick() => new()
    {
        Celler = _celler.ToList(),
        Format = _format.ToList(),
        Kolumnformat = _kolumnformat.ToList(),
        Radformat = _radformat.ToList(),
        Bredder = _kolumnbredder.ToList(),
        Dolda = _dolda.ToList(),
        Höjder = _radhöjder.ToList(),
        DoldaKolumner = _doldaKolumner.ToList(),
        Filter = Filter is { } filter
            ? (filter.Område, filter.Kolumnfilter.ToDictionary(kv => kv.Key, kv => kv.Value.ToHashSet()))
            : null,
        Diagram = Diagrammen,
        Formatregler = Formatregler,
        Listregler = Listregler,
        Sammanfogade = Sammanfogade,
        LåstaRader = LåstaRader,
        LåstaKolumner = LåstaKolumner,
    };

    /// <summary>Återställer bladet till en tidigare ögonblicksbild.</summary>
    internal void Återställ(Ögonblicksbild bild)
    {
        Bygg(bild.Celler.Select(kv => (kv.Key, kv.Value, kv.Value.Formel)),
            bild.Format, bild.Kolumnformat, bild.Radformat, bild.Bredder, bild.Dolda);
        _radhöjder.Clear();
        foreach (var (rad, höjd) in bild.Höjder) _radhöjder[rad] = höjd;
        _doldaKolumner.Clear();
        foreach (int k in bild.DoldaKolumner) _doldaKolumner.Add(k);
        if (bild.Filter is { } filter)
        {
            Filter = new Autofilter(filter.Område);
            foreach (var (kolumn, val) in filter.Kolumnfilter) Filter.Kolumnfilter[kolumn] = val.ToHashSet();
        }
        else Filter = null;
        Diagrammen = bild.Diagram;
        Formatregler = bild.Formatregler;
        Listregler = bild.Listregler;
        Sammanfogade = bild.Sammanfogade;
        LåstaRader = bild.LåstaRader;
        LåstaKolumner = bild.LåstaKolumner;
    }

    /// <summary>Infogar eller tar bort rader eller kolumner: cellerna, formaten, måtten och reglerna flyttas med,
    /// och det som hamnar i det borttagna försvinner.</summary>
    internal void Omflytta(Omflyttning f)
    {
        bool IBladet(string? blad) => blad is null || string.Equals(blad, Namn, StringComparison.OrdinalIgnoreCase);
        int? FlyttaIndex(int i, bool gällerRader) => gällerRader != f.Rader ? i : f.Flytta(i);
        Diagram? FlyttaDiagram(Diagram d)
        {
            if (f.Flytta(d.Data) is not { } data) return null;
            CellAdress ankare = f.Flytta(d.Ankare) ?? (f.Rader
                ? d.Ankare with { Rad = Math.Max(0, f.Från - 1) }
                : d.Ankare with { Kolumn = Math.Max(0, f.Från - 1) });
            return d with { Data = data, Ankare = ankare };
        }

        List<(CellAdress, Cell, Uttryck?)> celler = _celler.ToList()
            .Select(kv => (adress: f.Flytta(kv.Key), cell: kv.Value))
            .Where(x => x.adress.HasValue)
            .Select(x => (x.adress!.Value, x.cell, x.cell.Formel is { } formel ? f.Justera(formel, IBladet) : null))
            .ToList();
        Bygg(celler,
            FlyttaNycklar(_format, a => f.Flytta(a)),
            FlyttaNycklar(_kolumnformat, k => FlyttaIndex(k, false)),
            FlyttaNycklar(_radformat, r => FlyttaIndex(r, true)),
            FlyttaNycklar(_kolumnbredder, k => FlyttaIndex(k, false)),
            _dolda.Select(r => FlyttaIndex(r, true)).OfType<int>().ToList());

        List<KeyValuePair<int, double>> höjder = FlyttaNycklar(_radhöjder, r => FlyttaIndex(r, true));
        _radhöjder.Clear();
        foreach (var (rad, höjd) in höjder) _radhöjder[rad] = höjd;

        List<int> doldaKolumner = _doldaKolumner.Select(k => FlyttaIndex(k, false)).OfType<int>().ToList();
        _doldaKolumner.Clear();
        foreach (int k in doldaKolumner) _doldaKolumner.Add(k);

        if (Filter is { } filter)
        {
            if (f.Flytta(filter.Område) is { } område)
            {
                Filter = new Autofilter(område);
                foreach (var (kolumn, val) in filter.Kolumnfilter)
                    if (FlyttaIndex(kolumn, false) is { } ny) Filter.Kolumnfilter[ny] = val;
            }
            else Filter = null;
        }

        Diagrammen = Diagrammen.Select(FlyttaDiagram).OfType<Diagram>().ToList();
        Formatregler = Formatregler
            .Select(r => f.Flytta(r.Område) is { } o ? r with { Område = o } : null)
            .OfType<Formatregel>().ToList();
        Listregler = Listregler
            .Select(r => f.Flytta(r.Område) is { } o ? r with { Område = o, Källa = JusteradKälla(r.Källa, f) } : null)
            .OfType<Listregel>().ToList();
        Sammanfogade = Sammanfogade.Select(o => f.Flytta(o)).OfType<Område>().Where(o => !o.ÄrEnCell).ToList();

        if (f.Rader) LåstaRader = Gräns(LåstaRader, f);
        else LåstaKolumner = Gräns(LåstaKolumner, f);
    }

    /// <summary>Antalet låsta rader eller kolumner efter en omflyttning.</summary>
    private static int Gräns(int låsta, Omflyttning f)
    {
        if (låsta == 0 || f.Från >= låsta) return låsta;
        return f.Infoga ? låsta + f.Antal : Math.Max(f.Från, låsta - f.Antal);
    }

    /// <summary>En listas källa efter omflyttningen – bara källor på det här bladet justeras.</summary>
    private string? JusteradKälla(string? källa, Omflyttning f)
    {
        if (källa is null || !Listregel.FörsökTolkaKälla(källa, out string? blad, out _)) return källa;
        if (blad is not null && !string.Equals(blad, Namn, StringComparison.OrdinalIgnoreCase)) return källa;
        return f.JusteraText(källa) ?? källa;
    }

    /// <summary>Justerar formlerna och listkällorna som hänvisar till ett annat blad där rader eller kolumner
    /// flyttats. Returnerar de ändrade cellerna med sina tidigare formler.</summary>
    internal List<(CellAdress, Uttryck)> JusteraExterna(string blad, Omflyttning f)
    {
        bool ÄrBladet(string? b) => b is not null && string.Equals(b, blad, StringComparison.OrdinalIgnoreCase);
        List<(CellAdress, Uttryck)> tidigare = [];
        foreach (CellAdress a in _externa.Where(kv => kv.Value.Any(r => ÄrBladet(r.blad))).Select(kv => kv.Key).ToList())
        {
            Uttryck formel = _celler[a].Formel!;
            Uttryck justerad = f.Justera(formel, ÄrBladet);
            if (justerad != formel)
            {
                SättFormelträd(a, justerad);
                tidigare.Add((a, formel));
            }
        }
        Listregler = Listregler.Select(r => r.Källa is { } källa
                && Listregel.FörsökTolkaKälla(källa, out string? b, out _) && ÄrBladet(b)
            ? r with { Källa = f.JusteraText(källa) ?? källa }
            : r).ToList();
        return tidigare;
    }

    /// <summary>Sätter tillbaka formler, till exempel de som <see cref="JusteraExterna"/> ändrade.</summary>
    internal void SättTillbakaFormler(IEnumerable<(CellAdress, Uttryck)> formler)
    {
        foreach (var (a, formel) in formler) SättFormelträd(a, formel);
    }

    /// <summary>Bygger upp bladets celler, format, bredder och dolda rader på nytt.</summary>
    private void Bygg(IEnumerable<(CellAdress adress, Cell cell, Uttryck? formel)> celler,
        IEnumerable<KeyValuePair<CellAdress, Cellformat>> format,
        IEnumerable<KeyValuePair<int, Cellformat>> kolumnformat,
        IEnumerable<KeyValuePair<int, Cellformat>> radformat,
        IEnumerable<KeyValuePair<int, double>> bredder,
        IEnumerable<int> dolda)
    {
        var nya = celler.ToList();
        foreach (CellAdress a in _celler.Keys.ToList()) TaBort(a);
        foreach (var (a, gammal, formel) in nya)
        {
            if (formel is not null) SättFormelträd(a, formel);
            else
            {
                Cell c = NyCell(a);
                c.Värde = gammal.Värde;
                c.Konstanttext = gammal.Konstanttext;
                c.OtolkadFormel = gammal.OtolkadFormel;
                c.OtolkadDialekt = gammal.OtolkadDialekt;
            }
        }
        _format.Clear();
        foreach (var (a, cf) in format) _format[a] = cf;
        _kolumnformat.Clear();
        foreach (var (k, kf) in kolumnformat) _kolumnformat[k] = kf;
        _radformat.Clear();
        foreach (var (r, rf) in radformat) _radformat[r] = rf;
        _kolumnbredder.Clear();
        foreach (var (k, bredd) in bredder) _kolumnbredder[k] = bredd;
        _dolda.Clear();
        foreach (int r in dolda) _dolda.Add(r);
    }

    /// <summary>Flyttar nycklarna i en lista; poster vars nyckel försvinner tas bort.</summary>
    internal static List<KeyValuePair<TNyckel, TVärde>> FlyttaNycklar<TNyckel, TVärde>(
        IEnumerable<KeyValuePair<TNyckel, TVärde>> lista, Func<TNyckel, TNyckel?> flytta) where TNyckel : struct
        => lista.Select(kv => (nyckel: flytta(kv.Key), värde: kv.Value))
            .Where(x => x.nyckel.HasValue)
            .Select(x => new KeyValuePair<TNyckel, TVärde>(x.nyckel!.Value, x.värde))
            .ToList();

    /// <summary>Allt som behövs för att återställa ett blad.</summary>
    internal sealed class Ögonblicksbild
    {
        internal required List<KeyValuePair<CellAdress, Cell>> Celler { get; init; }
        internal required List<KeyValuePair<CellAdress, Cellformat>> Format { get; init; }
        internal required List<KeyValuePair<int, Cellformat>> Kolumnformat { get; init; }
        internal required List<KeyValuePair<int, Cellformat>> Radformat { get; init; }
        internal required List<KeyValuePair<int, double>> Bredder { get; init; }
        internal required List<int> Dolda { get; init; }
        internal required List<KeyValuePair<int, double>> Höjder { get; init; }
        internal required List<int> DoldaKolumner { get; init; }
        internal required (Område Område, Dictionary<int, HashSet<string>> Kolumnfilter)? Filter { get; init; }
        internal required IReadOnlyList<Diagram> Diagram { get; init; }
        internal required IReadOnlyList<Formatregel> Formatregler { get; init; }
        internal required IReadOnlyList<Listregel> Listregler { get; init; }
        internal required IReadOnlyList<Område> Sammanfogade { get; init; }
        internal required int LåstaRader { get; init; }
        internal required int LåstaKolumner { get; init; }
    }
}
