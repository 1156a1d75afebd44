/*
 * Wraps one slide deck and its editor view as a document. Opening reads the file off the UI thread
 * and keeps the import filter's warnings until the first activation shows them once. Saving asks
 * the host for a path when none is set or a new one is forced, commits an open text box, copies
 * the deck on the UI thread and writes the copy on a worker thread; only then are path, title and
 * the changed flag updated. The deck is always read from the view, because undo and redo replace
 * it there. PDF export and printing draw the slides on the UI thread and build the PDF on a worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using LannoLio.Core;
using LannoLio.Core.Moduler;
using LannoLio.Presentera.Filer;
using LannoLio.Presentera.Modell;
using LannoLio.Presentera.Vy;

namespace LannoLio.Presentera;

/// <summary>En öppen presentation: redigeraren plus sökvägen filen har, om den har någon.</summary>
public sealed class PresenteraDokument : IDokument
{
    private readonly IVärd _värd;
    private readonly PresenteraVy _vy;
    private bool _ärÄndrat;
    /// <summary>
    /// Filled only by ÖppnaAsync; Aktiverad empties it after showing it.
    /// </summary>
    private IReadOnlyList<string> _varningar = [];

    public PresenteraDokument(IModul modul, IVärd värd, string titel,
        Bildspel? spel = null, string? sökväg = null)
    {
        Modul = modul;
        _värd = värd;
        Titel = titel;
        Sökväg = sökväg;
        _vy = new PresenteraVy(spel ?? Bildspel.Nytt());
        _vy.Ändrad += () =>
        {
            ÄrÄndrat = true;
            Ändringsnummer++;
        };
    }

    public static async Task<PresenteraDokument> ÖppnaAsync(IModul modul, IVärd värd, string sökväg)
    {
        Presentationsinläsning läst;
        try { läst = await Task.Run(() => Presentationsfil.Läs(sökväg)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new IOException("Filen gick inte att läsa. Är den öppen i ett annat program, eller saknas behörighet?\n\n" + e.Message, e);
        }
        catch (Exception e) when (e is not NotSupportedException)
        {
            throw new InvalidDataException("Filen verkar inte vara en giltig "
                + Path.GetExtension(sökväg) + "-fil.\n\n" + e.Message, e);
        }
        return new PresenteraDokument(modul, värd, Path.GetFileName(sökväg), läst.Spel, sökväg)
        {
            _varningar = läst.Varningar
        };
    }

    /// <summary>Bildspelet som visas – byts ut av ångra och gör om, så det läses alltid ur vyn.</summary>
    public Bildspel Spel => _vy.Spel;

    public IModul Modul { get; }
    public string Titel { get; private set; }
    public string? Sökväg { get; private set; }
    public Control Vy => _vy;
    public event EventHandler? TillståndÄndrat;

    public bool ÄrÄndrat
    {
        get => _ärÄndrat;
        private set
        {
            if (_ärÄndrat == value) return;
            _ärÄndrat = value;
            TillståndÄndrat?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Skriver in en textruta som redigeras, så att den följer med när bildspelet läses.</summary>
    public void Bekräfta() => _vy.StängTextredigering();

    public async Task<bool> SparaAsync(bool alltidNyFil = false)
    {
        string? sökväg = Sökväg;
        if (alltidNyFil || sökväg is null)
        {
            // Filtypen som filen redan har föreslås först.
            List<Filtyp> filtyper = [.. Modul.Filtyper.OrderBy(f => sökväg is not null && f.Matchar(sökväg) ? 0 : 1)];
            sökväg = await _värd.VäljSparaFilAsync("Spara presentation",
                Path.GetFileNameWithoutExtension(sökväg ?? Titel) + filtyper[0].Ändelser[0], filtyper);
            if (sökväg is null) return false;
            // A name that matches no known type is saved as PowerPoint: "tal" becomes "tal.pptx".
            if (!Modul.Filtyper.Any(f => f.Matchar(sökväg))) sökväg += ".pptx";
        }
        Bekräfta();
        // The copy is taken here, because the view edits the deck's JSON tree on this thread.
        Bildspel kopia = Spel.Kopia();
        long nummer = Ändringsnummer;
        try
        {
            await Task.Run(() => Presentationsfil.Spara(kopia, sökväg));
        }
        catch (Exception e)
        {
            Logg.Fel("Kunde inte spara " + sökväg, e);
            await _värd.VisaMeddelandeAsync("Kunde inte spara",
                e is IOException or UnauthorizedAccessException
                    ? "Filen gick inte att spara. Är den öppen i ett annat program, eller saknas behörighet till mappen?\n\n" + e.Message
                    : e.Message);
            return false;
        }
        Sökväg = sökväg;
        Titel = Path.GetFileName(sökväg);
        if (Ändringsnummer == nummer) ÄrÄndrat = false;
        // Raised again even if ÄrÄndrat was already false, because Titel and Sökväg may have changed.
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
        _värd.FilAnvänd(sökväg, Modul);
        return true;
    }

    /// <summary>Sparat i molnet under den titeln: inget osparat finns kvar.</summary>
    public void SparatIMolnet(string titel)
    {
        Titel = titel;
        ÄrÄndrat = false;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Det egna formatet: hela bildspelet utan förlust.</summary>
    public string KopiaÄndelse => PresenteraModul.EgenÄndelse;
    public long Ändringsnummer { get; private set; }

    /// <summary>
    /// Writes the deck to another file without touching Sökväg, Titel or the changed flag.
    /// </summary>
    public Task SparaKopiaAsync(string sökväg)
    {
        Bildspel kopia = Spel.Kopia();
        return Task.Run(() => Presentationsfil.Spara(kopia, sökväg));
    }

    public void Återställd(string titel, string? sökväg)
    {
        Titel = titel;
        Sökväg = sökväg;
        _ärÄndrat = true;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The view has no clipboard and no select-all, so those commands give false.
    /// </summary>
    public bool Utför(Kommando kommando)
    {
        switch (kommando)
        {
            // Focus goes back to the canvas (the menu or a closed text box held it), so F5 and Ctrl+Z work on.
            case Kommando.Ångra: _vy.Ångra(); _vy.Fokusera(); break;
            case Kommando.GörOm: _vy.GörOm(); _vy.Fokusera(); break;
            case Kommando.Radera: _vy.TaBortObjekt(); _vy.Fokusera(); break;
            case Kommando.ExporteraPdf: _ = PdfAsync(utskrift: false); break;
            case Kommando.SkrivUt: _ = PdfAsync(utskrift: true); break;
            default: return false;
        }
        return true;
    }

    /// <summary>Exporterar bildspelet som PDF, eller skriver en tillfällig PDF för utskrift,
    /// och öppnar filen.</summary>
    private async Task PdfAsync(bool utskrift)
    {
        string? sökväg;
        string kärnan = Path.GetFileNameWithoutExtension(Titel);
        if (utskrift)
        {
            string mapp = Path.Combine(Path.GetTempPath(), "LannoLio");
            Directory.CreateDirectory(mapp);
            sökväg = Path.Combine(mapp, $"{kärnan} – utskrift {DateTime.Now:HHmmss}.pdf");
        }
        else
        {
            sökväg = await _värd.VäljSparaFilAsync("Exportera som PDF", kärnan + ".pdf",
                [new Filtyp("PDF-dokument", ".pdf")]);
            if (sökväg is null) { _vy.Fokusera(); return; }
            if (!sökväg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) sökväg += ".pdf";
        }

        try
        {
            Bekräfta();
            Bildspel kopia = Spel.Kopia();
            // The slides are drawn here on the UI thread (the renderer's picture cache is not
            // shared across threads); only the PDF itself is built on a worker.
            List<byte[]> bilder = PdfExport.RitaBilder(kopia);
            await Task.Run(() => PdfExport.Spara(bilder, kopia, sökväg));
            Systemet.Öppna(sökväg);
        }
        catch (Exception e)
        {
            Logg.Fel("Kunde inte skapa PDF " + sökväg, e);
            await _värd.VisaMeddelandeAsync("Kunde inte skapa PDF-filen", e.Message);
        }
        _vy.Fokusera();
    }

    /// <summary>Ger redigeringsytan fokus och visar, en gång, varningarna från inläsningen.</summary>
    public async void Aktiverad()
    {
        _vy.Fokusera();
        if (_varningar.Count == 0) return;
        string text = string.Join("\n\n", _varningar);
        // Cleared before the await, so activating again while the message is open does not show
        // the warnings a second time.
        _varningar = [];
        await _värd.VisaMeddelandeAsync("Bra att veta om filen", text);
        _vy.Fokusera();
    }
}
