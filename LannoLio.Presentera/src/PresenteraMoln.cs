/*
 * Connects the presentation module to cloud storage. Opening parses the stored JSON into a slide
 * deck, reading blank content as an empty object, and wraps it in a document. Saving returns the
 * deck's JSON, a fixed kind marker, a text summary and a thumbnail.
 */
using LannoLio.Core.Moduler;
using LannoLio.Core.Moln;
using LannoLio.Presentera.Modell;

namespace LannoLio.Presentera;

/// <summary>Presentera som molnformat: dokumenten lagras som JSON utan fil.</summary>
public sealed class PresenteraMoln(PresenteraModul modul) : IMolnformat
{
    private readonly PresenteraModul _modul = modul;

    public string Sort => "presentera";

    public IDokument Öppna(MolnDokument dokument, IVärd värd) =>
        new PresenteraDokument(_modul, värd, dokument.Titel,
            Bildspel.Läs(string.IsNullOrWhiteSpace(dokument.Innehåll) ? "{}" : dokument.Innehåll), null);

    public MolnInnehåll? Innehåll(IDokument dokument, MolnKoppling? koppling)
    {
        // Documents of any other kind give null.
        if (dokument is not PresenteraDokument pd) return null;
        // A text box still open in the editor is committed first, so its text is sent too.
        pd.Bekräfta();
        Bildspel spel = pd.Spel;
        return new MolnInnehåll(spel.TillJson(), "{\"kind\":\"presentera\"}", spel.Utdrag(), spel.Miniatyr());
    }
}
