using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LannoLio.Core.Uppdatering;

/// <summary>En uppdaterad version online.</summary>
public sealed record NyVersion(string Version, string Adress, string Nyheter);

/// <summary>
/// Söker efter nya versioner, laddar ner installationsprogrammet och startar det.
/// Versionsfilen ligger som en statisk fil på webbplatsen.
/// </summary>
public static class Uppdaterare
{
    /// <summary>
    /// Adressen till versionsfilen, om inställningarna inte anger en annan.
    /// </summary>
    public const string Versionsfil = "https://ralrodex.se/program/lannolio/version.json";

    private const string Filprefix = "LannoLio-Setup";

    /// <summary>
    /// Jämför två versionsnummer elementvis.
    /// </summary>
    public static bool ÄrNyare(string kandidat, string nuvarande) =>
        Tolka(kandidat) > Tolka(nuvarande);

    /// <summary>
    /// Tolkar ett versionsnummer; ett inledande v och allt efter -, + eller mellanslag tas bort.
    /// Ett ogiltigt nummer blir 0.0.
    /// </summary>
    private static Version Tolka(string v)
    {
        v = v.Trim().TrimStart('v', 'V');
        var snedstreck = v.IndexOfAny(['-', '+', ' ']); // bygg- och tilläggsdelar jämförs inte
        if (snedstreck >= 0) v = v[..snedstreck];
        return Version.TryParse(v, out var versionen) ? versionen : new Version(0, 0);
    }

    /// <summary>Tolkar versionsfilen; null betyder att ingen nyare version finns eller att filen inte stämmer.</summary>
    public static NyVersion? LäsVersionsfil(string json, string nuvarande)
    {
        using var doc = JsonDocument.Parse(json);
        var rot = doc.RootElement;
        string Text(string fält) => rot.TryGetProperty(fält, out var p) ? p.GetString() ?? "" : "";
        var version = Text("version");
        var adress = Text("url");
        var nyheter = Text("notes");
        if (version.Length == 0 || !adress.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        return ÄrNyare(version, nuvarande) ? new NyVersion(version, adress, nyheter) : null;
    }

    private static HttpClient Klient(TimeSpan tidsgräns, string nuvarande) => new()
    {
        Timeout = tidsgräns,
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("LannoLio", nuvarande) } }
    };

    /// <summary>Läser versionsfilen; svarar den inte inom 20 sekunder kastas OperationCanceledException.</summary>
    public static async Task<NyVersion?> SökAsync(string nuvarande, CancellationToken ct = default)
    {
        using var http = Klient(TimeSpan.FromSeconds(20), nuvarande);
        // Tidsstämpeln hindrar att en cache i mellanledet ger ett gammalt svar.
        using var svar = await http.GetAsync($"{Installningar.Inställningar.Nuvarande.Versionsfil}?t={DateTime.UtcNow.Ticks}", ct);
        if (svar.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("Versionsfilen finns inte på ralrodex.se än.");
        svar.EnsureSuccessStatusCode();
        return LäsVersionsfil(await svar.Content.ReadAsStringAsync(ct), nuvarande);
    }

    /// <summary>Laddar ner installationsfilen och bekräftar att det faktiskt är en Windows-körfil.</summary>
    public static async Task<string> LaddaNerAsync(NyVersion ny, string nuvarande, IProgress<(double Andel, string Text)> förlopp, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Nedladdningsmapp);
        RensaNedladdningar();
        var fil = Path.Combine(Nedladdningsmapp, Filprefix + "-" + ny.Version + ".exe");

        using var http = Klient(TimeSpan.FromMinutes(30), nuvarande);
        using var svar = await http.GetAsync(ny.Adress, HttpCompletionOption.ResponseHeadersRead, ct);
        svar.EnsureSuccessStatusCode();
        var totalt = svar.Content.Headers.ContentLength ?? -1;
        await using var från = await svar.Content.ReadAsStreamAsync(ct);
        await using (var till = File.Create(fil))
        {
            var buffert = new byte[65536];
            long läst = 0;
            var klocka = Stopwatch.StartNew();
            int antal;
            while ((antal = await från.ReadAsync(buffert, ct)) > 0)
            {
                await till.WriteAsync(buffert.AsMemory(0, antal), ct);
                läst += antal;
                if (klocka.ElapsedMilliseconds >= 150)
                {
                    klocka.Restart();
                    var mb = läst / 1_048_576.0;
                    förlopp.Report(totalt > 0
                        ? ((double)läst / totalt, $"Laddar ner … {mb:0} av {totalt / 1_048_576.0:0} MB")
                        : (0, $"Laddar ner … {mb:0} MB"));
                }
            }
        }

        var huvud = new byte[2];
        await using (var l = File.OpenRead(fil)) await l.ReadAsync(huvud, ct);
        if (new FileInfo(fil).Length < 1_000_000 || huvud[0] != 'M' || huvud[1] != 'Z')
        {
            File.Delete(fil);
            throw new InvalidOperationException("Filen som laddades ner är inte ett installationsprogram.");
        }

        förlopp.Report((1, "Klart"));
        return fil;
    }

    /// <summary>Nedladdningarna ligger i en egen mapp som töms före varje ny nedladdning.</summary>
    private static string Nedladdningsmapp => Path.Combine(Installningar.Datamapp.Sökväg, "uppdatering");

    public static void RensaNedladdningar()
    {
        try
        {
            if (!Directory.Exists(Nedladdningsmapp)) return;
            foreach (var gammal in Directory.GetFiles(Nedladdningsmapp))
                try { File.Delete(gammal); } catch { }
        }
        catch { }
    }

    /// <summary>Startar installationsprogrammet tyst.</summary>
    public static void Installera(string fil)
    {
        Logg.Info("Installerar " + Path.GetFileName(fil));
        Process.Start(new ProcessStartInfo(fil) { UseShellExecute = true,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS" });
    }

    /// <summary>Installationsprogrammet kan bara köras på Windows.</summary>
    public static bool KanInstallera => OperatingSystem.IsWindows();
}
