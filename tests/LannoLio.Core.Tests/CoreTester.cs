/*
 * Exercises Core services against a temporary data folder: persistence of settings and recent
 * files, module lookup by file extension and id, recovery copies across simulated program runs,
 * and parsing of the update version file. Testmodul and Testdokument are minimal fakes whose
 * create and open methods throw, because these tests only use their identity, file types and the
 * copy they save. ModulRegister is static, so modules registered here stay registered for the rest
 * of the process.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using LannoLio.Core.Aterstallning;
using LannoLio.Core.Installningar;
using LannoLio.Core.Moduler;
using LannoLio.Core.Uppdatering;
using Xunit;

namespace LannoLio.Core.Tests;

/// <summary>
/// The initializer runs when the assembly loads, before any test, so Inställningar and
/// Återställning both see the temporary folder.
/// </summary>
static class Testmapp
{
    // Datamappen pekas om innan något i Core läser den, så att användarens egen mapp inte rörs.
    [ModuleInitializer]
    internal static void Sätt() => Environment.SetEnvironmentVariable("LANNOLIO_DATAMAPP",
        Directory.CreateTempSubdirectory("lannolio-core-").FullName);
}

sealed class Testmodul(string id, params string[] ändelser) : IModul
{
    public string Id => id;
    public string Namn => id;
    public string Beskrivning => "";
    public string NyttDokumentText => "";
    public Geometry Ikon => new StreamGeometry();
    public Color Färg => Colors.Gray;
    public bool ÄrTillgänglig => true;
    /// <summary>
    /// Every call returns a new list holding one file type that is named after the id and has the
    /// given extensions.
    /// </summary>
    public IReadOnlyList<Filtyp> Filtyper => [new Filtyp(id, ändelser)];
    public IDokument SkapaNytt(IVärd värd) => throw new NotSupportedException();
    public Task<IDokument> ÖppnaAsync(string sökväg, IVärd värd) => throw new NotSupportedException();
}

sealed class Testdokument(IModul modul, string titel, string? sökväg) : IDokument
{
    public IModul Modul => modul;
    public string Titel => titel;
    public string? Sökväg => sökväg;
    public bool ÄrÄndrat => true;
    public Control Vy => null!;
    public event EventHandler TillståndÄndrat { add { } remove { } }
    public Task<bool> SparaAsync(bool alltidNyFil = false) => Task.FromResult(true);
    public void SparatIMolnet(string titel) { }
    public bool Utför(Kommando kommando) => false;
    public void Aktiverad() { }
    public string? KopiaÄndelse => ".txt";
    /// <summary>
    /// The recovery copy always contains the text innehåll, which the recovery test reads back.
    /// </summary>
    public Task SparaKopiaAsync(string fil) => File.WriteAllTextAsync(fil, "innehåll");
}

public class CoreTester
{
    [Fact]
    public void Inställningar_och_senaste_filer_finns_kvar_efter_omläsning()
    {
        var inst = Inställningar.Läs();
        inst.Tema = "Mörkt";
        inst.HoppaÖverVersion = "2.0";
        // Spara followed by a fresh Läs round-trips both values through the redirected data
        // folder.
        inst.Spara();
        var igen = Inställningar.Läs();
        Assert.Equal("Mörkt", igen.Tema);
        Assert.Equal("2.0", igen.HoppaÖverVersion);

        var mapp = Directory.CreateTempSubdirectory().FullName;
        var senaste = new SenasteFiler(mapp);
        int ändringar = 0;
        senaste.Ändrad += (_, _) => ändringar++;
        senaste.Lägg("/tmp/a.xlsx", "kalkyl");
        senaste.Lägg("/tmp/b.docx", "skriv");
        // Adding a known path again counts as a change and moves that path to the front, so the
        // list stays at two entries.
        senaste.Lägg("/tmp/a.xlsx", "kalkyl");   // flyttas först, inte dubbelt
        senaste.Ta("/tmp/saknas.odt");           // okänd fil: ingen ändring
        // Three events: two first additions and one reordering, while removing an unknown path
        // raises none.
        Assert.Equal(3, ändringar);

        // A new instance on the same folder proves the list was written to disk, newest first.
        var lästa = new SenasteFiler(mapp).Alla;
        Assert.Equal(["/tmp/a.xlsx", "/tmp/b.docx"], lästa.Select(f => f.Sökväg));
        // Name and folder are derived from the path: /tmp/a.xlsx gives a.xlsx and /tmp.
        Assert.Equal(("a.xlsx", "/tmp", "kalkyl"), (lästa[0].Namn, lästa[0].Mapp, lästa[0].ModulId));

        senaste.Töm();
        Assert.Empty(new SenasteFiler(mapp).Alla);
    }

    [Fact]
    public void ModulRegister_hittar_modul_efter_filtyp_och_id()
    {
        var kalkyl = new Testmodul("test-kalkyl", ".xlsx", ".csv");
        var skriv = new Testmodul("test-skriv", ".docx");
        ModulRegister.Registrera(kalkyl);
        ModulRegister.Registrera(skriv);

        // Extension matching ignores case, so .XLSX finds the module registered with .xlsx, and
        // the directory part plays no role.
        Assert.Same(kalkyl, ModulRegister.FörFil("/hem/Budget.XLSX"));
        Assert.Same(skriv, ModulRegister.FörFil("brev.docx"));
        Assert.Null(ModulRegister.FörFil("bild.png"));
        Assert.Same(skriv, ModulRegister.HittaId("test-skriv"));
        Assert.Null(ModulRegister.HittaId("saknas"));
        Assert.True(ModulRegister.Alla.ToList().IndexOf(kalkyl) < ModulRegister.Alla.ToList().IndexOf(skriv));
        Assert.Contains(ModulRegister.AllaFiltyper, t => t.Matchar("x.csv"));
    }

    [Fact]
    public async Task Återställningskopia_erbjuds_i_nästa_körning_och_försvinner_efter_Dispose()
    {
        var modul = new Testmodul("test-åter", ".txt");
        var förra = new Återställning();
        // SparaAsync returns the path of the copy it wrote; a document without a path still gets a
        // copy.
        var kopia = await förra.SparaAsync(new Testdokument(modul, "Brev", "/hem/brev.txt"));
        await förra.SparaAsync(new Testdokument(modul, "Osparat", null));
        // Förra körningen tog slut utan Dispose: kopiorna finns kvar.

        using (var nästa = new Återställning())
        {
            // Kvarlämnade groups leftover copies by the root folder of the run that wrote them;
            // Single selects the group that holds the first copy.
            var kvar = nästa.Kvarlämnade().Single(m => m.Kopior.Any(k => k.Fil == kopia));
            var brev = kvar.Kopior.Single(k => k.Titel == "Brev");
            Assert.Equal(("test-åter", "/hem/brev.txt"), (brev.ModulId, brev.Sökväg));
            Assert.Null(kvar.Kopior.Single(k => k.Titel == "Osparat").Sökväg);
            Assert.Equal("innehåll", File.ReadAllText(brev.Fil));

            nästa.TaBort(kopia);
            // After TaBort only the copy of the unsaved document remains in that run's group.
            Assert.Single(nästa.Kvarlämnade().Single(m => m.Rot == kvar.Rot).Kopior);
            Återställning.RensaMapp(kvar.Rot);
            Assert.Empty(nästa.Kvarlämnade());

            // This run's own copy is not offered as a leftover, and the check on the third
            // instance shows that Dispose removes it.
            var egen = await nästa.SparaAsync(new Testdokument(modul, "Ny", null));
            Assert.True(File.Exists(egen));
        }
        // Den här körningen avslutades som den ska: inget finns kvar att erbjuda.
        using var tredje = new Återställning();
        Assert.Empty(tredje.Kvarlämnade());
    }

    [Fact]
    public void Versionsfilen_läses_och_jämförs()
    {
        const string fil = """{"version": "v2.1.0-beta", "url": "https://exempel.se/LannoLio-Setup.exe", "notes": "Nytt"}""";
        // The leading v and the -beta suffix do not count in the comparison: v2.1.0-beta is newer
        // than 2.0.9 but equal to 2.1.0, and 10.0 counts as newer because the parts are compared
        // as numbers, not as text.
        var ny = Uppdaterare.LäsVersionsfil(fil, "2.0.9");
        Assert.Equal(("v2.1.0-beta", "https://exempel.se/LannoLio-Setup.exe", "Nytt"), (ny!.Version, ny.Adress, ny.Nyheter));
        Assert.Null(Uppdaterare.LäsVersionsfil(fil, "2.1.0"));                       // samma version
        Assert.Null(Uppdaterare.LäsVersionsfil(fil, "10.0"));                        // äldre
        Assert.Null(Uppdaterare.LäsVersionsfil("""{"version": "3.0", "url": "http://x/setup.exe"}""", "1.0")); // ej https
        Assert.Null(Uppdaterare.LäsVersionsfil("""{"url": "https://x/setup.exe"}""", "1.0"));                 // utan version
        // Input that is not JSON throws instead of returning null.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Uppdaterare.LäsVersionsfil("<html>", "1.0"));
    }
}
