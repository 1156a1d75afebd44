/*
 * Searches and replaces text in the cells of the sheet that the owning view currently shows, as a
 * bar that starts hidden and appears through Visa. The query or either option toggle reruns
 * Cellsökning.Hitta, and the result list _träffar is shared with _aktuell, the index of the hit
 * that is also the view's active cell, or -1. Gå steps through the hits either cyclically or from
 * the cursor's position, selecting the cell through the view. Ersätt acts only when the active
 * cell is the current hit; otherwise it just moves to the next one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core.Ui;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Sök i bladet – Excels Ctrl+F, med Ersätt under om man vill.</summary>
internal sealed class Kalkylsökfält : UserControl
{
    private readonly KalkylVy _vy;
    private readonly TextBox _sök, _ersätt;
    private readonly ToggleButton _skiftläge, _hela;
    private readonly TextBlock _antal;
    private readonly StackPanel _ersättRad;
    private List<CellAdress> _träffar = [];
    /// <summary>
    /// -1 means the active cell is not among the hits, so the next move starts from the cursor
    /// instead of from a hit index.
    /// </summary>
    private int _aktuell = -1;

    public Kalkylsökfält(KalkylVy vy)
    {
        _vy = vy;
        IsVisible = false;

        _sök = new TextBox { Width = 240, PlaceholderText = "Sök i bladet", MinHeight = 30 };
        // Every keystroke reruns the search with moving enabled, so the selection jumps to the
        // nearest hit after the cursor unless the cursor already sits on one.
        _sök.TextChanged += (_, _) => SökOm(true);

        ToggleButton Växel(string text, string tips)
        {
            var v = new ToggleButton { Content = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold } };
            v.Classes.Add("verktyg");
            ToolTip.SetTip(v, tips);
            v.Click += (_, _) => SökOm(true);
            return v;
        }

        Button Knapp(string text, string tips, Action klick)
        {
            var k = new Button { Content = text, FontSize = 10 };
            k.Classes.Add("verktyg");
            ToolTip.SetTip(k, tips);
            k.Click += (_, _) => klick();
            return k;
        }

        // Registered for the tunnel phase so Escape, F3 and Return reach this handler before the
        // text box's own key handling.
        _sök.AddHandler(InputElement.KeyDownEvent, Tangent, RoutingStrategies.Tunnel);
        _skiftläge = Växel("Aa", "Skilj på stora och små bokstäver");
        _hela = Växel("[ab]", "Hela cellens innehåll ska stämma");
        var förra = Knapp("▲", "Föregående (Skift+F3)", () => Gå(bakåt: true));
        var nästa = Knapp("▼", "Nästa (F3 eller Enter)", () => Gå(bakåt: false));
        _antal = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0), MinWidth = 70 };
        _antal.Classes.Add("muted");
        var stäng = new Button { Content = Ui.Ikon(Ui.Geometri("Ikon.Stäng"), 10) };
        stäng.Classes.Add("verktyg");
        ToolTip.SetTip(stäng, "Stäng (Esc)");
        stäng.Click += (_, _) => Stäng();

        _ersätt = new TextBox { Width = 240, PlaceholderText = "Ersätt med", MinHeight = 30 };
        _ersätt.AddHandler(InputElement.KeyDownEvent, Tangent, RoutingStrategies.Tunnel);
        var byt = new Button { Content = "Ersätt", Margin = new Thickness(6, 0, 0, 0) };
        byt.Click += (_, _) => Ersätt();
        var bytAlla = new Button { Content = "Ersätt alla", Margin = new Thickness(6, 0, 0, 0) };
        bytAlla.Click += (_, _) => ErsättAlla();
        _ersättRad = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { _ersätt, byt, bytAlla },
        };

        Content = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children = { _sök, _skiftläge, _hela, förra, nästa, _antal, stäng },
                },
                _ersättRad,
            },
        };
    }

    /// <summary>Bladet sökfältet söker i – alltid det aktiva.</summary>
    private Kalkylblad Blad => _vy.Blad;

    /// <summary>
    /// The replace row is shown only when medErsätt is true; the search row is always shown.
    /// </summary>
    public void Visa(bool medErsätt)
    {
        IsVisible = true;
        _ersättRad.IsVisible = medErsätt;
        // Posted at Loaded priority so focus is taken after the bar has become visible; selecting
        // all lets typing overwrite the previous query.
        Dispatcher.UIThread.Post(() => { _sök.Focus(); _sök.SelectAll(); }, DispatcherPriority.Loaded);
        // Refreshes hits and the counter without moving the cursor, since the sheet may have
        // changed while the bar was hidden.
        SökOm(false);
    }

    public void Stäng()
    {
        IsVisible = false;
        _träffar = [];
        _vy.FokuseraRutnät();
    }

    private void Tangent(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Stäng();
            e.Handled = true;
        }
        else if ((e.Key == Key.F3 || e.Key == Key.Return) && sender == _sök)
        {
            Gå(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }
        else if (e.Key == Key.Return && sender == _ersätt)
        {
            Ersätt();
            e.Handled = true;
        }
    }

    // -----------------------------
    //  Sök
    // -----------------------------
    public void SökOm(bool flytta)
    {
        // While hidden, nothing is searched, so toggle clicks and external calls do no work.
        if (!IsVisible) return;
        _träffar = Cellsökning.Hitta(Blad, _sök.Text ?? "", _skiftläge.IsChecked == true, _hela.IsChecked == true);
        _aktuell = _träffar.IndexOf(_vy.AktivCell);
        // Only when moving is requested and the cursor is not on a hit does it jump; otherwise
        // only the counter updates.
        if (flytta && _aktuell < 0 && _träffar.Count > 0)
            Gå(bakåt: false, frånMarkören: true);
        else VisaAntal();
    }

    public void Gå(bool bakåt, bool frånMarkören = false)
    {
        if (_träffar.Count == 0) { VisaAntal(); return; }
        // Wraps around: with 3 hits, forward from index 2 gives (2+1+3)%3 = 0 and backward from 0
        // gives (0-1+3)%3 = 2.
        if (_aktuell >= 0 && !frånMarkören)
            _aktuell = (_aktuell + (bakåt ? -1 : 1) + _träffar.Count) % _träffar.Count;
        else
        {
            var nu = _vy.AktivCell;
            // Compares positions by row first, then column; forward takes the first hit after the
            // cursor, backward the last hit before it, excluding the cursor cell itself.
            _aktuell = bakåt
                ? _träffar.FindLastIndex(a => !(a.Rad > nu.Rad || (a.Rad == nu.Rad && a.Kolumn > nu.Kolumn)) && a != nu)
                : _träffar.FindIndex(a => a.Rad > nu.Rad || (a.Rad == nu.Rad && a.Kolumn > nu.Kolumn));
            // With no hit on the wanted side, forward wraps to the first hit and backward to the
            // last.
            if (_aktuell < 0) _aktuell = bakåt ? _träffar.Count - 1 : 0;
        }
        _vy.MarkeraCell(_träffar[_aktuell]);
        VisaAntal();
    }

    // -----------------------------
    //  Ersätt
    // -----------------------------
    private void Ersätt()
    {
        // The first press on a cell that is not the current hit only navigates, so the user sees
        // the cell before it is changed.
        if (_aktuell >= 0 && _träffar[_aktuell] == _vy.AktivCell)
        {
            var a = _träffar[_aktuell];
            var nytt = Cellsökning.Ersätt(Blad.HämtaIndata(a), _sök.Text ?? "", _ersätt.Text ?? "", _skiftläge.IsChecked == true, _hela.IsChecked == true);
            // A null result from Cellsökning.Ersätt leaves the cell untouched.
            if (nytt is not null)
                _vy.ErsättCeller([(a, nytt)]);
            _aktuell = -1;
            // If the replaced cell still matches, it stays current; otherwise the selection moves
            // to the next hit after it.
            SökOm(true);
        }
        else Gå(bakåt: false, frånMarkören: true);
    }

    private void ErsättAlla()
    {
        // Every hit is rewritten in one batch, and cells whose replacement comes back null are
        // dropped before the view applies the rest.
        var ändringar = _träffar.Select(a => (a, Cellsökning.Ersätt(Blad.HämtaIndata(a), _sök.Text ?? "", _ersätt.Text ?? "", _skiftläge.IsChecked == true, _hela.IsChecked == true)))
            .Where(x => x.Item2 is not null).Select(x => (x.a, x.Item2!)).ToList();
        var (byttes, hoppades) = _vy.ErsättCeller(ändringar);
        // Re-searching updates the hits, then the counter text is overwritten with the outcome,
        // such as "3 ersatta (1 formler hoppades över – de blev felaktiga)".
        SökOm(flytta: false);
        _antal.Text = (byttes == 1 ? "1 ersatt" : byttes == 0 ? "Inga ersatta" : $"{byttes} ersatta") +
            (hoppades > 0 ? $" ({hoppades} formler hoppades över – de blev felaktiga)" : "");
    }

    private void VisaAntal()
    {
        // An empty query shows nothing; otherwise the counter shows the 1-based position "2 av 5"
        // when a hit is current, or just the total.
        _antal.Text = string.IsNullOrEmpty(_sök.Text) ? "" : _träffar.Count == 0 ? "Inga träffar" : _aktuell >= 0 ? $"{_aktuell + 1} av {_träffar.Count}" : $"{_träffar.Count} träffar";
    }
}
