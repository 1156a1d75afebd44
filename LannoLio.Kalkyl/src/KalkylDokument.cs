/*
 * Wraps one Arbetsbok as an IDokument and keeps one KalkylVy per Kalkylblad in _vyer, showing the
 * current one through the ContentControl that Vy returns. ÖppnaAsync reads the file on a
 * background thread and turns read failures into exceptions whose messages are meant for the user.
 * Warnings found while loading wait in _varningar until Aktiverad shows them once. Saving, copying
 * and PDF output also run Kalkylfil or PdfExport on a background thread, after the active sheet
 * has been captured on the calling thread. Any change to the workbook's sheets sets ÄrÄndrat,
 * increments Ändringsnummer and drops views of sheets that no longer exist.
 */
using Avalonia.Controls;
using LannoLio.Core;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;
using LannoLio.Kalkyl.Filer;
using LannoLio.Kalkyl.Motor;
using LannoLio.Kalkyl.Vy;

namespace LannoLio.Kalkyl;

/// <summary>Ett öppet kalkylblad.</summary>
public sealed partial class KalkylDokument : IDokument
{
    private readonly IVärd _värd;
    private readonly ContentControl _yta = new();
    private readonly Bladflikar _flikar;
    /// <summary>
    /// Keyed by sheet; the BladÄndrade handler removes entries whose sheet Bok.IndexAv no longer
    /// finds.
    /// </summary>
    private readonly Dictionary<Kalkylblad, KalkylVy> _vyer = [];
    /// <summary>
    /// Blad and every editing command go through this view, so the constructor must finish with a
    /// VisaBlad call.
    /// </summary>
    private KalkylVy _vy;
    private bool _ärÄndrat;
    /// <summary>
    /// Limits the CSV data-loss message to once per document, however often it is saved as CSV.
    /// </summary>
    private bool _csvVarningVisad;
    /// <summary>
    /// Filled only by the object initializer in ÖppnaAsync and emptied by Aktiverad once shown.
    /// </summary>
    private IReadOnlyList<string> _varningar = [];

    public KalkylDokument(IModul modul, IVärd värd, string titel,
        Arbetsbok? bok = null, string? sökväg = null)
    {
        Modul = modul;
        _värd = värd;
        Titel = titel;
        Sökväg = sökväg;
        Bok = bok ?? Arbetsbok.Ny();
        // Bok.Blad[0] needs at least one sheet, and TaBortAsync refuses to remove the last one.
        _flikar = new Bladflikar(Bok, Bok.Blad[0]);
        _flikar.Valt += VisaBlad;
        // The results are discarded because event handlers cannot await; each async method
        // restores focus itself.
        _flikar.BytNamnBegärt += blad => _ = BytNamnAsync(blad);
        _flikar.TaBortBegärt += blad => _ = TaBortAsync(blad);
        Bok.BladÄndrade += (_, _) =>
        {
            ÄrÄndrat = true;
            Ändringsnummer++;
            // ToList takes a snapshot of the keys, so removing entries from _vyer does not break
            // the enumeration.
            foreach (var borttaget in _vyer.Keys.Where(c => Bok.IndexAv(c) < 0).ToList())
                _vyer.Remove(borttaget);
            // If the visible sheet itself was removed, the first sheet is shown instead.
            if (Bok.IndexAv(Blad) < 0) VisaBlad(Bok.Blad[0]);
        };
        VisaBlad(Bok.Blad[0]);
    }

    /// <summary>Döper om ett blad.</summary>
    private async Task BytNamnAsync(Kalkylblad blad)
    {
        if (TopLevel.GetTopLevel(_yta) is not Window fönster) return;
        var rutan = new Namndialog(blad.Namn, namn => Bok.Namnfel(namn, blad));
        await rutan.ShowDialog(fönster);
        // A cancelled dialog (null) or an unchanged name leaves the workbook untouched.
        if (rutan.Resultat is { } nytt && nytt != blad.Namn) Bok.BytNamn(blad, nytt);
        _vy.FokuseraRutnät();
    }

    /// <summary>Tar bort ett blad efter bekräftelse.</summary>
    private async Task TaBortAsync(Kalkylblad blad)
    {
        if (TopLevel.GetTopLevel(_yta) is not Window fönster) return;
        // Keeps the workbook at one sheet or more.
        if (Bok.Blad.Count <= 1) return;
        int svar = await Dialog.FrågaAsync(fönster, "Ta bort blad",
            $"Vill du ta bort bladet \"{blad.Namn}\"? Det går inte att ångra.\n\n" +
            "Formler på andra blad som läser från det visar #REFERENS!.",
            "Ta bort", "Avbryt");
        // 0 is the first button, "Ta bort"; any other answer cancels.
        if (svar != 0) { _vy.FokuseraRutnät(); return; }
        int läge = Bok.IndexAv(blad);
        // The view moves away before the sheet is removed. With sheets A, B and C, deleting B
        // (index 1) shows A, and deleting A (index 0) shows B. A count of at least two guarantees
        // that index 1 exists.
        if (ReferenceEquals(blad, Blad)) VisaBlad(Bok.Blad[läge > 0 ? läge - 1 : 1]);
        Bok.TaBort(blad);
    }

