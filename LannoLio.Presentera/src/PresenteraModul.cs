/*
 * Registers the presentation module with the host: its identity, icon, colour and file types, and
 * creates and opens slide-deck documents. Presentationsfil picks the format from the extension:
 * .pptx and .odp are packages, and the module's own extension holds the deck's JSON as it is. The
 * icon geometry and the cloud format object are created on first use and cached in fields.
 */
using Avalonia.Media;
using LannoLio.Core.Moln;
using LannoLio.Core.Moduler;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoLio.Presentera;

public sealed class PresenteraModul : IModul
{
    private Geometry? _ikon;
    private PresenteraMoln? _moln;

    /// <summary>Presenteras eget format: bildspelets JSON, utan förlust.</summary>
    public const string EgenÄndelse = ".presentera";

    public string Id => "presentera";
    public string Namn => "Presentera";
    public string Beskrivning => "Bildspel med teman, former och bilder – PowerPoint och LibreOffice.";
    public string NyttDokumentText => "Ny presentation";
    public Geometry Ikon => _ikon ??= Geometry.Parse("M2,3H10A2,2 0 0,1 12,1A2,2 0 0,1 14,3H22V5H21V16H15.25L17,22H15L13.25,16H10.75L9,22H7L8.75,16H3V5H2V3M5,5V14H19V5H5Z");
    public Color Färg => Color.Parse("#C2410C");
    public bool ÄrTillgänglig => true;

    /// <summary>
    /// The title takes the host's running number for this module, e.g. "Presentation 2".
    /// </summary>
    public IDokument SkapaNytt(IVärd värd)
        => new PresenteraDokument(this, värd, $"Presentation {värd.NästaNummer(this)}");

    public IMolnformat? Moln => _moln ??= new PresenteraMoln(this);

    public async Task<IDokument> ÖppnaAsync(string sökväg, IVärd värd)
        => await PresenteraDokument.ÖppnaAsync(this, värd, sökväg);

    /// <summary>The first type's extension is the one Save As suggests for a new presentation.</summary>
    public IReadOnlyList<Filtyp> Filtyper { get; } =
    [
        new("PowerPoint-presentation", ".pptx"),
        new("OpenDocument-presentation (LibreOffice)", ".odp"),
        new("LannoLio-presentation", EgenÄndelse)
    ];
}
