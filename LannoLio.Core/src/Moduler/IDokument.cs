using Avalonia.Controls;

namespace LannoLio.Core.Moduler;

public interface IDokument
{
    IModul Modul { get; }
    /// <summary>Rubrik för fliken.</summary>
    string Titel { get; }
    string? Sökväg { get; }
    bool ÄrÄndrat { get; }

    /// <summary>Dokumentets skärmyta.</summary>
    Control Vy { get; }

    /// <summary>Dokumentets tillstånd har ändrats.</summary>
    event EventHandler TillståndÄndrat;

    /// <summary>Svarar false om användaren avbröt (t.ex. stängde i dialogrutan Spara som).</summary>
    Task<bool> SparaAsync(bool alltidNyFil = false);

    /// <summary>Dokumentet har sparats i molnet: det är inte längre ändrat och heter som i molnet.</summary>
    void SparatIMolnet(string titel);

    /// <summary>Svarar false om kommandot inte känns igen.</summary>
    bool Utför(Kommando kommando);

    void Aktiverad();

    /// <summary>Filändelse för säkerhetskopior; null betyder att modulen inte gör några.</summary>
    string? KopiaÄndelse => null;
    /// <summary>Löpnummer för ändringar.</summary>
    long Ändringsnummer => 0;
    Task SparaKopiaAsync(string sökväg) => Task.CompletedTask;

    void Återställd(string titel, string? sökväg) { }
}
