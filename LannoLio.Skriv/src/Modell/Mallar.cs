/*
 * Holds each paragraph template's look and builds a table of contents from the document's
 * headings. Lägg removes any existing table run found by Hitta and chooses where the new one goes.
 * It then builds the title and one entry per heading, with the title replaced by a hint when there
 * are no headings. Page numbers come from the caller's sidor callback, which is run on a draft
 * with every entry on page 0, so the final list has the same paragraph positions as the draft that
 * was measured.
 */
using System.Collections.Immutable;

namespace LannoLio.Skriv.Modell;

/// <summary>
/// En styckemalls utseende och avstånd.
/// </summary>
public sealed record Mallinfo(string Namn, double Storlek, bool Fet, bool Kursiv, uint Färg, double Före,
                              double Efter, double Indrag = 0)
{
    /// <summary>
    /// Enum.GetValues returns every template, sorted by value.
    /// </summary>
    public static IReadOnlyList<Formatmall> Alla { get; } = Enum.GetValues<Formatmall>();

    /// <summary>
    /// Any template not listed here, Normal included, gets the Normal look.
    /// </summary>
    public static Mallinfo För(Formatmall mall) => mall switch
    {
        Formatmall.Titel   => new("Titel", 26, false, false, 0xFF1F2933, 0, 12),
        Formatmall.Rubrik1 => new("Rubrik 1", 18, true, false, 0xFF1D4E73, 18, 6),
        Formatmall.Rubrik2 => new("Rubrik 2", 14, true, false, 0xFF1D4E73, 14, 4),
        Formatmall.Rubrik3 => new("Rubrik 3", 12, true, false, 0xFF2E6F9E, 10, 4),
        Formatmall.Citat   => new("Citat", 11, false, true, 0xFF66727F, 6, 6, Indrag: 24),
        _                   => new("Normal", 11, false, false, 0xFF1F2933, 0, 8),
    };
}

/// <summary>Automatiskt innehåll: rubrikförteckning.</summary>
public static class Innehåll
{
    public const string Rubrik = "Innehåll";

    /// <summary>Indexen för stycken av innehållstyp (förteckningens rubrik och alla dess rader).</summary>
    public static (int Start, int Slut)? Hitta(Textdokument dok)
    {
        // Only the first unbroken run of table paragraphs counts; a later separate run is left
        // alone.
        var start = dok.Stycken.FindIndex(s => s.Innehåll is not null);
        if (start < 0) return null;
        var slut = start;
        while (slut + 1 < dok.Stycken.Count && dok.Stycken[slut + 1].Innehåll is not null) slut++;
        return (start, slut);
    }

    /// <summary>
    /// Infogar en rubrikförteckning i <paramref name="stycke"/> (eller ersätter den gamla).
    /// Sidnumren räknas fram med <paramref name="sidor"/> mot dokumentet med förteckningen infogad.
    /// </summary>
    public static Textdokument Lägg(Textdokument dok, int stycke, Func<Textdokument, Func<int, int>> sidor)
    {
        var lista = dok.Stycken;
        if (Hitta(dok) is var i && i is not null)
        {
            lista = lista.RemoveRange(i.Value.Start, i.Value.Slut - i.Value.Start + 1);
            // An existing table is replaced where it stood, and the requested position is ignored.
            stycke = i.Value.Start;
        }
        else
        {
            // Steps back past table-cell paragraphs so the table is not inserted inside a table;
            // it stops at 0.
            stycke = Math.Clamp(stycke, 0, lista.Count);
            while (stycke > 0 && stycke < lista.Count && lista[stycke].Cell is not null) stycke--;
        }
        var rubriker = lista.Select((s, i) => (Stycke: s, I: i))
                            .Where(x => Rubrik(x.Stycke))
                            .ToList();
        // Example: three headings give antal 4, so a heading at index 5 that lies after the
        // insertion point moves to index 9 in the finished document.
        var antal = rubriker.Count + 1;   // rubrikerna + förteckningens egen rubrik
        var titel = Stycke.AvText(Innehåll.Rubrik, Teckenformat.Standard with { Fet = true, Storlek = 16 },
                                  Formatmall.Normal) with { Innehåll = new(0, 0) };
        // With no headings the hint text is the only line, and antal stays 1.
        if (rubriker.Count == 0)
            titel = Stycke.AvText("Inga rubriker ännu – skriv rubriker med formatmallarna Rubrik 1–3 och uppdatera sedan förteckningen.",
                                  null, Formatmall.Normal) with { Innehåll = new(0, 0) };
        // The entry's level is derived from the template's enum value, and the image marker and
        // line breaks are removed from the text.
        Stycke post(Stycke r, int sida) => Stycke.AvText(r.Text.Replace(Bild.Text, "").Replace('\n', ' ').Trim(), null, Formatmall.Normal)
                                             with { Innehåll = new((int)r.Mall - 2 + 1, sida) };
        // Först utan sidnummer: positionerna mäts mot dokumentet med infogad förteckning.
        Textdokument kandidat(Func<int, int>? s) => dok with
        {
            Stycken = Lista(s ?? (_ => 0)),
        };
        ImmutableList<Stycke> Lista(Func<int, int> sida)
        {
            var lista2 = lista;
            var stycke2 = stycke;
            return lista2.InsertRange(stycke2, new[] { titel }
                .Concat(rubriker.Select(x => post(x.Item1, sida(x.Item2 >= stycke ? x.Item2 + antal : x.Item2)))));
        }
        var med0 = kandidat(null);
        // sidor receives indices in the document with the table already inserted.
        var nu = sidor(med0);
        return dok with { Stycken = Lista(nu) };
        static bool Rubrik(Stycke s) => s.Mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3
                                        && s.Cell is null && s.Text.Trim().Length > 0;
    }
}
