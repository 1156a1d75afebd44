/*
 * Shows a recovery prompt with one checkbox per leftover copy and reports the user's choice
 * through Valda once the window closes. Each checkbox is paired with its copy in a list that both
 * the restore button and the label handler read. Restoring yields the checked copies, a confirmed
 * "Släng alla" yields an empty array, and "Senare" or any other way of closing leaves Valda null.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using LannoLio.Core.Aterstallning;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// Frågan som kommer efter ett krasch-haveri: här finns dina dokument – välj vilka du vill öppna igen.
internal sealed class Återställningsdialog : Window
{
    /// <summary>
    /// A fixed Swedish culture keeps the month name Swedish whatever the system culture is, so a
    /// copy from 3 March at 14:05 reads "3 mars 14:05".
    /// </summary>
    private static readonly CultureInfo Svenska = new("sv-SE");

    /// Kopiorna du valde att behålla; tom lista = "släng alla", null = fråga igen senare.
    public IReadOnlyList<Kopiainfo>? Valda { get; private set; }

    public Återställningsdialog(IReadOnlyList<Kopiainfo> kopior)
    {
        Title = "Återställ dokument";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("BgBrush"));

        var rader = new StackPanel { Spacing = 4 };
        var bockar = new List<(CheckBox ruta, Kopiainfo kopia)>();
        foreach (var k in kopior)
        {
            // FirstOrDefault gives null when no registered module has the copy's ModulId. That
            // null leaves out the icon and makes the box below disabled and unchecked.
            var modul = ModulRegister.Alla.FirstOrDefault(m => m.Id == k.ModulId);
            var text = new TextBlock
            {
                Text = k.Titel, FontWeight = FontWeight.SemiBold
            };
            var info = Ui.Text(
                $"Kopia från {k.Sparad.ToString("d MMMM HH:mm", Svenska)}  ·  {k.Sökväg ?? "aldrig sparat"}",
                new[] { "muted" });
            info.FontSize = 12;
            // With MaxWidth 420, a long document path is cut off with an ellipsis instead of
            // widening the fixed 520-pixel window.
            info.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            info.MaxWidth = 420;
            var trad = new StackPanel();
            trad.Children.Add(text);
            trad.Children.Add(info);

            var innehåll = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            if (modul != null)
                innehåll.Children.Add(Ui.Ikon(modul.Ikon, 18, new Avalonia.Media.SolidColorBrush(modul.Färg)));
            innehåll.Children.Add(trad);

            var ruta = new CheckBox
            {
                Content = innehåll,
                // Utan en modul som känner igen kopian kan den inte öppnas igen.
                IsChecked = modul != null, IsEnabled = modul != null,
            };
            bockar.Add((ruta, k));
            rader.Children.Add(ruta);
        }

        var återställ = new Button
        {
            Content = "Återställ markerade", IsDefault = true, Classes = { "primary" }
        };
        återställ.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, so only a definite true counts, and boxes for copies
            // without a module start unchecked and disabled. With nothing checked the result is an
            // empty list, which Valda's contract treats as discarding all.
            Valda = bockar.Where(b => b.ruta.IsChecked == true).Select(b => b.kopia).ToList();
            Close();
        };

        // Inget slängs på ett klick: det är en riktig fråga med riktiga alternativ.
        var ja = new Button { Content = "Släng alla" };
        ja.Click += async (_, _) =>
        {
            // Any answer other than 0 returns without setting Valda, and the dialog stays open for
            // another choice.
            if (await Dialog.FrågaAsync(this, "Släng kopiorna",
                    "Kopiorna tas bort och går inte att få tillbaka. Vill du fortsätta?", "Släng", "Avbryt") != 0)
                return;
            Valda = Array.Empty<Kopiainfo>();
            Close();
        };
        var senare = new Button { Content = "Senare", IsCancel = true };
        // Close alone leaves Valda null, meaning ask again later. IsCancel lets Escape do the
        // same.
        senare.Click += (_, _) => Close();
        ToolTip.SetTip(senare, "Kopiorna sparas, och du får frågan igen nästa gång programmet startar.");

        // Knappen följer valet: med ingen markerad är förslaget att allt slängs.
        void spegla() => återställ.Content =
            bockar.Any(b => b.ruta.IsChecked == true) ? "Återställ markerade" : "Släng omarkerade";
        // The label is recomputed whenever any box is toggled. Until then it keeps the text set
        // when the button was created.
        foreach (var (ruta, _) in bockar)
            ruta.IsCheckedChanged += (_, _) => spegla();

        var knapprad = new DockPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        // Docked left, the discard button sits apart from the others. The last child, högerLåda,
        // fills the remaining width and right-aligns the restore and later buttons.
        DockPanel.SetDock(ja, Dock.Left);
        knapprad.Children.Add(ja);
        var högerLåda = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right
        };
        högerLåda.Children.Add(återställ);
        högerLåda.Children.Add(senare);
        knapprad.Children.Add(högerLåda);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 20),
            Spacing = 8,
            Children =
            {
                new TextBlock
                    { Text = "Återställ dokument", FontSize = 17, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = "LannoLio avslutades oväntat förra gången. De här dokumenten hade ändringar som " +
                           "inte var sparade – en kopia sparades automatiskt. Markera dem du vill öppna igen; " +
                           "kom ihåg att spara dem sedan.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                new ScrollViewer { Content = rader, MaxHeight = 320, Margin = new Avalonia.Thickness(0, 6, 0, 0) },
                knapprad,
            },
        };
    }
}
