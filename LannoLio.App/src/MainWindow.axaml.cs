/*
 * Hosts the office suite's tab strip: the first tab is always the start page, every other tab
 * shows one document, and menu commands go to the active tab's document. Per-document state lives
 * in dictionaries keyed by the IDokument instance (recovery copies, cloud links, pending cloud
 * edits), and closing a tab or replacing a document must clear those entries. Three
 * DispatcherTimers drive background work: recovery copies on a configured interval, a one-second
 * cloud autosave tick that also polls about once a minute for newer versions saved elsewhere, and
 * a twelve-hour update check. Manual saves, autosave and version restore share one MolnKoppling
 * per document, and its Sparar and Pausad flags keep those writes from overlapping. The
 * constructor builds the menus and the start tab before any timer starts, so the start tab is
 * always the first entry in _flikar.
 */
#pragma warning disable CA1416

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LannoLio.Core;
using LannoLio.Core.Aterstallning;
using LannoLio.Core.Moln;
using LannoLio.Core.Moduler;
using LannoLio.Core.Installningar;
using LannoLio.Core.Ui;
using LannoLio.Core.Uppdatering;
using LannoLio.App.Views;

namespace LannoLio.App;

/// <summary>
/// Fönstret med flikarna och den gemensamma menyraden.
/// Första fliken är alltid Startsidan – övriga är dokument.
/// </summary>
public partial class MainWindow : Window, IVärd
{
    /// <summary>
    /// Stays null when the recovery folder could not be created, and is set back to null on
    /// shutdown, so every use goes through a null check.
    /// </summary>
    private Återställning? _återställning;
    private readonly DispatcherTimer _kopieklocka = new();
    /// <summary>
    /// Maps each open document to its recovery copy; GlömKopia removes the entry and deletes that
    /// copy's file through _återställning.
    /// </summary>
    private readonly Dictionary<IDokument, (string Sökväg, long Ändringsnummer)> _kopior = new();

    /// <summary>
    /// Kept in the same order as the buttons in Flikrad. Index 0 is the start tab, because the
    /// constructor adds it first and StängAsync refuses to remove it.
    /// </summary>
    private readonly List<Flik> _flikar = [];
    /// <summary>
    /// Per module id, the highest running number NästaNummer has handed out. It only grows, so
    /// numbers of closed tabs are not reused.
    /// </summary>
    private readonly Dictionary<string, int> _löpnummer = [];
    private bool _kopierar;
    private Flik? _aktiv;
    private Flik? _startflik;
    /// <summary>
    /// Set once the unsaved tabs have been dealt with, or an update is being installed, so that the
    /// next pass through OnClosing lets the window close without asking again.
    /// </summary>
    private bool _fårStänga;
    /// <summary>
    /// A document with an entry here saves to the cloud on Ctrl+S and is picked up by autosave.
    /// Removing the entry makes later saves go to a local file.
    /// </summary>
    private readonly Dictionary<IDokument, MolnKoppling> _molnet = new();
    private readonly DispatcherTimer _molnklocka = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Debounce state for autosave: Nummer is the last change number seen, Sedan is when it last
    /// changed, and Först is when the first still-unsaved change was seen.
    /// </summary>
    private readonly Dictionary<IDokument, (long Nummer, DateTime Sedan, DateTime Först)> _molnändringar = new();
    /// <summary>
    /// Starts at MinValue, so the first one-second tick already counts as more than a minute since
    /// the last check and polls the cloud.
    /// </summary>
    private DateTime _senastKollad = DateTime.MinValue;
    /// <summary>
    /// Autosave waits for this much quiet time after the last edit. Längst caps the wait during
    /// nonstop typing; see Molntick for a trace.
    /// </summary>
    private static readonly TimeSpan Paus = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Längst = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Path geometry parsed in ByggNyttMenyn for the icon of the "new from template" menu item.
    /// </summary>
    public const string Mallikon = "M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18," +
        "20H6V4H13V9H18V20M12,10.5L13.2,13.1L16,13.4L13.9,15.3L14.5,18L12,16.6L9.5,18L10.1,15.3L8,13.4" +
        "L10.8,13.1L12,10.5Z";

    /// <summary>
    /// Guards KollaAndraSparningarAsync so that a window activation and a timer tick cannot run two
    /// checks at the same time.
    /// </summary>
    private bool _kollar;
    /// <summary>
    /// The version shown in the update bar. Install, Nyheter and Hoppa över all read it.
    /// </summary>
    private NyVersion? _nyVersion;
    /// <summary>
    /// True from the start of an install until NollställUppdatering runs or the app shuts down. It
    /// blocks both new searches and a second click on Installera.
    /// </summary>
    private bool _installerar;
    private readonly DispatcherTimer _uppdateringsklocka = new() { Interval = TimeSpan.FromHours(12) };

    /// <summary>
    /// The order matters: menu items and the start tab must exist before the timers and the delayed
    /// recovery and update offers can touch tabs or menus.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ByggNyttMenyn();