    public static async Task<KalkylDokument> ÖppnaAsync(IModul modul, IVärd värd, string sökväg)
    {
        Inläsning läst;
        try
        {
            läst = await Task.Run(() => Kalkylfil.Läs(sökväg));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new IOException(
                $"Filen gick inte att läsa. Är den öppen i ett annat program, eller saknas behörighet?\n\n{e.Message}", e);
        }
        catch (Exception e) when (e is not NotSupportedException)
        {
            throw new InvalidDataException(
                $"Filen verkar inte vara en giltig {Path.GetExtension(sökväg)}-fil.\n\n{e.Message}", e);
        }
        return new KalkylDokument(modul, värd, Path.GetFileName(sökväg), läst.Bok, sökväg)
        {
            _varningar = läst.Varningar
        };
    }

    public Arbetsbok Bok { get; }

    /// <summary>Aktuellt kalkylblad.</summary>
    public Kalkylblad Blad => _vy.Blad;
    public IModul Modul { get; }
    public string Titel { get; private set; }
    public string? Sökväg { get; private set; }
    public Control Vy => _yta;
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

    public async Task<bool> SparaAsync(bool somNy)
    {
        // If the view does not confirm, the save stops and returns false, just as a cancelled
        // dialog does.
        if (!_vy.Bekräfta()) return false;
        string? sökväg = Sökväg;
        if (somNy || sökväg is null)
        {
            // Sökvägens egen ändelse först, övriga bakom.
            var filtyper = Modul.Filtyper
                .OrderBy(f => sökväg is not null && f.Matchar(sökväg) ? 0 : 1).ToList();
            // For a file saved as "Budget.csv", Save As suggests "Budget.csv". An unsaved document
            // uses its title plus the first file type's first extension.
            string förslag = Path.GetFileNameWithoutExtension(sökväg ?? Titel) + filtyper[0].Ändelser[0];
            var val = await _värd.VäljSparaFilAsync("Spara kalkylblad", förslag, filtyper);
            if (val is null) return false;
            sökväg = val;
            // A name that matches no known file type is saved as xlsx: "rapport" becomes
            // "rapport.xlsx".
            if (!Modul.Filtyper.Any(f => f.Matchar(sökväg))) sökväg += ".xlsx";
        }
        long nummer = Ändringsnummer;
        try
        {
            // Captured here so the background task never reads _vy.
            var aktivt = Blad;
            // Filen skrivs i en bakgrundstråd, så stora kalkyler fryser inte programmet.
            await Task.Run(() => Kalkylfil.Spara(Bok, sökväg, aktivt));
        }
        catch (Exception e)
        {
            Logg.Fel($"Kunde inte spara {sökväg}", e);
            await _värd.VisaMeddelandeAsync("Kunde inte spara", e is IOException or UnauthorizedAccessException
                ? $"Filen gick inte att spara. Är den öppen i ett annat program, eller saknas behörighet till mappen?\n\n{e.Message}"
                : e.Message);
            return false;
        }
        // Path, title and the modified flag change only after a successful write, so a failed save
        // leaves them as they were.
        Sökväg = sökväg;
        Titel = Path.GetFileName(sökväg);
        if (Ändringsnummer == nummer) ÄrÄndrat = false;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
        _värd.FilAnvänd(sökväg, Modul);

        // The message appears only when something is really lost: there are extra sheets, or the
        // active sheet has formulas.
        if (!_csvVarningVisad && sökväg.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            && (Bok.Blad.Count > 1 || Blad.Celler.Any(c => c.Value.ÄrFormel)))
        {
            _csvVarningVisad = true;
            string bladnotis = Bok.Blad.Count > 1
                ? $"Bara bladet \"{Blad.Namn}\" sparades – en CSV-fil kan bara ha ett blad. "
                : "";
            await _värd.VisaMeddelandeAsync("Sparat som CSV",
                bladnotis + "CSV-filer kan bara innehålla värden. Formlerna finns kvar här så länge fliken " +
                "är öppen, men i filen har de blivit sina resultat.\n\n" +
                "Välj Arkiv → Spara som… och Excel-arbetsbok (.xlsx) för att behålla formlerna och alla blad.");
        }
        return true;
    }

    public string KopiaÄndelse => ".xlsx";
    public long Ändringsnummer { get; private set; }

