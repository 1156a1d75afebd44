/*
 * Builds ready-made template documents, each returned as a fresh Textdokument. Every template is a
 * sequence of Stycke values made by small helper methods that layer style, alignment, list type
 * and table cell onto a base paragraph through record `with` copies. The Dokument helper turns the
 * sequence into the immutable list the document holds. Dates are read when a template is built, so
 * each call gets the current day.
 */
using System.Collections.Immutable;
using System.Globalization;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Mallar;

/// <summary>
/// Färdiga dokument som öppnas som ny flik.
/// </summary>
public static class Skrivmallar
{
    /// <summary>
    /// A fixed Swedish culture makes the month name in Idag come out in Swedish whatever culture
    /// the machine runs with.
    /// </summary>
    private static readonly CultureInfo Svenska = new("sv-SE");

    /// <summary>
    /// An expression-bodied property, so it is read again on every access and a template built
    /// after midnight shows the new day rather than the day the class was loaded.
    /// </summary>
    private static string Idag => DateTime.Today.ToString("d MMMM yyyy", Svenska);

    // ── Byggstenar ────────────────────────────────────────────────────────

    private static Stycke T(string text, Teckenformat? f = null) =>
        Stycke.AvText(text, f);

    /// <summary>
    /// Passes no character format, only the style, so a heading's look is carried by the style
    /// alone.
    /// </summary>
    private static Stycke Rubrik(Formatmall mall, string text) => Stycke.AvText(text, null, mall);
    private static Stycke H1(string text) => Rubrik(Formatmall.Rubrik1, text);
    private static Stycke H2(string text) => Rubrik(Formatmall.Rubrik2, text);
    private static Stycke H3(string text) => Rubrik(Formatmall.Rubrik3, text);

    /// <summary>
    /// The `with` copy leaves the argument unchanged, so these wrappers can be put around any
    /// paragraph, including headings, as in Mitten(Rubrik(...)) in Inbjudan.
    /// </summary>
    private static Stycke Höger(Stycke s)  => s with { Justering = Styckejustering.Höger };
    private static Stycke Mitten(Stycke s) => s with { Justering = Styckejustering.Centrerad };

    /// <summary>En rad i en punktlista eller numrerad lista.</summary>
    private static Stycke Punkt(string text) => T(text) with { Lista = Listtyp.Punkt };
    private static Stycke Nummer(string text) => T(text) with { Lista = Listtyp.Numrerad };

    /// <summary>
    /// A property, so each use reads Stycke.Tomt at that moment.
    /// </summary>
    private static Stycke Tomt => Stycke.Tomt;

    /// <summary>
    /// Built once when the class loads and shared by every template.
    /// </summary>
    private static readonly Teckenformat Grå = Teckenformat.Standard with { Färg = 0xFF5C6873 };
    /// <summary>
    /// Derived from Grå rather than from Standard, so it keeps the same colour and only adds
    /// italics.
    /// </summary>
    private static readonly Teckenformat GråKursiv = Grå with { Kursiv = true };
    private static readonly Teckenformat Fet = Teckenformat.Standard with { Fet = true };

    /// <summary>Ett stycke med flera delar i olika teckenformat.</summary>
    private static Stycke Delar(params (string Text, Teckenformat? Format)[] delar)
    {
        // Starts from an empty paragraph and appends each part at the current end, s.Längd, so the
        // parts keep their order. For example, ("Tid: ", Fet) followed by ("kl. 18", null) gives
        // "Tid: kl. 18" with only the first part bold.
        var s = Stycke.Tomt;
        foreach (var (text, format) in delar)
            s = s.Infoga(s.Längd, text, format ?? Teckenformat.Standard);
        return s;
    }

