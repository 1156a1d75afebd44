/*
 * Wraps a text editor and its view as one document: opening reads a file off the UI thread into a
 * new instance, and the load warnings are kept until the first activation shows them once. Saving
 * asks the host for a path when none is set or a new one is forced, writes on a worker thread, and
 * only then updates path, title and the changed flags and registers the file with the host. The
 * editor's change event drives both the unsaved flag and a version counter that rises only when
 * the editor swaps in a new document tree. Commands from the app's buttons go to the editor, its
 * text surface or the PDF export and print path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using LannoLio.Core;
using LannoLio.Core.Moduler;
using LannoLio.Skriv.Filer;
using LannoLio.Skriv.Modell;
using LannoLio.Skriv.Vy;

namespace LannoLio.Skriv;

/// <summary>
/// Ett dokument i skrivbordsprogrammet: textredigeraren plus sökvägen filen har – eller
/// inte har, om den bara finns kvar från förra gången och ska sparas på en riktig plats
/// först. Öppnar, sparar och skickar vidare utskrifts-kommandon på PDF.
/// </summary>
public sealed class SkrivDokument : IDokument
{
    private bool _ärÄndrat;
    /// <summary>
    /// Set the first time SparaAsync shows the plain-text warning and never cleared, so that
    /// warning appears at most once per instance.
    /// </summary>
    private bool _txtVarningVisad;             // bara en gång per dokument
    /// <summary>
    /// Filled only by ÖppnaAsync; Aktiverad empties it after showing it.
    /// </summary>
    private IReadOnlyList<string> _varningar = [];  // om filen öppnades – visas när fliken visas

    public SkrivDokument(IModul modul, IVärd värd, string titel,
        Textdokument? dokument = null, string? sökväg = null)
    {
        Modul = modul;
        _värd = värd;
        Titel = titel;
        Sökväg = sökväg;
        Redigerare = new Redigerare(dokument);
        _vy = new SkrivVy(Redigerare);

        // Captured by the handler below, it holds the last seen tree between events, and comparing
        // object references rather than contents is how a new version is detected.
        Textdokument senast = Redigerare.Dokument;
        Redigerare.Ändrad += (_, _) =>
        {
            // The setter raises TillståndÄndrat only when the value really flips.
            ÄrÄndrat = Redigerare.ÄrÄndrad;
            // Bara när stycke-trädet har bytts ut räknas en ny version –
            // markeringsändringar lämnar det orört.
            if (!ReferenceEquals(senast, Redigerare.Dokument))
            {
                senast = Redigerare.Dokument;
                Ändringsnummer = Ändringsnummer + 1;
            }
        };
    }

    /// <summary>Dokumentets redigerare.</summary>
    public Redigerare Redigerare { get; }

    public IModul Modul { get; }
    private readonly IVärd _värd;

    public string Titel { get; private set; }

    public string? Sökväg { get; private set; }

    public Avalonia.Controls.Control Vy => _vy;
    private readonly SkrivVy _vy;

    public bool ÄrÄndrat
    {
        get => _ärÄndrat;
        private set
        {
            // The early return keeps TillståndÄndrat from firing on every edit.
            if (_ärÄndrat == value) return;
            _ärÄndrat = value;
            TillståndÄndrat?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? TillståndÄndrat;

    /// <summary>Läser en Word-fil och lägger den i en ny textredigerare.</summary>
    public static async Task<SkrivDokument> ÖppnaAsync(IModul modul, IVärd värd, string sökväg)
    {
        // IOException and UnauthorizedAccessException are caught first, and the filter on the second catch lets
        // NotSupportedException pass through unchanged; any other failure becomes an
        // InvalidDataException whose message names the file's extension.
        Inläsning läst;
        // Läsningen körs utanför UI-tråden.
        try { läst = await Task.Run(() => Skrivfil.Läs(sökväg)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Vanligast: filen är öppen i ett annat program, eller saknas behörighet till mappen.
            throw new IOException("Filen gick inte att läsa. Är den öppen i ett annat program, eller saknas behörighet?\n\n" + e.Message, e);
        }
        catch (Exception e) when (e is not NotSupportedException)
        {
            // Allt annat – trasig XML i Open XML-filen, trasig zip, felaktig teckenkodning – ska
            // visas som ett begripligt meddelande, inte som ett stackspår.
            throw new InvalidDataException("Filen verkar inte vara en giltig "
                + Path.GetExtension(sökväg) + "-fil.\n\n" + e.Message, e);
        }
        // The object initializer runs after the constructor, so the warnings are set on the
        // finished instance; the title keeps the extension, e.g. "brev.docx".
        return new SkrivDokument(modul, värd, Path.GetFileName(sökväg), läst.Dokument, sökväg)
        {
            _varningar = läst.Varningar
        };
    }

    /// <summary>
    /// Sparar dokumentet; somNy tvingar fram en ny plats. Ett misslyckat sparande loggas
    /// och visas som ett meddelande i stället för att kastas vidare.
    /// </summary>
    public async Task<bool> SparaAsync(bool somNy)
    {
        string? sökväg = Sökväg;
        if (somNy || sökväg is null)
        {
            // Filtypen som filen redan har föreslås först.
            List<Filtyp> filtyper = [.. Modul.Filtyper.OrderBy(f => sökväg is not null && f.Matchar(sökväg) ? 0 : 1)];
            // The suggested name is the current stem plus the first type's first extension, e.g.
            // path "brev.txt" with the text type first gives "brev.txt"; with no path the stem
            // comes from Titel.
            sökväg = await _värd.VäljSparaFilAsync("Spara dokument",
                Path.GetFileNameWithoutExtension(sökväg ?? Titel) + filtyper[0].Ändelser[0],
                filtyper);
            if (sökväg is null) return false;
            // A chosen name whose extension matches no module type gets ".docx" added, e.g. "brev"
            // becomes "brev.docx".
            if (!Modul.Filtyper.Any(f => f.Matchar(sökväg)))
                sökväg += ".docx";
        }

        // The worker gets the tree object current at this point rather than reading
        // Redigerare.Dokument later.
        Textdokument dok = Redigerare.Dokument;
        long nummer = Ändringsnummer;
        try
        {
            await Task.Run(() => Skrivfil.Spara(dok, sökväg));
        }
        catch (Exception e)
        {
            // On failure nothing below runs: Sökväg and the changed flags stay as they were, so
            // the document still counts as unsaved.
            Logg.Fel("Kunde inte spara " + sökväg, e);
            await _värd.VisaMeddelandeAsync("Kunde inte spara",
                e is IOException or UnauthorizedAccessException
                    ? "Filen gick inte att spara. Är den öppen i ett annat program, eller saknas behörighet till mappen?\n\n" + e.Message
                    : e.Message);
            return false;
        }

        Sökväg = sökväg;
        Titel = Path.GetFileName(sökväg);
        if (Ändringsnummer == nummer)
        {
            Redigerare.ÄrÄndrad = false;
            ÄrÄndrat = false;
        }
        // Raised again even if ÄrÄndrat was already false, because Titel and Sökväg may have
        // changed.
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
        _värd.FilAnvänd(sökväg, Modul);

        // Textfilen innehåller bara klartext: rubriker, fetstil, listpunkter får vara kvar
        // i minnet men försvinner nästa gång filen öppnas – varnas en gång per dokument,
        // med förslaget som löser det.
        if (!_txtVarningVisad && sökväg.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            && dok.Stycken.Any(s => s.Mall != Formatmall.Normal || s.Lista != Listtyp.Ingen
                || s.Bitar.Any(b => b.Format != Teckenformat.Standard)))
        {
            // The check looks at dok, the tree that was written; any paragraph with a non-body
            // template or a list, or any run with a non-standard format, counts. The flag is set
            // before the await.
            _txtVarningVisad = true;
            await _värd.VisaMeddelandeAsync("Sparat som textfil",
                "En textfil kan bara innehålla text – rubriker, fetstil, listor och annat format finns "
                + "kvar här så länge fliken är öppen, men inte i filen.\n\n"
                + "Välj Arkiv → Spara som… och Word-dokument (.docx) för att behålla formatet.");
        }
        return true;
    }

    /// <summary>Alltid .docx – textfilen tappar formatet (se SparaAsync).</summary>
    public string KopiaÄndelse => ".docx";

    /// <summary>Räknas upp varje gång redigeringen byter ut dokumentets stycke-träd;
    /// markeringsändringar räknas inte.</summary>
    public long Ändringsnummer { get; private set; }

    /// <summary>
    /// Writes the current tree to another file without touching Sökväg, Titel or the changed flags.
    /// </summary>
    public Task SparaKopiaAsync(string sökväg)
    {
        Textdokument dok = Redigerare.Dokument;
        return Task.Run(() => Skrivfil.Spara(dok, sökväg));
    }

    /// <summary>Sparat i molnet: dokumentet räknas som sparat och får molnets titel.</summary>
    public void SparatIMolnet(string titel)
    {
        Titel = titel;
        Redigerare.ÄrÄndrad = false;
        ÄrÄndrat = false;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
    }

    public void Återställd(string titel, string? sökväg)
    {
        Titel = titel;
        Sökväg = sökväg;
        // Both flags go to true so the restored content counts as unsaved, and the event below is
        // raised even if ÄrÄndrat was already true, since title and path have changed.
        Redigerare.ÄrÄndrad = true;
        ÄrÄndrat = true;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Utför i texteditorn – från programmets egna knappar.</summary>
    public bool Utför(Kommando kommando)
    {
        Redigerare r = Redigerare;
        switch (kommando)
        {
            case Kommando.Ångra: r.Ångra(); break;
            case Kommando.GörOm: r.GörOm(); break;
            // The clipboard tasks are not awaited, so Utför returns true before the clipboard work
            // ends; true here means cut, false means copy.
            case Kommando.KlippUt: _vy.Yta.KopieraAsync(true); break;
            case Kommando.Kopiera: _vy.Yta.KopieraAsync(false); break;
            case Kommando.KlistraIn: _vy.Yta.KlistraInAsync(); break;
            case Kommando.MarkeraAllt: r.MarkeraAllt(); break;
            case Kommando.Radera: r.Radera(false); break;
            // Not awaited either; PdfAsync catches its own errors and shows them as a message.
            case Kommando.ExporteraPdf: PdfAsync(utskrift: false); break;
            case Kommando.SkrivUt: PdfAsync(utskrift: true); break;
            // False tells the caller the command was not handled here.
            default: return false;
        }
        return true;
    }

    /// <summary>Exporterar dokumentet som PDF, eller skriver en tillfällig PDF för utskrift,
    /// och öppnar filen.</summary>
    private async Task PdfAsync(bool utskrift)
    {
        string? sökväg;
        string kärnan = Path.GetFileNameWithoutExtension(Titel);
        if (utskrift)
        {
            // Print output goes to the temp folder under a clock-stamped name, e.g. Titel
            // "brev.docx" at 14:23:05 gives "brev – utskrift 142305.pdf".
            string mapp = Path.Combine(Path.GetTempPath(), "LannoLio");
            Directory.CreateDirectory(mapp);
            sökväg = Path.Combine(mapp, $"{kärnan} – utskrift {DateTime.Now:HHmmss}.pdf");
        }
        else
        {
            sökväg = await _värd.VäljSparaFilAsync("Exportera som PDF", kärnan + ".pdf",
                [new Filtyp("PDF-dokument", ".pdf")]);
            // On cancel, focus goes back to the text and nothing is written.
            if (sökväg is null) { _vy.FokuseraText(); return; }
            // E.g. "rapport" becomes "rapport.pdf".
            if (!sökväg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) sökväg += ".pdf";
        }

        Textdokument dok = Redigerare.Dokument;
        try
        {
            // Both branches leave sökväg non-null here; the "!" only silences the null check.
            await Task.Run(() => PdfExport.Spara(dok, sökväg!));
            // Export and print both end by opening the file; a failure here lands in the same
            // catch as a failed write.
            Systemet.Öppna(sökväg);
        }
        catch (Exception e)
        {
            Logg.Fel("Kunde inte skapa PDF " + sökväg, e);
            await _värd.VisaMeddelandeAsync("Kunde inte skapa PDF-filen", e.Message);
        }
        // Runs after both success and failure.
        _vy.FokuseraText();   // redigeringsytan
    }

    /// <summary>Aktiveringen ger tangentbordsfokus till textrutan och visar, en gång,
    /// varningarna från inläsningen av filen.</summary>
    public async void Aktiverad()
    {
        _vy.FokuseraText();
        if (_varningar.Count == 0) return;
        string text = string.Join("\n\n", _varningar);
        // Cleared before the await, so activating again while the message is open does not show
        // the warnings a second time.
        _varningar = [];
        await _värd.VisaMeddelandeAsync("Bra att veta om filen", text);
        // Focus is set again because the message took it away.
        _vy.FokuseraText();
    }
}