    /// <summary>
    /// Unlike SparaAsync, this writes to the given path without confirming the view and without
    /// touching Sökväg, Titel or ÄrÄndrat.
    /// </summary>
    public Task SparaKopiaAsync(string sökväg)
    {
        var aktivt = Blad;
        return Task.Run(() => Kalkylfil.Spara(Bok, sökväg, aktivt));
    }

    /// <summary>
    /// Marks the restored content as unsaved by setting the field directly, so TillståndÄndrat
    /// fires even if the flag was already true.
    /// </summary>
    public void Återställd(string titel, string? sökväg)
    {
        Titel = titel;
        Sökväg = sökväg;
        _ärÄndrat = true;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// True means the command was accepted, not finished, because the async commands are started
    /// without awaiting. False lets the caller handle commands this document does not know.
    /// </summary>
    public bool Utför(Kommando kommando)
    {
        switch (kommando)
        {
            case Kommando.Ångra: _vy.Ångra(); break;
            case Kommando.GörOm: _vy.GörOm(); break;
            case Kommando.Kopiera: _ = _vy.KopieraAsync(klipp: false); break;
            case Kommando.KlippUt: _ = _vy.KopieraAsync(klipp: true); break;
            case Kommando.KlistraIn: _ = _vy.KlistraInAsync(); break;
            case Kommando.MarkeraAllt: _vy.Rutnät.MarkeraAllt(); break;
            case Kommando.Radera: _vy.Radera(); break;
            case Kommando.ExporteraPdf: _ = PdfAsync(false); break;
            case Kommando.SkrivUt: _ = PdfAsync(true); break;
            default: return false;
        }
        return true;
    }

    private async Task PdfAsync(bool utskrift)
    {
        if (!_vy.Bekräfta()) return;
        if (TopLevel.GetTopLevel(_yta) is not Window fönster) return;
        var rutan = new PdfDialog(Blad, _vy.Rutnät.Markering, Titel, utskrift);
        await rutan.ShowDialog(fönster);
        if (rutan.Resultat is not { } inställningar) { _vy.FokuseraRutnät(); return; }

        string sökväg;
        string basnamn = Path.GetFileNameWithoutExtension(Titel);
        if (utskrift)
        {
            // Printing skips the save dialog. The HHmmss stamp gives each print job its own file
            // in the temp folder.
            var katalog = Path.Combine(Path.GetTempPath(), "LannoLio");
            Directory.CreateDirectory(katalog);
            sökväg = Path.Combine(katalog, $"{basnamn} – utskrift {DateTime.Now:HHmmss}.pdf");
        }
        else
        {
            var val = await _värd.VäljSparaFilAsync("Exportera som PDF", basnamn + ".pdf",
                [new Filtyp("PDF-dokument", ".pdf")]);
            if (val is null) { _vy.FokuseraRutnät(); return; }
            sökväg = val;
            // Adds ".pdf" if the chosen name lacks it, compared without regard to case.
            if (!sökväg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) sökväg += ".pdf";
        }

        try
        {
            var blad = Blad;
            // PDF-byggandet görs i en bakgrundstråd, så programmet inte fryser
            // medan en stor rapport byggs.
            await Task.Run(() =>
            {
                // AllaBlad exports the whole workbook; otherwise only the sheet captured above is
                // exported.
                if (inställningar.AllaBlad) PdfExport.SparaAlla(Bok, inställningar, sökväg);
                else PdfExport.Spara(blad, inställningar, sökväg);
            });
            Systemet.Öppna(sökväg);
        }
        catch (Exception e)
        {
            Logg.Fel($"Kunde inte skapa PDF {sökväg}", e);
            await _värd.VisaMeddelandeAsync("Kunde inte skapa PDF-filen", e is IOException or UnauthorizedAccessException
                ? $"Filen gick inte att spara. Är den öppen i ett annat program?\n\n{e.Message}"
                : e.Message);
        }
        _vy.FokuseraRutnät();
    }

    /// <summary>
    /// The warnings are cleared before the await, so activating the document again while the
    /// message is open does not show them a second time.
    /// </summary>
    public async void Aktiverad()
    {
        _vy.FokuseraRutnät();
        if (_varningar.Count == 0) return;
        var text = string.Join("\n\n", _varningar);
        _varningar = [];
        await _värd.VisaMeddelandeAsync("Bra att veta om filen", text);
        _vy.FokuseraRutnät();
    }

    /// <summary>
    /// Handles view changes the same way as sheet changes: marks the document modified and
    /// increments Ändringsnummer.
    /// </summary>
    private void VyÄndrad(object? avsändare, EventArgs e)
    {
        ÄrÄndrat = true;
        Ändringsnummer++;
    }
}
