/*
 * Builds a modal sort dialog for a cell range of a sheet. Three rows each pair a column combo box
 * with a direction combo box, and a checkbox says whether the range's first row holds headers.
 * Ticking or clearing that checkbox rebuilds every column list. Pressing Sort turns the chosen
 * levels into sort keys with absolute column numbers, stores them in Resultat with the header flag
 * and closes the window. Cancel closes it with Resultat left null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using LannoLio.Core;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Dialog för att sortera ett markerat område efter kolumn(er).</summary>
internal sealed class SorteraDialog : Window
{
    private readonly Kalkylblad _blad;
    private readonly Område _område;

    /// <summary>
    /// The three sort levels in order. Only level 0 lacks the "(ingen)" entry, so its selected
    /// index is the column offset directly, while levels 1 and 2 are shifted by one.
    /// </summary>
    private readonly List<(ComboBox Kolumn, ComboBox Riktning)> _nycklar = new();
    private readonly CheckBox _rubrik;

    /// <summary>
    /// Stays null unless Sort was pressed, so callers read it after the dialog closes.
    /// </summary>
    public (List<Sorteringsnyckel> Nycklar, bool Rubrik)? Resultat { get; private set; }

    public SorteraDialog(Kalkylblad blad, Område område, int förvaldKolumn, bool harRubrik)
    {
        _blad = blad;
        _område = område;
        Title = "Sortera";
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        _rubrik = new CheckBox { Content = "Första raden innehåller rubriker", IsChecked = harRubrik };
        _rubrik.IsCheckedChanged += (_, _) => UppdateraKolumnnamn();

        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "Sortera", FontSize = 17, FontWeight = FontWeight.SemiBold });
        var info = new TextBlock { Text = $"Område: {område}  ({område.Rader} rader)", TextWrapping = TextWrapping.Wrap };
        info.Classes.Add("muted");
        panel.Children.Add(info);
        panel.Children.Add(_rubrik);

        var nivåTexter = new[] { "Sortera efter", "Sedan efter", "Sedan efter" };
        for (var n = 0; n < 3; n++)
        {
            var kolumn = new ComboBox { Width = 220 };
            var riktning = new ComboBox
            {
                Width = 180, ItemsSource = new[] { "A till Ö (stigande)", "Ö till A (fallande)" }, SelectedIndex = 0
            };
            _nycklar.Add((kolumn, riktning));

            var rad = new Grid { ColumnDefinitions = new ColumnDefinitions("110,Auto,*"), Margin = new Thickness(0, 2) };
            rad.Children.Add(new TextBlock { Text = nivåTexter[n], VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(kolumn, 1);
            rad.Children.Add(kolumn);
            riktning.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(riktning, 2);
            rad.Children.Add(riktning);
            panel.Children.Add(rad);
        }

        // Must run before the preselection below, because the column combo boxes have no items
        // until this fills them.
        UppdateraKolumnnamn();
        // Förvalt: kolumnen som stod i redigeraren.
        _nycklar[0].Kolumn.SelectedIndex = Math.Clamp(förvaldKolumn - område.Start.Kolumn, 0, område.Kolumner - 1);

        var sortera = new Button { Content = "Sortera", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        sortera.Classes.Add("primary");
        sortera.Click += (_, _) =>
        {
            var nycklar = new List<Sorteringsnyckel>();
            foreach (var (kolumn, riktning) in _nycklar)
            {
                // "(ingen)" gives -1 and that level is skipped. Index 3 on level 2 gives offset 2,
                // meaning column Start+2. Direction index 1 becomes the true flag passed to
                // Sorteringsnyckel.
                var ix = kolumn.SelectedIndex - (kolumn == _nycklar[0].Kolumn ? 0 : 1); // "(ingen)" på 2..3
                if (ix < 0)
                {
                    continue;
                }
                nycklar.Add(new Sorteringsnyckel(_område.Start.Kolumn + ix, riktning.SelectedIndex == 1));
            }
            Resultat = (nycklar, _rubrik.IsChecked == true);
            Close();
        };

        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
            Children = { sortera, avbryt }
        });

        Content = panel;
    }

    // Kolumnnamn: rubrikens eller kolumnbokstaven; andra/tredje nivån får även "(ingen)".
    private void UppdateraKolumnnamn()
    {
        var namn = new List<string>();
        for (var k = _område.Start.Kolumn; k <= _område.Slut.Kolumn; k++)
        {
            // The first row's text is read whether or not the checkbox is ticked. It is used only
            // when the box is ticked and the text is non-empty.
            var rubrik = _blad.HämtaVärde(new CellAdress(_område.Start.Rad, k)).Visa();
            namn.Add(_rubrik.IsChecked == true && rubrik.Length > 0 ? $"{rubrik}  ({CellAdress.KolumnNamn(k)})" : $"Kolumn {CellAdress.KolumnNamn(k)}");
        }
        for (var i = 0; i < _nycklar.Count; i++)
        {
            var val = _nycklar[i].Kolumn;
            // The index is saved before ItemsSource is replaced and restored by position
            // afterwards. The range never changes, so the item count stays the same. With no
            // selection it falls back to 0, which is "(ingen)" on levels 1 and 2.
            var ix = val.SelectedIndex;
            val.ItemsSource = i == 0 ? namn : new[] { "(ingen)" }.Concat(namn).ToList();
            val.SelectedIndex = ix < 0 ? 0 : ix;
        }
    }
}
