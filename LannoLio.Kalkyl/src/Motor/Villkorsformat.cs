/*
 * Conditional formatting: a Formatstil is laid over a cell's own format, and a Formatregel links
 * an area, a condition and its compare texts to such a style. Träffar decides whether a cell value
 * meets the condition. Compare texts are parsed by Tal, so numbers compare as numbers and anything
 * else falls back to a text comparison. Colour-scale rules never match in Träffar. For them,
 * Skalfärg places a number between min and max and blends three fixed colours with Blanda.
 */
namespace LannoLio.Kalkyl.Motor;

using System.Globalization;

/// <summary>
/// En formatstil som kan läggas ovanpå cellens vanliga format.
/// </summary>
public sealed record Formatstil(uint? Textfärg, uint? Fyllning, bool Fet = false)
{
    public static readonly Formatstil Röd = new(0xFF9C0006, 0xFFFFC7CE);
    public static readonly Formatstil Gul = new(0xFF9C5700, 0xFFFFEB9C);
    public static readonly Formatstil Grön = new(0xFF006100, 0xFFC6EFCE);
    public static readonly Formatstil RödText = new(0xFFC00000, null);
    public static readonly Formatstil FetText = new(null, null, true);

    public static readonly (string Namn, Formatstil Stil)[] Färdiga =
    [
        ("Ljusröd fyllning med mörkröd text", Röd),
        ("Gul fyllning med mörkgul text", Gul),
        ("Grön fyllning med mörkgrön text", Grön),
        ("Röd text", RödText),
        ("Fet text", FetText),
    ];

    /// <summary>
    /// A null colour keeps the cell's own colour. Fet can only add bold and never removes it.
    /// </summary>
    public Cellformat Påförd(Cellformat f) => f with
    {
        Textfärg = Textfärg ?? f.Textfärg,
        Fyllning = Fyllning ?? f.Fyllning,
        Fet = Fet || f.Fet,
    };
}

public sealed record Formatregel(Område Område, Villkor Villkor, string Värde1 = "", string Värde2 = "", Formatstil? Stil = null)
{
    public const uint SkalaLåg = 0xFFF8696B;
    public const uint SkalaMitt = 0xFFFFEB84;
    public const uint SkalaHög = 0xFF63BE7B;

    public bool Omvänd { get; init; }

    public static double? Tal(string text)
    {
        // Plain and no-break spaces are removed, so a grouped text like "1 234,5" parses. Swedish
        // is tried first, so "1,5" gives 1.5. "1.5" fails there and is then read by the invariant
        // culture.
        string d = text.Trim().Replace(" ", "").Replace("\u00A0", "");
        if (d.Length == 0) return null;
        if (double.TryParse(d, NumberStyles.Float, CultureInfo.GetCultureInfo("sv-SE"), out double svenskt)) return svenskt;
        if (double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out double vanligt)) return vanligt;
        return null;
    }

    public bool Träffar(Värde v)
    {
        // Empty and error values never match.
        if (v.ÄrTom || v.ÄrFel || Villkor == Villkor.Färgskala) return false;
        // An empty Värde1 matches nothing.
        if (Villkor == Villkor.InnehållerText)
            return Värde1.Length > 0 && Text(v).Contains(Värde1, StringComparison.CurrentCultureIgnoreCase);
        // The numeric branch is used only when the cell holds a number and Värde1 parses.
        // Otherwise the value is compared as text below.
        if (v.ÄrTal && Tal(Värde1) is double tal)
        {
            double värde = v.Tal;
            return Villkor switch
            {
                Villkor.StörreÄn => värde > tal,
                Villkor.MindreÄn => värde < tal,
                Villkor.StörreÄnEllerLikaMed => värde >= tal,
                Villkor.MindreÄnEllerLikaMed => värde <= tal,
                Villkor.LikaMed => Math.Abs(värde - tal) < 1e-9,
                Villkor.InteLikaMed => Math.Abs(värde - tal) >= 1e-9,
                Villkor.Mellan => Tal(Värde2) is double högre && värde >= Math.Min(tal, högre) && värde <= Math.Max(tal, högre),
                _ => false,
            };
        }
        // Only LikaMed and InteLikaMed can be true on text. Ordering conditions give false.
        bool lika = string.Equals(Text(v), Värde1.Trim(), StringComparison.CurrentCultureIgnoreCase);
        return Villkor switch
        {
            Villkor.LikaMed => lika,
            Villkor.InteLikaMed => !lika,
            _ => false,
        };
    }

    private static string Text(Värde v) => v.ÄrTal ? v.Tal.ToString(CultureInfo.CurrentCulture) : v.ÄrText ? v.Text ?? "" : v.ToString();

    ///<summary>Färg för ett tal på skalan mellan min och max: låg, mitt och hög färg blandas
    ///efter talets andel av skalan. Med Omvänd vänds skalan.</summary>
    public uint Skalfärg(double tal, double min, double max)
    {
        // With min 0, max 100 and tal 25, andel is 0.25, giving Blanda(SkalaLåg, SkalaMitt, 0.5).
        // When max is not above min, the middle colour is used.
        double andel = max > min ? Math.Clamp((tal - min) / (max - min), 0, 1) : 0.5;
        if (Omvänd) andel = 1 - andel;
        return andel < 0.5 ? Blanda(SkalaLåg, SkalaMitt, andel * 2) : Blanda(SkalaMitt, SkalaHög, (andel - 0.5) * 2);
    }

    private static uint Blanda(uint a, uint b, double t)
    {
        // Each 8-bit channel at shifts 16, 8 and 0 is interpolated linearly and rounded. The top
        // byte of the result is always set to 0xFF.
        uint Kanal(int skift) => (uint)Math.Round((a >> skift & 0xFF) * (1 - t) + (b >> skift & 0xFF) * t);
        return 0xFF000000 | (Kanal(16) << 16) | (Kanal(8) << 8) | Kanal(0);
    }

    public string Beskrivning => Villkor switch
    {
        Villkor.StörreÄn => "Större än " + Värde1,
        Villkor.MindreÄn => "Mindre än " + Värde1,
        Villkor.StörreÄnEllerLikaMed => "Större än eller lika med " + Värde1,
        Villkor.MindreÄnEllerLikaMed => "Mindre än eller lika med " + Värde1,
        Villkor.Mellan => "Mellan " + Värde1 + " och " + Värde2,
        Villkor.LikaMed => "Lika med " + Värde1,
        Villkor.InteLikaMed => "Inte lika med " + Värde1,
        Villkor.InnehållerText => "Innehåller \"" + Värde1 + "\"",
        _ => Omvänd ? "Färgskala: lägst grönt, högst rött" : "Färgskala: lägst rött, högst grönt",
    };
}
