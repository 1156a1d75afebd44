using System.Text.Json;
using LannoLio.Core.Uppdatering;

namespace LannoLio.Core.Installningar;

/// <summary>Programmets inställningar, sparade som JSON i datamappen.</summary>
public sealed class Inställningar
{
    private static string Fil => Path.Combine(Datamapp.Sökväg, "installningar.json");

    public static Inställningar Nuvarande { get; } = Läs();

    /// <summary>"Ljust", "Mörkt" eller "System".</summary>
    public string Tema { get; set; } = "Ljust";
    public bool AutosparaIMolnet { get; set; } = true;
    /// <summary>Hur ofta återställningskopior görs.</summary>
    public int AutosparaMinuter { get; set; } = 2;
    public bool SökUppdateringar { get; set; } = true;
    public string? HoppaÖverVersion { get; set; }
    public bool Stavningskontroll { get; set; } = true;
    /// <summary>Molnets adress.</summary>
    public string Molnadress { get; set; } = "https://kontoret.example/office/";
    /// <summary>Adressen till uppdateringarnas versionsfil.</summary>
    public string Versionsfil { get; set; } = Uppdaterare.Versionsfil;

    /// <summary>Läser inställningarna från filen; saknas den eller går den inte att läsa gäller standardvärdena.</summary>
    public static Inställningar Läs()
    {
        try
        {
            if (File.Exists(Fil)) return JsonSerializer.Deserialize<Inställningar>(File.ReadAllText(Fil)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte läsa inställningarna", ex);
        }
        return new();
    }

    public void Spara()
    {
        try { File.WriteAllText(Fil, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte spara inställningarna", ex);
        }
    }
}
