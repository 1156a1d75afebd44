namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// En celladress, rad och kolumn numrerade från noll. Likhet och hashning
/// bygger enbart på rad och kolumn.
/// </summary>
public readonly record struct CellAdress(int Rad, int Kolumn)
{
    /// <summary>Gränser: kolumn A till och med ZZ, rad 1 till och med 1 048 576</summary>
    public const int MaxKolumner = 702;
    public const int MaxRader = 1 << 20;

    public bool ÄrGiltig => Rad >= 0 && Rad < MaxRader && Kolumn >= 0 && Kolumn < MaxKolumner;

    public override string ToString() => KolumnNamn(Kolumn) + (Rad + 1);

    /// <summary>"A" till och med "ZZ", bijektivt talsystem utan noll.</summary>
    public static string KolumnNamn(int kolumn)
    {
        var bokstäver = new System.Text.StringBuilder();
        for (int n = kolumn + 1; n > 0; n = (n - 1) / 26)
        {
            int rest = (n - 1) % 26;
            bokstäver.Insert(0, (char)('A' + rest));
        }

        return bokstäver.ToString();
    }

    /// <summary>Kolumnnamnets positionstal, noll om "A". -1 om texten inte är ett namn.</summary>
    public static int KolumnNummer(ReadOnlySpan<char> bokstäver)
    {
        if (bokstäver.IsEmpty || bokstäver.Length > 3)
        {
            return -1;
        }

        int nummer = 0;
        foreach (char c in bokstäver)
        {
            char versal = char.ToUpperInvariant(c);
            if (versal is < 'A' or > 'Z')
            {
                return -1;
            }

            nummer = nummer * 26 + (versal - 'A' + 1);
        }

        return nummer - 1;
    }

    /// <summary>
    /// Tolkar "B7" eller "$b$7". Ger false om texten inte är en giltig adress.
    /// </summary>
    public static bool FörsökTolka(string text, out CellAdress adress)
    {
        adress = default;
        string sammansatt = text.Trim().Replace("$", "");
        int bokstäverSlut = 0;
        while (bokstäverSlut < sammansatt.Length && char.IsAsciiLetter(sammansatt[bokstäverSlut]))
        {
            bokstäverSlut++;
        }

        if (bokstäverSlut == 0 || bokstäverSlut == sammansatt.Length)
        {
            return false;
        }

        int kolumn = KolumnNummer(sammansatt.AsSpan(0, bokstäverSlut));
        if (kolumn < 0
            || !int.TryParse(sammansatt.AsSpan(bokstäverSlut), System.Globalization.NumberStyles.None, null, out int rad))
        {
            return false;
        }

        adress = new CellAdress(rad - 1, kolumn);
        return adress.ÄrGiltig;
    }

    public bool Equals(CellAdress o) => Rad == o.Rad && Kolumn == o.Kolumn;

    public override int GetHashCode() => Rad << 10 | Kolumn;

    /// <summary>Adressen flyttad, begränsad till bladets gränser.</summary>
    public CellAdress Flytta(int rader, int kolumner)
        => new CellAdress(
            Math.Clamp(Rad + rader, 0, MaxRader - 1),
            Math.Clamp(Kolumn + kolumner, 0, MaxKolumner - 1));
}

/// <summary>Ett rektangulärt område, alltid normaliserat så Start&lt;=Slut i båda axlarna.</summary>
public readonly record struct Område
{
    public Område(CellAdress enda) : this(enda, enda)
    {
    }

    public Område(CellAdress a, CellAdress b)
    {
        Start = new CellAdress(Math.Min(a.Rad, b.Rad), Math.Min(a.Kolumn, b.Kolumn));
        Slut = new CellAdress(Math.Max(a.Rad, b.Rad), Math.Max(a.Kolumn, b.Kolumn));
    }

    public CellAdress Start { get; }

    public CellAdress Slut { get; }

    public int Rader => Slut.Rad - Start.Rad + 1;

    public int Kolumner => Slut.Kolumn - Start.Kolumn + 1;

    public long AntalCeller => (long)Rader * Kolumner;

    public bool ÄrEnCell => Start == Slut;

    public bool Innehåller(CellAdress a)
        => a.Rad >= Start.Rad && a.Rad <= Slut.Rad && a.Kolumn >= Start.Kolumn && a.Kolumn <= Slut.Kolumn;

    public bool Överlappar(Område o)
        => Start.Rad <= o.Slut.Rad && o.Start.Rad <= Slut.Rad
           && Start.Kolumn <= o.Slut.Kolumn && o.Start.Kolumn <= Slut.Kolumn;

    public override string ToString() => ÄrEnCell ? Start.ToString() : $"{Start}:{Slut}";

    /// <summary>Varje adress i området, radvis.</summary>
    public IEnumerable<CellAdress> Celler()
    {
        for (int rad = Start.Rad; rad <= Slut.Rad; rad++)
        {
            for (int kolumn = Start.Kolumn; kolumn <= Slut.Kolumn; kolumn++)
            {
                yield return new CellAdress(rad, kolumn);
            }
        }
    }
}

/// <summary>En kant på en sida av en cell: typ och 0xAARRGGBB.</summary>
public sealed record Kantlinje(Linjetyp Typ = Linjetyp.Tunn, uint Färg = 0xFF000000)
{
    public static readonly Kantlinje Tunn = new(Linjetyp.Tunn);

    public static readonly Kantlinje Tjock = new(Linjetyp.Tjock);

    public static readonly Kantlinje Dubbel = new(Linjetyp.Dubbel);

    /// <summary>Renderingsbredd i pixlar.</summary>
    public double Bredd => Typ switch
    {
        Linjetyp.Mellan => 2,
        Linjetyp.Tjock => 3,
        _ => 1,
    };
}

/// <summary>
/// En cells alla attribut: typsnitt, textfärg, bakgrund, justering, talformat och kanter.
/// </summary>
public sealed record Cellformat
{
    /// <summary>Standardstorlek i punkter.</summary>
    public const double Standardstorlek = 11;

    public bool Fet { get; init; }

    public bool Kursiv { get; init; }

    public bool Understruken { get; init; }

    /// <summary>0xAARRGGBB, null om texten renderas med den ärvda textfärgen.</summary>
    public uint? Textfärg { get; init; }

    /// <summary>0xAARRGGBB, null om cellen saknar egen bakgrund.</summary>
    public uint? Fyllning { get; init; }

    public Justering Justering { get; init; }

    /// <summary>"General" är standard.</summary>
    public string Talformat { get; init; } = "General";

    public Kantlinje? Överkant { get; init; }

    public Kantlinje? Underkant { get; init; }

    public Kantlinje? Vänsterkant { get; init; }

    public Kantlinje? Högerkant { get; init; }

    public bool HarKanter
        => Överkant is not null || Underkant is not null || Vänsterkant is not null || Högerkant is not null;

    public double? Storlek { get; init; }

    public string? Typsnitt { get; init; }

    public bool Radbryt { get; init; }

    public static readonly Cellformat Standard = new();

    public bool ÄrStandard => Equals(Standard);
}
