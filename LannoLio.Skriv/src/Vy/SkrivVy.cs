/*
 * Builds the editing view around one Redigerare: the DokumentYta sits in a LayoutTransformControl
 * inside a ScrollViewer, which is docked with the toolbar, search row, status bar and a comments
 * pane that starts hidden. Requests raised by the surface (search, link, comment, mouse release,
 * next hit, relayout, spelling changes) are sent on to the search field, the dialogs, the format
 * painter and the status line. The editor's Ändrad event keeps the toolbar and a visible comments
 * pane current. Zoom is kept in Zoom and mirrored in the combo box, and the painter's state is
 * kept in Pensel. Every dialog path ends with FokuseraText so typing goes back to the page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Ui;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Dokumentytan i en scrollvy med zoom, under verktygsremsan och sökraden och ovanför statusraden
/// med sida, ord- och teckenantal och stavfel; kommentarspalten till höger.
/// </summary>
public sealed class SkrivVy : UserControl
{
    private readonly Redigerare _red;
    private readonly DokumentYta _yta;
    /// <summary>
    /// Scaling is applied to this wrapper rather than to the surface, so the surface keeps laying
    /// out at 100 %.
    /// </summary>
    private readonly LayoutTransformControl _zoomyta;
    private readonly ComboBox _zoom;
    private readonly TextBlock _status;
    private readonly Kommentarpanel _kommentarer;

    /// <summary>Aktuell zoomfaktor (1,0 = 100 %).</summary>
    public double Zoom { get; private set; } = 1.0;

    /// <summary>
    /// Preset zoom levels for the combo box; index 2 (1.0) is its initial selection, and Zooma
    /// looks up values here to keep the box in step.
    /// </summary>
    private static readonly double[] Zoomnivåer = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0];

    public SkrivVy(Redigerare redigerare)
    {
        _red = redigerare;
        _yta = new DokumentYta(redigerare);
        _zoomyta = new LayoutTransformControl { Child = _yta, HorizontalAlignment = HorizontalAlignment.Center };
        var scroll = new ScrollViewer
        {
            Content = _zoomyta,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.Parse("#E4E9EE")),
        };
        // Ctrl+rullning zoomar (som i ordbehandlare).
        scroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Each wheel notch moves 0.1 in the direction of Delta.Y, clamped to 0.3–3.0; from
                // 1.0 one notch up gives 1.1, which is not a preset, so it shows as placeholder
                // text. The handler is on the tunnel phase so it runs before controls inside the
                // scroll area, and marking the event handled stops it from also scrolling.
                Zooma(Math.Clamp(Zoom + Math.Sign(e.Delta.Y) * 0.1, 0.3, 3.0));
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // Statusraden längst ner, med zoomväljaren till höger.
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _zoom = new ComboBox
        {
            ItemsSource = Zoomnivåer.Select(z => $"{z * 100:0} %").ToList(),
            SelectedIndex = 2,
            MinHeight = 0,
            Padding = new Avalonia.Thickness(8, 1), FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Index -1 appears when Zooma picks a value that is not in the list, so it is skipped.
        // Passing fråLista stops Zooma from writing SelectedIndex back while this selection is
        // being handled.
        _zoom.SelectionChanged += (_, _) => { if (_zoom.SelectedIndex >= 0) Zooma(Zoomnivåer[_zoom.SelectedIndex], fråLista: true); };
        var statusrad = new DockPanel();
        statusrad.Children.Add(_zoom);
        statusrad.Children.Add(_status);
        // _status is the last child, so it fills the space left of the right-docked zoom box.
        DockPanel.SetDock(_zoom, Dock.Right);
        var statusrad2 = new Border { Child = statusrad };
        statusrad2.Classes.Add("statusbar");

        Verktyg = new Skrivverktyg(this);
        var verktyg = new Border { Child = Verktyg, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Padding = new Avalonia.Thickness(8, 4) };
        verktyg.Classes.Add("toolbar");

        // Sök- och ersättpanelen, synlig bara när sökfältet är det.
        Sökfält = new Sökfält(this);
        Border Sökrad = new() { Child = Sökfält, Padding = new Avalonia.Thickness(10, 6), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
        Sökrad.Classes.Add("toolbar");
        // The whole search row follows the search field's visibility, so showing or hiding Sökfält
        // shows or hides its bar.
        Sökrad.Bind(IsVisibleProperty, Sökfält.GetObservable(IsVisibleProperty));

        _yta.SökBegärd += ersätt => Sökfält.Visa(ersätt);
        _yta.LänkBegärd += () => _ = LänkAsync();
        _yta.KommentarBegärd += () => _ = NyKommentarAsync();
        // Formatpenseln: när musen släpps över en markering får den penselns format (länk och
        // kommentar behålls), och penseln lämnas.
        _yta.MusSläppt += () =>
        {
            if (Pensel is { } f && _red.HarMarkering)
            {
                // The painter's format replaces the selection's whole character format, but the
                // with expression keeps each run's own link and comment. The painter is then
                // cleared, so it applies only once.
                _red.Formatera(x => f with { Länk = x.Länk, Kommentar = x.Kommentar });
                SättPensel(null);
            }
        };
        _yta.NästaTräffBegärd += bakåt =>
        {
            // Moves to the next or previous hit while search is open; otherwise the search bar is
            // opened without the replace part.
            if (Sökfält.IsVisible) Sökfält.Gå(bakåt); else Sökfält.Visa(false);
        };

        _kommentarer = new Kommentarpanel(this) { IsVisible = false };
        var layout = new DockPanel();
        // Verktygsremsan och sökraden överst, statusraden nederst, kommentarspalten till höger.
        DockPanel.SetDock(verktyg, Dock.Top);
        DockPanel.SetDock(Sökrad, Dock.Top);
        DockPanel.SetDock(statusrad2, Dock.Bottom);
        DockPanel.SetDock(_kommentarer, Dock.Right);
        layout.Children.Add(verktyg);
        layout.Children.Add(Sökrad);
        layout.Children.Add(statusrad2);
        layout.Children.Add(_kommentarer);
        // Children claim edges in the order they are added, so the toolbar sits above the search
        // row. The scroll area is added last and fills the centre.
        layout.Children.Add(scroll);
        Content = layout;

        _yta.Omlayoutad += (_, _) => UppdateraStatus();
        // Spelling display starts from the saved setting.
        _yta.VisaStavfel = Core.Installningar.Inställningar.Nuvarande.Stavningskontroll;
        _yta.StavningÄndrad += UppdateraStatus;
        _yta.IngaStavfel += async () =>
        {
            if (TopLevel.GetTopLevel(this) is Window f) await Dialog.VisaAsync(f, "Rättstavning", "Inga (fler) felstavade ord hittades.");
            FokuseraText();
        };
        // Every edit refreshes the toolbar. The comments pane is rebuilt only while it is visible.
        _red.Ändrad += (_, _) => { Verktyg.Visa(_red); if (_kommentarer.IsVisible) _kommentarer.Uppdatera(_red); };
        UppdateraStatus();
        Verktyg.Visa(_red);
        // A document that already has live comments opens with the pane shown.
        if (_red.Dokument.LevandeKommentarer().Count > 0) VisaKommentarer(true);
    }

    /// <summary>Visa eller dölj kommentarspalten till höger i redigeringsytan (med alla filens kommentarer).</summary>
    internal void VisaKommentarer(bool visa)
    {
        _kommentarer.IsVisible = visa;
        if (visa) _kommentarer.Uppdatera(_red);
        Verktyg.Visa(_red);
        FokuseraText();
    }

    internal bool KommentarerSyns => _kommentarer.IsVisible;

    /// <summary>Ny kommentar på markeringen via dialog; den hamnar i kommentarspalten. Namnet är den
    /// inloggade molnanvändarens, annars datorns användarnamn.</summary>
    internal async System.Threading.Tasks.Task NyKommentarAsync()
    {
        // Nothing happens when the view is not hosted in a Window, because there is no owner for
        // the dialog.
        if (TopLevel.GetTopLevel(this) is not Window fönster) return;
        if (!_red.KanKommentera)
        {
            await Dialog.VisaAsync(fönster, "Ny kommentar", "Markera först texten du vill kommentera (inom ett och samma stycke).");
            FokuseraText();
            return;
        }
        var dialog = new Kommentardialog(_red.MarkeradText(160));
        await dialog.ShowDialog(fönster);
        if (dialog.Resultat is { } text)
        {
            var konto = LannoLio.Core.Moln.MolnKlient.Nuvarande;
            // The signed-in cloud user's name is used when it is not empty; otherwise the OS user
            // name is used.
            _red.NyKommentar(text, konto.ÄrInloggad && konto.Namn.Length > 0 ? konto.Namn : Environment.UserName);
            VisaKommentarer(true);
        }
        FokuseraText();
    }

    public Redigerare Redigerare => _red;
    public DokumentYta Yta => _yta;
    internal Skrivverktyg Verktyg { get; }
    internal Sökfält Sökfält { get; private set; }

    private void Zooma(double zoom, bool fråLista = false)
    {
        Zoom = zoom;
        // A layout transform changes the measured size, so the scroll bars follow the zoomed page.
        _zoomyta.LayoutTransform = new ScaleTransform(zoom, zoom);
        if (!fråLista)
        {
            // Fritt valt procentvärde som inte fins i listan visas som platshållartext.
            var i = Array.IndexOf(Zoomnivåer, Math.Round(zoom, 2));
            _zoom.SelectedIndex = i;
            // With no selected item the combo box shows the placeholder, for example "110 %".
            if (i < 0) _zoom.PlaceholderText = $"{zoom * 100:0} %";
        }
    }

    private void UppdateraStatus()
    {
        var dok = _red.Dokument;
        const string sep = "   ·   ";
        // MarkörensSida is zero-based, hence the +1.
        var rad = $"Sida {_yta.MarkörensSida + 1} av {_yta.Layout.AntalSidor}{sep}{dok.Ordantal:N0} ord{sep}{dok.Teckenantal:N0} tecken";
        // Errors are counted only when the display is on and the spell checker has been loaded.
        if (_yta.VisaStavfel && Stavning.Stavningskontroll.OmLaddad is { } kontroll)
        {
            int fel = kontroll.Antal(dok);
            rad += sep + (fel == 0 ? "inga stavfel" : $"{fel:N0} stavfel (F7)");
        }
        // N0 groups thousands with commas under such cultures, so 12,345 becomes 12 345. Every
        // comma in the line is replaced.
        _status.Text = rad.Replace(',', ' ');  // tusentalsmellanslag
    }

    /// <summary>Slå på eller av stavfelsvisningen och spara valet i inställningarna.</summary>
    internal void SättStavning(bool på)
    {
        _yta.VisaStavfel = på;
        var i = Core.Installningar.Inställningar.Nuvarande;
        // Settings are written only when the value actually changes.
        if (i.Stavningskontroll != på) { i.Stavningskontroll = på; i.Spara(); }
        UppdateraStatus();
    }

    internal void InfogaInnehåll()
    {
        // The editor gets a factory: for the document it passes in, a fresh Sidlayout is built,
        // and the returned function maps i to a page via SidaFör and then to its displayed number
        // via Sidnumrering.
        _red.InfogaInnehåll(dok =>
        {
            var layout = new Sidlayout();
            layout.Bygg(dok);
            return i => dok.Sidnumrering.Nummer(layout.SidaFör(i));
        });
        FokuseraText();
    }

    // --- Formatpenseln ---

    /// <summary>Penselns format när den är aktiv: nästa markering i textytan får det formatet.</summary>
    internal Teckenformat? Pensel { get; private set; }
    internal event Action? PenselÄndrad;

    internal void SättPensel(Teckenformat? f)
    {
        Pensel = f;
        // A hand cursor marks an active painter; clearing it restores the I-beam. PenselÄndrad
        // lets listeners refresh their state.
        _yta.Cursor = new Avalonia.Input.Cursor(f is null
            ? Avalonia.Input.StandardCursorType.Ibeam
            : Avalonia.Input.StandardCursorType.Hand);
        PenselÄndrad?.Invoke();
    }
    internal async System.Threading.Tasks.Task LänkAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window fönster) return;
        var red = _red;
        // With no selection, the link under the caret is selected whole, so editing it changes the
        // entire link.
        if (!red.HarMarkering) red.MarkeraLänkVid(red.Markör);  // markören mitt i en länk → hela länken
        // The current address and text are read only from a selection; with no selection the
        // dialog starts empty and is told a new link is wanted.
        var adress = red.HarMarkering ? red.AktuelltFormat.Länk : null;
        var text = red.HarMarkering ? red.Dokument.Text(red.Från, red.Till) : "";
        var dialog = new Länkdialog(text, adress, !red.HarMarkering);
        await dialog.ShowDialog(fönster);
        // A null Resultat means the dialog was cancelled. With a selection only the address is
        // changed; otherwise a new link with its display text is inserted at the caret, and only
        // when an address was given.
        if (dialog.Resultat is var (visaText, ny))
        {
            if (red.HarMarkering) red.SättLänk(ny, null);                 // ändrar adressen på markeringen
            else if (ny is not null) red.SättLänk(ny, visaText);          // ny länk där markören är
        }
        FokuseraText();
    }

    /// <summary>Ge inmatningen till textytan (med fördröjning så andra kontroller hinner släppa fokus).</summary>
    public void FokuseraText() => Avalonia.Threading.Dispatcher.UIThread.Post(
        () => _yta.Focus(Avalonia.Input.NavigationMethod.Unspecified, Avalonia.Input.KeyModifiers.None),
        Avalonia.Threading.DispatcherPriority.Loaded);
}
