/*
 * Builds a table of contents from the headings as a run of paragraphs marked with an Innehållsrad.
 * Hitta finds that run, and Lägg replaces it or inserts a new one. Page numbers come from two
 * passes: the block is built with zero pages, the caller lays out that provisional document, and
 * the block is rebuilt with the resulting pages.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace LannoLio.Skriv.Modell;

/// <summary>Innehållsförteckning: rubrikerna i dokumentet samlas i en
/// förteckning med sidhänvisningar.</summary>
public static class Innehåll
{
    public const string Rubrik = "Innehåll";

    /// <summary>De nuvarande förteckningsstyckenas plats: första – sista
    /// i dokumentordning, eller <c>null</c> om förteckning saknas.</summary>
    public static (int Första, int Sista)? Hitta(Textdokument dok)
    {
        // Only the first unbroken run of marked paragraphs counts; marked paragraphs after a gap
        // are left out.
        int första = dok.Stycken.FindIndex(s => s.Innehåll is not null);
        if (första < 0) return null;
        int sista = första;
        while (sista + 1 < dok.Stycken.Count && dok.Stycken[sista + 1].Innehåll is not null)
            sista++;
        return (första, sista);
    }

    /// <summary>Dokumentet med innehållsförteckningens stycken (rubrik
    /// och rubrikposter) infogade på styckena från och med
    /// <paramref name="stycke"/> – de nuvarande förteckningsstyckena
    /// ersätts på sin plats. <paramref name="sidor"/> ger, för ett
    /// dokument med rätt förteckning, funktionen stycke → sidnr.</summary>
    public static Textdokument Lägg(Textdokument dok, int stycke, Func<Textdokument, Func<int, int>> sidor)
    {
        ImmutableList<Stycke> lista = dok.Stycken;
        int stycke2 = stycke;
        (int Första, int Sista)? gammal = Hitta(dok);
        if (gammal is { } g)
        {
            lista = lista.RemoveRange(g.Första, g.Sista - g.Första + 1);
            stycke2 = g.Första; // förteckningen ersätts på sin plats
        }
        else
        {
            // förteckningen infogas före en tabell, inte mitt i den
            stycke2 = Math.Clamp(stycke2, 0, lista.Count);
            while (stycke2 > 0 && stycke2 < lista.Count && lista[stycke2].Cell is not null) stycke2--;
        }
        // These indexes refer to the list after the old block was removed.
        List<(Stycke Stycke, int Index)> rubriker = lista
            .Select((s, i) => (Stycke: s, Index: i))
            .Where(x => ÄRubrik(x.Stycke))
            .ToList();
        Stycke titel = Stycke.AvText(Rubrik, Teckenformat.Standard with
        {
            Fet = true,
            Storlek = 16,
        }, Formatmall.Normal) with
        {
            Innehåll = new Innehållsrad(0, 0),
        };
        if (rubriker.Count == 0)
            titel = Stycke.AvText(
                "Inga rubriker ännu – skriv rubriker med formatmallarna Rubrik 1–3 och uppdatera sedan förteckningen.") with
            {
                Innehåll = new Innehållsrad(0, 0),
            };
        // Headings at or after the insertion point shift by the block length, which is the title
        // plus one entry per heading. With stycke2 = 2 and three headings, a heading at index 4 is
        // looked up as 8.
        ImmutableList<Stycke> Bygg(Func<int, int> sida) =>
            lista.InsertRange(stycke2,
                new[] { titel }
                    .Concat(rubriker.Select(x => Ombryt(x.Stycke,
                        sida(x.Index >= stycke2 ? x.Index + rubriker.Count + 1 : x.Index))))
                    .ToList());
        // The zero-page block has the same paragraph count as the final one, so paragraph indexes
        // in the provisional layout match the final document.
        Textdokument provisorisk = dok with { Stycken = Bygg(_ => 0) };
        Func<int, int> slutliga = sidor(provisorisk);
        return dok with { Stycken = Bygg(slutliga) };
    }

    internal static bool ÄRubrik(Stycke s)
    {
        Formatmall m = s.Mall;
        if (m is not (Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3)) return false;
        if (s.Cell is not null) return false; // rubriker i tabellceller räknas inte
        return s.Text.Trim().Length > 0;
    }

    internal static Stycke Ombryt(Stycke r, int sida)
    {
        // Drops object replacement characters and turns line breaks into spaces so each entry is
        // one line. The level is the distance from Rubrik1 plus one, so Rubrik1 gives 1.
        string text = r.Text.Replace("\uFFFC", "").Replace("\n", " ").Trim();
        return Stycke.AvText(text) with
        {
            Innehåll = new Innehållsrad((int)r.Mall - (int)Formatmall.Rubrik1 + 1, sida),
        };
    }
}
