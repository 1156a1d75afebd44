namespace LannoLio.Core.Moduler;

/// <summary>Modulerna som programmet känner till, i den ordning de registrerades.</summary>
public static class ModulRegister
{
    private static readonly List<IModul> _moduler = [];

    public static IReadOnlyList<IModul> Alla => _moduler;

    public static IReadOnlyList<Filtyp> AllaFiltyper => _moduler.SelectMany(m => m.Filtyper).ToList();

    public static void Registrera(IModul modul) => _moduler.Add(modul);

    /// <summary>Modulen som öppnar filen; null för en okänd filtyp.</summary>
    public static IModul? FörFil(string sökväg) =>
        _moduler.FirstOrDefault(m => m.Filtyper.Any(t => t.Matchar(sökväg)));

    public static IModul? HittaId(string id) => _moduler.FirstOrDefault(m => m.Id == id);
}
