namespace LannoLio.Skriv.Modell;

/// <summary>Huvud- och sidfotstexter med <c>{sida}</c> och <c>{sidor}</c>.</summary>
public sealed record Sidtext(string Vänster = "", string Mitten = "", string Höger = "")
{
    public static readonly Sidtext Tom = new("", "", "");

    /// <summary>Texten med platshållarna ifyllda.</summary>
    public static string Fyll(string text, int sida, int sidor) =>
        text.Replace("{sida}", sida.ToString()).Replace("{sidor}", sidor.ToString());

    public bool ÄrTom => Vänster.Length == 0 && Mitten.Length == 0 && Höger.Length == 0;
}

/// <summary>Numrering av sidorna.</summary>
public sealed record Sidnumrering(
    bool DöljPåFörstaSidan = false,
    bool RäknaFörstaSidan = true)
{
    public static readonly Sidnumrering Standard = new();

    /// <summary>Sidans nummer, med början från den sida som gäller först.</summary>
    public int Nummer(int sida) => sida + (RäknaFörstaSidan ? 1 : 0);

    /// <summary>Visas numret på den här sidan?</summary>
    public bool VisaPå(int sida) => sida > 0 || !DöljPåFörstaSidan;
}

/// <summary>
/// Sidans storlek och marginaler. Måtten i centimeter.
/// </summary>
public sealed record Sidformat(
    bool Liggande   = false,
    double Överst   = 2.5,
    double Nederst  = 2.5,
    double Vänster  = 2.5,
    double Höger    = 2.5)
{
    /// <summary>A4, stående, med 2,5 centimeters marginaler.</summary>
    public static readonly Sidformat Standard = new();

    /// <summary>Pappersets storlek: 210 gånger 297 millimeter.</summary>
    public const double A4Kort = 21.0;

    /// <summary>Pappersets storlek: 210 gånger 297 millimeter.</summary>
    public const double A4Lång = 29.7;

    /// <summary>Minsta tillåtna marginal.</summary>
    public const double MinstaMarginal = 0.5;

    /// <summary>Minst så mycket textyta måste finnas kvar efter marginalerna.</summary>
    public const double MinstaTextyta = 3.0;

    /// <summary>Pappersstorleken; bredd och höjd följer den och orienteringen.</summary>
    public Pappersstorlek Papper { get; init; } = Pappersstorlek.A4;

    /// <summary>Pappersets kortsida och långsida i centimeter.</summary>
    public static (double Kort, double Lång) Mått(Pappersstorlek papper) => papper switch
    {
        Pappersstorlek.A5 => (14.8, 21.0),
        Pappersstorlek.Letter => (21.59, 27.94),
        _ => (A4Kort, A4Lång),
    };

    /// <summary>Den kända pappersstorlek som ligger närmast de uppmätta måtten (i vilken
    /// orientering som helst); A4 när måtten saknas.</summary>
    public static Pappersstorlek Närmast(double? breddCm, double? höjdCm)
    {
        if (breddCm is not { } b || höjdCm is not { } h) return Pappersstorlek.A4;
        var (kort, lång) = (Math.Min(b, h), Math.Max(b, h));
        return Enum.GetValues<Pappersstorlek>().MinBy(p =>
            Math.Abs(Mått(p).Kort - kort) + Math.Abs(Mått(p).Lång - lång));
    }

    public double Bredd    => Liggande ? Mått(Papper).Lång : Mått(Papper).Kort;
    public double Höjd     => Liggande ? Mått(Papper).Kort : Mått(Papper).Lång;
    public double Textbredd => Bredd - Vänster - Höger;

    public bool ÄrGiltigt =>
        Överst  >= MinstaMarginal && Nederst >= MinstaMarginal &&
        Vänster >= MinstaMarginal && Höger   >= MinstaMarginal &&
        Textbredd            >= MinstaTextyta &&
        Höjd - Överst - Nederst >= MinstaTextyta;
}
