/*
 * Holds one sheet cell: its value, plus either a parsed formula, unparsed formula text with its
 * dialect, or the constant text that was typed, and rebuilds the cell's input text from whichever
 * is set.
 */
using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Motor;

public sealed class Cell
{
    public Värde Värde { get; internal set; }
    public Uttryck? Formel { get; internal set; }
    internal string? OtolkadFormel { get; set; }
    internal Dialekt OtolkadDialekt { get; set; }
    internal string? Konstanttext { get; set; }

    /// <summary>
    /// Counts unparsed formula text as a formula too, not only a parsed expression.
    /// </summary>
    public bool ÄrFormel => Formel != null || OtolkadFormel != null;

    /// <summary>Cellens inmatningstext: formeln med inledande likhetstecken, annars konstanten.</summary>
    public string Indata => Formel != null ? "=" + Formel.Skriv(Dialekt.Svensk)
        : OtolkadFormel != null ? "=" + OtolkadFormel
        : Konstanttext ?? Kalkylblad.IndataFörVärde(Värde);
}
