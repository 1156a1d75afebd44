/*
 * Runs the main window's tab strip. The constructor adds a start tab that is never closed, each
 * further tab shows one document, and menu commands act on the active tab's document. Two timers
 * drive background work: one writes recovery copies of unsaved documents on a clamped interval,
 * the other searches for updates every twelve hours. _kopior ties each document to its latest
 * copy, so a copy is rewritten only when the document's Version has moved and is deleted once the
 * document is saved, closed or reverted. Closing the window, or installing an update, first routes
 * every unsaved tab through StängAsync, and _fårStänga then lets the next close pass straight
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core;
using LannoLio.Core.Aterstallning;
using LannoLio.Core.Installningar;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;
using LannoLio.Core.Uppdatering;
using LannoLio.App.Views;

namespace LannoLio.App;

/// <summary>Huvudfönstret: startsida, flikar med öppna dokument, menyer och genvägar.</summary>
public partial class MainWindow : Window, IVärd
{
    /// <summary>
    /// Null when the recovery folder could not be created, and null again after
    /// AvslutaÅterställning, so every use checks it first.
    /// </summary>
    private Återställning? _återställning;
    /// <summary>
    /// Set while SparaKopiorAsync runs, so a timer tick that arrives during a slow copy returns at
    /// once.
    /// </summary>
    bool _kopierar;
    /// <summary>
    /// Set once every unsaved tab has been handled, or when an install is under way, so the next
    /// OnClosing lets the window close without asking again.
    /// </summary>
    bool _fårStänga;
    readonly DispatcherTimer _kopieklocka = new();
    /// <summary>
    /// Per document, the folder its last recovery copy was written to and the document Version it
    /// was written at.
    /// </summary>
    readonly Dictionary<IDokument, (string Katalog, long Version)> _kopior = new();
    /// <summary>
    /// Drives automatic update searches after the first one, which is started separately ten
    /// seconds after start.
    /// </summary>
    readonly DispatcherTimer _uppdateringsklocka = new() { Interval = TimeSpan.FromHours(12) };

    /// <summary>En öppen flik: vyn, dokumentet (om det finns något att spara) och knappen i flikraden.</summary>
    sealed class Flik
    {
        public required Control Vy;
        public IDokument? Dokument;
        public required Button Knapp;
        public required TextBlock Rubrik;
        /// <summary>
        /// Empty for document tabs; "start" and "om" mark the special tabs, and VisaOm finds the
        /// about tab by this key.
        /// </summary>
        public string Nyckel = "";
    }

    /// <summary>
    /// Kept in the same order as the buttons in Flikrad. The constructor adds the start tab first
    /// and StängAsync refuses to remove it, so index 0 always holds it.
    /// </summary>
    readonly List<Flik> _flikar = [];
    /// <summary>
    /// Per module id, the highest running number NästaNummer has handed out; it only grows, so
    /// numbers of closed tabs are not reused.
    /// </summary>
    readonly Dictionary<string, int> _löpnummer = [];
    /// <summary>
    /// Assigned by the constructor's first Visa call, so it is set from then on despite the null!
    /// initializer.
    /// </summary>
    Flik _aktiv = null!;
    Flik _startflik = null!;

    /// <summary>
    /// Path geometry for the icon of the new-from-template menu item, parsed in ByggNyttMenyn.
    /// </summary>
    public const string Mallikon = "M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18,20H6V4H13V9H18V20M12,10.5L13.2,13.1L16,13.4L13.9,15.3L14.5,18L12,16.6L9.5,18L10.1,15.3L8,13.4L10.8,13.1L12,10.5Z";

    /// <summary>
    /// Menu items and the start tab are created before the timers start, so later ticks and the
    /// delayed offers always find them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ByggNyttMenyn();

        // Kept in _startflik so StängAsync, menu enablement and Startsida_Click can recognise the
        // start tab; it gets no close button and the key "start".
        _startflik = LäggTillFlik(new Startsida(this), null, "Startsida", Ui.Geometri("Ikon.Hem"), null, false, "start");
        Visa(_startflik);

        StartaUppdateringar();
        StartaÅterställning();
        VisaTemaval();
    }

    void StartaÅterställning()
    {
        // If the recovery folder cannot be created, no copies are kept and no recovery is offered
        // in this run.
        try
        {
            _återställning = new Återställning();
        }
        catch (Exception ex)
        {
            Logg.Fel("Kunde inte skapa mappen för återställningskopior", ex);
            return;
        }

        // The setting is clamped to 1–60 minutes, so 0 gives one minute and 90 gives sixty.
        _kopieklocka.Interval = TimeSpan.FromMinutes(
            Math.Clamp(Inställningar.Nuvarande.AutosparaMinuter, 1, 60));
        _kopieklocka.Tick += async (_, _) => await SparaKopiorAsync();
        _kopieklocka.Start();

        // Efter att fönstret visats.
        DispatcherTimer.RunOnce(() => _ = ErbjudÅterställningAsync(),
            TimeSpan.FromMilliseconds(400));
    }

    /// <summary>Sparar kopior av alla osparade dokument, innan dokumenten (eller modulerna) hinner höras av.</summary>
    async Task SparaKopiorAsync()
    {
        if (_återställning is null) return;

        // The list is snapshotted with ToList because each await below can let tabs open or close
        // while the loop runs.
        foreach (var dok in _flikar.Select(f => f.Dokument)
                     .Where(d => d is { KanSparas: true, ÄrÄndrat: true }).ToList())
        {
            try
            {
                if (_återställning is null) return;   // fönstret har stängts
                if (!_flikar.Any(f => f.Dokument == dok)) continue;   // fliken har stängts
                // Skips the write when the Version recorded with the last copy equals the current
                // one, so an idle tick writes nothing.
                if (dok!.Version == _kopior.GetValueOrDefault(dok).Version)
                    continue;

                // The old copy is deleted before the new one is written, so each document keeps at
                // most one copy folder.
                if (_kopior.ContainsKey(dok))
                    _återställning.TaBort(_kopior[dok].Katalog);

                // SparaAsync returns the folder it wrote, which GlömKopia later deletes.
                string katalog = await _återställning.SparaAsync(dok, dok.Version);

                _kopior[dok] = (katalog, dok.Version);
            }
            catch (OperationCanceledException) { Logg.Info("Kopian avbröts (menyn stängdes)"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Logg.Fel("Kunde inte skapa återställningskopia av " + dok!.Titel, ex); }
        }
    }

    /// <summary>Kopian behövs inte längre när dokumentet sparats, stängts eller ändringarna förkastats.</summary>
    void GlömKopia(IDokument dok)
    {
        // A document without a copy does nothing; otherwise the entry is removed first and then
        // its folder.
        if (!_kopior.Remove(dok, out var kopia)) return;
        _återställning?.TaBort(kopia.Katalog);
    }

    /// <summary>Frågar om dokument som lämnats kvar efter att LannoLio stängts ofrivilligt.</summary>
    async Task ErbjudÅterställningAsync()
    {
        if (_återställning is null) return;

        IReadOnlyList<(string Katalog, IReadOnlyList<Kopiainfo> Kopior)> kvar;

        try
        {
            // Kvarlämnade returns the folders left behind, each with its copies; any failure ends
            // the offer without asking.
            kvar = _återställning.Kvarlämnade();
        }
        catch (Exception ex)
        {
            Logg.Fel("Kunde inte leta efter återställningskopior", ex);
            return;
        }

        if (kvar.Count == 0) return;

        // The dialog lists the copies from every folder together.
        var poster = kvar.SelectMany(m => m.Kopior).ToList();
        Logg.Info($"Hittade {poster.Count} återställningskopior från en tidigare körning");

        var dialog = new Återställningsdialog(poster);
        await dialog.ShowDialog(this);

        // A cancelled dialog leaves Valda null, and the folders stay for the next start.
        if (dialog.Valda is not { } valda) return;

        var misslyckade = new List<string>();

        foreach (var kopia in valda)
        {
            // Each copy records the id of the module that wrote it; a missing module is turned
            // into an exception so it is reported like any other failure.
            var modul = ModulRegister.Alla.FirstOrDefault(m => m.Id == kopia.ModulId);

            try
            {
                if (modul is null)
                    throw new InvalidOperationException($"Modulen \"{kopia.ModulId}\" finns inte.");

                var dokument = await modul.ÖppnaAsync(kopia.Fil, this);
                // Hands over the title and path stored with the copy in place of those of the copy
                // file just opened.
                dokument.Återställd(kopia.Titel, kopia.Sökväg);
                VisaDokument(dokument);
            }
            catch (Exception ex)
            {
                Logg.Fel($"Kunde inte återställa {kopia.Titel} från {kopia.Fil}", ex);
                misslyckade.Add($"{kopia.Titel}: {ex.Message}");
            }
        }

        if (misslyckade.Count > 0)
        {
            // Kopiorna ligger kvar så att de kan försökas igen.
            await Dialog.VisaAsync(this, "Återställning",
                "Några dokument gick inte att återställa. Kopiorna finns kvar i mappen\n" +
                _återställning.Rot + "\n\n" + string.Join("\n", misslyckade));
            return;
        }

        // Reached only when every chosen copy opened; then all leftover folders are cleared,
        // including copies the user did not choose.
        foreach (var (katalog, _) in kvar)
            Återställning.RensaMapp(katalog);
    }

    /// <summary>
    /// Called from OnClosed and before an install shuts down; nulling the field makes a second call
    /// do nothing beyond stopping the timer.
    /// </summary>
    void AvslutaÅterställning()
    {
        _kopieklocka.Stop();

        _återställning?.Dispose();
        _återställning = null;
    }

    // ---- Flikar ----

    Flik LäggTillFlik(Control vy, IDokument? dokument, string rubrik,
        Geometry ikon, Avalonia.Media.Color? färg, bool stängknapp, string nyckel)
    {
        // The caption is capped at 190 wide and trimmed with an ellipsis, so a long title cannot
        // widen the tab strip.
        var rubriktext = new TextBlock
        {
            Text = rubrik,
            MaxWidth = 190,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var knapp = new Button
        {
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7,
                Children =
                {
                    new PathIcon
                    {
                        // With no colour Foreground stays null, so the icon takes the button's
                        // text colour.
                        Data = ikon, Width = 14, Height = 14,
                        Foreground = färg is { } f ? new SolidColorBrush(f) : null,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    rubriktext,
                },
            },
        };

        var flik = new Flik { Vy = vy, Dokument = dokument, Knapp = knapp, Rubrik = rubriktext, Nyckel = nyckel };
        // Clicking the tab shows it; this method only creates the tab, and callers call Visa
        // themselves.
        knapp.Click += (_, _) => Visa(flik);
        knapp.PointerReleased += async (_, e) =>
        {
            // A middle-button release closes the tab, as the cross does, and Handled keeps the
            // event from going further.
            if (e.InitialPressMouseButton == MouseButton.Middle)
            {
                e.Handled = true;
                await StängAsync(flik);
            }
        };

        if (stängknapp)
        {
            // Only tabs built with stängknapp get a cross, so the start tab has none.
            var kryss = new Button
            {
                Classes = { "close" },
                Content = Ui.Ikon("Ikon.Stäng", 9, (Avalonia.Media.IBrush?)null),
                VerticalAlignment = VerticalAlignment.Center,
            };
            kryss.Click += async (_, e) =>
            {
                // Handled stops the click from bubbling to the surrounding tab button, whose own
                // Click would otherwise also run.
                e.Handled = true;
                await StängAsync(flik);
            };
            ((StackPanel)knapp.Content!).Children.Add(kryss);
        }

        // Each change notification refreshes captions; once the document reports it is no longer
        // changed, its recovery copy is dropped.
        if (dokument is not null)
            dokument.Ändrat += (_, _) =>
            {
                UppdateraTitlar();
                if (!dokument.ÄrÄndrat)
                    GlömKopia(dokument);
            };

        // The tab is appended at the end of both _flikar and Flikrad, which keeps the two in the
        // same order.
        _flikar.Add(flik);
        Flikrad.Children.Add(knapp);
        return flik;
    }

    /// <summary>
    /// Swaps the content area, moves the "active" class to this tab's button only, tells the
    /// document it became active and refreshes a start page each time it is shown.
    /// </summary>
    void Visa(Flik flik)
    {
        _aktiv = flik;
        Yta.Content = flik.Vy;

        foreach (var f in _flikar)
            f.Knapp.Classes.Set("active", f == flik);

        flik.Dokument?.Aktiverad();
        if (flik.Vy is Startsida start)
            start.Uppdatera();
        UppdateraTitlar();
    }

    void UppdateraTitlar()
    {
        // Unsaved documents get a leading "● " in their caption.
        foreach (var flik in _flikar.Where(f => f.Dokument is not null))
            flik.Rubrik.Text = (flik.Dokument!.ÄrÄndrat ? "● " : "") + flik.Dokument.Titel;

        var d = _aktiv?.Dokument;
        // Without an active document the title shows only the app name and version.
        Title = d is null ? $"{AppInfo.Namn} {AppInfo.VisningsVersion}"
                          : $"{(d.ÄrÄndrat ? "● " : "")}{d.Titel} – {AppInfo.Namn} {AppInfo.VisningsVersion}";

        // Save, export and edit menus need a document; closing is disabled on the start tab, which
        // cannot be closed.
        SparaMeny.IsEnabled = SparaSomMeny.IsEnabled = PdfMeny.IsEnabled
            = SkrivUtMeny.IsEnabled = d is not null;
        RedigeraMeny.IsEnabled = d is not null;
        StängMeny.IsEnabled = _aktiv != _startflik;
    }

    /// <summary>
    /// Returns true only when the tab was removed; OnClosing and Installera_Click stop as soon as
    /// it returns false.
    /// </summary>
    async Task<bool> StängAsync(Flik flik)
    {
        if (flik == _startflik)
            return false;

        var dok = flik.Dokument;

        if (dok is { ÄrÄndrat: true })
        {
            // Brings the tab forward first, so the user sees which document the question is about.
            Visa(flik);

            // Button index 0 is Spara, 1 is Spara inte and 2 is Avbryt; a result of -1 is handled
            // the same way as Avbryt.
            int svar = await Dialog.FrågaAsync(
                this, "Osparade ändringar",
                $"Vill du spara ändringarna i \"{dok.Titel}\"?",
                "Spara", "Spara inte", "Avbryt");

            // A failed or cancelled save keeps the tab open; Spara inte falls through to closing
            // without saving.
            if (svar == 0 && !await dok.SparaAsync(false))
                return false;
            if (svar is 2 or -1)
                return false;
        }

        // The index is read before removal so the tab to the left can be shown: closing index 3
        // shows the one now at index 2. The start tab at index 0 keeps the list non-empty.
        int index = _flikar.IndexOf(flik);
        _flikar.Remove(flik);
        if (flik.Dokument is { } stängt)
            GlömKopia(stängt);
        Flikrad.Children.Remove(flik.Knapp);

        if (_aktiv == flik)
            Visa(_flikar[Math.Max(0, index - 1)]);

        return true;
    }

    /// <summary>
    /// Async void override: e.Cancel must be set before the first await, since the window would
    /// close once the handler yields; the method calls Close itself after every unsaved tab is
    /// handled.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        if (_fårStänga || !_flikar.Any(f => f.Dokument?.ÄrÄndrat ?? false))
            return;

        e.Cancel = true;

        foreach (var flik in _flikar.Where(f => f.Dokument?.ÄrÄndrat ?? false).ToList())
        {
            if (!await StängAsync(flik))
                return;
        }

        // Set before Close so the next pass through OnClosing returns at once.
        _fårStänga = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        AvslutaÅterställning();
        base.OnClosed(e);
    }

    // ---- Öppna, skapa, spara ----

    /// <summary>Visar mallar och skapar dokumentet ur den valda.</summary>
    public async Task NyFrånMallAsync()
    {
        var väljare = new Mallväljare();
        await väljare.ShowDialog(this);

        // Resultat stays null when the picker is dismissed.
        var val = väljare.Resultat;
        if (val is null) return;
        var (modul, mall) = val.Value;

        try
        {
            // A template that throws while creating is logged and reported, and no tab is added.
            VisaDokument(mall.Skapa(this));
        }
        catch (Exception ex)
        {
            Logg.Fel($"Kunde inte skapa {mall.Namn} från mall ({modul.Namn})", ex);
            await Dialog.VisaAsync(this, "Något gick fel", ex.Message);
        }
    }

    public void NyttDokument(IModul modul)
    {
        // Modules marked as unavailable are ignored silently; their menu items are disabled
        // anyway.
        if (!modul.ÄrTillgänglig)
            return;

        try
        {
            var dok = modul.SkapaNytt(this);
            VisaDokument(dok);
        }
        catch (Exception ex)
        {
            Logg.Fel($"Kunde inte skapa nytt dokument i {modul.Namn}", ex);
            // The dialog is started without awaiting because this method is synchronous.
            _ = Dialog.VisaAsync(this, "Något gick fel", ex.Message);
        }
    }

    public async Task ÖppnaFilAsync()
    {
        // The first filter combines every extension of every module, followed by one filter per
        // file type; the extension ".odt" becomes the pattern "*.odt".
        var filtyper = new List<FilePickerFileType>
        {
            new("Alla dokument") { Patterns = ModulRegister.AllaFiltyper
                .SelectMany(f => f.Ändelser).Select(ä => "*" + ä).ToList() },
        };
        filtyper.AddRange(ModulRegister.AllaFiltyper.Select(f =>
            new FilePickerFileType(f.Namn) { Patterns = f.Ändelser.Select(ä => "*" + ä).ToList() }));

        var valda = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Öppna fil",
            AllowMultiple = true,
            FileTypeFilter = filtyper,
        });

        // Files the picker cannot map to a local path are skipped; the rest open one after
        // another, each in its own tab.
        foreach (var fil in valda)
            if (fil.TryGetLocalPath() is { } sökväg)
                await ÖppnaSökvägAsync(sökväg);
    }

    public async Task ÖppnaSökvägAsync(string sökväg)
    {
        // Normalising to a full path and comparing without case lets a relative or differently
        // cased path find the same open tab.
        sökväg = Path.GetFullPath(sökväg);

        var befintlig = _flikar.FirstOrDefault(f =>
            string.Equals(f.Dokument?.Sökväg, sökväg, StringComparison.OrdinalIgnoreCase));
        if (befintlig is not null)
        {
            Visa(befintlig);
            return;
        }

        if (!File.Exists(sökväg))
        {
            // Answer 0 is Ta bort, which removes the missing path from the recent-files list.
            if (await Dialog.FrågaAsync(this, "Filen finns inte",
                    $"Hittar inte filen:\n{sökväg}\n\nVill du ta bort den från listan över senaste filer?",
                    "Ta bort", "Behåll") == 0)
                AppState.SenasteFiler.Ta(sökväg);
            return;
        }

        // An unknown file type ends with a message rather than an exception.
        var modul = ModulRegister.FörFil(sökväg);
        if (modul is null)
        {
            await Dialog.VisaAsync(this, "Okänd filtyp",
                $"LannoLio kan inte öppna filer av typen \"{Path.GetExtension(sökväg)}\" ännu.");
            return;
        }

        // The wait cursor is restored before the tab is built and in the catch, so it never stays
        // behind an error dialog.
        var tidigareMarkör = Cursor;
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            var klocka = System.Diagnostics.Stopwatch.StartNew();
            var dok = await modul.ÖppnaAsync(sökväg, this);
            // Reading time is taken before VisaDokument, so the logged total also covers building
            // and showing the tab.
            long läsning = klocka.ElapsedMilliseconds;
            Cursor = tidigareMarkör;
            VisaDokument(dok);
            FilAnvänd(sökväg, modul);

            // Efter att dokumentet visats: hur dyr är öppningen (texthamtning, målningar)?
            Dispatcher.UIThread.Post(
                () => Logg.Info($"Öppnade {Path.GetFileName(sökväg)}: läsning {läsning} ms, totalt {klocka.ElapsedMilliseconds} ms"),
                DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Cursor = tidigareMarkör;
            Logg.Fel("Kunde inte öppna " + sökväg, ex);
            await Dialog.VisaAsync(this, "Kunde inte öppna filen", $"{Path.GetFileName(sökväg)}\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Document tabs get the module's icon and colour, a close button and an empty key, and are
    /// shown at once.
    /// </summary>
    void VisaDokument(IDokument dok)
    {
        var flik = LäggTillFlik(dok.Vy, dok, dok.Titel, dok.Modul.Ikon, dok.Modul.Färg, true,
            "");
        Visa(flik);
    }

    public void VisaOm()
    {
        // The tab keyed "om" is reused if already open, so there is never more than one about tab.
        var flik = _flikar.FirstOrDefault(f => f.Nyckel == "om")
                   ?? LäggTillFlik(new OmSida(), null, "Om LannoLio", Ui.Geometri("Ikon.Info"), null, true,
                       "om");
        Visa(flik);
    }

    // ---- IVärd ----

    public async Task<string?> VäljSparaFilAsync(string titel, string föreslagetNamn, IReadOnlyList<Filtyp> filtyper)
    {
        // The first extension of the first file type, without its dot, becomes the default
        // extension.
        var fil = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = föreslagetNamn,
            DefaultExtension = filtyper.FirstOrDefault()?.Ändelser.FirstOrDefault()?.TrimStart('.'),
            FileTypeChoices = filtyper.Select(f => new FilePickerFileType(f.Namn)
            {
                Patterns = f.Ändelser.Select(ä => "*" + ä).ToList(),
            }).ToList(),
            ShowOverwritePrompt = true,
        });

        // Null when the picker is cancelled or the chosen file has no local path.
        return fil?.TryGetLocalPath();
    }

    public Task VisaMeddelandeAsync(string titel, string text) => Dialog.VisaAsync(this, titel, text);

    public void FilAnvänd(string sökväg, IModul modul)
    {
        // The module id is stored with the path, so the entry can later be opened with the same
        // module.
        AppState.SenasteFiler.Lägg(sökväg, modul.Id);
        UppdateraTitlar();
    }

    public int NästaNummer(IModul modul)
    {
        // Example: the stored counter is 3 and an unsaved "Dokument 4" of the same module is open;
        // n starts at 4, which is taken, so 5 is returned and stored. Only unsaved documents
        // (Sökväg null) count as taken.
        int n = _löpnummer.GetValueOrDefault(modul.Id) + 1;
        while (_flikar.Any(f => f.Dokument is { Sökväg: null } d && d.Modul == modul && d.Titel.EndsWith($" {n}")))
            n++;
        return _löpnummer[modul.Id] = n;
    }

    // ---- Menyer ----

    void ByggNyttMenyn()
    {
        // Items are inserted at the top of the Arkiv menu in register order, ahead of the items
        // declared in XAML.
        int i = 0;
        bool förstaTillgängliga = true;
        foreach (var modul in ModulRegister.Alla)
        {
            var post = new MenuItem
            {
                Header = modul.NyttDokumentText + (modul.ÄrTillgänglig ? "" : " (kommer snart)"),
                IsEnabled = modul.ÄrTillgänglig,
                Icon = Ui.Ikon(modul.Ikon, 14, new SolidColorBrush(modul.Färg)),
            };

            // Ctrl+N goes only to the first available module.
            if (modul.ÄrTillgänglig && förstaTillgängliga)
            {
                post.InputGesture = new KeyGesture(Key.N, KeyModifiers.Control);
                post.HotKey = post.InputGesture;
                förstaTillgängliga = false;
            }

            // Each foreach iteration has its own modul variable, so every item opens its own
            // module.
            post.Click += (_, _) => NyttDokument(modul);
            ArkivMeny.Items.Insert(i++, post);
        }

        var avslut = new MenuItem
        {
            Header = "Ny från _mall…",
            Icon = Ui.Ikon(Geometry.Parse(Mallikon), 14),
        };
        avslut.Click += async (_, _) => await NyFrånMallAsync();
        ArkivMeny.Items.Insert(i++, avslut);

        // The separator keeps the new-document block apart from the fixed items below it.
        ArkivMeny.Items.Insert(i, new Separator());
    }

    async void Öppna_Click(object sender, RoutedEventArgs e) => await ÖppnaFilAsync();

    async void Spara_Click(object sender, RoutedEventArgs e)
    {
        // Passes false, where Spara som passes true, so a plain save does not insist on a new
        // file.
        if (_aktiv?.Dokument is { } d)
            await d.SparaAsync(false);
    }

    async void SparaSom_Click(object sender, RoutedEventArgs e)
    {
        if (_aktiv?.Dokument is { } d)
            await d.SparaAsync(true);
    }

    async void StängFlik_Click(object sender, RoutedEventArgs e)
    {
        if (_aktiv is not null)
            await StängAsync(_aktiv);
    }

    void Startsida_Click(object sender, RoutedEventArgs e) => Visa(_startflik);
    void Om_Click(object sender, RoutedEventArgs e) => VisaOm();

    void Tema_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the theme name; the theme is applied, saved to the settings and the check
        // marks refreshed.
        if (sender is not MenuItem { Tag: string tema }) return;
        App.SättTema(tema);
        var inst = Inställningar.Nuvarande;
        inst.Tema = tema;
        inst.Spara();
        VisaTemaval();
    }

    void VisaTemaval()
    {
        string tema = Inställningar.Nuvarande.Tema;
        // Any stored value other than "Mörkt" or "System", including an empty or unknown one,
        // shows as the light theme.
        TemaLjust.IsChecked = tema is not ("Mörkt" or "System");
        TemaMörkt.IsChecked = tema == "Mörkt";
        TemaSystem.IsChecked = tema == "System";
    }

    async void Kortkommandon_Click(object sender, RoutedEventArgs e)
    {
        await new Kortkommandon().ShowDialog(this);
    }

    void Avsluta_Click(object sender, RoutedEventArgs e) => Close();

    void Kommando_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must equal a Kommando enum name; an unknown tag, or a tab without a document,
        // does nothing.
        if (sender is MenuItem { Tag: string namn } && Enum.TryParse<Kommando>(namn, out var kommando))
            _aktiv?.Dokument?.Utför(kommando);
    }

    void StartaUppdateringar()
    {
        AutoUppdateringMeny.IsChecked = Inställningar.Nuvarande.SökUppdateringar;
        // Old downloads are cleared before any search can start a new one.
        Uppdaterare.RensaNedladdningar();

        _uppdateringsklocka.Tick += (_, _) => _ = SökUppdateringAsync(false);
        _uppdateringsklocka.Start();

        // The first search runs ten seconds after start; the timer repeats it every twelve hours.
        DispatcherTimer.RunOnce(() => _ = SökUppdateringAsync(false), TimeSpan.FromSeconds(10));
    }

    /// <summary>Letar efter en nyare version av LannoLio.</summary>
    public async Task SökUppdateringAsync(bool manuellt)
    {
        var inst = Inställningar.Nuvarande;
        // A manual search ignores the setting and any skipped version; an automatic one stays
        // silent apart from the log.
        if (!manuellt && !inst.SökUppdateringar) return;
        // No search while an install is running.
        if (_installerar) return;

        try
        {
            var ny = await Uppdaterare.SökAsync(AppInfo.Version);

            if (ny is null)
            {
                if (manuellt)
                    await Dialog.VisaAsync(this, "Uppdateringar", $"Du har den senaste versionen ({AppInfo.Version}).");
                return;
            }

            // A skipped version is only suppressed for automatic searches.
            if (!manuellt && ny.Version == inst.HoppaÖverVersion) return;

            VisaNyVersion(ny);
        }
        catch (Exception ex)
        {
            Logg.Info("Kunde inte leta efter uppdateringar: " + ex.Message);
            if (manuellt)
                await Dialog.VisaAsync(this, "Uppdateringar", "Det gick inte att leta efter uppdateringar just nu.\n\n" + ex.Message);
        }
    }

    NyVersion? _nyVersion;
    bool _installerar;

    void VisaNyVersion(NyVersion ny)
    {
        _nyVersion = ny;
        Uppdateringsrubrik.Text = $"Ny version av LannoLio: {ny.Version}  (du har {AppInfo.Version})";

        // Första stycket i historiken är nyheterna som hör till versionen.
        string första = ny.Nyheter.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(r => !r.StartsWith('#')) ?? "";

        // Shows the first non-heading line with a leading list dash and bold markers removed, so
        // "- **Snabbare** start" becomes "Snabbare start"; with no such line a fixed text is used.
        Uppdateringstext.Text = första.Length > 0
            ? första.TrimStart('-', ' ').Replace("**", "")
            : "Installeras på någon minut. Dina dokument och inställningar påverkas inte.";

        // The install button appears only where Uppdaterare.KanInstallera is true; the bar still
        // offers the news and dismiss buttons.
        InstalleraKnapp.IsVisible = Uppdaterare.KanInstallera;
        Uppdateringsknappar.IsEnabled = true;
        Uppdateringsförlopp.IsVisible = false;
        Uppdateringsrad.IsVisible = true;
    }

    async void Installera_Click(object sender, RoutedEventArgs e)
    {
        var ny = _nyVersion;
        // _installerar blocks a second click while one install is running, and also blocks new
        // searches.
        if (ny is null || _installerar) return;

        _installerar = true;
        Uppdateringsknappar.IsEnabled = false;
        Uppdateringsförlopp.Value = 0;
        Uppdateringsförlopp.IsVisible = true;
        Uppdateringstext.Text = $"Laddar ner LannoLio {ny.Version} …";

        try
        {
            // The Progress is created on the UI thread, so its callbacks can update the bar and
            // text directly.
            string fil = await Uppdaterare.LaddaNerAsync(ny, AppInfo.Version,
                new Progress<(double Andel, string Text)>(p =>
                {
                    Uppdateringsförlopp.Value = p.Andel;
                    Uppdateringstext.Text = p.Text;
                }));

            Uppdateringstext.Text = "Nedladdat. Stänger dokumenten …";

            // Osparade dokument måste stängas (och tillfrågas om ändringar) innan programmet byts ut.
            foreach (var flik in _flikar.Where(f => f.Dokument?.ÄrÄndrat ?? false).ToList())
            {
                // Only unsaved tabs are asked about; cancelling any of them stops the install and
                // makes the bar usable again.
                if (!await StängAsync(flik))
                {
                    Uppdateringstext.Text = "Installationen avbröts. Klicka på Installera nu när du är redo.";
                    AvbrytInstallation();
                    return;
                }
            }

            Uppdateringstext.Text = "Installerar … LannoLio startar igen om en stund.";
            // Gives the bar a moment to show the install text before the installer takes over.
            await Task.Delay(400);

            Uppdaterare.Installera(fil);

            // Set before shutting down so OnClosing does not ask about tabs again.
            _fårStänga = true;
            AvslutaÅterställning();

            // A desktop lifetime ends the whole app; without one, only this window closes.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown();
            else
                Close();
        }
        catch (Exception ex)
        {
            Logg.Fel("Uppdateringen misslyckades", ex);
            Uppdateringstext.Text = "Uppdateringen misslyckades.";
            AvbrytInstallation();
            await Dialog.VisaAsync(this, "Uppdatering",
                "Den nya versionen kunde inte laddas ner eller installeras.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Makes the buttons usable again and hides the progress bar after a failed or cancelled
    /// install.
    /// </summary>
    void AvbrytInstallation()
    {
        _installerar = false;
        Uppdateringsknappar.IsEnabled = true;
        Uppdateringsförlopp.IsVisible = false;
    }

    async void Nyheter_Click(object sender, RoutedEventArgs e)
    {
        if (_nyVersion is not { } ny) return;
        string text = ny.Nyheter.Length > 0 ? ny.Nyheter : "Förbättringar och rättningar.";
        await Dialog.VisaAsync(this, "Nytt i LannoLio " + ny.Version, text);
    }

    /// <summary>
    /// Only hides the bar; the next search shows it again.
    /// </summary>
    void Senare_Click(object sender, RoutedEventArgs e) => Uppdateringsrad.IsVisible = false;

    void HoppaÖver_Click(object sender, RoutedEventArgs e)
    {
        if (_nyVersion is not null)
        {
            // Automatic searches ignore this version from now on.
            Inställningar.Nuvarande.HoppaÖverVersion = _nyVersion.Version;
            Inställningar.Nuvarande.Spara();
        }
        Uppdateringsrad.IsVisible = false;
    }

    void SökUppdatering_Click(object sender, RoutedEventArgs e) => _ = SökUppdateringAsync(true);

    void AutoUppdatering_Click(object sender, RoutedEventArgs e)
    {
        // Ticks keep firing, but SökUppdateringAsync returns at once while this setting is off.
        Inställningar.Nuvarande.SökUppdateringar = AutoUppdateringMeny.IsChecked;
        Inställningar.Nuvarande.Spara();
    }
}
