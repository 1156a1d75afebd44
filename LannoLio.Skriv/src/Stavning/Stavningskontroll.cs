using System.Globalization;
using System.IO;
using LannoLio.Core;
using LannoLio.Skriv.Modell;
using WeCantSpell.Hunspell;

namespace LannoLio.Skriv.Stavning;

/// <summary>Ett felstavat ord: stycke för stycke, mätt i tecken från stycket början.</summary>
public readonly record struct Stavfel(int Start, int Längd)
{
    public int Slut => Start + Längd;
}

/// <summary>
/// Svenskan (Hunspell-ordlistan i sv_SE.dic/.aff) plus en egen ordlista: ord som ska godkännas
/// — namn, förkortningar, facktermer — och ord som ignorerats för den här sessionen. Felstavningarna
/// räknas fram per stycke och minns sig, så efter <see cref="Ändrad"/> behöver bara figuren ritas om.
/// </summary>
public sealed class Stavningskontroll
{
    /// <summary>Ordlistan inläst i bakgrunden, och bara en gång.</summary>
    private static Task<Stavningskontroll?>? _laddning;

    public static Task<Stavningskontroll?> Svenska => _laddning ??= Task.Run(() =>
    {
        try { return SkapaSvensk(Path.Combine(Core.Installningar.Datamapp.Sökväg, "ordlista.txt")); }
        catch (Exception fel) { Logg.Fel("Kunde inte läsa in den svenska ordlistan", fel); return null; }
    });

    internal static Stavningskontroll SkapaSvensk(string egenFil)
    {
        var sammansättning = typeof(Stavningskontroll).Assembly;
        using var dic = sammansättning.GetManifestResourceStream("sv_SE.dic")!;
        using var aff = sammansättning.GetManifestResourceStream("sv_SE.aff")!;
        return new Stavningskontroll(WordList.CreateFromStreams(dic, aff), egenFil);
    }

    /// <summary>Den laddade ordlistan, eller <see langword="null"/> om den ännu inte kunde läsas in.</summary>
    public static Stavningskontroll? OmLaddad =>
        Svenska is { IsCompletedSuccessfully: true } uppgift ? uppgift.Result : null;

    public event EventHandler? Ändrad;

    private readonly HashSet<string> _egna = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ignorerade = new(StringComparer.Ordinal);
    private readonly WordList _ordlista;
    private readonly string? _egenFil;
    private readonly Lock _lås = new();

    /// <summary>Höjs med varje ändring i ordlistan eller ignoreringarna — gammal räkning stämmer då inte längre.</summary>
    private int _version;
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Stycke, Sparat> _cache = new();

    private sealed record Sparat(int Version, Stavfel[] Fel);

    public Stavningskontroll(WordList ordlista, string? egenFil = null)
    {
        _ordlista = ordlista;
        _egenFil = egenFil;
        if (egenFil is not null && File.Exists(egenFil))
            foreach (var rad in File.ReadAllLines(egenFil))
            {
                var ord = rad.Trim();
                if (ord is { Length: > 0 }) _egna.Add(ord);
            }
    }

    /// <summary>Godkänt i ögonblicket — egna ordlistan, ignoreringar och ordlistans former.</summary>
    public bool Rätt(string ord)
    {
        lock (_lås)
        {
            if (_egna.Contains(ord) || _ignorerade.Contains(ord))
                return true;
            // Versal i början: egennamn — "Stockholm" godkänns också om bara "stockholm" står i den egna ordlistan.
            if (ord.Length > 1 && char.IsUpper(ord[0])
                && _egna.Contains(char.ToLower(ord[0]) + ord[1..]))
                return true;
        }
        return _ordlista.Check(ord);
    }

    /// <summary>Styckets felstavningar, räknas om bara när ordlistan har ändrats.</summary>
    public Stavfel[] Fel(Stycke s)
    {
        if (_cache.TryGetValue(s, out var sparat) && sparat.Version == _version)
            return sparat.Fel;
        var fel = Ord(s.Text).Where(o => !Rätt(s.Text.Substring(o.Start, o.Längd))).ToArray();
        _cache.AddOrUpdate(s, new Sparat(_version, fel));
        return fel;
    }

    /// <summary>Felstavningen som index i stycket ligger på — också i början eller slutet av ordet.</summary>
    public Stavfel? FelVid(Stycke s, int index)
    {
        foreach (var fel in Fel(s))
            if (index >= fel.Start && index <= fel.Slut)
                return fel;
        return null;
    }

