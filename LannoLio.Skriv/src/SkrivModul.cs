/*
 * Registers the word processor with the host: its identity, icon, colour, file types (Word first,
 * so Save as suggests .docx) and templates, and creates and opens SkrivDokument instances. Skriv
 * has no cloud format, so Moln stays null.
 */
using Avalonia.Media;
using LannoLio.Core.Moduler;
using LannoLio.Skriv.Mallar;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv;

public sealed class SkrivModul : IModul
{
    private Geometry? _ikon;

    public string Id => "skriv";
    public string Namn => "Skriv";
    public string Beskrivning => "Brev, rapporter och CV med rubriker, listor, tabeller och bilder – Word, LibreOffice och text.";
    public string NyttDokumentText => "Nytt dokument";
    public Geometry Ikon => _ikon ??= Geometry.Parse("M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18,20H6V4H13V9H18V20M8,12H16V14H8V12M8,16H14V18H8V16Z");
    public Color Färg => Color.Parse("#2E6F9E");
    public bool ÄrTillgänglig => true;

    public IReadOnlyList<Filtyp> Filtyper { get; } =
    [
        new("Word-dokument", ".docx"),
        new("OpenDocument-text (LibreOffice)", ".odt"),
        new("Textfil", ".txt"),
    ];

    /// <summary>En mall per färdigt dokument i Skrivmallar; varje nytt dokument får en egen kopia.</summary>
    public IReadOnlyList<Mall> Mallar =>
    [
        Mall("CV", "CV med rubriker och punktlistor", Skrivmallar.CV),
        Mall("Personligt brev", "Personligt brev med brevhuvudet överst till höger", Skrivmallar.PersonligtBrev),
        Mall("Brev", "Brev med brevhuvud och inre adress", Skrivmallar.Brev),
        Mall("Mötesprotokoll", "Protokoll med mötesuppgifter, numrerade paragrafer och sidnummer", Skrivmallar.Mötesprotokoll),
        Mall("Inbjudan", "Inbjudan till ett evenemang", Skrivmallar.Inbjudan),
    ];

    private Mall Mall(string namn, string beskrivning, Func<Textdokument> bygg)
        => new(namn, beskrivning, null, värd => new SkrivDokument(this, värd, namn, bygg()));

    public IDokument SkapaNytt(IVärd värd) => new SkrivDokument(this, värd, $"Dokument {värd.NästaNummer(this)}");

    public async Task<IDokument> ÖppnaAsync(string sökväg, IVärd värd) => await SkrivDokument.ÖppnaAsync(this, värd, sökväg);
}
