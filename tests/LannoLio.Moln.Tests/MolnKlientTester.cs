/*
 * Tests MolnKlient against the replacement cloud server, which runs inside the test process.
 * Before each test InitializeAsync starts a server with two accounts, points the settings' cloud
 * address at it and ends any login left over from an earlier test, because every test uses the
 * same shared client. The static constructor redirects the data folder before the client stores a
 * login. The cases cover login and lost sessions, versioned saving with conflicts, version
 * history, copying and moving, and sharing with roles.
 */
using LannoLio.Core.Installningar;
using LannoLio.Core.Moln;
using LannoLio.Molnserver;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace LannoLio.Moln.Tests;

/// <summary>
/// MolnKlient mot ersättningsservern, startad i testprocessen på en ledig port. Klienten är en
/// singel, så alla fall ligger i samma klass (de körs då efter varandra).
/// </summary>
public sealed class MolnKlientTester : IAsyncLifetime
{
    static readonly Konto Anna = new("anna@exempel.se", "hemligt", "Anna");
    static readonly Konto Bo = new("bo@exempel.se", "lösen", "Bo");
    /// <summary>
    /// Text builds content that differs from Tomt only in Innehåll.
    /// </summary>
    static readonly MolnInnehåll Tomt = new("{\"v\":1}", "{\"kind\":\"kalkyl\"}", "", "");

    WebApplication _server = null!;
    /// <summary>
    /// Always the shared current client; this class never creates its own.
    /// </summary>
    MolnKlient Klient => MolnKlient.Nuvarande;

    static MolnKlientTester()
    {
        // Inloggningen sparas i datamappen: testerna får en egen.
        var mapp = Path.Combine(Path.GetTempPath(), "lannolio-moln-test-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("LANNOLIO_DATAMAPP", mapp);
    }

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the server pick a free port, which is then read back from its Urls.
        _server = await Server.StartaAsync(0, [Anna, Bo]);
        PekaPå(_server);
        if (Klient.ÄrInloggad) await Klient.LoggaUtAsync();
    }

    public async ValueTask DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Every restart gets a new port, so this address must be set again after each server start.
    /// </summary>
    static void PekaPå(WebApplication server) => Inställningar.Nuvarande.Molnadress = server.Urls.First() + "/office/";

    static MolnInnehåll Text(string text) => Tomt with { Innehåll = text };