    /// <summary>De bäst rankade ersättningarna (Hunspells egna ordning).</summary>
    public IReadOnlyList<string> Förslag(string ord, int max = 6)
    {
        var förslag = new List<string>();
        förslag.AddRange(_ordlista.Suggest(ord).Take(max));
        return förslag.AsReadOnly();
    }

    /// <summary>Lägger till i den egna ordlistan och sparar — nästa start har den kvar.</summary>
    public void LäggTill(string ord)
    {
        lock (_lås)
        {
            if (!_egna.Add(ord)) return;
            _version++;
            if (_egenFil is not null)
                try { File.WriteAllLines(_egenFil, _egna.Order(StringComparer.Create(new CultureInfo("sv-SE"), false))); }
                catch (Exception fel) { Logg.Fel("Kunde inte spara den egna ordlistan", fel); }
        }
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Godkänner ett ord den här gången — som ignorering i Word.</summary>
    public void Ignorera(string ord)
    {
        lock (_lås)
        {
            if (!_ignorerade.Add(ord)) return;
            _version++;
        }
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Nästa felstavning räknat från <paramref name="efter"/>, och runt — <see langword="null"/> om dokumentet är rent.</summary>
    public (Position Början, Position Slut)? NästaFel(Textdokument dok, Position efter)
    {
        var stycken = dok.Stycken.Count;
        for (var steg = 0; steg <= stycken; steg++)
        {
            var stycke = (efter.Stycke + steg) % stycken;
            foreach (var fel in Fel(dok.Stycken[stycke]))
                if (steg > 0 || fel.Start >= efter.Index || steg == stycken && fel.Start < efter.Index)
                    return (new Position(stycke, fel.Start), new Position(stycke, fel.Slut));
        }
        return null;
    }

    public int Antal(Textdokument dok) => dok.Stycken.Sum(s => Fel(s).Length);

    public IReadOnlyCollection<string> EgnaOrd { get { lock (_lås) return _egna.ToArray(); } }

    /// <summary>Ordens intervall — bokstäver och siffror med internt "-" / "'" — utanför webb- och mejladresser.
    /// Ord med siffror hoppas över, utom som "1990-talet" (siffror, bindestreck och en ändelse utan siffror);
    /// ord helt i versaler med minst två bokstäver hoppas också över.</summary>
    public static IEnumerable<Stavfel> Ord(string text)
    {
        var i = 0;
        while (i < text.Length)
        {
            // http-adresser, mejl och www-adresser hoppas över i ett svep — annars skulle deras delar markeras som "ord".
            if (i == 0 || char.IsWhiteSpace(text[i - 1]))
            {
                var slut = i;
                while (slut < text.Length && !char.IsWhiteSpace(text[slut])) slut++;
                var adress = text.AsSpan(i, slut - i);
                if (adress.Contains('@') || adress.Contains("://", StringComparison.Ordinal)
                    || adress.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                {
                    i = slut;
                    continue;
                }
            }

            if (!char.IsLetterOrDigit(text[i])) { i++; continue; }
            var start = i;
            while (i < text.Length)
            {
                if (char.IsLetterOrDigit(text[i])) { i++; continue; }
                if (text[i] is '-' or '\'' or '’' && i + 1 < text.Length && char.IsLetterOrDigit(text[i + 1]))
                { i++; continue; }
                break;
            }
            var ord = text.AsSpan(start, i - start);
            if (ord.Length >= 2 && ord.ContainsAnyExcept("0123456789-"))
            {
                // Ord med siffror godkänns — bara formen "1990-talet" kontrolleras.
                if (ord.IndexOfAny("0123456789") >= 0)
                {
                    var bindestreck = ord.IndexOf('-');
                    if (bindestreck <= 0 || ord[..bindestreck].IndexOfAnyExcept("0123456789") >= 0
                        || ord[(bindestreck + 1)..].IndexOfAny("0123456789") >= 0)
                        continue;
                }
                // Förkortningar helt i versaler, som "EU" eller "PM", granskas inte.
                var bokstäver = 0;
                var versaler = 0;
                foreach (var tecken in ord)
                    if (char.IsLetter(tecken))
                    {
                        bokstäver++;
                        if (char.IsUpper(tecken))
                            versaler++;
                    }
                if (bokstäver <= 1 || versaler != bokstäver)
                    yield return new Stavfel(start, i - start);
            }
        }
    }
}
