/*
 * Builds a column filter popup with sort buttons, a search box, a tri-state select-all box and one
 * checkbox per value. Sort clicks raise Sortera, OK raises Klar and Avbryt raises Avbruten; the
 * control itself changes no data. The search box, the select-all box and the value boxes all read
 * and write the same _rutor list. UppdateraAlla recomputes select-all from the visible boxes, and
 * _uppdaterar stops that write from being treated as a user click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Excel:s autofilter-meny för ett kolumnhuvud: sortera A till Ö/Ö till A,
/// ett sökfält och en kryssruta per värde i kolumnen.
/// </summary>
internal sealed class Filtermeny : UserControl
{
    /// <summary>
    /// Caps how many checkboxes are built: with 2500 values, 2000 boxes are created and a note
    /// reports the remaining 500.
    /// </summary>
    private const int MaxVisade = 2000;
    private readonly List<(string Värde, CheckBox Ruta)> _rutor = new();
    private readonly CheckBox _alla;
    /// <summary>
    /// True only while UppdateraAlla writes _alla, so the select-all handler ignores that write
    /// instead of re-checking every visible box.
    /// </summary>
    private bool _uppdaterar;

    /// <summary>Valen bekräftas: antingen ett urval (null = inget filter längre).</summary>
    public event Action<HashSet<string>?>? Klar;
    /// <summary>Sortera: true = fallande (Ö till A), false = stigande (A till Ö).</summary>
    public event Action<bool>? Sortera;
    public event Action? Avbruten;

    public Filtermeny(IReadOnlyList<string> värden, HashSet<string>? valda)
    {
        var panel = new StackPanel { Spacing = 2 };

        foreach (var (rubrik, fallande) in new[] { ("Sortera A till Ö", false), ("Sortera Ö till A", true) })
        {
            var knapp = new Button { Content = rubrik, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            knapp.Classes.Add("verktyg");
            // Each button's lambda captures its own fallande, so the first button sends false and
            // the second true.
            knapp.Click += (_, _) => Sortera?.Invoke(fallande);
            panel.Children.Add(knapp);
        }

        var sök = new TextBox { PlaceholderText = "Sök…", Margin = new Thickness(0, 6, 0, 4) };
        _alla = new CheckBox { Content = "(Markera alla)", FontWeight = Avalonia.Media.FontWeight.SemiBold };
        _alla.IsCheckedChanged += (_, _) =>
        {
            if (_uppdaterar) return;
            var markera = _alla.IsChecked == true;
            // Only visible boxes change, so during a search select-all toggles just the matches.
            foreach (var r in _rutor.Where(r => r.Ruta.IsVisible)) r.Ruta.IsChecked = markera;
        };

        var lista = new StackPanel();
        foreach (var värde in värden.Take(MaxVisade))
        {
            // A null selection means no active filter, so every box starts checked.
            var ruta = new CheckBox { Content = värde, IsChecked = valda == null || valda.Contains(värde) };
            ruta.IsCheckedChanged += (_, _) => UppdateraAlla();
            _rutor.Add((värde, ruta));
            lista.Children.Add(ruta);
        }
        if (värden.Count > MaxVisade)
            lista.Children.Add(new TextBlock
            {
                Text = $"… och {värden.Count - MaxVisade} till (sök för att hitta dem)",
                Opacity = 0.7,
                Margin = new Thickness(4)
            });

        sök.TextChanged += (_, _) =>
        {
            var sökt = sök.Text?.Trim() ?? "";
            foreach (var (värde, ruta) in _rutor)
            {
                ruta.IsVisible = sökt.Length == 0 || värde.Contains(sökt, StringComparison.CurrentCultureIgnoreCase);
                // With a non-empty search, visibility sets the check state: matches become checked
                // and hidden boxes unchecked. Clearing the search shows all boxes again but keeps
                // the states the last search left.
                if (sökt.Length > 0) ruta.IsChecked = ruta.IsVisible;
            }
            UppdateraAlla();
        };

        var ok = new Button { Content = "OK", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            var markerade = _rutor.Where(r => r.Ruta.IsVisible && r.Ruta.IsChecked == true)
                                  .Select(r => r.Värde).ToHashSet();
            // The result counts as "everything" when the checked values equal all values, or when
            // every built box is checked and there is no search. Then null is sent to clear the
            // filter. For example, 2500 values with all 2000 boxes checked and no search gives
            // null.
            bool alla = markerade.Count == värden.Count
                        || (markerade.Count == _rutor.Count && string.IsNullOrWhiteSpace(sök.Text));
            Klar?.Invoke(alla ? null : markerade);
        };
        var avbryt = new Button
            { Content = "Avbryt", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Avbruten?.Invoke();

        var innehåll = new StackPanel { Width = 260, Spacing = 4 };
        innehåll.Children.Add(panel);
        innehåll.Children.Add(new Border
        {
            Height = 1, Background = new SolidColorBrush(Color.Parse("#DCE3EA")),
            Margin = new Thickness(0, 4, 0, 4)
        });
        innehåll.Children.Add(sök);
        innehåll.Children.Add(_alla);
        innehåll.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#DCE3EA")), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 2),
            Child = new ScrollViewer { MaxHeight = 260, Content = lista }
        });
        innehåll.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 6, 0, 0),
            Children = { ok, avbryt }
        });
        Content = innehåll;
        // Sets the starting select-all state from the initial checks.
        UppdateraAlla();
    }

    private void UppdateraAlla()
    {
        _uppdaterar = true;
        var synliga = _rutor.Where(r => r.Ruta.IsVisible).ToList();
        int markerade = synliga.Count(r => r.Ruta.IsChecked == true);
        // All visible boxes checked gives true, none gives false and a mix gives null, which shows
        // as indeterminate. With zero visible boxes, 0 equals 0, so the result is true.
        _alla.IsChecked = markerade == synliga.Count ? true : markerade == 0 ? false : null;
        _uppdaterar = false;
    }
}