        // Stored separately so StängAsync, the close-tab menu state and Startsida_Click can
        // recognise the start tab.
        _startflik = LäggTillFlik(new Startsida(this), null, "Startsida", Ui.Geometri("Ikon.Hem")!, default, false, "start");
        Visa(_startflik);
        StartaUppdateringar();
        StartaÅterställning();
        StartaMolnsparning();
        VisaTemaval();

    }

    /// <summary>
    /// Makes a tab current: it swaps the content area, moves the "active" style class to this tab's
    /// button only, and tells the document it became active. The start page refreshes its own
    /// content each time it is shown, and the titles and menu states are recomputed at the end.
    /// </summary>
    private void Visa(Flik flik)
    {
        _aktiv = flik;
        Yta.Content = flik.Vy;
        foreach (var f in _flikar)
            f.Knapp.Classes.Set("active", f == flik);
        // Called on every Visa, even when the tab was already active, for example when StängAsync
        // shows a tab before asking about it.
        flik.Dokument?.Aktiverad();
        if (flik.Vy is Startsida s)
            s.Uppdatera();
        UppdateraTitlar();
    }

    /// <summary>
    /// The single place where tab captions, the window title and menu enablement are recomputed.
    /// Callers invoke it after any change to saved state, cloud status or the active tab.
    /// </summary>
    private void UppdateraTitlar()
    {
        foreach (var f in _flikar.Where(f => f.Dokument is not null))
            f.Rubrik.Text = (f.Dokument!.ÄrÄndrat ? "● " : "") + f.Dokument.Titel;
        // With a cloud status the title becomes, for example, "● Rapport – {Namn}
        // {VisningsVersion} · Sparat i molnet 14:05". Without a document it shows only the app
        // name and version.
        Title = _aktiv?.Dokument is { } d
            ? $"{(d.ÄrÄndrat ? "● " : "")}{d.Titel} – {AppInfo.Namn} {AppInfo.VisningsVersion}{Molnstatus(d)}"
            : $"{AppInfo.Namn} {AppInfo.VisningsVersion}";
        SparaMeny.IsEnabled = SparaSomMeny.IsEnabled = PdfMeny.IsEnabled = SkrivUtMeny.IsEnabled = _aktiv?.Dokument is not null;
        SparaIMolnetMeny.IsEnabled = (_aktiv?.Dokument?.Modul.Moln ) is not null;
        // Versions need an existing cloud link. Sharing also needs that link's role to be "owner",
        // so documents only shared with the user cannot be shared onward.
        VersionerMeny.IsEnabled = _aktiv?.Dokument is { } vd && _molnet.ContainsKey(vd);
        DelaMeny.IsEnabled = _aktiv?.Dokument is { } dd && _molnet.TryGetValue(dd, out var dk) && dk.Roll == "owner";
        SomMallMeny.IsEnabled = (_aktiv?.Dokument?.Modul.Moln) is not null;
        RedigeraMeny.IsEnabled = _aktiv?.Dokument is not null;
        // The start tab can never be closed, so closing is disabled while it is showing.
        StängMeny.IsEnabled = _aktiv != _startflik;
    }

    /// <summary>Stänger en flik – frågar först om det finns osparade ändringar.</summary>
    private async Task<bool> StängAsync(Flik flik)
    {
        // Returns true only when the tab was actually removed. Callers such as OnClosing and the
        // installer stop as soon as this returns false.
        if (flik == _startflik) return false;
        if (flik.Dokument is { ÄrÄndrat: true } dok)
        {
            // Brings the tab forward first, so the user sees which document the question is about.
            Visa(flik);
            // Button index 0 is Spara, 1 is Spara inte and 2 is Avbryt. A result of -1 is handled
            // the same way as Avbryt.
            var svar = await Dialog.FrågaAsync(this, "Osparade ändringar",
                $"Vill du spara ändringarna i \"{dok.Titel}\"?", "Spara", "Spara inte", "Avbryt");
            // SparaDokumentAsync picks a cloud or file save. If the save fails or is cancelled,
            // the tab stays open.
            if (svar == 0 && !await SparaDokumentAsync(dok)) return false;
            if (svar is 2 or -1) return false;
        }
        // The index is read before removal so the tab to the left can be shown. Closing the tab at
        // index 3 shows the one now at index 2; the start tab at index 0 keeps the list non-empty.
        int plats = _flikar.IndexOf(flik);
        _flikar.Remove(flik);
        // Drops the recovery copy and the cloud link so the timers no longer touch a closed
        // document.
        if (flik.Dokument is { } d) { GlömKopia(d); GlömMolnet(d); _molnändringar.Remove(d); }
        Flikrad.Children.Remove(flik.Knapp);
        if (_aktiv == flik)
            Visa(_flikar[Math.Max(0, plats - 1)]);
        return true;
    }

    /// <summary>
    /// Async void override: e.Cancel must be set before the first await, because once the handler
    /// yields the window would close. The method then closes again itself after every unsaved tab
    /// has been handled.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_fårStänga || !_flikar.Any(f => f.Dokument?.ÄrÄndrat == true)) return;
        e.Cancel = true;
        foreach (var f in _flikar.Where(f => f.Dokument?.ÄrÄndrat == true).ToList())
            if (!await StängAsync(f)) return; // användaren avbröt
        _fårStänga = true;
        Close();
    }


    protected override void OnClosed(EventArgs e)
    {
        // Stops the copy timer and releases recovery state before the base class completes
        // closing.
        AvslutaÅterställning();
        base.OnClosed(e);
    }

    /// <summary>Ny fil från mall – modulernas mallar eller egna mallar i molnet (Mina mallar).</summary>
    public async Task NyFrånMallAsync()
    {
        IReadOnlyList<MolnPost> egna = [];
        if (MolnKlient.Nuvarande.ÄrInloggad)
        {
            try
            {
                egna = (await MolnKlient.Nuvarande.ListaAsync())
                    .Where(p => p.Mapp == "Mallar" && p.Roll == "owner").OrderBy(p => p.Titel).ToList();
            }
            catch (MolnFel) { }
        }
        var väljare = new Mallväljare(egna);
        await väljare.ShowDialog(this);
        // A chosen own template wins over a module template. It becomes a new cloud document
        // rather than a local one.
        if (väljare.EgenMall is { } egen)
        {
            await NyFrånEgenMallAsync(egen);
            return;
        }
        if (väljare.Resultat is not var (modul, mall)) return;
        try
        {
            // A template that throws while creating is logged and reported; no tab is added.
            VisaDokument(mall.Skapa(this));
        }
        catch (Exception ex)
        {
            Logg.Fel($"Kunde inte skapa {mall.Namn} från mall ({modul.Namn})", ex);
            await Dialog.VisaAsync(this, "Något gick fel", ex.Message);
        }
    }

    /// <summary>Skapar ett nytt, tomt dokument i modulen och visar det.</summary>
    public void NyttDokument(IModul modul)
    {
        // Modules marked as not yet available are ignored silently; their menu items are disabled
        // anyway.
        if (!modul.ÄrTillgänglig) return;
        try
        {
            VisaDokument(modul.SkapaNytt(this));
        }
        catch (Exception ex)
        {
            Logg.Fel("Kunde inte skapa nytt dokument i " + modul.Namn, ex);
            // The dialog is started without awaiting because this method is synchronous.
            _ = Dialog.VisaAsync(this, "Något gick fel", ex.Message);
        }
    }

    public async Task ÖppnaFilAsync()
    {
        // The first filter combines every extension of every module; one filter per file type
        // follows. Extension ".odt" becomes the pattern "*.odt".
        var filtyper = new List<FilePickerFileType>
        {
            new("Alla dokument")
            {
                Patterns = ModulRegister.AllaFiltyper.SelectMany(f => f.Ändelser).Select(ä => "*" + ä).ToList()
            },
        };
        filtyper.AddRange(ModulRegister.AllaFiltyper.Select(f => new FilePickerFileType(f.Namn)
        {
            Patterns = f.Ändelser.Select(ä => "*" + ä).ToList()
        }));

        var valda = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Öppna fil", AllowMultiple = true, FileTypeFilter = filtyper
        });
        // Files the picker cannot map to a local path are skipped. The others open one after
        // another, each in its own tab.
        foreach (var fil in valda)
            if (fil.TryGetLocalPath() is { } sökväg)
                await ÖppnaSökvägAsync(sökväg);
    }

    /// <summary>Öppnar en fil av typen som passar – eller visar filen om den redan är öppen.</summary>
    public async Task ÖppnaSökvägAsync(string sökväg)
    {
        // Normalising to a full path and comparing without case makes a relative path and a
        // differently cased path find the same open tab.
        sökväg = Path.GetFullPath(sökväg);
        var finns = _flikar.FirstOrDefault(f => string.Equals(f.Dokument?.Sökväg, sökväg,
            StringComparison.OrdinalIgnoreCase));
        if (finns is not null) { Visa(finns); return; }

        // Usually reached from the recent-files list, which is why the dialog offers to remove the
        // entry.
        if (!File.Exists(sökväg))
        {
            if (await Dialog.FrågaAsync(this, "Filen finns inte",
                $"Hittar inte filen:\n{sökväg}\n\nVill du ta bort den från listan över senaste filer?",
                "Ta bort", "Behåll") == 0)
                AppState.SenasteFiler.Ta(sökväg);
            return;
        }

        // The module is chosen from the file, and an unknown type ends with a message rather than
        // an exception.
        var modul = ModulRegister.FörFil(sökväg);
        if (modul is null)
        {
            await Dialog.VisaAsync(this, "Okänd filtyp",
                $"LannoLio kan inte öppna filer av typen \"{Path.GetExtension(sökväg)}\" ännu.");
            return;
        }
        // The wait cursor is restored before the tab is built and in the catch, so it never stays
        // stuck behind an error dialog.
        var tidigareMarkör = Cursor;
        Cursor = new Cursor(StandardCursorType.Wait); // så att största filen inte ser ut att fastna
        try
        {
            var klocka = System.Diagnostics.Stopwatch.StartNew();
            var dok = await modul.ÖppnaAsync(sökväg, this);
            // Reading time is taken before VisaDokument, so the logged total also includes
            // building and showing the tab.
            var läsning = klocka.ElapsedMilliseconds;
            Cursor = tidigareMarkör;
            VisaDokument(dok);
            FilAnvänd(sökväg, modul);
            // Hur lång uppstarten var i verkligheten – efter att pappret syntes.
            Dispatcher.UIThread.Post(() => Logg.Info(
                $"Öppnade {Path.GetFileName(sökväg)}: läsning {läsning} ms, totalt {klocka.ElapsedMilliseconds} ms"),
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
    /// Every document tab gets the module's icon and colour, and the new tab is shown at once.
    /// </summary>
    private void VisaDokument(IDokument dok)
    {
        var flik = LäggTillFlik(dok.Vy, dok, dok.Titel, dok.Modul.Ikon, dok.Modul.Färg);
        Visa(flik);
    }

    /// <summary>Visar (eller öppnar) fliken med "Om LannoLio".</summary>
    public void VisaOm()
    {
        // The tab keyed "om" is reused if it is already open, so there is never more than one
        // about tab.
        var flik = _flikar.FirstOrDefault(f => f.Nyckel == "om")
            ?? LäggTillFlik(new OmSida(), null, "Om LannoLio", Ui.Geometri("Ikon.Info")!, default, nyckel: "om");
        Visa(flik);
    }

    /// <summary>Frågar efter filnamn och plats för en fil som ska sparas.</summary>
    public async Task<string?> VäljSparaFilAsync(string titel, string föreslagetNamn, IReadOnlyList<Filtyp> filtyper)
    {
        var resultat = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = föreslagetNamn,
            DefaultExtension = filtyper.FirstOrDefault()?.Ändelser.FirstOrDefault()?.TrimStart('.'),
            FileTypeChoices = filtyper.Select(f => new FilePickerFileType(f.Namn)
            {
                Patterns = f.Ändelser.Select(ä => "*" + ä).ToList()
            }).ToList(),
            ShowOverwritePrompt = true
        });
        return resultat?.TryGetLocalPath();
    }

    public Task VisaMeddelandeAsync(string titel, string text) => Dialog.VisaAsync(this, titel, text);

    /// <summary>Lägger filen överst bland de senaste filerna.</summary>
    public void FilAnvänd(string sökväg, IModul modul)
    {
        // The list also stores the module id, so the entry can later be opened with the right
        // module.
        AppState.SenasteFiler.Lägg(sökväg, modul.Id);
        UppdateraTitlar();
    }

    /// <summary>Räknar upp från och med det högsta nummer som en flik har haft.</summary>
    public int NästaNummer(IModul modul)
    {
        // Worked example: the stored counter for the module is 3 and an unsaved tab "Dokument 4"
        // of the same module is open. n starts at 4, which is taken, so 5 is returned and stored.
        // Only unsaved documents (Sökväg null) of the same module count as taken.
        int n = _löpnummer.GetValueOrDefault(modul.Id) + 1;
        bool Upptagen(int nummer) => _flikar.Any(f => f.Dokument is { Sökväg: null } d && d.Modul == modul
            && d.Titel.EndsWith($" {nummer}"));
        while (Upptagen(n)) n++; // "Rubrik 4" ska vara ledigt – stängda flikar löser inte upp numrens ordning
        _löpnummer[modul.Id] = n;
        return n;
    }

    /// <summary>Registret har dokumenttyper. Menyn byggs utifrån dem – en ny typ syns av sig själv.</summary>
    private void ByggNyttMenyn()
    {
        // Items are inserted at the top of the Arkiv menu, ahead of the items declared in XAML, in
        // register order.
        int plats = 0;
        bool förstaGenväg = true; // Ctrl+N bär bara den första tillgängliga typen – menyn visar hela urvalet
        foreach (var modul in ModulRegister.Alla)
        {
            var post = new MenuItem
            {
                Header = modul.NyttDokumentText + (modul.ÄrTillgänglig ? "" : " (kommer snart)"),
                IsEnabled = modul.ÄrTillgänglig,
                Icon = Ui.Ikon(modul.Ikon, 14, new SolidColorBrush(modul.Färg))
            };
            if (modul.ÄrTillgänglig && förstaGenväg)
            {
                post.InputGesture = new KeyGesture(Key.N, KeyModifiers.Control);
                post.HotKey = post.InputGesture;
                förstaGenväg = false;
            }
            // Each foreach iteration has its own modul variable, so every item opens its own
            // module.
            post.Click += (_, _) => NyttDokument(modul);
            ArkivMeny.Items.Insert(plats++, post);
        }
        var mall = new MenuItem { Header = "Ny från _mall…", Icon = Ui.Ikon(Geometry.Parse(Mallikon), 14) };
        mall.Click += async (_, _) => await NyFrånMallAsync();
        ArkivMeny.Items.Insert(plats++, mall);
        // The separator keeps the new-document block apart from Öppna and the other static items
        // below it.
        ArkivMeny.Items.Insert(plats, new Separator());
    }

    // --- Händelser ---

    private async void Öppna_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ÖppnaFilAsync();

    private async void Spara_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_aktiv?.Dokument is { } dok)
            await SparaDokumentAsync(dok);
    }

    /// <summary>
    /// Only after a successful save to a new local file is the cloud link dropped, so a later
    /// Ctrl+S writes that file instead of the cloud post.
    /// </summary>
    private async void SparaSom_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_aktiv?.Dokument is { } dok && await dok.SparaAsync(alltidNyFil: true) && dok.Sökväg is not null)
            GlömMolnet(dok);
    }

    private async void StängFlik_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // _aktiv may be the start tab, and StängAsync refuses to close it.
        if (_aktiv is not null) await StängAsync(_aktiv);
    }

    private void Startsida_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Visa(_startflik!);

    private void Om_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => VisaOm();

    private void Tema_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The Tag holds the theme name: "Ljust", "Mörkt" or "System". The theme is applied, saved
        // to the settings and the radio marks refreshed.
        if (sender is not MenuItem { Tag: string tema }) return;
        App.SättTema(tema);
        var inst = Inställningar.Nuvarande;
        inst.Tema = tema;
        inst.Spara();
        VisaTemaval();
    }

    /// <summary>Markerar det tema som valts.</summary>
    private void VisaTemaval()
    {
        var val = Inställningar.Nuvarande.Tema;
        // Any stored value other than "Mörkt" or "System", including an empty or unknown one,
        // shows as the light theme.
        TemaLjust.IsChecked = val is not "Mörkt" and not "System";
        TemaMörkt.IsChecked = val == "Mörkt";
        TemaSystem.IsChecked = val == "System";
    }

    private async void Kortkommandon_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await new Kortkommandon().ShowDialog(this);

    private void Avsluta_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void Kommando_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The Tag must equal a Kommando enum name. An unknown tag, or a tab without a document,
        // does nothing.
        if (sender is MenuItem { Tag: string namn } && Enum.TryParse<Kommando>(namn, out var kommando))
            _aktiv?.Dokument?.Utför(kommando);
    }

    // --- Molnet ---

    /// <summary>Loggar in i molnet – visar inloggningsfönstret bara om man inte redan är inloggad.</summary>
    public async Task<bool> LoggaInIMolnetAsync()
    {
        // Returns true at once when already logged in. Otherwise the result depends on whether the
        // login dialog succeeded.
        if (MolnKlient.Nuvarande.ÄrInloggad) return true;
        var fönster = new MolnInloggning();
        await fönster.ShowDialog(this);
        return fönster.Inloggad;
    }

    public async Task LoggaUtFrånMolnetAsync()
    {
        if (await Dialog.FrågaAsync(this, "Logga ut från molnet",
            "Datorn kopplas bort från ditt konto på ralrodex.se. Dokumenten finns kvar i molnet," +
            " och öppna flikar stängs inte – men de kan inte sparas i molnet förrän du loggar in igen.",
            "Logga ut", "Avbryt") == 0)
            await MolnKlient.Nuvarande.LoggaUtAsync();
    }

    /// <summary>Hämtar listan och låter dig öppna dokumentet.</summary>
    public async Task ÖppnaFrånMolnetAsync()
    {
        // Without a login nothing is fetched. The posts are shown newest first by update time.
        if (!await LoggaInIMolnetAsync()) return;
        var markör = Cursor;
        Cursor = new Cursor(StandardCursorType.Wait);
        IReadOnlyList<MolnPost> poster;
        try
        {
            poster = await MolnKlient.Nuvarande.ListaAsync();
        }
        catch (MolnFel misslyckades)
        {
            Cursor = markör;
            await Dialog.VisaAsync(this, "Molnet", misslyckades.Message);
            return;
        }
        Cursor = markör;
        var fönster = new MolnVäljare(poster.OrderByDescending(p => p.Uppdaterad).ToList());
        await fönster.ShowDialog(this);
        if (fönster.Resultat is { } valt)
            await ÖppnaMolndokumentAsync(valt);
    }

    /// <summary>Öppnar ett dokument från molnet. Finns det redan som flik, visas den fliken.</summary>
    public async Task ÖppnaMolndokumentAsync(MolnPost post)
    {
        // Finns dokumentet redan öppet visas den fliken.
        var öppen = _molnet.FirstOrDefault(k => k.Value.Id == post.Id).Key;
        if (öppen is not null && _flikar.FirstOrDefault(f => f.Dokument == öppen) is { } finnsFlik)
        {
            Visa(finnsFlik);
            return;
        }
        // The module is chosen by matching its cloud Sort with the post's; unavailable modules are
        // skipped.
        var modul = ModulRegister.Alla.FirstOrDefault(m => m.ÄrTillgänglig && m.Moln?.Sort == post.Sort);
        if (modul?.Moln is not { } format)
        {
            await Dialog.VisaAsync(this, "Bara på webben",
                $"\"{post.Titel}\" kan bara öppnas på ralrodex.se/office än så länge.");
            return;
        }
        var markör = Cursor;
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            var dokument = await MolnKlient.Nuvarande.HämtaDokumentAsync(post.Id);
            var dok = format.Öppna(dokument, this);
            // SparatNummer is set to the current change number, so autosave sees nothing to save
            // until the user edits. The downloaded content is kept as Original on the link.
            _molnet[dok] = new MolnKoppling(dokument.Id, dokument.Version, dokument.Roll, dokument.Inställningar)
                { Original = dokument.Innehåll, SparatNummer = dok.Ändringsnummer };
            Cursor = markör;
            VisaDokument(dok);
            Logg.Info($"Öppnade \"{dokument.Titel}\" från molnet (version {dokument.Version})");
            if (format.Varning(dokument) is { } varning)
                await Dialog.VisaAsync(this, "Bra att veta om dokumentet", varning);
            // With role "view" the link's FårÄndras blocks saving, so the user is told up front.
            if (dokument.Roll == "view")
                await Dialog.VisaAsync(this, "Bara läsrätt",
                    "Dokumentet är delat med dig så att du kan läsa det. Ändringar kan inte sparas i molnet" +
                    " – välj Arkiv › Spara som… för att spara en egen kopia på datorn.");
        }
        catch (Exception misslyckades)
        {
            Cursor = markör;
            Logg.Fel($"Kunde inte öppna molndokument {post.Id}", misslyckades);
            await Dialog.VisaAsync(this, "Kunde inte öppna dokumentet", misslyckades.Message);
        }
    }

    /// <summary>
    /// Documents with a cloud link always save to the cloud, including when a tab is closed.
    /// </summary>
    private async Task<bool> SparaDokumentAsync(IDokument dok) =>
        _molnet.ContainsKey(dok) ? await SparaIMolnetAsync(dok) : await dok.SparaAsync();

    private async void SparaIMolnet_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_aktiv?.Dokument is { } dok)
            await SparaIMolnetAsync(dok);
    }

    private async void ÖppnaFrånMolnet_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await ÖppnaFrånMolnetAsync();

    /// <summary>Nytt dokument = ny post i molnet; sparat dokument = uppdatering av samma post (efter krockkollen).</summary>
    public async Task<bool> SparaIMolnetAsync(IDokument dok)
    {
        if (dok.Modul.Moln is not { } format)
        {
            await Dialog.VisaAsync(this, "Molnet", $"{dok.Modul.Namn} kan inte sparas i molnet än.");
            return false;
        }
        if (!await LoggaInIMolnetAsync()) return false;
        // koppling stays null for a document that has never been in the cloud, and that null
        // chooses the create path below.
        _molnet.TryGetValue(dok, out var koppling);
        while (koppling is not null && koppling.Sparar) await Task.Delay(100); // en redan pågående sparning först
        // FårÄndras being false (for example a "view" role) stops the save before any upload
        // starts.
        if (koppling is not null && !koppling.FårÄndras)
        {
            await Dialog.VisaAsync(this, "Bara läsrätt",
                "Dokumentet är delat med dig så att du bara kan läsa det. Välj Arkiv › Spara som…"
                + " för att spara en egen kopia på datorn.");
            return false;
        }
        // Nytt dokument som ännu inte varit i molnet: varna om formatet inte kan ha allt
        if (koppling is null
            && format.Förlust(dok) is { } förlust
            && await Dialog.FrågaAsync(this, "Spara i molnet", förlust, "Spara i molnet", "Avbryt") != 0)
            return false;

        // The title without its file extension, see Titel.
        string titel = Titel(dok);
        var markör = Cursor;
        Cursor = new Cursor(StandardCursorType.Wait);
        if (koppling is not null) koppling.Sparar = true; // autospararen väntar – ingen dubbelsparning
        // The change number is captured before the content is read. Edits made during the upload
        // get a higher number, so autosave still sees them as unsaved afterwards.
        long nummer = dok.Ändringsnummer;

        try
        {
            // A null from the format becomes a MolnFel so it lands in the first catch with a
            // dialog.
            var innehåll = format.Innehåll(dok, koppling) ?? throw new MolnFel("Dokumentet gick inte att läsa.");
            if (koppling is null)
            {
                // A new post always belongs to the user, so the new link gets role "owner".
                var (id, version) = await MolnKlient.Nuvarande.SkapaAsync(format.Sort, titel, innehåll);
                koppling = _molnet[dok] = new MolnKoppling(id, version, "owner", innehåll.Inställningar)
                    { Original = innehåll.Innehåll };
                Logg.Info($"Sparade \"{titel}\" i molnet som nytt dokument {id}");
            }
            else
            {
                try
                {
                    // The version the document was based on goes with the upload; a MolnKrock from
                    // this call means the post changed elsewhere.
                    koppling.Version = await MolnKlient.Nuvarande.SparaAsync(
                        koppling.Id, koppling.Version, titel, innehåll);
                }
                catch (MolnKrock)
                {
                    Cursor = markör;
                    int val = await Dialog.FrågaAsync(this, "Dokumentet har ändrats någon annanstans",
                        $"\"{titel}\" har sparats på webben eller på en annan dator efter att du öppnade det här." +
                        " Vad vill du göra?",
                        "Behåll min version", "Spara min som en kopia", "Avbryt");
                    Cursor = new Cursor(StandardCursorType.Wait);
                    // Choice 0 overwrites with skrivÖver. Choice 1 creates a new post with " (min
                    // version)" appended and points the document at it. Anything else clears
                    // Sparar and leaves the document unsaved.
                    if (val == 0)
                        koppling.Version = await MolnKlient.Nuvarande.SparaAsync(
                            koppling.Id, koppling.Version, titel, innehåll, skrivÖver: true);
                    else if (val == 1)
                    {
                        titel += " (min version)";
                        var (id, version) = await MolnKlient.Nuvarande.SkapaAsync(format.Sort, titel, innehåll);
                        koppling = _molnet[dok] = new MolnKoppling(id, version, "owner", innehåll.Inställningar)
                            { Original = innehåll.Innehåll };
                    }
                    else { Cursor = markör; koppling.Sparar = false; return false; } // Avbryt
                }
                // Runs after both an ordinary update and either conflict choice, so the link
                // always reflects what was just uploaded.
                koppling.Original = innehåll.Innehåll;
                koppling.Inställningar = innehåll.Inställningar;
            }
            Cursor = markör;
            koppling.Sparar = false;
            // Clears a pause set after an autosave conflict or error, so autosave resumes after
            // this manual save.
            koppling.Pausad = false;
            koppling.SparatNummer = nummer;
            // Molnstatus adds this text to the window title.
            koppling.Status = $"Sparat i molnet {DateTime.Now:HH:mm}";
            dok.SparatIMolnet(titel);
            UppdateraTitlar();
            return true;
        }
        catch (MolnFel misslyckades)
        {
            Cursor = markör;
            if (koppling is not null) koppling.Sparar = false;
            Logg.Fel($"Kunde inte spara \"{titel}\" i molnet", misslyckades);
            await Dialog.VisaAsync(this, "Kunde inte spara i molnet",
                misslyckades.Status == 0
                    ? misslyckades.Message + "\n\nÄndringarna finns kvar här. Försök igen när datorn är" +
                        " uppkopplad, eller spara en fil med Arkiv › Spara som…"
                    : misslyckades.Message);
            return false;
        }
        catch (Exception misslyckades)
        {
            Cursor = markör;
            if (koppling is not null) koppling.Sparar = false;
            Logg.Fel($"Kunde inte spara \"{titel}\" i molnet", misslyckades);
            await Dialog.VisaAsync(this, "Kunde inte spara i molnet", misslyckades.Message);
            return false;
        }
    }

    private async void Versioner_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only the active document, and only when it has a cloud link.
        if (_aktiv?.Dokument is not { } dok || !_molnet.TryGetValue(dok, out var koppling)) return;
        IReadOnlyList<MolnVersion> lista;
        try
        {
            lista = await MolnKlient.Nuvarande.VersionerAsync(koppling.Id);
        }
        catch (MolnFel fel)
        {
            await Dialog.VisaAsync(this, "Versioner", fel.Message);
            return;
        }
        // The third argument passes the link's FårÄndras flag.
        var fönster = new MolnVersioner(Titel(dok), lista, koppling.FårÄndras);
        await fönster.ShowDialog(this);
        if (fönster.Vald is not { } version) return;
        // Restoring replaces the tab's content, so unsaved edits are lost unless the user cancels
        // here.
        if (dok.ÄrÄndrat && await Dialog.FrågaAsync(this, "Återställ version",
            "Du har ändringar som inte är sparade i molnet. De försvinner när den gamla versionen" +
            " återställs.", "Återställ ändå", "Avbryt") != 0)
            return;
        try
        {
            while (koppling.Sparar) await Task.Delay(100);
            // Waits for any running save, then pauses autosave so nothing uploads the old content
            // while the restore runs. On success the tab gets a new document and a fresh, unpaused
            // link; on failure the pause is lifted.
            koppling.Pausad = true;
            var dokument = await MolnKlient.Nuvarande.ÅterställVersionAsync(koppling.Id, version.Id);
            ErsättMedMolndokument(dok, dokument, $"Återställde versionen från {version.Skapad:d MMM HH:mm}");
        }
        catch (MolnFel misslyckades)
        {
            koppling.Pausad = false;
            await Dialog.VisaAsync(this, "Kunde inte återställa", misslyckades.Message);
        }
    }

    private async void Dela_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_aktiv?.Dokument is not { } dok || !_molnet.TryGetValue(dok, out var koppling)) return;
        MolnDelning delning;
        try
        {
            // The current sharing state is fetched before the dialog opens; a failure only shows a
            // message.
            delning = await MolnKlient.Nuvarande.DelningAsync(koppling.Id);
        }
        catch (MolnFel misslyckades)
        {
            await Dialog.VisaAsync(this, "Dela", misslyckades.Message);
            return;
        }
        await new MolnDela(koppling.Id, Titel(dok), delning).ShowDialog(this);
    }

    /// <summary>Sparar dokumentet som mall i molnet – under Mina mallar, här och på webben.</summary>
    private async void SomMall_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The open document and its cloud link are not changed: a separate post is created and
        // moved into "Mallar".
        if (_aktiv?.Dokument is not { } dok || dok.Modul.Moln is not { } format) return;
        if (!await LoggaInIMolnetAsync()) return;
        var fråga = new Textfråga("Spara som mall",
            "Mallen hamnar under Mina mallar när du väljer Ny från mall – här och på webben." +
            " Dokumentet du har öppet ändras inte.",
            "Mallens namn", Titel(dok), "Spara mall");
        await fråga.ShowDialog(this);
        if (fråga.Resultat is not { } namn) return;
        try
        {
            _molnet.TryGetValue(dok, out var koppling);
            var innehåll = format.Innehåll(dok, koppling) ?? throw new MolnFel("Dokumentet gick inte att läsa.");
            var (id, _) = await MolnKlient.Nuvarande.SkapaAsync(format.Sort, namn, innehåll);
            await MolnKlient.Nuvarande.FlyttaAsync(id, "Mallar");
            Logg.Info($"Sparade \"{namn}\" som mall i molnet ({id})");
            await Dialog.VisaAsync(this, "Spara som mall",
                $"\"{namn}\" finns nu under Mina mallar (Arkiv › Ny från mall), här och på webben.");
        }
        catch (MolnFel misslyckades)
        {
            await Dialog.VisaAsync(this, "Kunde inte spara mallen", misslyckades.Message);
        }
    }

    private async Task NyFrånEgenMallAsync(MolnPost mall)
    {
        try
        {
            // Copies the template post, restores the template's own title, moves the copy out of
            // the folder and opens it. The `with` copy of the record passes the new id and no
            // folder.
            int id = await MolnKlient.Nuvarande.KopieraAsync(mall.Id);
            await MolnKlient.Nuvarande.DöpOmAsync(id, mall.Titel); // "Kopia av …" var namnet på dokumentet
            await MolnKlient.Nuvarande.FlyttaAsync(id, null);
            await ÖppnaMolndokumentAsync(mall with { Id = id, Mapp = null });
        }
        catch (MolnFel misslyckades)
        {
            await Dialog.VisaAsync(this, "Kunde inte skapa dokumentet", misslyckades.Message);
        }
    }

    /// <summary>Titeln sparas utan filändelse.</summary>
    private static string Titel(IDokument dok)
    {
        // Worked example: "Artikel.odt" becomes "Artikel" when ".odt" belongs to a known file
        // type. "Rapport 2.0" keeps ".0" unless that is a registered extension. Only extensions of
        // 2 to 5 characters, dot included, are considered, and an empty or blank title becomes
        // "Namnlöst".
        string titel = dok.Titel;
        string ändelse = Path.GetExtension(titel);
        if (ändelse.Length is > 1 and <= 5 &&
            ModulRegister.AllaFiltyper.Any(f => f.Ändelser.Contains(ändelse, StringComparer.OrdinalIgnoreCase)))
            titel = Path.GetFileNameWithoutExtension(titel); // "Artikel" i stället för "Artikel.odt"
        return titel.Trim().Length > 0 ? titel.Trim() : "Namnlöst";
    }

    /// <summary>
    /// Only the link is dropped; the document and its tab stay.
    /// </summary>
    private void GlömMolnet(IDokument dok) => _molnet.Remove(dok);

    /// <summary>Ersätter flikens dokument med en annan version av det från molnet.</summary>
    private void ErsättMedMolndokument(IDokument dok, MolnDokument dokument, string status)
    {
        // Builds a new document and tab from the cloud copy, moves the new tab into the old tab's
        // place in both _flikar and Flikrad, then removes the old tab and all state kept for the
        // old document.
        if (dok.Modul.Moln is not { } format) return;
        var flik = _flikar.FirstOrDefault(f => f.Dokument == dok);
        if (flik is null) return;
        var ny = format.Öppna(dokument, this);
        bool vald = _aktiv == flik;
        int plats = _flikar.IndexOf(flik);
        // The new tab is appended at the end first, which is why it is moved afterwards.
        var nyflik = LäggTillFlik(ny.Vy, ny, ny.Titel, ny.Modul.Ikon, ny.Modul.Färg);
        // The new link starts with SparatNummer at the fresh change number and the given status,
        // so the title says why the content changed.
        _molnet[ny] = new MolnKoppling(dokument.Id, dokument.Version, dokument.Roll, dokument.Inställningar)
            { Original = dokument.Innehåll, SparatNummer = ny.Ändringsnummer, Status = status };
        _flikar.Remove(nyflik);
        _flikar.Insert(plats, nyflik);
        Flikrad.Children.Remove(nyflik.Knapp);
        // The new button goes in just before the old one, which is then removed, so the tab keeps
        // its position in the strip.
        Flikrad.Children.Insert(Flikrad.Children.IndexOf(flik.Knapp), nyflik.Knapp);
        _flikar.Remove(flik);
        Flikrad.Children.Remove(flik.Knapp);
        GlömKopia(dok);
        GlömMolnet(dok);
        _molnändringar.Remove(dok);
        // The new tab is shown only if the replaced tab was active; otherwise the user's current
        // tab stays.
        if (vald) Visa(nyflik);
        else UppdateraTitlar();
        Logg.Info($"Bytte till version {dokument.Version} av \"{dokument.Titel}\" från molnet");
    }

    /// <summary>
    /// Gives " · " plus the status text, or an empty string when there is no document, no link or
    /// no status.
    /// </summary>
    private string Molnstatus(IDokument? dok) =>
        dok is not null && _molnet.TryGetValue(dok, out var k) && k.Status.Length > 0 ? " · " + k.Status : "";

    // --- Autosparning i molnet ---

    /// <summary>Autospararen kollar varje sekund; molnet kollas också när fönstret aktiveras.</summary>
    private void StartaMolnsparning()
    {
        // Mirrors the saved setting in the menu check before the timer starts.
        AutoMolnMeny.IsChecked = Inställningar.Nuvarande.AutosparaIMolnet;
        _molnklocka.Tick += (_, _) => Molntick();
        _molnklocka.Start();
        // Activating the window forces a check past the one-minute limit, but _kollar still skips
        // it if one is already running.
        Activated += (_, _) => _ = KollaAndraSparningarAsync(true);
    }

    private void AutoMoln_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Inställningar.Nuvarande.AutosparaIMolnet = AutoMolnMeny.IsChecked;
        Inställningar.Nuvarande.Spara();
        // Clearing every status removes old texts such as "Sparat i molnet 14:05" from the titles.
        foreach (var k in _molnet.Values) k.Status = ""; // slår man på igen ska förra radens text inte ligga kvar
        UppdateraTitlar();
    }

    /// <summary>Sparar det som ändrats i molndokument – efter 2 s paus, senast efter 30 s.</summary>
    private void Molntick()
    {
        // Iterates a snapshot, because saves started here can change _molnet. Worked example:
        // edits at t=0 and t=1.5 s leave Sedan at 1.5, and the tick at 3.5 s starts a save because
        // 2 s of quiet have passed. With a change at every tick, Först stays at 0 and the save
        // starts at 30 s.
        if (!Inställningar.Nuvarande.AutosparaIMolnet || !MolnKlient.Nuvarande.ÄrInloggad) return;
        var nu = DateTime.Now;
        foreach (var (dok, k) in _molnet.ToList())
        {
            // Read-only links, paused links, links already saving and modules without a cloud
            // format are skipped.
            if (!k.FårÄndras || k.Pausad || k.Sparar || dok.Modul.Moln is null) continue;
            long nr = dok.Ändringsnummer;
            if (nr == k.SparatNummer) { _molnändringar.Remove(dok); continue; } // samma innehåll som senast sparat
            if (!_molnändringar.TryGetValue(dok, out var ä)) ä = (nr, nu, nu);
            else if (ä.Nummer != nr) ä = (nr, nu, ä.Först); // nya ändringar väntar in pausen igen
            _molnändringar[dok] = ä;
            // After an offline failure the tracking still updates, but no new attempt starts until
            // FörsökIgen has passed.
            if (nu < k.FörsökIgen) continue;
            if (nu - ä.Sedan >= Paus || nu - ä.Först >= Längst)
                _ = AutosparaAsync(dok, k);
        }
        // Polls for newer cloud versions about once a minute; the method repeats the same check
        // itself.
        if (nu - _senastKollad >= TimeSpan.FromMinutes(1)) _ = KollaAndraSparningarAsync(false);
    }

    /// <summary>
    /// Always ends by clearing Sparar. On success it records the saved version and number. A
    /// conflict pauses autosave and opens the manual save dialog, being offline retries after 30 s,
    /// and any other error pauses until Ctrl+S.
    /// </summary>
    private async Task AutosparaAsync(IDokument dok, MolnKoppling koppling)
    {
        if (dok.Modul.Moln is not { } format) return;
        koppling.Sparar = true;
        koppling.Status = "Sparar i molnet …";
        UppdateraTitlar();
        // The number is captured before the content is read, so edits made during the upload
        // remain pending; see the check before SparatIMolnet.
        long nr = dok.Ändringsnummer;
        string titel = Titel(dok);
        try
        {
            var innehåll = format.Innehåll(dok, koppling) ?? throw new MolnFel("Dokumentet gick inte att läsa.");
            koppling.Version = await MolnKlient.Nuvarande.SparaAsync(koppling.Id, koppling.Version, titel, innehåll);
            koppling.Original = innehåll.Innehåll;
            koppling.Inställningar = innehåll.Inställningar;
            koppling.SparatNummer = nr;
            // Clears any offline back-off once a save succeeds.
            koppling.FörsökIgen = DateTime.MinValue;
            koppling.Status = $"Sparat i molnet {DateTime.Now:HH:mm}";
            koppling.Sparar = false;
            _molnändringar.Remove(dok);
            if (dok.Ändringsnummer == nr) dok.SparatIMolnet(titel); // inte skrivet medan sparningen pågick
            Logg.Info($"Sparade \"{titel}\" i molnet automatiskt (version {koppling.Version})");
        }
        catch (MolnKrock)
        {
            koppling.Sparar = false;
            // Pausad stays set until SparaIMolnetAsync succeeds, so autosave cannot keep hitting
            // the same conflict.
            koppling.Pausad = true;
            koppling.Status = "Ändrat på annat ställe – inte sparat";
            UppdateraTitlar();
            Logg.Info($"Krock vid automatisk sparning av \"{titel}\"");
            var flik = _flikar.FirstOrDefault(f => f.Dokument == dok);
            // The conflict tab is brought forward because the dialog that follows is about it.
            if (flik is not null) Visa(flik);
            await SparaIMolnetAsync(dok); // visar samma val som Ctrl+S
        }
        catch (MolnFel fel) when (fel.Status == 0)
        {
            koppling.Sparar = false;
            // Not paused: after 30 s Molntick tries again by itself.
            koppling.FörsökIgen = DateTime.Now.AddSeconds(30);
            koppling.Status = "Inte sparat i molnet – ingen uppkoppling";
        }
        catch (Exception fel)
        {
            koppling.Sparar = false;
            // Paused until a manual save succeeds, as the status text tells the user.
            koppling.Pausad = true;
            koppling.Status = "Inte sparat i molnet – tryck Ctrl+S";
            Logg.Fel($"Automatisk sparning av \"{titel}\" misslyckades", fel);
        }
        UppdateraTitlar();
    }

    /// <summary>Hämtar dokument som sparats någon annanstans – bara oändrade, aldrig under pågående sparning.</summary>
    private async Task KollaAndraSparningarAsync(bool tvinga)
    {
        // _senastKollad is stamped before any await, so ticks during a slow check do not start
        // another.
        if (_kollar || !MolnKlient.Nuvarande.ÄrInloggad) return;
        if (!tvinga && DateTime.Now - _senastKollad < TimeSpan.FromMinutes(1)) return;
        _kollar = true;
        _senastKollad = DateTime.Now;
        try
        {
            foreach (var (dok, koppling) in _molnet.ToList())
            {
                // Only documents without local edits and without a running save are replaced, so
                // no typing is ever overwritten.
                if (dok.ÄrÄndrat || koppling.Sparar || dok.Modul.Moln is null) continue;
                int version;
                try { version = await MolnKlient.Nuvarande.HämtaVersionAsync(koppling.Id); }
                catch (MolnFel) { continue; }
                // Checked again after the network call, because the user may have typed or a save
                // may have started meanwhile.
                if (version > koppling.Version && !dok.ÄrÄndrat && !koppling.Sparar)
                    await HämtaNyareAsync(dok, koppling);
            }
        }
        finally { _kollar = false; }
    }

    private async Task HämtaNyareAsync(IDokument dok, MolnKoppling koppling)
    {
        try
        {
            var ny = await MolnKlient.Nuvarande.HämtaDokumentAsync(koppling.Id);
            // The check is repeated once more after the download for the same reason.
            if (dok.ÄrÄndrat) return; // ändrades medan vi väntade på nätet
            ErsättMedMolndokument(dok, ny, $"Hämtade nyare version {DateTime.Now:HH:mm}");
        }
        catch (Exception fel)
        {
            Logg.Fel($"Kunde inte hämta nyare version av molndokument {koppling.Id}", fel);
        }
    }


    private void StartaÅterställning()
    {
        // If the folder cannot be created, no copies are kept and no recovery is offered in this
        // run.
        try { _återställning = new Återställning(); }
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

        // Erbjudandet kommer efter att fönstret syns – en systemdialog före det vore felplacerad.
        DispatcherTimer.RunOnce(() => _ = ErbjudÅterställningAsync(), TimeSpan.FromMilliseconds(400));
    }

    private void GlömKopia(IDokument dok)
    {
        // Removes the entry and deletes its copy; a document without a copy does nothing.
        if (_kopior.Remove(dok, out var k)) _återställning?.TaBort(k.Sökväg);
    }

    private async Task ErbjudÅterställningAsync()
    {
        if (_återställning is null) return;
        IReadOnlyList<(string Rot, IReadOnlyList<Kopiainfo> Kopior)> kvar;
        // Kvarlämnade gives copies left behind per folder. A failure or an empty result means
        // nothing is offered.
        try { kvar = _återställning.Kvarlämnade(); }
        catch (Exception ex) { Logg.Fel("Kunde inte leta efter återställningskopior", ex); return; }
        if (kvar.Count == 0) return;
        var kopior = kvar.SelectMany(m => m.Kopior).ToList();
        Logg.Info($"Hittade {kopior.Count} återställningskopior från en tidigare körning");
        var dialog = new Återställningsdialog(kopior);
        await dialog.ShowDialog(this);
        if (dialog.Valda is not { } valda) return; // ingen återställning – kopiorna ligger kvar nästa gång
        var misslyckade = new List<string>();
        foreach (var kopia in valda)
        {
            // Each copy carries the id of the module that made it. A module that no longer exists
            // counts as a failed restore.
            var modul = ModulRegister.Alla.FirstOrDefault(m => m.Id == kopia.ModulId);
            try
            {
                if (modul is null)
                    throw new InvalidOperationException("Modulen \"" + kopia.ModulId + "\" finns inte.");
                var dok = await modul.ÖppnaAsync(kopia.Fil, this);
                // Öppningsrutten kallas "Kopia av …" – det ska heta som dokumentet var.
                dok.Återställd(kopia.Titel, kopia.Sökväg);
                VisaDokument(dok);
            }
            catch (Exception ex)
            {
                Logg.Fel($"Kunde inte återställa {kopia.Titel} från {kopia.Fil}", ex);
                misslyckade.Add($"{kopia.Titel}: {ex.Message}");
            }
        }
        // If any restore failed, every folder is kept and its location shown, so nothing is lost.
        if (misslyckade.Count > 0)
        {
            await Dialog.VisaAsync(this, "Återställning", "Några dokument gick inte att återställa. Kopiorna"
                + " finns kvar i mappen\n" + _återställning.Rot + "\n\n" + string.Join("\n", misslyckade));
            return;
        }
        // Reached only when all chosen copies opened, and then every leftover folder is cleared,
        // including copies the user did not choose.
        foreach (var (mapp, _) in kvar) Återställning.RensaMapp(mapp);
    }

    /// <summary>Stoppar återställningskopiorna när fönstret stängs.</summary>
    private void AvslutaÅterställning()
    {
        // Called both from OnClosed and before an install shuts the app down. Setting null makes a
        // second call harmless.
        _kopieklocka.Stop();
        _återställning?.Dispose();
        _återställning = null;
    }

    
    // --- Uppdateringar ---

    private void StartaUppdateringar()
    {
        AutoUppdateringMeny.IsChecked = Inställningar.Nuvarande.SökUppdateringar;
        // Old downloads are cleared before the first search can start a new one.
        Uppdaterare.RensaNedladdningar();
        // Automatic searches every twelve hours after the first one.
        _uppdateringsklocka.Tick += (_, _) => _ = SökUppdateringAsync(manuellt: false);
        _uppdateringsklocka.Start();
        // Inte mitt i öppningen av dokumenten – 10 s efter fönstret visats.
        DispatcherTimer.RunOnce(() => _ = SökUppdateringAsync(manuellt: false), TimeSpan.FromSeconds(10));
    }

    public async Task SökUppdateringAsync(bool manuellt)
    {
        var inst = Inställningar.Nuvarande;
        // A manual search ignores both the setting and any skipped version; an automatic one stays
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
            // A skipped version is only suppressed for automatic searches; a manual search still
            // shows it.
            if (!manuellt && ny.Version == inst.HoppaÖverVersion) return;
            VisaNyVersion(ny);
        }
        catch (Exception ex)
        {
            Logg.Info("Kunde inte leta efter uppdateringar: " + ex.Message);
            if (manuellt)
                await Dialog.VisaAsync(this, "Uppdateringar",
                    "Det gick inte att leta efter uppdateringar just nu.\n\n" + ex.Message);
        }
    }

    private void VisaNyVersion(NyVersion ny)
    {
        _nyVersion = ny;
        Uppdateringsrubrik.Text = $"Ny version av LannoLio: {ny.Version}  (du har {AppInfo.Version})";
        // Första raden i nyheterna räcker här – allt syns under Nyheter.
        var första = ny.Nyheter.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(r => !r.StartsWith('#')) ?? "";
        Uppdateringstext.Text = första.Length > 0
            ? första.TrimStart('-', ' ').Replace("**", "")
            : "Installeras på någon minut. Dina dokument och inställningar påverkas inte.";
        // The install button only appears where Uppdaterare.KanInstallera is true; the bar still
        // offers the news and the dismiss buttons.
        InstalleraKnapp.IsVisible = Uppdaterare.KanInstallera;
        Uppdateringsknappar.IsEnabled = true;
        Uppdateringsförlopp.IsVisible = false;
        Uppdateringsrad.IsVisible = true;
    }

    private async void Installera_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var ny = _nyVersion;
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
            var fil = await Uppdaterare.LaddaNerAsync(ny, AppInfo.Version,
                new Progress<(double Andel, string Info)>(p =>
                {
                    Uppdateringsförlopp.Value = p.Andel;
                    Uppdateringstext.Text = p.Info;
                }));
            Uppdateringstext.Text = "Nedladdat. Stänger dokumenten …";
            // Only tabs with unsaved changes are asked about. If the user cancels any of them, the
            // install stops and the bar can be used again.
            foreach (var f in _flikar.Where(f => f.Dokument?.ÄrÄndrat == true).ToList())
            {
                if (!await StängAsync(f))
                {
                    Uppdateringstext.Text = "Installationen avbröts. Klicka på Installera nu när du är redo.";
                    NollställUppdatering();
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
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime livstid)
                livstid.Shutdown();
            else
                Close();
        }
        catch (Exception ex)
        {
            Logg.Fel("Uppdateringen misslyckades", ex);
            Uppdateringstext.Text = "Uppdateringen misslyckades.";
            NollställUppdatering();
            await Dialog.VisaAsync(this, "Uppdatering",
                "Den nya versionen kunde inte laddas ner eller installeras.\n\n" + ex.Message);
        }
    }

    private async void Nyheter_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_nyVersion is not { } ny) return;
        string text = ny.Nyheter.Length > 0 ? ny.Nyheter : "Förbättringar och rättningar.";
        await Dialog.VisaAsync(this, "Nytt i LannoLio " + ny.Version, text);
    }

    /// <summary>
    /// Only hides the bar; the next search shows it again.
    /// </summary>
    private void Senare_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Uppdateringsrad.IsVisible = false;

    private void HoppaÖver_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_nyVersion is not null)
        {
            // Automatic searches ignore this version from now on.
            Inställningar.Nuvarande.HoppaÖverVersion = _nyVersion.Version;
            Inställningar.Nuvarande.Spara();
        }
        Uppdateringsrad.IsVisible = false;
    }

    private void SökUppdatering_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        _ = SökUppdateringAsync(manuellt: true);

    private void AutoUppdatering_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ticks still fire, but SökUppdateringAsync returns at once while the setting is off.
        Inställningar.Nuvarande.SökUppdateringar = AutoUppdateringMeny.IsChecked == true;
        Inställningar.Nuvarande.Spara();
    }

    private void NollställUppdatering()
    {
        // Makes the buttons usable again and hides the progress bar after a failed or cancelled
        // install.
        _installerar = false;
        Uppdateringsknappar.IsEnabled = true;
        Uppdateringsförlopp.IsVisible = false;
    }

    /// <summary>
    /// One tab: Vy goes into the content area, Knapp sits in Flikrad and Rubrik is the caption on
    /// it. Dokument is null for the start and about pages, and Nyckel ("start", "om") finds those
    /// special tabs, while document tabs leave it empty.
    /// </summary>
    private sealed class Flik
    {
        public required Control Vy { get; init; }
        public IDokument? Dokument { get; init; }
        public required Button Knapp { get; init; }
        public required TextBlock Rubrik { get; init; }
        public string Nyckel { get; init; } = "";
    }
}
