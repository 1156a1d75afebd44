namespace LannoLio.Core.Installningar;

/// <summary>
/// Användarens mapp för programmets filer: logg, inställningar, senaste filer, egna ord,
/// nedladdade uppdateringar och återställningskopior. Skapas när den först läses.
/// </summary>
public static class Datamapp
{
    /// <summary>Miljövariabeln LANNOLIO_DATAMAPP pekar ut en annan mapp (t.ex. i tester).</summary>
    public static string Sökväg
    {
        get
        {
            var mapp = Environment.GetEnvironmentVariable("LANNOLIO_DATAMAPP") is { Length: > 0 } egen ? egen
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LannoLio");
            Directory.CreateDirectory(mapp);
            return mapp;
        }
    }
}
