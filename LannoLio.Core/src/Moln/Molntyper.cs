using LannoLio.Core.Moduler;

namespace LannoLio.Core.Moln;

/// <summary>En rad i listan över molnets dokument: egna och de som delats med en.</summary>
public sealed record MolnPost(int Id, string Titel, string Sort, string? Mapp, string Roll, DateTime Uppdaterad,
    bool ÄrDelat, bool FårÄndras, string? Ägare);

/// <summary>Ett dokument som hämtats ur molnet; Innehåll är modulens JSON.</summary>
public sealed record MolnDokument(int Id, int Version, string Roll, string Titel, string Innehåll, string Inställningar);

/// <summary>Det som laddas upp: innehållet, inställningarna, text till sökningen och en förhandsvisning.</summary>
public sealed record MolnInnehåll(string Innehåll, string Inställningar, string Utdrag, string Miniatyr);

public sealed record MolnVersion(int Id, DateTime Skapad, string Av, string Titel);

public sealed record MolnPerson(int Id, string Namn, string Epost, bool FårÄndra);

/// <summary>Hur ett dokument delas: en läslänk (null = av) och personerna det delas med.</summary>
public sealed record MolnDelning(string? Länk, IReadOnlyList<MolnPerson> Personer);

/// <summary>En öppen fliks koppling till sitt dokument i molnet.</summary>
public sealed class MolnKoppling(int id, int version, string roll, string inställningar)
{
    public int Id { get; } = id;
    public int Version { get; set; } = version;
    public string Roll { get; } = roll;
    public string Inställningar { get; set; } = inställningar;
    /// <summary>Det som senast laddades upp eller ner.</summary>
    public string? Original { get; set; }
    /// <summary>Dokumentets ändringsnummer vid den senaste sparningen i molnet.</summary>
    public long SparatNummer { get; set; }
    public string Status { get; set; } = "";
    public bool Sparar { get; set; }
    public bool Pausad { get; set; }
    /// <summary>Utan anslutning: när nästa försök görs.</summary>
    public DateTime FörsökIgen { get; set; } = DateTime.MinValue;
    public bool FårÄndras => Roll != "view";
}

/// <summary>Hur en modul lagrar sina dokument i molnet.</summary>
public interface IMolnformat
{
    /// <summary>Dokumentsorten i molnet, t.ex. "kalkyl".</summary>
    string Sort { get; }
    IDokument Öppna(MolnDokument dokument, IVärd värd);
    /// <summary>Innehållet att ladda upp; koppling är null första gången.</summary>
    MolnInnehåll? Innehåll(IDokument dokument, MolnKoppling? koppling);
    /// <summary>En varning om vad som går förlorat i molnet, före den första uppladdningen.</summary>
    string? Förlust(IDokument dokument) => null;
    /// <summary>En varning efter att dokumentet öppnats.</summary>
    string? Varning(MolnDokument dokument) => null;
}

/// <summary>Ett fel från molnet, med ett meddelande som kan visas som det är. Status 0 = ingen anslutning.</summary>
public class MolnFel(string message, int status = 0) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Dokumentet har ändrats någon annanstans sedan det hämtades.</summary>
public sealed class MolnKrock(string message) : MolnFel(message, 409);
