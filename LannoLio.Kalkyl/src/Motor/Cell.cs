/*
 * Holds one sheet cell's last computed value alongside a parsed formula, unparsed formula text
 * with its dialect, or constant text. Indata rebuilds the edit text from whichever is set.
 */
using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// En ruta i bladet. Värde, formel eller text.
/// </summary>
public sealed class Cell
{
    /// <summary>
    /// Senast beräknat värde.
    /// </summary>
    public Värde Värde { get; internal set; }

    /// <summary>
    /// Formeln, om cellen har någon. Null för konstanter och text.
    /// </summary>
    public Uttryck? Formel { get; internal set; }

    internal string? OtolkadFormel { get; set; }
    internal Dialekt OtolkadDialekt { get; set; }
    internal string? Konstanttext { get; set; }

    /// <summary>
    /// Raw formula text counts too, so a cell reports as a formula before parsing.
    /// </summary>
    public bool ÄrFormel => Formel != null || OtolkadFormel != null;

    /// <summary>
    /// Vad som ska stå i rutan om den redigeras. Tolkade formler skrivs i svensk dialekt.
    /// </summary>
    public string Indata
    {
        get
        {
            if (Formel != null) return "=" + Formel.Skriv(Dialekt.Svensk);
            // Raw text is returned as stored, not rewritten into Svensk.
            if (OtolkadFormel != null) return "=" + OtolkadFormel;
            // Stored text wins over re-rendering the value.
            return Konstanttext ?? Kalkylblad.IndataFörVärde(Värde);
        }
    }
}