    /// <summary>
    /// En tabell med etiketten till vänster och värdet till höger.
    /// </summary>
    private static IEnumerable<Stycke> Uppgifter(double vänsterBredd, params (string Etikett, string Värde)[] rader)
    {
        // The two column widths always add up to 1. For example, 0.28 gives [0.28, 0.72], and 0.5
        // gives two equal columns. Because this is an iterator, the table is created when
        // enumeration starts, and every row of that enumeration points at the same Tabell
        // instance.
        var tabell = Tabell.Med([vänsterBredd, 1 - vänsterBredd]);
        for (var r = 0; r < rader.Length; r++)
        {
            // Each row yields two paragraphs, the bold label in column 0 and the plain value in
            // column 1. n rows therefore give 2n paragraphs, in row order.
            yield return T(rader[r].Etikett, Fet) with { Cell = new Cellplats(tabell, r, 0) };
            yield return T(rader[r].Värde) with { Cell = new Cellplats(tabell, r, 1) };
        }
    }

    /// <summary>
    /// ToArray enumerates the sequence exactly once, so an iterator such as Uppgifter runs once and
    /// all of its cells share one table.
    /// </summary>
    private static Textdokument Dokument(IEnumerable<Stycke> stycken) =>
        new(ImmutableList.Create(stycken.ToArray()));

    // ══ CV ════════════════════════════════════════════════════════════════

    /// <summary>
    /// CV med rubriker och punktlistor.
    /// </summary>
    public static Textdokument CV() => Dokument(
    [
        Rubrik(Formatmall.Titel, "[Förnamn Efternamn]"),
        T("[Yrkestitel, t.ex. Projektledare]", Grå with { Storlek = 13 }),
        T("", Grå),

        H1("Profil"),
        T(""),

        H1("Arbetslivserfarenhet"),
        H3("[Befattning] – [Arbetsgivare]"),
        T("", GråKursiv),
        Punkt("[Ett ansvar eller resultat – börja med ett verb, t.ex. ”Ledde …”, ”Införde …”]"),
        Punkt("[Ännu ett resultat, gärna med siffror: ”Minskade ledtiderna med 20 %”]"),
        H3("[Befattning] – [Arbetsgivare]"),
        T("", GråKursiv),
        Punkt("[Ett ansvar eller resultat]"),

        H1("Utbildning"),
        H3("[Utbildning eller examen] – [Skola]"),
        T("", GråKursiv),

        H1("Kompetenser"),
        Punkt("[Kompetens, t.ex. ”Projektledning”]"),
        Punkt("[Verktyg eller system, t.ex. ”Excel och Word på avancerad nivå”]"),
        Punkt("[Körkort, certifikat eller annat]"),

        H1("Språk"),
        Punkt("Svenska – modersmål"),
        Punkt("Engelska – [flytande / mycket goda kunskaper]"),

        H1("Referenser"),
        T("", null),
    ]);

    // ══ Personligt brev ═══════════════════════════════════════════════════

    /// <summary>
    /// Personligt brev med brevhuvudet överst till höger.
    /// </summary>
    public static Textdokument PersonligtBrev() => Dokument(
    [
        // Brevhuvud
        Höger(T("", Fet)),
        Höger(T("", null)),
        Höger(T("", null)),
        Höger(T("", null)),
        Tomt,

        // Ort och datum mot högermarginalen
        Höger(T("[Ort] den " + Idag)),
        H2("Ansökan till tjänsten som [befattning]"),
        T(""),
        T(""),
        T(""),
        T(""),
        T(""),

        Tomt,
        T(""),
    ]);

    /// <summary>Brev med brevhuvud och inre adress, överst till vänster.</summary>
    public static Textdokument Brev() => Dokument(
    [
        // Brevhuvud
        T("", Fet),
        T(""),
        T(""),
        Tomt,

        // Inre adress
        T("", Fet),
        T(""),
        T(""),
        Tomt,

        // Ort och datum mot högermarginalen
        Höger(T("[Ort] den " + Idag)),
        H2("[Ämne – vad brevet gäller]"),

        T(""),
        T(""),
        T(""),
        T(""),
        Tomt,

        T(""),
    ]);

    // ══ Protokoll ═════════════════════════════════════════════════════════

