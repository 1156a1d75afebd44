/*
 * The search and replace row above the page: searches while typing, steps through the hits with
 * the arrows, F3 and Enter, and replaces one hit or all. The hits are shown on the DokumentYta.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core.Ui;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Sökrutan fäst överst, med sökning medan man skriver.
/// </summary>
internal sealed class Sökfält : UserControl
{
    /// <summary>
    /// The search view, whose editor is read at each use and whose surface shows the hits.
    /// </summary>
    private readonly SkrivVy _vy;
    private readonly TextBox _sök, _ersätt;
    private readonly ToggleButton _skiftläge;
    private readonly TextBlock _antal;
    private readonly StackPanel _ersättRad;
    /// <summary>
    /// Hits from the latest search, in the order Sökning.Sök returns them. It is emptied on close.
    /// </summary>
    private List<Träff> _träffar = [];
    /// <summary>
    /// Index into _träffar of the hit that is also the editor's selection, or -1 when the selection
    /// is not a hit.
    /// </summary>
    private int _aktuell = -1;
    /// <summary>
    /// Set while this control changes the document or selection itself, so the editor's Ändrad
    /// event does not start a second search in the middle of the change.
    /// </summary>
    private bool _ändrarSjälv;

    public Sökfält(SkrivVy vy)
    {
        _vy = vy;
        IsVisible = false;

        _sök = new TextBox { Width = 240, PlaceholderText = "Sök i dokumentet", MinHeight = 30 };
        // Each keystroke searches again and moves to a hit, so the selection follows the typing.
        _sök.TextChanged += (_, _) => SökOm(flytta: true);
        // Registered for the tunnel phase, so Tangent sees Escape, Enter and F3 before the text
        // box acts on them itself.
        _sök.AddHandler(InputElement.KeyDownEvent, Tangent, RoutingStrategies.Tunnel);
        _skiftläge = new ToggleButton
        {
            Content = new TextBlock { Text = "Aa", FontWeight = FontWeight.SemiBold }
        };
        _skiftläge.Classes.Add("verktyg");
        ToolTip.SetTip(_skiftläge, "Skilj på stora och små bokstäver");
        _skiftläge.Click += (_, _) => SökOm(flytta: true);

        var föregående = Knapp("▲", "Föregående (Skift+F3)", () => Gå(bakåt: true));
        var nästa = Knapp("▼", "Nästa (F3 eller Enter)", () => Gå(bakåt: false));
        _antal = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0),
            MinWidth = 70 };
        _antal.Classes.Add("muted");
        var stäng = new Button { Content = Ui.Ikon(Ui.Geometri("Ikon.Stäng"), 10) };
        stäng.Classes.Add("verktyg");
        ToolTip.SetTip(stäng, "Stäng (Esc)");
        stäng.Click += (_, _) => Stäng();

        _ersätt = new TextBox { Width = 240, PlaceholderText = "Ersätt med", MinHeight = 30 };
        _ersätt.AddHandler(InputElement.KeyDownEvent, Tangent, RoutingStrategies.Tunnel);
        var ersättaBtn = new Button { Content = "Ersätt", Margin = new Thickness(6, 0, 0, 0) };
        ersättaBtn.Click += (_, _) => Ersätt();
        var ersättaAlla = new Button { Content = "Ersätt alla", Margin = new Thickness(6, 0, 0, 0) };
        ersättaAlla.Click += (_, _) => ErsättAlla();

        _ersättRad = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        _ersättRad.Children.Add(_ersätt);
        _ersättRad.Children.Add(ersättaBtn);
        _ersättRad.Children.Add(ersättaAlla);

        Content = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children = { _sök, _skiftläge, föregående, nästa, _antal, stäng }
                },
                _ersättRad
            }
        };
        // Edits made elsewhere keep the hits current without moving the selection. They are
        // skipped while hidden and during this control's own changes.
        _vy.Redigerare.Ändrad += (_, _) =>
        {
            if (IsVisible && !_ändrarSjälv)
                SökOm(flytta: false);
        };
    }

    private static Button Knapp(string text, string tips, Action klick)
    {
        var b = new Button { Content = text, FontSize = 10 };
        b.Classes.Add("verktyg");
        ToolTip.SetTip(b, tips);
        b.Click += (_, _) => klick();
        return b;
    }

    /// <summary>Öppnar fältet, med markerad text som sökord när en kort
    /// markering inom ett stycke finns.</summary>
    public void Visa(bool medErsätt)
    {
        IsVisible = true;
        _ersättRad.IsVisible = medErsätt;
        var red = _vy.Redigerare;
        // Only a selection within one paragraph and shorter than 100 characters becomes the search
        // text. A longer or multi-paragraph selection leaves the previous search text in place.
        if (red.HarMarkering && red.Från.Stycke == red.Till.Stycke && red.Till.Index - red.Från.Index < 100)
            _sök.Text = red.Dokument.Text(red.Från, red.Till);
        // Posted at Loaded priority because the box was hidden until now and can take focus only
        // once it is shown.
        Dispatcher.UIThread.Post(() => { _sök.Focus(); _sök.SelectAll(); }, DispatcherPriority.Loaded);
        SökOm(flytta: false);
    }

    public void Stäng()
    {
        IsVisible = false;
        _träffar = [];
        // An empty list with -1 clears every highlight on the page.
        _vy.Yta.VisaTräffar([], -1);
        _vy.FokuseraText();
    }

    private void Tangent(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Stäng();
            e.Handled = true;
        }
        else if ((e.Key == Key.F3 || e.Key == Key.Enter) && sender == _sök)
        {
            // Shift reverses the direction, so Shift+Enter and Shift+F3 go to the previous hit.
            Gå(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && sender == _ersätt)
        {
            Ersätt();
            e.Handled = true;
        }
    }

    private void SökOm(bool flytta)
    {
        var red = _vy.Redigerare;
        _träffar = Sökning.Sök(red.Dokument, _sök.Text ?? "",
            _skiftläge.IsChecked == true);
        // A hit counts as current only when both ends match the selection exactly. This is how a
        // hit the user already selected keeps its place in the count.
        _aktuell = _träffar.FindIndex(t => t.Från == red.Från && t.Till == red.Till);
        // The search moves only when the selection is not already a hit. Otherwise, or when
        // nothing matches, it just refreshes the count and highlights.
        if (flytta && _aktuell < 0 && _träffar.Count > 0)
            Gå(bakåt: false, frånMarkören: true);
        else
            Visa();
    }

    /// <param name="frånMarkören">Hoppa till träffen vid markören, i stället
    /// för till den nästa i ordningen.</param>
    public void Gå(bool bakåt, bool frånMarkören = false)
    {
        if (_träffar.Count == 0)
        {
            Visa();
            return;
        }
        var red = _vy.Redigerare;
        // With a current hit the index wraps around. For example, with 5 hits, going back from
        // index 0 gives (0 - 1 + 5) % 5 = 4. Without one, Sökning.Nästa picks the hit relative to
        // the selection start.
        _aktuell = _aktuell >= 0 && !frånMarkören
            ? (_aktuell + (bakåt ? -1 : 1) + _träffar.Count) % _träffar.Count
            : Sökning.Nästa(_träffar, bakåt ? red.Från : red.Från, bakåt);
        var träff = _träffar[_aktuell];
        // Selecting the hit raises Ändrad, and the flag keeps that event from searching again.
        _ändrarSjälv = true;
        red.Markera(träff.Från, träff.Till);
        _ändrarSjälv = false;
        Visa();
    }

    private void Ersätt()
    {
        var red = _vy.Redigerare;
        if (_aktuell >= 0)
        {
            var t = _träffar[_aktuell];
            // The replacement happens only when the selection is still exactly the current hit.
            // Otherwise the first press just selects the hit at the caret, and the next press
            // replaces it.
            if (red.Från == t.Från && red.Till == t.Till)
            {
                _ändrarSjälv = true;
                red.ErsättMarkering(_ersätt.Text ?? "");
                // sök vidare från den ersatta texten, inte från början
                red.FlyttaTill(red.Till, false);
                _ändrarSjälv = false;
                // After the caret moves past the replacement, no hit matches the selection, so
                // SökOm moves on to the next hit after it.
                _aktuell = -1;
                SökOm(flytta: true);
                return;
            }
        }
        Gå(bakåt: false, frånMarkören: true);
    }

    private void ErsättAlla()
    {
        var söktext = _sök.Text ?? "";
        // The flag stays set through every replacement, so the individual edits trigger no
        // searches. One search follows them at the end.
        _ändrarSjälv = true;
        var n = _vy.Redigerare.ErsättAlla(söktext, _ersätt.Text ?? "",
            _skiftläge.IsChecked == true);
        _ändrarSjälv = false;
        SökOm(flytta: false);
        // This overwrites the count that Visa has just written. For example, n = 3 shows "3
        // ersatta" until the next refresh.
        _antal.Text = n switch { 0 => "Inga träffar", 1 => "1 ersatt", _ => $"{n} ersatta" };
    }

    private void Visa()
    {
        // The count is 1-based. For example, _aktuell 1 of 5 hits shows "2 av 5". Without a
        // current hit only the total is shown, and an empty search text shows nothing.
        _antal.Text = string.IsNullOrEmpty(_sök.Text) ? ""
            : _träffar.Count == 0 ? "Inga träffar"
            : _aktuell >= 0 ? $"{_aktuell + 1} av {_träffar.Count}"
            : $"{_träffar.Count} träffar";
        _vy.Yta.VisaTräffar(_träffar, _aktuell);
    }
}
