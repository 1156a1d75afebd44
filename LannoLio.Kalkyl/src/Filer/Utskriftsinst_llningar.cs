using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Användarens val inför utskrift eller PDF-export.
/// </summary>
public sealed record Utskriftsinställningar
{
    /// <summary>Liggande i stället för stående.</summary>
    public bool Liggande { get; init; }
    /// <summary>Anpassa sidbredden efter en sida i bredd.</summary>
    public bool AnpassaTillBredd { get; init; } = true;
    /// <summary>Skriv ut rutnätslinjer.</summary>
    public bool Rutnät { get; init; } = true;
    /// <summary>Upprepa rubrikraderna överst på varje sida.</summary>
    public bool UpprepaRubrikrader { get; init; } = true;
    /// <summary>Utskriftsområde (null = hela bladet).</summary>
    public Område? Område { get; init; }
    /// <summary>Skriv ut samtliga blad i stället för bara det aktiva.</summary>
    public bool AllaBlad { get; init; }
    /// <summary>Ta med arbetsbokens diagram.</summary>
    public bool TaMedDiagram { get; init; } = true;
    /// <summary>Sidhuvudets titel (tom = ingen).</summary>
    public string Titel { get; init; } = "";
}
