/*
 * Värde is an immutable cell value whose Typ decides which of Tal, Text and Fel matter, and
 * factory methods build each kind. Booleans live in Tal as 1 or 0 and are read back through
 * Logiskt. Visa renders a value for the cell with Swedish number formatting, ISO-style dates and
 * Swedish error codes. The two error-code tables and FörsökTolkaFelkod map between Feltyp and text
 * in both languages.
 */
using System.Globalization;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Ett cellvärde: tomt, tal, text, sanningsvärde eller ett fel.
/// </summary>
public readonly struct Värde : IEquatable<Värde>
{
    public VärdeTyp Typ { get; }
    public double Tal { get; }
    public string? Text { get; }
    public Feltyp Fel { get; }

    // Talet är ett datumserienummer och visas som datum.
    public bool ÄrDatum { get; }

    /// <summary>
    /// Unused members default to 0, null and Division0, so equality between two values of the same
    /// kind never trips on leftovers.
    /// </summary>
    private Värde(VärdeTyp typ, double tal = 0, string? text = null, Feltyp fel = Feltyp.Division0, bool datum = false)
    {
        (Typ, Tal, Text, Fel, ÄrDatum) = (typ, tal, text, fel, datum);
    }

    public static Värde FrånTal(double tal, bool datum = false)
    {
        // NaN and infinities are never stored as numbers; for example, a result of +∞ becomes an
        // Ogiltigt error, shown as #OGILTIGT!.
        return double.IsFinite(tal) ? new Värde(VärdeTyp.Tal, tal, null, Feltyp.Division0, datum) : FrånFel(Feltyp.Ogiltigt);
    }

    public static Värde FrånText(string text) => new(VärdeTyp.Text, 0, text, Feltyp.Division0, false);

    public static Värde FrånBool(bool b) => b ? Sant : Falskt;

    public static Värde FrånFel(Feltyp fel) => new(VärdeTyp.Fel, 0, null, fel, false);

    public bool ÄrTom => Typ == VärdeTyp.Tom;
    public bool ÄrTal => Typ == VärdeTyp.Tal;
    public bool ÄrText => Typ == VärdeTyp.Text;
    public bool ÄrLogiskt => Typ == VärdeTyp.Logiskt;
    public bool ÄrFel => Typ == VärdeTyp.Fel;

    /// <summary>
    /// Any nonzero Tal counts as true, and Sant and Falskt store exactly 1 and 0.
    /// </summary>
    public bool Logiskt => Tal != 0;

    /// <summary>
    /// Svenska felkoderna i celler och formler (<c>#DIVISION/0!</c>, <c>#NAMN?</c> osv.).
    /// </summary>
    public static string SvenskFelkod(Feltyp fel) => fel switch
    {
        Feltyp.Division0 => "#DIVISION/0!",
        Feltyp.Namn => "#NAMN?",
        Feltyp.Referens => "#REFERENS!",
        Feltyp.Värdefel => "#VÄRDEFEL!",
        Feltyp.Cirkel => "#CIRKEL!",
        Feltyp.Ogiltigt => "#OGILTIGT!",
        Feltyp.Saknas => "#SAKNAS!",
        _ => "#FEL!",
    };

    /// <summary>
    /// Cirkel has no English code of its own and falls through to #VALUE!, like any unlisted type.
    /// </summary>
    public static string EngelskFelkod(Feltyp fel) => fel switch
    {
        Feltyp.Division0 => "#DIV/0!",
        Feltyp.Namn => "#NAME?",
        Feltyp.Referens => "#REF!",
        Feltyp.Värdefel => "#VALUE!",
        Feltyp.Ogiltigt => "#NUM!",
        Feltyp.Saknas => "#N/A",
        _ => "#VALUE!",
    };

    /// <summary>Tolkar en felkod på svenska eller engelska.</summary>
    public static bool FörsökTolkaFelkod(string text, out Feltyp fel)
    {
        foreach (Feltyp f in Enum.GetValues<Feltyp>())
        {
            // Cirkel is excluded from English matching because its English code is #VALUE!, so
            // that text cannot resolve to Cirkel.
            if (string.Equals(text, SvenskFelkod(f), StringComparison.OrdinalIgnoreCase) ||
                f != Feltyp.Cirkel && string.Equals(text, EngelskFelkod(f), StringComparison.OrdinalIgnoreCase))
            {
                fel = f;
                return true;
            }
        }
        // On failure, Division0 is assigned only to satisfy the out parameter; callers must check
        // the return value.
        fel = Feltyp.Division0;
        return false;
    }

    /// <summary>Värdet som det visas i cellen.</summary>
    public string Visa()
    {
        return Typ switch
        {
            VärdeTyp.Tom => "",
            VärdeTyp.Tal => ÄrDatum ? VisaDatum(Tal) : VisaTal(Tal),
            VärdeTyp.Text => Text ?? "",
            VärdeTyp.Logiskt => Logiskt ? "SANT" : "FALSKT",
            VärdeTyp.Fel => SvenskFelkod(Fel),
            _ => "",
        };
    }

    // Svensk kultur för dag- och månadsnamn, annars den invarianta.
    private static CultureInfo HämtaSvenskKultur()
    {
        try
        {
            // The lookup throws where sv-SE data is unavailable, and then day and month names come
            // from the invariant culture.
            return CultureInfo.GetCultureInfo("sv-SE");
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    // Svenskt skrivsätt för tal: decimalkomma och hårt blanksteg som tusenavskiljare.
    public static readonly NumberFormatInfo Svenska = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = "\u00A0", // no-break space
        PercentDecimalSeparator = ",",
        PercentGroupSeparator = "\u00A0",
        NegativeSign = "-",
    };

    /// <summary>
    /// Resolved once at type initialization; Talformat.FormateraDatum reads its DateTimeFormat for
    /// day and month names.
    /// </summary>
    public static readonly CultureInfo SvenskKultur = HämtaSvenskKultur();

    /// <summary>
    /// Talet i svenskt skrivsätt med tio signifikanta siffror; mycket stora och mycket
    /// små tal visas i exponentform.
    /// </summary>
    public static string VisaTal(double tal)
    {
        if (tal == 0)
        {
            return "0";
        }
        double absa = Math.Abs(tal);
        // Magnitudes of at least 1e11 or below 1e-9 use exponent form; for example, 123456789012
        // shows as "1,23457E+11".
        if (absa >= 1e11 || absa < 1e-9)
        {
            return tal.ToString("0.#####E+00", Svenska);
        }
        // The round trip through G10 keeps ten significant digits, so 0.1+0.2 shows as "0,3" and
        // 2/3 shows as "0,6666666667", with no thousands separator.
        double avrundat = double.Parse(tal.ToString("G10", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return avrundat.ToString("0.##########", Svenska);
    }

    public static string VisaDatum(double serienummer)
    {
        // These are the limits DateTime.FromOADate accepts; outside them it would throw, so the
        // number is shown instead.
        if (serienummer < -657435 || serienummer > 2958465) // ogiltigt datum: visas som tal
        {
            return VisaTal(serienummer);
        }
        DateTime dt = DateTime.FromOADate(serienummer);
        // A whole serial shows the date only, while any fraction adds hours and minutes; for
        // example, x.5 ends in 12:00.
        return dt.TimeOfDay == TimeSpan.Zero
            ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    public override string ToString() => Visa();

    /// <summary>
    /// Equal numbers with different ÄrDatum are unequal, and the hash omits ÄrDatum, which only
    /// adds collisions.
    /// </summary>
    public bool Equals(Värde o) => Typ == o.Typ && Tal.Equals(o.Tal) && Text == o.Text && Fel == o.Fel && ÄrDatum == o.ÄrDatum;
    public override bool Equals(object? obj) => obj is Värde o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Typ, Tal, Text, Fel);
    public static bool operator ==(Värde a, Värde b) => a.Equals(b);
    public static bool operator !=(Värde a, Värde b) => !a.Equals(b);

    /// <summary>
    /// Tom relies on the constructor defaults: Tal 0, no text and Division0.
    /// </summary>
    public static readonly Värde Tom = new(VärdeTyp.Tom);
    public static readonly Värde Sant = new(VärdeTyp.Logiskt, 1);
    public static readonly Värde Falskt = new(VärdeTyp.Logiskt, 0);
}
