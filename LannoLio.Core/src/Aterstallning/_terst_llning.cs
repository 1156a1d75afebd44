using System.Text.Json;
using LannoLio.Core.Installningar;
using LannoLio.Core.Moduler;

namespace LannoLio.Core.Aterstallning;

/// <summary>En återställningskopia: vilket dokument den är av och var kopian ligger.</summary>
/// <param name="Fil">Kopian, som modulen öppnar.</param>
/// <param name="Sökväg">Dokumentets egen fil; null om det aldrig sparats.</param>
public sealed record Kopiainfo(string ModulId, string Fil, string Titel, string? Sökväg, DateTime Sparad);

/// <summary>
/// Kopior av osparade dokument, så att de kan återställas om programmet inte avslutas som det ska.
/// Varje körning har en egen mapp under <see cref="Rot"/>; Dispose tar bort den. Mappar som ligger kvar
/// är alltså från körningar som tog slut oväntat.
/// </summary>
public sealed class Återställning : IDisposable
{
    private readonly string _mapp;
    private int _nummer;

    public string Rot { get; } = Path.Combine(Datamapp.Sökväg, "aterstallning");

    public Återställning()
    {
        _mapp = Path.Combine(Rot, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_mapp);
    }

    /// <summary>Skriver en kopia av dokumentet; svarar med kopians sökväg.</summary>
    public async Task<string> SparaAsync(IDokument dok)
    {
        var fil = Path.Combine(_mapp, $"{++_nummer}{dok.KopiaÄndelse}");
        await dok.SparaKopiaAsync(fil);
        var info = new Kopiainfo(dok.Modul.Id, fil, dok.Titel, dok.Sökväg, DateTime.Now);
        await File.WriteAllTextAsync(fil + ".json", JsonSerializer.Serialize(info));
        return fil;
    }

    /// <summary>Tar bort en kopia (dokumentet har sparats, stängts eller återställts).</summary>
    public void TaBort(string sökväg)
    {
        try
        {
            File.Delete(sökväg);
            File.Delete(sökväg + ".json");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte ta bort återställningskopian " + sökväg, ex);
        }
    }

    /// <summary>Kopiorna från tidigare körningar som inte avslutades, per mapp.</summary>
    public IReadOnlyList<(string Rot, IReadOnlyList<Kopiainfo> Kopior)> Kvarlämnade()
    {
        var kvar = new List<(string, IReadOnlyList<Kopiainfo>)>();
        foreach (var mapp in Directory.GetDirectories(Rot))
        {
            if (Path.GetFullPath(mapp) == Path.GetFullPath(_mapp)) continue;
            var kopior = Directory.GetFiles(mapp, "*.json")
                .Select(f => JsonSerializer.Deserialize<Kopiainfo>(File.ReadAllText(f)))
                .OfType<Kopiainfo>()
                .Where(k => File.Exists(k.Fil))
                .ToList();
            if (kopior.Count > 0) kvar.Add((mapp, kopior));
            else RensaMapp(mapp);
        }
        return kvar;
    }

    /// <summary>Tar bort en kvarlämnad mapp med dess kopior.</summary>
    public static void RensaMapp(string mapp)
    {
        try { Directory.Delete(mapp, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte ta bort mappen " + mapp, ex);
        }
    }

    public void Dispose() => RensaMapp(_mapp);
}
