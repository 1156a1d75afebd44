/*
 * Draws the sheet tab bar: one button per sheet in workbook order, plus a "+" button. The whole
 * row is rebuilt whenever the workbook reports a sheet change or the active sheet changes.
 * Selecting, renaming and deleting are only raised as events for the owner. Adding and moving call
 * the workbook directly, and the resulting BladÄndrade notification refreshes the bar. Aktivt
 * changes only through Välj, so the owner must call it after handling Valt for the highlight to
 * follow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;
using System;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Flikarna längst ned till vänster – Excels blad-flikar.</summary>
internal sealed class Bladflikar : UserControl
{
    private static readonly IBrush AktivBakgrund = Brushes.White;
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#2E6F9E"));

    private readonly Arbetsbok _bok;
    private readonly StackPanel _rad = new() { Orientation = Orientation.Horizontal, Spacing = 2 };

    public Kalkylblad Aktivt { get; private set; }

    public event Action<Kalkylblad>? Valt;
    public event Action<Kalkylblad>? BytNamnBegärt;
    public event Action<Kalkylblad>? TaBortBegärt;

    public Bladflikar(Arbetsbok bok, Kalkylblad aktivt)
    {
        _bok = bok;
        Aktivt = aktivt;
        Content = new Border
        {
            Classes = { "statusbar" }, // bakgrund och kant efter temat
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(6, 0, 6, 4),
            Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _rad }
        };
        // Rebuilds the tabs on any sheet change in the workbook, including the adds and moves
        // started from this bar.
        bok.BladÄndrade += (_, _) => Uppdatera();
        Uppdatera();
    }

    /// <summary>
    /// Clicking a tab only raises Valt, so this is how the highlight moves to the chosen sheet.
    /// </summary>
    public void Välj(Kalkylblad blad)
    {
        Aktivt = blad;
        Uppdatera();
    }

    public void Uppdatera()
    {
        // All buttons and menus are recreated. Each context menu captures its sheet's index when
        // built, so rebuilding after every reorder keeps those indices current.
        _rad.Children.Clear();
        foreach (var blad in _bok.Blad)
        {
            // Compared by identity, not by name, so only one tab is highlighted even if two sheets
            // share a name.
            var aktiv = ReferenceEquals(blad, Aktivt);
            var knapp = new Button
            {
                Content = blad.Namn,
                Padding = new Thickness(14, 4),
                MinHeight = 0,
                Background = aktiv ? AktivBakgrund : Brushes.Transparent,
                BorderBrush = aktiv ? Accent : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, aktiv ? 2 : 0),
                CornerRadius = new Avalonia.CornerRadius(0, 0, 6, 6),
                FontWeight = aktiv ? FontWeight.SemiBold : FontWeight.Normal,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            if (aktiv) knapp.Foreground = Accent; // de andra följer temat
            ToolTip.SetTip(knapp, "Dubbelklicka för att byta namn, högerklicka för fler val");
            knapp.Click += (_, _) => Valt?.Invoke(blad);
            // Marking the event handled stops the double tap from travelling further up the visual
            // tree.
            knapp.DoubleTapped += (_, e) => { BytNamnBegärt?.Invoke(blad); e.Handled = true; };
            knapp.ContextMenu = Meny(blad);
            _rad.Children.Add(knapp);
        }

        var nytt = new Button { Content = "+", Padding = new Thickness(10, 4), MinHeight = 0,
            Background = Brushes.Transparent, FontWeight = FontWeight.SemiBold };
        ToolTip.SetTip(nytt, "Nytt blad");
        nytt.Click += (_, _) => NyttBlad();
        _rad.Children.Add(nytt);
    }

    /// <summary>
    /// Inserts the new sheet just after the active one (active at index 1 gives the new sheet index
    /// 2), then raises Valt so the owner switches to it.
    /// </summary>
    private void NyttBlad() => Valt?.Invoke(_bok.NyttBlad(_bok.IndexAv(Aktivt) + 1));

    private ContextMenu Meny(Kalkylblad blad)
    {
        var index = _bok.IndexAv(blad);
        return new ContextMenu
        {
            ItemsSource = new Control[]
            {
                Punkt("Byt namn…", () => BytNamnBegärt?.Invoke(blad)),
                Punkt("Nytt blad", () => Valt?.Invoke(_bok.NyttBlad(index + 1))),
                new Separator(),
                Punkt("Flytta åt vänster", () => _bok.Flytta(blad, index - 1), index > 0),
                Punkt("Flytta åt höger", () => _bok.Flytta(blad, index + 1), index < _bok.Blad.Count - 1),
                new Separator(),
                Punkt("Ta bort blad…", () => TaBortBegärt?.Invoke(blad), _bok.Blad.Count > 1)
            }
        };
    }

    /// <summary>
    /// Shared helper that builds an enabled or disabled menu item running the given action on
    /// click.
    /// </summary>
    internal static MenuItem Punkt(string text, System.Action gör, bool aktiv = true)
    {
        var p = new MenuItem { Header = text, IsEnabled = aktiv };
        p.Click += (_, _) => gör();
        return p;
    }
}
