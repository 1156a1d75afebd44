using System.Diagnostics;

namespace LannoLio.Core;

/// <summary>
/// Små hjälpmedel för att prata med operativsystemet.
/// </summary>
public static class Systemet
{
    /// <summary>Öppnar sökväg eller adress i förvalt program (eller webbläsaren) för respektive system.</summary>
    public static void Öppna(string sökvägEllerAdress)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { sökvägEllerAdress });
            else if (OperatingSystem.IsLinux())
                Process.Start("xdg-open", new[] { sökvägEllerAdress });
            else
                Process.Start(new ProcessStartInfo(sökvägEllerAdress) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logg.Fel($"Kunde inte öppna {sökvägEllerAdress}", ex);
        }
    }
}
