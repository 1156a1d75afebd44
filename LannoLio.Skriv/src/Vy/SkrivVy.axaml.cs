/*
 * Builds an editing view around a Redigerare, made of a toolbar, a search bar, a scrollable page
 * surface that can be zoomed, and a status line. The constructor connects the surface's events to
 * the search bar, the link dialog, the format brush and status updates. It also refreshes the
 * toolbar after every change to the editor. The wheel handler and the zoom list both go through
 * Zooma, which applies a LayoutTransform and keeps the list selection in step. After dialogs and
 * inserts, focus is posted back to the text surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Installningar;
using LannoLio.Core.Ui;
using LannoLio.Skriv.Modell;
using LannoLio.Skriv.Stavning;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Skrivs redigeringsvy: verktygsfält med skrivverktyg, sökfält, rullbart
/// pappersark och statusrad. Ctrl+mushjul zoomar arket.
/// </summary>
public sealed class SkrivVy : UserControl
{
    private readonly Redigerare _red;
    private readonly DokumentYta _yta;
    private readonly LayoutTransformControl _zoomyta;
    private readonly ComboBox _zoom;
    private readonly TextBlock _status;

    /// <summary>
    /// Zoom presets for the list. Index 2 (1.0) is the initial selection and matches the starting
    /// value of Zoom.
    /// </summary>
    private static readonly double[] Zoomnivåer = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0];

    public double Zoom { get; private set; } = 1;

    public SkrivVy(Redigerare redigerare)
    {
        _red = redigerare;
        _yta = new DokumentYta(redigerare);

        // Arket skalas med en LayoutTransform och hålls centrerat.
        _zoomyta = new LayoutTransformControl { Child = _yta, HorizontalAlignment = HorizontalAlignment.Center };
        var rulla = new ScrollViewer
        {
            Content = _zoomyta,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.Parse("#E4E9EE"))
        };
        // Tunnel routing runs this before the ScrollViewer scrolls, and setting Handled stops the
        // scroll. Each notch moves the zoom by 0.1 and is clamped to 0.3–3.0. For example, 1.0
        // plus one notch up gives 1.1, which is not a preset, so the list shows the placeholder
        // "110 %".
        rulla.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
                return;
            Zooma(Math.Clamp(Zoom + Math.Sign(e.Delta.Y) * 0.1, 0.3, 3.0));
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _zoom = new ComboBox
        {
            ItemsSource = Zoomnivåer.Select(z => $"{z * 100:0} %").ToList(),
            SelectedIndex = 2,
            MinHeight = 0,
            Padding = new Thickness(8, 1),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // SelectedIndex is -1 when Zooma has set a level that is not in the list. Zooma's own
        // index change fires this handler again, and passing fråLista stops the loop there.
        _zoom.SelectionChanged += (_, _) =>
        {
            if (_zoom.SelectedIndex >= 0)
                Zooma(Zoomnivåer[_zoom.SelectedIndex], fråLista: true);
        };

        var statusrad = new DockPanel();
        statusrad.Children.Add(_zoom);
        statusrad.Children.Add(_status);
        DockPanel.SetDock(_zoom, Dock.Right);
        var statusfält = new Border { Child = statusrad };
        statusfält.Classes.Add("statusbar");

        Verktyg = new Skrivverktyg(this);
        var verktygsfält = new Border
        {
            Child = Verktyg,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 4)
        };
        verktygsfält.Classes.Add("toolbar");

        Sökfält = new Sökfält(this);
        var sökfält = new Border
        {
            Child = Sökfält,
            Padding = new Thickness(10, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        sökfält.Classes.Add("toolbar");
        // Binds the border's visibility to the search control's, so the whole strip hides along
        // with it.
        sökfält[!IsVisibleProperty] = Sökfält[!IsVisibleProperty];

        _yta.SökBegärd += ersätt => Sökfält.Visa(ersätt);
        _yta.LänkBegärd += () => LänkAsync();
        _yta.MusSläppt += () =>
        {
            // The brush is applied only to a real selection. The with-expression copies the brush
            // format but keeps each span's own link. Clearing the brush afterwards makes it
            // one-shot.
            if (Pensel is { } p && _red.HarMarkering)
            {
                _red.Formatera(x => p with { Länk = x.Länk });
                SättPensel(null);
            }
        };
        // When the search bar is hidden, asking for the next hit opens it in search mode (not
        // replace) instead of moving.
        _yta.NästaTräffBegärd += bakåt =>
        {
            if (Sökfält.IsVisible)
                Sökfält.Gå(bakåt);
            else
                Sökfält.Visa(false);
        };

        // A DockPanel gives the remaining space to its last child, so the scroll area must be
        // added last. The two top docks stack in the order they are added.
        var rot = new DockPanel();
        DockPanel.SetDock(verktygsfält, Dock.Top);
        DockPanel.SetDock(sökfält, Dock.Top);
        DockPanel.SetDock(statusfält, Dock.Bottom);
        rot.Children.Add(verktygsfält);
        rot.Children.Add(sökfält);
        rot.Children.Add(statusfält);
        rot.Children.Add(rulla);
        Content = rot;

        _yta.Omlayoutad += (_, _) => UppdateraStatus();
        // The initial spelling display comes from the saved settings.
        _yta.VisaStavfel = Inställningar.Nuvarande.Stavningskontroll;
        _yta.StavningÄndrad += UppdateraStatus;
        _yta.IngaStavfel += async () =>
        {
            // The message is shown only when the view is hosted in a Window, but focus is restored
            // either way.
            if (TopLevel.GetTopLevel(this) is Window fönster)
                await Dialog.VisaAsync(fönster, "Rättstavning", "Inga (fler) felstavade ord hittades.");
            FokuseraText();
        };
        _red.Ändrad += (_, _) => Verktyg.Visa(_red);
        UppdateraStatus();
        Verktyg.Visa(_red);
    }

    internal void InfogaInnehåll()
    {
        // The callback builds a fresh Sidlayout from dok and returns a function that maps i to its
        // page number through the document's page numbering.
        _red.InfogaInnehåll(dok =>
        {
            var sidlayout = new Sidlayout();
            sidlayout.Bygg(dok);
            return i => dok.Sidnumrering.Nummer(sidlayout.SidaFör(i));
        });
        FokuseraText();
    }

    public Redigerare Redigerare => _red;
    public DokumentYta Yta => _yta;
    internal Skrivverktyg Verktyg { get; }
    internal Sökfält Sökfält { get; private set; }

    private void Zooma(double zoom, bool fråLista = false)
    {
        Zoom = zoom;
        _zoomyta.LayoutTransform = new ScaleTransform(zoom, zoom);
        if (fråLista)
            return;
        // Nivån rundas av innan den söks i listan; saknas den där visas den
        // som platshållartext.
        var index = Array.IndexOf(Zoomnivåer, Math.Round(zoom, 2));
        // Accumulated steps such as 0.8 + 0.1 + 0.1 give 0.9999999999999999. This rounds to 1.0
        // and selects index 2.
        _zoom.SelectedIndex = index;
        if (index < 0)
            _zoom.PlaceholderText = $"{zoom * 100:0} %";
    }

    private void UppdateraStatus()
    {
        var text = _red.Dokument;
        const string sep = "   ·   ";
        // MarkörensSida is zero-based, so the first page shows as "Sida 1".
        var delar = $"Sida {_yta.MarkörensSida + 1} av {_yta.Layout.AntalSidor}" +
                    $"{sep}{text.Ordantal:N0} ord{sep}{text.Teckenantal:N0} tecken";
        // The spelling count is added only while marking is on and a checker has been loaded.
        if (_yta.VisaStavfel && Stavningskontroll.OmLaddad is { } stavning)
        {
            var felaktiga = stavning.Antal(text);
            delar += sep + (felaktiga == 0 ? "inga stavfel" : $"{felaktiga:N0} stavfel (F7)");
        }
        // Tusentalsavgränsare visas som mellanslag.
        _status.Text = delar.Replace(',', ' ');
    }

    internal void SättStavning(bool på)
    {
        _yta.VisaStavfel = på;
        var inst = Inställningar.Nuvarande;
        // Settings are written only when the stored value actually changes.
        if (inst.Stavningskontroll != på)
        {
            inst.Stavningskontroll = på;
            inst.Spara();
        }
        UppdateraStatus();
    }

    /// <summary>Penseln är ett formatvärde — markeringen formateras med det
    /// när musen släpps. null betyder ingen pensel.</summary>
    internal Teckenformat? Pensel { get; private set; }
    internal event Action? PenselÄndrad;

    internal void SättPensel(Teckenformat? f)
    {
        Pensel = f;
        // The hand cursor signals that the brush is active, and the I-beam returns when it is
        // cleared.
        _yta.Cursor = f is null ? new Cursor(StandardCursorType.Ibeam)
            : new Cursor(StandardCursorType.Hand);
        PenselÄndrad?.Invoke();
    }

    /// <summary>Lägg till eller redigera en hyperlänk.</summary>
    internal async Task LänkAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window fönster)
            return;
        var red = _red;
        // With no selection, the link at the caret is selected if there is one. Otherwise the
        // dialog opens in insert mode.
        if (!red.HarMarkering)
            red.MarkeraLänkVid(red.Markör);
        var befintlig = red.HarMarkering ? red.AktuelltFormat.Länk : null;
        var text = red.HarMarkering ? red.Dokument.Text(red.Från, red.Till) : "";
        var dialog = new Länkdialog(text, befintlig, !red.HarMarkering);
        await dialog.ShowDialog(fönster);
        // A null Resultat means the dialog was cancelled. With a selection only the address is
        // applied and the selected text stays. Without one, a link is inserted only if an address
        // was given.
        if (dialog.Resultat is var (namn, adress))
        {
            if (red.HarMarkering)
                red.SättLänk(adress, null);
            else if (adress is not null)
                red.SättLänk(adress, namn);
        }
        // Focus goes back to the text whether the dialog was confirmed or cancelled.
        FokuseraText();
    }

    /// <summary>Lägg fokus i texten igen — knappar och rutor tar den
    /// annars.</summary>
    public void FokuseraText()
        => Dispatcher.UIThread.Post(() => _yta.Focus(), DispatcherPriority.Loaded);
}
