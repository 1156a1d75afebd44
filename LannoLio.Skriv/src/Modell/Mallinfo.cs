/*
 * Gives each paragraph style its formatting: sizes and spacing in points, weight, slant, colour,
 * indent and font. The one-argument För returns fixed defaults per style. The theme overload
 * starts from those defaults and overrides font, colour and size, or returns them unchanged for a
 * null or default-valued theme.
 */
using System;
using System.Collections.Generic;

namespace LannoLio.Skriv.Modell;

/// <summary>Formatmallarnas (Word/ODT-mallarnas) innehåll – storlekar i punkter.</summary>
public sealed record Mallinfo(
    string Namn, double Storlek, bool Fet, bool Kursiv, uint Färg,
    double Före, double Efter, double Indrag = 0, string? Typsnitt = null)
{
    /// <summary>En formatmalls egenskaper utan tema.</summary>
    public static Mallinfo För(Formatmall mall) => mall switch
    {
        Formatmall.Titel => new("Titel", 26, false, false, 0xFF1F2933, 0, 12),
        Formatmall.Rubrik1 => new("Rubrik 1", 18, true, false, 0xFF1D4E73, 18, 6),
        Formatmall.Rubrik2 => new("Rubrik 2", 14, true, false, 0xFF1D4E73, 14, 4),
        Formatmall.Rubrik3 => new("Rubrik 3", 12, true, false, 0xFF2E6F9E, 10, 4),
        Formatmall.Citat => new("Citat", 11, false, true, 0xFF66727F, 6, 6, 24),
        _ => new("Normal", 11, false, false, 0xFF1F2933, 0, 8),
    };

    /// <summary>Mallens egenskaper med dokumentets tema: rubriker och brödtext
    /// får varsitt typsnitt, texten utgångs- och rubrikfärg samt anpassad storlek.</summary>
    public static Mallinfo För(Formatmall mall, Dokumenttema tema)
    {
        Mallinfo m = För(mall);
        // Record equality means any theme whose fields all equal the defaults counts as Standard,
        // so the styles then keep a null font.
        if (tema is null || tema == Dokumenttema.Standard) return m;

        bool rubrik = mall is Formatmall.Titel or Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3;
        m = m with { Typsnitt = rubrik ? tema.Rubriktypsnitt ?? tema.Brödtypsnitt : tema.Brödtypsnitt };
        if (tema.Textfärg is { } färg)
            m = m with { Färg = mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 ? tema.Accent ?? m.Färg : färg };
        else if (tema.Accent is { } acc && mall is Formatmall.Rubrik1 or Formatmall.Rubrik2)
            m = m with { Färg = acc };
        if (mall is Formatmall.Normal or Formatmall.Citat)
            m = m with { Storlek = tema.Storlek };
        // Rubrik3 follows the body size plus one point, never below 11: a theme size of 9 gives
        // 11, and 14 gives 15.
        if (mall is Formatmall.Rubrik3)
            m = m with { Storlek = Math.Max(tema.Storlek + 1, 11) };
        return m;
    }

    public static IReadOnlyList<Formatmall> Alla { get; } = Enum.GetValues<Formatmall>();
}