    [Fact]
    public async Task Inloggning_fel_lösenord_utloggning_och_förlorad_session()
    {
        var fel = await Assert.ThrowsAsync<MolnFel>(() => Klient.LoggaInAsync(Anna.Epost, "fel"));
        Assert.Equal("Fel e-postadress eller lösenord.", fel.Message);
        Assert.False(Klient.ÄrInloggad);

        int ändringar = 0;
        EventHandler räkna = (_, _) => ändringar++;
        Klient.InloggningÄndrad += räkna;
        try
        {
            // The address is accepted with surrounding spaces.
            await Klient.LoggaInAsync(" anna@exempel.se ", Anna.Lösenord);
            Assert.True(Klient.ÄrInloggad);
            Assert.Equal("Anna", Klient.Namn);
            // The handler was attached after the failed attempt, so this single event comes from
            // the successful login.
            Assert.Equal(1, ändringar);

            await Klient.LoggaUtAsync();
            Assert.False(Klient.ÄrInloggad);
            Assert.Equal(Anna.Epost, Klient.Epost); // fyller i inloggningsrutan nästa gång
            Assert.Equal(2, ändringar);

            // En ny server känner inte nyckeln: sessionen är borta och klienten loggas ut.
            await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
            await _server.DisposeAsync();
            _server = await Server.StartaAsync(0, [Anna, Bo]);
            PekaPå(_server);
            fel = await Assert.ThrowsAsync<MolnFel>(() => Klient.ListaAsync());
            Assert.Equal(401, fel.Status);
            Assert.False(Klient.ÄrInloggad);
            // Four events: the logout, the new login and the forced logout on the 401 come after
            // the first two.
            Assert.Equal(4, ändringar);
        }
        finally { Klient.InloggningÄndrad -= räkna; }

        // Ingen server på adressen: Status 0.
        await _server.DisposeAsync();
        // With the server disposed nothing answers at the address, and the error carries status 0
        // instead of an HTTP status.
        fel = await Assert.ThrowsAsync<MolnFel>(() => Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord));
        Assert.Equal(0, fel.Status);
        // A server with no accounts is started so that _server holds a running server when
        // DisposeAsync runs.
        _server = await Server.StartaAsync(0, []);
    }

    [Fact]
    public async Task Skapa_lista_hämta_spara_krock_och_skriv_över()
    {
        await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
        // SkapaAsync returns the new id and its version; every save passes the version it builds
        // on.
        var (id, version) = await Klient.SkapaAsync("kalkyl", "Budget", Text("ett"));

        var post = Assert.Single(await Klient.ListaAsync());
        Assert.Equal((id, "Budget", "kalkyl", "owner", false, true), (post.Id, post.Titel, post.Sort, post.Roll, post.ÄrDelat, post.FårÄndras));

        var ny = await Klient.SparaAsync(id, version, "Budget 2", Text("två"));
        // A save returns a version number above the one it replaced.
        Assert.True(ny > version);
        Assert.Equal(ny, await Klient.HämtaVersionAsync(id));
        var dok = await Klient.HämtaDokumentAsync(id);
        Assert.Equal((id, ny, "owner", "Budget 2", "två", Tomt.Inställningar), (dok.Id, dok.Version, dok.Roll, dok.Titel, dok.Innehåll, dok.Inställningar));

        // Sparat från en gammal version: krock, utom när man skriver över.
        await Assert.ThrowsAsync<MolnKrock>(() => Klient.SparaAsync(id, version, "Budget", Text("tre")));
        Assert.Equal("två", (await Klient.HämtaDokumentAsync(id)).Innehåll);
        var över = await Klient.SparaAsync(id, version, "Budget", Text("tre"), skrivÖver: true);
        Assert.True(över > ny);
        Assert.Equal("tre", (await Klient.HämtaDokumentAsync(id)).Innehåll);
    }

    [Fact]
    public async Task Versioner_och_återställning_sparar_det_nuvarande_först()
    {
        await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
        var (id, v1) = await Klient.SkapaAsync("presentera", "Bilder", Text("ett"));
        var v2 = await Klient.SparaAsync(id, v1, "Bilder", Text("två"));

        // After one save the history holds one entry with the first content, recorded under the
        // saving account's display name.
        var första = Assert.Single(await Klient.VersionerAsync(id));
        Assert.Equal(("Bilder", "Anna"), (första.Titel, första.Av));

        // Restoring creates a new version with the old content and first adds the current content
        // to the history, so there are two entries and versioner[0] holds the content två.
        var dok = await Klient.ÅterställVersionAsync(id, första.Id);
        Assert.Equal("ett", dok.Innehåll);
        Assert.True(dok.Version > v2);
        var versioner = await Klient.VersionerAsync(id);
        Assert.Equal(2, versioner.Count);
        // Den nyaste versionen är det som fanns före återställningen.
        var återställd = await Klient.ÅterställVersionAsync(id, versioner[0].Id);
        Assert.Equal("två", återställd.Innehåll);
    }

    [Fact]
    public async Task Mall_kopieras_döps_om_och_flyttas()
    {
        await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
        // Spara som mall, sedan nytt från egen mall (som programmet gör det).
        var (mall, _) = await Klient.SkapaAsync("kalkyl", "Reseräkning", Text("mall"));
        await Klient.FlyttaAsync(mall, "Mallar");
        // The copy gets the title prefix Kopia av and stays in the same folder as the template.
        var kopia = await Klient.KopieraAsync(mall);
        Assert.Equal(("Kopia av Reseräkning", "Mallar"),
            (await Klient.ListaAsync()).Where(p => p.Id == kopia).Select(p => (p.Titel, p.Mapp)).Single());

        await Klient.DöpOmAsync(kopia, "Resa till Umeå");
        // Passing null as the folder moves the copy to the top level; the template stays in Mallar
        // and the copy keeps its content.
        await Klient.FlyttaAsync(kopia, null);
        var poster = await Klient.ListaAsync();
        Assert.Equal(("Resa till Umeå", (string?)null), poster.Where(p => p.Id == kopia).Select(p => (p.Titel, p.Mapp)).Single());
        Assert.Equal("Mallar", poster.Single(p => p.Id == mall).Mapp);
        Assert.Equal("mall", (await Klient.HämtaDokumentAsync(kopia)).Innehåll);
    }

    [Fact]
    public async Task Delning_med_länk_och_person_och_roller()
    {
        await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
        var (id, version) = await Klient.SkapaAsync("kalkyl", "Delad", Text("ett"));
        // Turning the link on returns a link, and turning it off returns none.
        Assert.NotNull((await Klient.SättLänkAsync(id, true)).Länk);
        Assert.Null((await Klient.SättLänkAsync(id, false)).Länk);

        // Sharing with an unknown address fails with a message that names the address.
        var okänd = await Assert.ThrowsAsync<MolnFel>(() => Klient.DelaMedAsync(id, "ingen@exempel.se", false));
        Assert.Contains("ingen@exempel.se", okänd.Message);
        var delning = await Klient.DelaMedAsync(id, Bo.Epost, false);
        var bo = Assert.Single(delning.Personer);
        Assert.Equal(("Bo", Bo.Epost, false), (bo.Namn, bo.Epost, bo.FårÄndra));

        // Bo ser dokumentet med läsrätt och kan inte spara.
        await Klient.LoggaUtAsync();
        await Klient.LoggaInAsync(Bo.Epost, Bo.Lösenord);
        var post = Assert.Single(await Klient.ListaAsync());
        // Seen from the second account, the document is listed with role view, marked shared, not
        // editable and owned by the first account.
        Assert.Equal((id, "view", true, false, "Anna"), (post.Id, post.Roll, post.ÄrDelat, post.FårÄndras, post.Ägare));
        Assert.Equal("view", (await Klient.HämtaDokumentAsync(id)).Roll);
        var läsrätt = await Assert.ThrowsAsync<MolnFel>(() => Klient.SparaAsync(id, version, "Delad", Text("bo")));
        // Saving with read access is refused with 403, and reading the sharing settings fails as
        // well.
        Assert.Equal(403, läsrätt.Status);
        await Assert.ThrowsAsync<MolnFel>(() => Klient.DelningAsync(id));

        // Anna ger Bo rätt att ändra; sedan slutar hon dela.
        await Klient.LoggaUtAsync();
        await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
        // Granting edit rights changes the role the second account sees to edit, and its save then
        // succeeds.
        Assert.True(Assert.Single((await Klient.ÄndraDelningAsync(id, bo.Id, true)).Personer).FårÄndra);
        await Klient.LoggaUtAsync();
        await Klient.LoggaInAsync(Bo.Epost, Bo.Lösenord);
        Assert.Equal("edit", Assert.Single(await Klient.ListaAsync()).Roll);
        await Klient.SparaAsync(id, version, "Delad", Text("bo"));

        await Klient.LoggaUtAsync();
        await Klient.LoggaInAsync(Anna.Epost, Anna.Lösenord);
        // After sharing stops, the owner still has the content saved by the second account, whose
        // list no longer shows the document.
        Assert.Empty((await Klient.SlutaDelaMedAsync(id, bo.Id)).Personer);
        Assert.Equal("bo", (await Klient.HämtaDokumentAsync(id)).Innehåll);
        await Klient.LoggaUtAsync();
        await Klient.LoggaInAsync(Bo.Epost, Bo.Lösenord);
        Assert.Empty(await Klient.ListaAsync());
    }
}
