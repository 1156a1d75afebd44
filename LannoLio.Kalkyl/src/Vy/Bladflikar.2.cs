/*
 * Draws one tab per sheet in the workbook along the bottom of the sheet view, in a horizontally
 * scrolling row, with a final "+" button. The whole row is rebuilt by Uppdatera whenever the
 * workbook reports a sheet change or a new active sheet is set with Välj. User actions are not
 * carried out here but raised as events: selecting, renaming or deleting a sheet. Adding and
 * moving sheets go straight to the workbook, which then triggers a rebuild through BladÄndrade.
 * The owner must call Välj after handling Valt, because clicking a tab does not change Aktivt by
 * itself.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Flikar längst ned i kalkylen – ett per blad i arbetsboken.
/// </summary>
internal sealed class Bladflikar : UserControl
{
    /// <summary>
    /// The sheet drawn highlighted; it is set only in the constructor and by Välj.
    /// </summary>
    public Kalkylblad Aktivt { get; private set; }
    public event Action<Kalkylblad>? Valt;
    public event Action<Kalkylblad>? BytNamnBegärt;
    public event Action<Kalkylblad>? TaBortBegärt;

    private readonly Arbetsbok _bok;
    private readonly StackPanel _rad = new() { Orientation = Orientation.Horizontal, Spacing = 2 };

    private static readonly IBrush AktivBakgrund = Brushes.White;
    private static readonly IBrush Kant = new SolidColorBrush(Color.Parse("#C9D3DC"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#2E6F9E"));
    private static readonly IBrush Bakgrund = new SolidColorBrush(Color.Parse("#E9EEF2"));

    public Bladflikar(Arbetsbok bok, Kalkylblad aktivt)
    {
        _bok = bok;
        Aktivt = aktivt;

        Content = new Border
        {
            Background = Bakgrund,
            BorderBrush = Kant,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(6, 0, 6, 4),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = _rad,
            },
        };

        // Läggs ett blad till eller tas bort i arbetsboken ska flikarna följa med.
        bok.BladÄndrade += (_, _) => Uppdatera();
        Uppdatera();
    }

    /// <summary>Sätter aktivt blad, t.ex. efter ett byte av filer.</summary>
    public void Välj(Kalkylblad blad)
    {
        Aktivt = blad;
        Uppdatera();
    }

    public void Uppdatera()
    {
        // Every button and context menu is thrown away and built again, because each menu captures
        // its sheet's index and the sheet count as they were at build time.
        _rad.Children.Clear();
        foreach (var blad in _bok.Blad)
        {
            // Decides every style choice below, so exactly the tab equal to Aktivt gets the white
            // background, accent underline and semibold text.
            bool aktiv = blad == Aktivt;
            var knapp = new Button
            {
                Content = blad.Namn,
                Padding = new Thickness(14, 4),
                MinHeight = 0,
                // Bladflikarna avrundas nedtill, så att de sitter som mappflikar i
                // fönsterkanten.
                CornerRadius = new CornerRadius(0, 0, 6, 6),
                Background = aktiv ? AktivBakgrund : Brushes.Transparent,
                BorderBrush = aktiv ? Accent : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, aktiv ? 2 : 0),
                FontWeight = aktiv ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = aktiv ? Accent : new SolidColorBrush(Color.Parse("#3C4752")),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(knapp, "Dubbelklicka för att byta namn, högerklicka för fler val");
            // Only reports the choice; Aktivt stays unchanged until the owner calls Välj.
            knapp.Click += (_, _) => Valt?.Invoke(blad);
            knapp.DoubleTapped += (_, e) =>
            {
                BytNamnBegärt?.Invoke(blad);
                // Marking the event handled keeps handlers further up the tree from also acting on
                // the double tap.
                e.Handled = true;
            };
            // Built per sheet, so each menu's enabled states match this sheet's position when the
            // row was last rebuilt.
            knapp.ContextMenu = Meny(blad);
            _rad.Children.Add(knapp);
        }

        // Plusknappen lägger till ett blad efter det aktiva.
        var nytt = new Button
        {
            Content = "+",
            Padding = new Thickness(10, 4),
            MinHeight = 0,
            Background = Brushes.Transparent,
            FontWeight = FontWeight.SemiBold,
        };
        ToolTip.SetTip(nytt, "Nytt blad");
        nytt.Click += (_, _) => NyttBlad();
        _rad.Children.Add(nytt);
    }

    /// <summary>
    /// Inserts directly after the active sheet, e.g. active at index 2 gives a new sheet at index
    /// 3, and then reports the new sheet as chosen.
    /// </summary>
    private void NyttBlad() =>
        Valt?.Invoke(_bok.NyttBlad(_bok.IndexAv(Aktivt) + 1));

    /// <summary>
    /// Höger-menyn – här finns allt som inte behöver en egen knapp i rutnätet:
    /// byta namn, nytt blad, flytta, ta bort.
    /// </summary>
    private ContextMenu Meny(Kalkylblad blad)
    {
        // With three sheets and index 2, "move right" is disabled because 2 < 2 is false; index 0
        // likewise disables "move left".
        int index = _bok.IndexAv(blad);
        var meny = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                Menyval("Byt namn…", () => BytNamnBegärt?.Invoke(blad)),
                Menyval("Nytt blad", () => Valt?.Invoke(_bok.NyttBlad(index + 1))),
                new Separator(),
                Menyval("Flytta åt vänster", () => _bok.Flytta(blad, index - 1), index > 0),
                Menyval("Flytta åt höger", () => _bok.Flytta(blad, index + 1), index < _bok.Blad.Count - 1),
                new Separator(),
                Menyval("Ta bort blad…", () => TaBortBegärt?.Invoke(blad), _bok.Blad.Count > 1),
            },
        };
        return meny;
    }

    /// <summary>Ett menyval som kör <paramref name="gör"/> när det klickas.</summary>
    internal static MenuItem Menyval(string text, Action gör, bool aktiv = true)
    {
        // A disabled item shows but cannot be clicked, so gör runs only when aktiv was true.
        var val = new MenuItem { Header = text, IsEnabled = aktiv };
        val.Click += (_, _) => gör();
        return val;
    }
}
