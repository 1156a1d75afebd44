/*
 * Holds a document theme whose null fields leave the style defaults in place, and turns CSS
 * font-family strings into plain font names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoLio.Skriv.Modell;

/// <summary>Dokumentets tema: typsnitt, brödtextens storlek och färg. Ofärgade
/// fält följer formatmallarna.</summary>
public sealed record Dokumenttema(
    string? Brödtypsnitt = null, string? Rubriktypsnitt = null, double Storlek = 11,
    uint? Textfärg = null, uint? Accent = null, uint? Sidfärg = null)
{
    /// <summary>
    /// Mallinfo.För compares against this by value to skip theming.
    /// </summary>
    public static readonly Dokumenttema Standard = new();

    /// <summary>Papperets färg (ARGB) – vit som standard.</summary>
    public uint Papper => Sidfärg ?? 0xFFFFFFFF;

    /// <summary>Ett CSS-typsnitt som namnlistade typsnitt (Inter, DejaVu Sans)
    /// utan de generiska familjerna.</summary>
    public static string? Typsnittslista(string? css)
    {
        if (string.IsNullOrWhiteSpace(css)) return null;
        // Splits on commas, trims spaces and quotes, and drops empty entries and generic families:
        // "'Inter', DejaVu Sans, serif" becomes "Inter, DejaVu Sans".
        List<string> namn = css.Split(',')
            .Select(n => n.Trim().Trim('\'', '"'))
            .Where(n => n.Length > 0 && n is not ("sans-serif" or "serif" or "monospace" or "system-ui" or "cursive"))
            .ToList();
        return namn.Count > 0 ? string.Join(", ", namn) : null;
    }

    /// <summary>Första typsnittet i ett CSS-typsnitt.</summary>
    public static string? FörstaTypsnitt(string? css)
    {
        string? lista = Typsnittslista(css);
        if (lista is null) return null;
        // Takes the first name of the cleaned list, or returns null when only generic families
        // were given; Inter is replaced by Segoe UI.
        string namn = lista.Split(',')[0].Trim();
        return namn switch
        {
            "Inter" => "Segoe UI",
            "Garamond" => "Garamond",
            _ => namn,
        };
    }
}
