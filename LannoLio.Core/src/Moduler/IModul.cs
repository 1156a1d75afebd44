using Avalonia.Controls;
using Avalonia.Media;
using LannoLio.Core.Moln;

namespace LannoLio.Core.Moduler;

/// <summary>
/// En programdel som självständigt kan öppna, ändra och spara ett slags dokument
/// (t.ex. ord, tabellkalk eller presentation).
/// </summary>
public interface IModul
{
    /// <summary>Kort, fast namn för modulen.</summary>
    string Id { get; }
    /// <summary>Namn som visas i menyn och på knappen.</summary>
    string Namn { get; }
    /// <summary>En mening om vad modulen är till för.</summary>
    string Beskrivning { get; }
    /// <summary>Texten på knappen som skapar ett nytt dokument.</summary>
    string NyttDokumentText { get; }
    /// <summary>Modulens ikon.</summary>
    Geometry Ikon { get; }
    /// <summary>Modulens egen färg.</summary>
    Color Färg { get; }
    bool ÄrTillgänglig { get; }

    /// <summary>Vilka slags filer som hör till modulen.</summary>
    IReadOnlyList<Filtyp> Filtyper { get; }

    /// <summary>Färdiga mallar som modulen erbjuder.</summary>
    IReadOnlyList<Mall> Mallar => [];
    /// <summary>Hur modulens dokument sparas i molnet; null om de inte kan det.</summary>
    IMolnformat? Moln => null;
    /// <summary>Skapar ett nytt, tomt dokument av den här typen.</summary>
    IDokument SkapaNytt(IVärd värd);
    /// <summary>Öppnar dokumentet i sökvägen.</summary>
    Task<IDokument> ÖppnaAsync(string sökväg, IVärd värd);
}

/// <summary>En färdig dokumentmall; Skapa ger ett nytt dokument utifrån mallen.</summary>
public sealed record Mall(string Namn, string Beskrivning, string? Ikon, Func<IVärd, IDokument> Skapa);

/// <param name="Ändelser">Filändelser (eller filnamnsslut) som hör till typen.</param>
public sealed record Filtyp(string Namn, params string[] Ändelser)
{
    public bool Matchar(string sökväg) => Ändelser.Any(ä => sökväg.EndsWith(ä, StringComparison.OrdinalIgnoreCase));
}
