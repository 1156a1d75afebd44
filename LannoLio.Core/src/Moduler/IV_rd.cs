namespace LannoLio.Core.Moduler;

/// <summary>Det som håller dokumenten: huvudfönstret.</summary>
public interface IVärd
{
    /// <summary>Frågar var en fil ska sparas; null om användaren avbröt.</summary>
    Task<string?> VäljSparaFilAsync(string titel, string föreslagetNamn, IReadOnlyList<Filtyp> filtyper);
    Task VisaMeddelandeAsync(string titel, string text);
    /// <summary>Filen har öppnats eller sparats: den hamnar först bland de senaste filerna.</summary>
    void FilAnvänd(string sökväg, IModul modul);
    /// <summary>Löpnummer för nya dokument, som i "Kalkyl 3".</summary>
    int NästaNummer(IModul modul);
}
