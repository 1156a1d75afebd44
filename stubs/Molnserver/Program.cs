/*
 * Molnserver: en ersättare för molnet bakom LannoLio (kontoret.example/office) och för webbplatsens
 * versionsfil, så att molnjobben och uppdateringskollen kan köras på den här datorn. Den gör molnets
 * arbete på riktigt men enkelt: konton (de som ges vid start, lösenordet jämförs som det är),
 * dokument per ägare med versionsräknare och krockar (409), versionshistorik, kopior och delning
 * med länk och med personer. Allt ligger i minnet och försvinner när servern stängs. Den lyssnar
 * bara på 127.0.0.1.
 *
 *   dotnet run --project stubs/Molnserver -- --port 5080 --konto anna@exempel.se:hemligt:Anna
 *       --konto bo@exempel.se:hemligt:Bo --versionsmapp <mapp med version.json>
 *
 * Programmet pekas hit med inställningarna Molnadress = "http://127.0.0.1:5080/office/" och
 * Versionsfil = "http://127.0.0.1:5080/program/lannolio/version.json" (installningar.json i datamappen).
 * Testerna startar servern i samma process med Server.StartaAsync.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace LannoLio.Molnserver;

/// <summary>Ett konto som servern godtar: e-post, lösenord och namn.</summary>
public sealed record Konto(string Epost, string Lösenord, string Namn);

public static class Server
{
    public static async Task Main(string[] args)
    {
        int port = 5080;
        string? versionsmapp = null;
        var konton = new List<Konto>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--konto":
                    var delar = args[i + 1].Split(':', 3);
                    konton.Add(new Konto(delar[0], delar.Length > 1 ? delar[1] : "", delar.Length > 2 ? delar[2] : delar[0]));
                    break;
                case "--versionsmapp": versionsmapp = Path.GetFullPath(args[i + 1]); break;
                default: Console.Error.WriteLine($"Okänt argument {args[i]}"); return;
            }
        }
        await using var app = await StartaAsync(port, konton, versionsmapp);
        Console.WriteLine($"Molnet: {app.Urls.First()}/office/  ({konton.Count} konton)");
        if (versionsmapp is not null) Console.WriteLine($"Versionsfilen: {app.Urls.First()}/program/lannolio/version.json");
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Startar servern på 127.0.0.1 (port 0 = en ledig port; adressen står då i Urls).
    /// versionsmapp, om den ges, serveras under /program/lannolio/.
    /// </summary>
    public static async Task<WebApplication> StartaAsync(int port, IEnumerable<Konto> konton, string? versionsmapp = null)
    {
        var byggare = WebApplication.CreateSlimBuilder();
        byggare.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = byggare.Build();
        // Molnet ligger under /office/ som på riktigt, men svarar även utan.
        app.UsePathBase("/office");
        app.UseRouting();
        if (versionsmapp is not null)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(versionsmapp),
                RequestPath = "/program/lannolio",
                ServeUnknownFileTypes = true,
            });
        new Molnet(konton).Koppla(app);
        await app.StartAsync();
        return app;
    }
}

/// <summary>Molnets tillstånd och dess anrop. Ett lås skyddar allt.</summary>
internal sealed class Molnet
{
    sealed record Användare(int Id, string Epost, string Lösenord, string Namn);
    sealed record Innehåll(string Text, string Inställningar, string Utdrag, string Miniatyr);
    sealed record Version(int Id, DateTime Skapad, string Av, string Titel, Innehåll Innehåll);

    sealed class Dokument
    {
        public int Id, Ägare, Version = 1;
        public string Sort = "", Titel = "", Av = "";
        public string? Mapp, Länk;
        public Innehåll Innehåll = new("", "", "", "");
        public DateTime Uppdaterad = DateTime.UtcNow;
        public readonly List<Version> Versioner = [];
        /// <summary>Delat med: kontots id → får ändra.</summary>
        public readonly Dictionary<int, bool> Delat = [];
    }

    // Det klienten skickar.
    record Inloggning(string Epost, string Lösenord);
    record Nytt(string Sort, string Titel, string Innehåll, string Inställningar, string Utdrag, string Miniatyr);
    record Sparning(int Version, string Titel, string Innehåll, string Inställningar, string Utdrag, string Miniatyr, bool SkrivÖver);
    record Titel(string Namn);
    record Mapp(string? Namn);
    record Länk(bool På);
    record Person(string Epost, bool FårÄndra);
    record Rätt(bool FårÄndra);

    readonly object _lås = new();
    readonly List<Användare> _konton;
    readonly Dictionary<string, Användare> _nycklar = [];
    readonly Dictionary<int, Dokument> _dokument = [];
    int _nästaDokument = 1, _nästaVersion = 1;

    public Molnet(IEnumerable<Konto> konton) =>
        _konton = konton.Select((k, i) => new Användare(i + 1, k.Epost, k.Lösenord, k.Namn)).ToList();

    static IResult Fel(int status, string text) => Results.Json(new { fel = text }, statusCode: status);

    public void Koppla(WebApplication app)
    {
        var api = app.MapGroup("/api");

        api.MapPost("/logga-in", (Inloggning f) =>
        {
            lock (_lås)
            {
                var konto = KontoFör(f.Epost);
                if (konto is null || konto.Lösenord != f.Lösenord)
                    return Fel(401, "Fel e-postadress eller lösenord.");
                var nyckel = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _nycklar[nyckel] = konto;
                return Results.Json(new { nyckel, epost = konto.Epost, namn = konto.Namn });
            }
        });

        api.MapPost("/logga-ut", (HttpContext c) =>
        {
            lock (_lås) _nycklar.Remove(Nyckel(c));
            return Results.NoContent();
        });

        api.MapGet("/dokument", (HttpContext c) => Inloggad(c, jag =>
            Results.Json(_dokument.Values.Select(d => (d, roll: Roll(d, jag))).Where(x => x.roll is not null)
                .Select(x => Post(x.d, x.roll!, jag)).ToList())));

        api.MapPost("/dokument", (HttpContext c, Nytt n) => Inloggad(c, jag =>
        {
            var d = new Dokument
            {
                Id = _nästaDokument++, Ägare = jag.Id, Sort = n.Sort, Titel = n.Titel, Av = jag.Namn,
                Innehåll = new(n.Innehåll, n.Inställningar, n.Utdrag, n.Miniatyr),
            };
            _dokument[d.Id] = d;
            return Results.Json(new { id = d.Id, version = d.Version });
        }));

        api.MapGet("/dokument/{id:int}", (HttpContext c, int id) =>
            Med(c, id, "view", (jag, d, roll) => Results.Json(Helt(d, roll))));

        api.MapGet("/dokument/{id:int}/version", (HttpContext c, int id) =>
            Med(c, id, "view", (jag, d, roll) => Results.Json(new { version = d.Version })));

        api.MapPut("/dokument/{id:int}", (HttpContext c, int id, Sparning s) => Med(c, id, "edit", (jag, d, roll) =>
        {
            if (s.Version != d.Version && !s.SkrivÖver)
                return Fel(409, $"\"{d.Titel}\" har ändrats på annat ställe sedan du hämtade det.");
            Ändra(d, jag, s.Titel, new(s.Innehåll, s.Inställningar, s.Utdrag, s.Miniatyr));
            return Results.Json(new { version = d.Version });
        }));

        api.MapPut("/dokument/{id:int}/titel", (HttpContext c, int id, Titel t) => Med(c, id, "edit", (jag, d, roll) =>
        {
            d.Titel = t.Namn;
            d.Uppdaterad = DateTime.UtcNow;
            return Results.NoContent();
        }));

        api.MapPut("/dokument/{id:int}/mapp", (HttpContext c, int id, Mapp m) => Med(c, id, "owner", (jag, d, roll) =>
        {
            d.Mapp = string.IsNullOrWhiteSpace(m.Namn) ? null : m.Namn;
            return Results.NoContent();
        }));

        // Kopian blir den som kopierar, i samma mapp om det är ens eget dokument.
        api.MapPost("/dokument/{id:int}/kopia", (HttpContext c, int id) => Med(c, id, "view", (jag, d, roll) =>
        {
            var kopia = new Dokument
            {
                Id = _nästaDokument++, Ägare = jag.Id, Sort = d.Sort, Titel = "Kopia av " + d.Titel, Av = jag.Namn,
                Mapp = roll == "owner" ? d.Mapp : null, Innehåll = d.Innehåll,
            };
            _dokument[kopia.Id] = kopia;
            return Results.Json(new { id = kopia.Id });
        }));

        api.MapGet("/dokument/{id:int}/versioner", (HttpContext c, int id) => Med(c, id, "view", (jag, d, roll) =>
            Results.Json(d.Versioner.AsEnumerable().Reverse().Select(v => new { v.Id, v.Skapad, v.Av, v.Titel }).ToList())));

        // Det som finns nu sparas först som en version, så att återställningen går att ångra.
        api.MapPost("/dokument/{id:int}/versioner/{vid:int}/aterstall", (HttpContext c, int id, int vid) =>
            Med(c, id, "edit", (jag, d, roll) =>
            {
                if (d.Versioner.FirstOrDefault(v => v.Id == vid) is not { } version)
                    return Fel(404, "Versionen finns inte längre.");
                Ändra(d, jag, version.Titel, version.Innehåll);
                return Results.Json(Helt(d, roll));
            }));

        api.MapGet("/dokument/{id:int}/delning", (HttpContext c, int id) =>
            Med(c, id, "owner", (jag, d, roll) => Delning(d)));

        api.MapPut("/dokument/{id:int}/delning/lank", (HttpContext c, int id, Länk l) => Med(c, id, "owner", (jag, d, roll) =>
        {
            d.Länk = !l.På ? null
                : d.Länk ?? Länkadress(c, Convert.ToHexString(RandomNumberGenerator.GetBytes(12)));
            return Delning(d);
        }));

        api.MapPost("/dokument/{id:int}/delning/personer", (HttpContext c, int id, Person p) => Med(c, id, "owner", (jag, d, roll) =>
        {
            var konto = KontoFör(p.Epost);
            if (konto is null) return Fel(404, $"Det finns inget konto med e-postadressen {p.Epost}.");
            if (konto.Id == jag.Id) return Fel(400, "Dokumentet är redan ditt.");
            d.Delat[konto.Id] = p.FårÄndra;
            return Delning(d);
        }));

        api.MapPut("/dokument/{id:int}/delning/personer/{pid:int}", (HttpContext c, int id, int pid, Rätt r) =>
            Med(c, id, "owner", (jag, d, roll) =>
            {
                if (!d.Delat.ContainsKey(pid)) return Fel(404, "Dokumentet delas inte med den personen.");
                d.Delat[pid] = r.FårÄndra;
                return Delning(d);
            }));

        api.MapDelete("/dokument/{id:int}/delning/personer/{pid:int}", (HttpContext c, int id, int pid) =>
            Med(c, id, "owner", (jag, d, roll) =>
            {
                d.Delat.Remove(pid);
                return Delning(d);
            }));

        // Läslänken: vem som helst med länken får läsa dokumentet.
        app.MapGet("/d/{nyckel}", (HttpContext c, string nyckel) =>
        {
            lock (_lås)
            {
                var adress = Länkadress(c, nyckel);
                return _dokument.Values.FirstOrDefault(d => d.Länk == adress) is { } d
                    ? Results.Json(new { d.Titel, d.Sort, Innehåll = d.Innehåll.Text })
                    : Fel(404, "Länken gäller inte längre.");
            }
        });
    }

    Användare? KontoFör(string? epost) =>
        _konton.FirstOrDefault(k => string.Equals(k.Epost, epost?.Trim(), StringComparison.OrdinalIgnoreCase));

    static string Länkadress(HttpContext c, string nyckel) => $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}/d/{nyckel}";

    static string Nyckel(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    IResult Inloggad(HttpContext c, Func<Användare, IResult> gör)
    {
        lock (_lås)
            return _nycklar.TryGetValue(Nyckel(c), out var jag) ? gör(jag)
                : Fel(401, "Du är inte inloggad i molnet längre. Logga in igen.");
    }

    /// <summary>Kör gör om användaren har minst rätten krav ("view", "edit" eller "owner") till dokumentet.</summary>
    IResult Med(HttpContext c, int id, string krav, Func<Användare, Dokument, string, IResult> gör) => Inloggad(c, jag =>
    {
        if (!_dokument.TryGetValue(id, out var d) || Roll(d, jag) is not { } roll)
            return Fel(404, "Dokumentet finns inte i molnet, eller så har du inte tillgång till det.");
        if (krav == "edit" && roll == "view")
            return Fel(403, "Du får bara läsa det här dokumentet.");
        if (krav == "owner" && roll != "owner")
            return Fel(403, "Bara ägaren kan göra det med dokumentet.");
        return gör(jag, d, roll);
    });

    static string? Roll(Dokument d, Användare jag) =>
        d.Ägare == jag.Id ? "owner" : d.Delat.TryGetValue(jag.Id, out var ändra) ? (ändra ? "edit" : "view") : null;

    /// <summary>Det som fanns sparas som en version, sedan tar det nya över med nästa versionsnummer.</summary>
    void Ändra(Dokument d, Användare jag, string titel, Innehåll innehåll)
    {
        d.Versioner.Add(new Version(_nästaVersion++, d.Uppdaterad, d.Av, d.Titel, d.Innehåll));
        (d.Titel, d.Innehåll, d.Av, d.Uppdaterad) = (titel, innehåll, jag.Namn, DateTime.UtcNow);
        d.Version++;
    }

    object Post(Dokument d, string roll, Användare jag) => new
    {
        d.Id, d.Titel, d.Sort, Mapp = roll == "owner" ? d.Mapp : null, Roll = roll, d.Uppdaterad,
        ÄrDelat = roll != "owner", FårÄndras = roll != "view",
        Ägare = roll == "owner" ? null : _konton.First(k => k.Id == d.Ägare).Namn,
    };

    static object Helt(Dokument d, string roll) => new
    {
        d.Id, d.Version, Roll = roll, d.Titel, Innehåll = d.Innehåll.Text, d.Innehåll.Inställningar,
    };

    IResult Delning(Dokument d) => Results.Json(new
    {
        d.Länk,
        Personer = d.Delat.Select(p => _konton.First(k => k.Id == p.Key))
            .Select(k => new { k.Id, k.Namn, k.Epost, FårÄndra = d.Delat[k.Id] }).ToList(),
    });
}