    /// <summary>
    /// Sammanträdesprotokoll med mötesuppgifter i en tabell, numrerade
    /// paragrafer, justering och en sidfot med datum och sidnummer.
    /// </summary>
    public static Textdokument Mötesprotokoll()
    {
        // A List is used here instead of a collection expression because the table rows and the
        // numbered sections are appended step by step.
        var stycken = new List<Stycke>
        {
            Rubrik(Formatmall.Titel, "Protokoll"),
            T("[Föreningens, gruppens eller projektets namn]", Grå with { Storlek = 13 }),
        };
        // Six rows with a 0.28 label column add twelve paragraphs. The date is formatted with the
        // pattern year-month-day.
        stycken.AddRange(Uppgifter(0.28,
            ("Datum",           DateTime.Today.ToString("yyyy-MM-dd")),
            ("Tid",             "[18.00–19.30]"),
            ("Plats",           "[Plats eller länk]"),
            ("Närvarande",      "[Namn, namn, namn]"),
            ("Ordförande",      "[Namn]"),
            ("Protokollförare", "[Namn]")));

        stycken.Add(Tomt);

        // Each tuple holds the section number, its heading and its body text. Eight sections give
        // sixteen paragraphs.
        foreach (var (nr, rubrik, text) in new[]
            {
                (1, "Mötets öppnande",        "[Ordföranden hälsade alla välkomna och öppnade mötet.]"),
                (2, "Val av justerare",       "[Namn] valdes att justera protokollet."),
                (3, "Godkännande av dagordningen", "Dagordningen godkändes."),
                (4, "Föregående protokoll",   "[Protokollet från förra mötet gicks igenom och lades till handlingarna.]"),
                (5, "[Ärende]",               "[Vad som diskuterades.] Beslut: [vad som beslutades, och vem som gör vad till när]."),
                (6, "Övriga frågor",          "[Inga övriga frågor.]"),
                (7, "Nästa möte",             "[Datum, tid och plats för nästa möte.]"),
                (8, "Mötets avslutande",      "[Ordföranden tackade och avslutade mötet.]"),
            })
        {
            // The heading puts two spaces after the number, for example "§ 1  Mötets öppnande".
            stycken.Add(H3($"§ {nr}  {rubrik}"));
            stycken.Add(T(text));
        }

        stycken.Add(Tomt);

        // Justeringen i en tabell med två lika breda kolumner.
        stycken.AddRange(Uppgifter(0.5,
            ("Vid protokollet", "Justeras"),
            ("\n\n______________________________\n[Namn]", "\n\n______________________________\n[Namn]")));

        // A blank paragraph after the signature table, so the document does not end inside a table
        // cell.
        stycken.Add(Tomt);

        // Only the left footer text is interpolated. The right text is a plain string, so {sida}
        // and {sidor} stay literal for Sidtext.Fyll to replace with the page number and page
        // count.
        return Dokument(stycken) with
        {
            Sidfot = new Sidtext(
                Vänster: $"Protokoll {DateTime.Today:yyyy-MM-dd}",
                Mitten:  "",
                Höger:   "Sida {sida} av {sidor}"),
        };
    }

    // ══ Inbjudan ══════════════════════════════════════════════════════════

    public static Textdokument Inbjudan() => Dokument(
    [
        Mitten(Rubrik(Formatmall.Titel, "Välkommen på [fest]!")),
        Mitten(T("[Lördag 16 augusti kl. 18.00]", Teckenformat.Standard with { Storlek = 14, Fet = true })),
        Mitten(T("")),
        Tomt,
        T(""),

        H2("Program"),
        Punkt("[18.00 – Välkomstdrink]"),
        Punkt("[19.00 – Middag]"),
        Punkt("[21.00 – Dans och kaffe]"),

        H2("OSA"),
        T(""),
        Tomt,
        Mitten(T("Varmt välkomna!", Fet with { Storlek = 14 })),
    ]);
}
