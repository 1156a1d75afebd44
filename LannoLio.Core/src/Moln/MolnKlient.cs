using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using LannoLio.Core.Installningar;

namespace LannoLio.Core.Moln;

/// <summary>
/// Klienten mot molnet och inloggningen. Adressen läses ur inställningarna vid varje anrop.
/// Inloggningen (nyckel, e-post, namn) sparas i datamappen så att den finns kvar efter en omstart.
/// Alla fel blir MolnFel med ett svenskt meddelande; Status 0 betyder att molnet inte gick att nå.
/// </summary>
public sealed class MolnKlient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders =
        {
            UserAgent = { new ProductInfoHeaderValue("LannoLio", Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0") }
        }
    };

    // Efter Json och Http: konstruktorn läser den sparade inloggningen med dem.
    public static MolnKlient Nuvarande { get; } = new();

    private sealed record Inloggning(string? Nyckel, string Epost, string Namn);

    private static string Fil => Path.Combine(Datamapp.Sökväg, "moln.json");

    private string? _nyckel;

    public bool ÄrInloggad => _nyckel is not null;
    /// <summary>Finns kvar efter utloggningen: den fyller i inloggningsrutan.</summary>
    public string Epost { get; private set; } = "";
    public string Namn { get; private set; } = "";

    /// <summary>När man loggar in eller ut, även när molnet säger att sessionen är borta. Kan komma från en annan tråd.</summary>
    public event EventHandler? InloggningÄndrad;

    private MolnKlient()
    {
        try
        {
            if (File.Exists(Fil) && JsonSerializer.Deserialize<Inloggning>(File.ReadAllText(Fil), Json) is { } sparad)
                (_nyckel, Epost, Namn) = (sparad.Nyckel, sparad.Epost, sparad.Namn);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte läsa molninloggningen", ex);
        }
    }

    /// <summary>Sparar inloggningen; efter utloggning finns bara e-posten kvar.</summary>
    private void Spara(string? nyckel, string namn)
    {
        (_nyckel, Namn) = (nyckel, namn);
        try { File.WriteAllText(Fil, JsonSerializer.Serialize(new Inloggning(nyckel, Epost, namn), Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte spara molninloggningen", ex);
        }
        InloggningÄndrad?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoggaInAsync(string epost, string lösenord)
    {
        var svar = await AnropaAsync<Inloggning>(HttpMethod.Post, "logga-in", new { epost = epost.Trim(), lösenord });
        Epost = svar.Epost;
        Spara(svar.Nyckel, svar.Namn);
    }

    /// <summary>Loggar ut även när molnet inte svarar: nyckeln glöms här i alla fall.</summary>
    public async Task LoggaUtAsync()
    {
        try { await AnropaAsync(HttpMethod.Post, "logga-ut"); }
        catch (MolnFel fel) { Logg.Info("Utloggningen nådde inte molnet: " + fel.Message); }
        if (ÄrInloggad) Spara(null, "");
    }

    public async Task<IReadOnlyList<MolnPost>> ListaAsync() =>
        (await AnropaAsync<List<MolnPost>>(HttpMethod.Get, "dokument"))
            .Select(p => p with { Uppdaterad = p.Uppdaterad.ToLocalTime() }).ToList();

    public Task<MolnDokument> HämtaDokumentAsync(int id) =>
        AnropaAsync<MolnDokument>(HttpMethod.Get, $"dokument/{id}");

    public async Task<int> HämtaVersionAsync(int id) =>
        (await AnropaAsync<Versionssvar>(HttpMethod.Get, $"dokument/{id}/version")).Version;

    public async Task<(int Id, int Version)> SkapaAsync(string sort, string titel, MolnInnehåll innehåll)
    {
        var svar = await AnropaAsync<Skapadsvar>(HttpMethod.Post, "dokument", new
        {
            sort, titel, innehåll.Innehåll, innehåll.Inställningar, innehåll.Utdrag, innehåll.Miniatyr
        });
        return (svar.Id, svar.Version);
    }

    /// <summary>Sparar med den version dokumentet bygger på; har någon annan sparat sedan dess kastas MolnKrock, om inte skrivÖver.</summary>
    public async Task<int> SparaAsync(int id, int version, string titel, MolnInnehåll innehåll, bool skrivÖver = false) =>
        (await AnropaAsync<Versionssvar>(HttpMethod.Put, $"dokument/{id}", new
        {
            version, titel, innehåll.Innehåll, innehåll.Inställningar, innehåll.Utdrag, innehåll.Miniatyr, skrivÖver
        })).Version;

    public async Task<IReadOnlyList<MolnVersion>> VersionerAsync(int id) =>
        (await AnropaAsync<List<MolnVersion>>(HttpMethod.Get, $"dokument/{id}/versioner"))
            .Select(v => v with { Skapad = v.Skapad.ToLocalTime() }).ToList();

    /// <summary>Det som finns nu sparas först som en version; svaret är dokumentet som det blev.</summary>
    public Task<MolnDokument> ÅterställVersionAsync(int id, int versionId) =>
        AnropaAsync<MolnDokument>(HttpMethod.Post, $"dokument/{id}/versioner/{versionId}/aterstall");

    /// <summary>Kopian heter "Kopia av …"; svaret är dess id.</summary>
    public async Task<int> KopieraAsync(int id) =>
        (await AnropaAsync<Skapadsvar>(HttpMethod.Post, $"dokument/{id}/kopia")).Id;

    public Task DöpOmAsync(int id, string titel) =>
        AnropaAsync(HttpMethod.Put, $"dokument/{id}/titel", new { namn = titel });

    /// <summary>"Mallar" gör dokumentet till en mall; null flyttar det till roten.</summary>
    public Task FlyttaAsync(int id, string? mapp) =>
        AnropaAsync(HttpMethod.Put, $"dokument/{id}/mapp", new { namn = mapp });

    public Task<MolnDelning> DelningAsync(int id) =>
        AnropaAsync<MolnDelning>(HttpMethod.Get, $"dokument/{id}/delning");

    public Task<MolnDelning> SättLänkAsync(int id, bool på) =>
        AnropaAsync<MolnDelning>(HttpMethod.Put, $"dokument/{id}/delning/lank", new { på });

    public Task<MolnDelning> DelaMedAsync(int id, string epost, bool fårÄndra) =>
        AnropaAsync<MolnDelning>(HttpMethod.Post, $"dokument/{id}/delning/personer", new { epost = epost.Trim(), fårÄndra });

    public Task<MolnDelning> ÄndraDelningAsync(int id, int personId, bool fårÄndra) =>
        AnropaAsync<MolnDelning>(HttpMethod.Put, $"dokument/{id}/delning/personer/{personId}", new { fårÄndra });

    public Task<MolnDelning> SlutaDelaMedAsync(int id, int personId) =>
        AnropaAsync<MolnDelning>(HttpMethod.Delete, $"dokument/{id}/delning/personer/{personId}");

    private sealed record Versionssvar(int Version);
    private sealed record Skapadsvar(int Id, int Version);
    private sealed record Felsvar(string? Fel);

    private async Task<T> AnropaAsync<T>(HttpMethod metod, string väg, object? data = null)
    {
        using var svar = await AnropaAsync(metod, väg, data);
        try
        {
            return await svar.Content.ReadFromJsonAsync<T>(Json) ?? throw new JsonException();
        }
        catch (JsonException ex)
        {
            Logg.Fel($"Oväntat svar från molnet på {väg}", ex);
            throw new MolnFel("Molnet svarade på ett sätt som programmet inte förstår.", (int)svar.StatusCode);
        }
    }

    /// <summary>Gör anropet och gör om fel till MolnFel. Svarar molnet 401 är sessionen borta.</summary>
    private async Task<HttpResponseMessage> AnropaAsync(HttpMethod metod, string väg, object? data = null)
    {
        var bas = Inställningar.Nuvarande.Molnadress;
        using var begäran = new HttpRequestMessage(metod, new Uri(new Uri(bas.EndsWith('/') ? bas : bas + "/"), "api/" + väg));
        if (_nyckel is not null) begäran.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _nyckel);
        if (data is not null) begäran.Content = JsonContent.Create(data, options: Json);
        HttpResponseMessage svar;
        try
        {
            svar = await Http.SendAsync(begäran);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new MolnFel("Kunde inte nå molnet. Kontrollera att datorn är uppkopplad.");
        }
        if (svar.IsSuccessStatusCode) return svar;

        using (svar)
        {
            string? text = null;
            try { text = (await svar.Content.ReadFromJsonAsync<Felsvar>(Json))?.Fel; }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { }
            if (svar.StatusCode == HttpStatusCode.Conflict)
                throw new MolnKrock(text ?? "Dokumentet har ändrats på annat ställe.");
            if (svar.StatusCode == HttpStatusCode.Unauthorized && ÄrInloggad)
            {
                Spara(null, "");
                throw new MolnFel(text ?? "Du är inte inloggad i molnet längre. Logga in igen.", 401);
            }
            throw new MolnFel(text ?? $"Molnet svarade med ett fel ({(int)svar.StatusCode}). Försök igen om en stund.", (int)svar.StatusCode);
        }
    }
}
