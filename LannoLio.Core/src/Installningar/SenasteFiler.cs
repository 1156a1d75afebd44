/*
 * Keeps a most-recent-first list of used files, capped at Högst, in senaste.json inside the given
 * folder. Every change writes the whole list back and then raises Ändrad.
 */
using System.Text.Json;

namespace LannoLio.Core.Installningar;

/// <summary>En fil som nyligen öppnats eller sparats.</summary>
public sealed record SenasteFil(string Sökväg, string ModulId, DateTime Använd)
{
    public string Namn => Path.GetFileName(Sökväg);
    public string Mapp => Path.GetDirectoryName(Sökväg) ?? "";
}

/// <summary>De senast använda filerna, nyaste först, sparade i en fil i mappen.</summary>
public sealed class SenasteFiler
{
    private const int Högst = 20;
    private readonly string _fil;
    private readonly List<SenasteFil> _filer = [];

    public event EventHandler? Ändrad;

    public SenasteFiler(string mapp)
    {
        _fil = Path.Combine(mapp, "senaste.json");
        try
        {
            // A missing or unreadable file leaves the list empty. Read errors are logged, not
            // thrown.
            if (File.Exists(_fil))
                _filer.AddRange(JsonSerializer.Deserialize<List<SenasteFil>>(File.ReadAllText(_fil)) ?? []);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte läsa listan över senaste filer", ex);
        }
    }

    public IReadOnlyList<SenasteFil> Alla => _filer;

    /// <summary>Lägger filen först (flyttar den om den redan finns).</summary>
    public void Lägg(string sökväg, string modulId)
    {
        // Any existing entry for the same file is removed first, so adding it again moves it to
        // the top with a new time instead of duplicating it.
        _filer.RemoveAll(f => SammaFil(f.Sökväg, sökväg));
        _filer.Insert(0, new SenasteFil(sökväg, modulId, DateTime.Now));
        // With 20 entries, adding a new path gives 21, and RemoveRange(20, 1) drops the oldest.
        if (_filer.Count > Högst) _filer.RemoveRange(Högst, _filer.Count - Högst);
        Spara();
    }

    public void Ta(string sökväg)
    {
        if (_filer.RemoveAll(f => SammaFil(f.Sökväg, sökväg)) > 0) Spara();
    }

    public void Töm()
    {
        _filer.Clear();
        Spara();
    }

    /// <summary>
    /// Both paths are made full before comparing, so relative and absolute forms match. Case is
    /// ignored only on Windows.
    /// </summary>
    private static bool SammaFil(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private void Spara()
    {
        try { File.WriteAllText(_fil, JsonSerializer.Serialize(_filer)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logg.Fel("Kunde inte spara listan över senaste filer", ex);
        }
        // Ändrad fires even when writing fails, because the list in memory has already changed.
        Ändrad?.Invoke(this, EventArgs.Empty);
    }
}
