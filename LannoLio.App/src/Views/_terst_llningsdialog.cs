/*
 * Builds a fixed-width window entirely in code that lists saved copies, one checkbox each, and
 * reports the user's choice through Valda. The buttons lead to three outcomes: a list of the
 * ticked copies, an empty list after a confirmed discard, or Valda left null when the window
 * closes through Senare or any other way. The caller tells these apart after the window has
 * closed. The checkbox handlers only keep the primary button's label in step with the ticks.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Aterstallning;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// Visas vid uppstart när det finns sparade kopior. Markera det som ska
/// öppnas – resten slängs. Avbryter man i stället för att svara sparas
/// kopiorna till nästa körning.
internal sealed class Återställningsdialog : Window
{
    /// <summary>
    /// A fixed Swedish culture keeps month names in the timestamp Swedish whatever the user's own
    /// locale is.
    /// </summary>
    private static readonly CultureInfo Svenska = new("sv-SE");

    public IReadOnlyList<Kopiainfo> Valda { get; private set; }

    public Återställningsdialog(IReadOnlyList<Kopiainfo> kopior)
    {
        Title = "Återställ dokument";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var lista = new StackPanel { Spacing = 4 };
        var bockar = new List<(CheckBox bock, Kopiainfo kopia)>();
        foreach (var k in kopior)
        {
            // Kopian ska öppnas i samma modul som dokumentet var öppet i. Om
            // modulen inte längre finns är bocken omarkerad och avstängd – det
            // här är inte stället att förklara det, och "Återställ markerade"
            // öppnar ändå ingen sådan.
            var modul = ModulRegister.Alla.FirstOrDefault(m => m.Id == k.ModulId);
            // The subtitle shows the day, the full month name and a 24-hour time, then the path,
            // or "aldrig sparat" when Sökväg is null. A long path is cut with an ellipsis at 420
            // pixels.
            var källa = Ui.Text($"Kopia från {k.Sparad.ToString("d MMMM HH:mm", Svenska)}  ·  {k.Sökväg ?? "aldrig sparat"}", "muted");
            källa.FontSize = 12;
            källa.TextTrimming = TextTrimming.CharacterEllipsis;
            källa.MaxWidth = 420;
            var rubrik = new StackPanel();
            rubrik.Children.Add(new TextBlock { Text = k.Titel, FontWeight = FontWeight.SemiBold });
            rubrik.Children.Add(källa);

            var innehåll = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // Without a module there is no icon, and the row shows only the title and subtitle.
            if (modul != null)
                innehåll.Children.Add(Ui.Ikon(modul.Ikon, 18, new SolidColorBrush(modul.Färg)));
            innehåll.Children.Add(rubrik);

            var bock = new CheckBox { Content = innehåll, IsChecked = modul != null, IsEnabled = modul != null };
            // Each box is paired with its copy, so the button handler can map ticks back to
            // Kopiainfo without index bookkeeping.
            bockar.Add((bock, k));
            lista.Children.Add(bock);
        }

        // Två olika val: "Släng alla" är oåterkalleligt och kräver en
        // bekräftelse. "Senare" låter allt vara kvar.
        var återställ = new Button { Content = "Återställ markerade", IsDefault = true };
        återställ.Classes.Add("primary");
        återställ.Click += (_, _) =>
        {
            // IsChecked is bool?, so comparing it with true treats an unset state as not ticked.
            Valda = bockar.Where(b => b.bock.IsChecked == true).Select(k => k.kopia).ToList();
            Close();
        };
        var slängAlla = new Button { Content = "Släng alla" };
        slängAlla.Click += async (_, _) =>
        {
            // Any answer other than 0 returns early, which leaves the dialog open and Valda
            // unchanged.
            if (await Dialog.FrågaAsync(this, "Släng kopiorna",
                    "Kopiorna tas bort och går inte att få tillbaka. Vill du fortsätta?", "Släng", "Avbryt") != 0) return;
            Valda = Array.Empty<Kopiainfo>();
            Close();
        };
        // IsCancel lets Escape trigger this button, just as IsDefault on återställ lets Enter
        // trigger that one.
        var senare = new Button { Content = "Senare", IsCancel = true };
        senare.Click += (_, _) => Close();
        ToolTip.SetTip(senare, "Kopiorna sparas, och du får frågan igen nästa gång programmet startar.");

        // Hakarna avgör texten på bekräftelseknappen – är någon markerad visas
        // det som ska hända, annars visas det som slängs.
        void Uppdatera() => återställ.Content = bockar.Any(b => b.bock.IsChecked == true)
            ? "Återställ markerade" : "Släng omarkerade";
        // The label is recomputed on every tick change. The starting text is set when the button
        // is created, not by calling Uppdatera.
        foreach (var (bock, _) in bockar) bock.IsCheckedChanged += (_, _) => Uppdatera();

        var knappar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Docking Släng alla to the left lets the last child fill the remaining space, where the
        // right-aligned stack pushes the other two buttons to the far edge.
        DockPanel.SetDock(slängAlla, Dock.Left);
        knappar.Children.Add(slängAlla);
        knappar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { återställ, senare },
        });

        // The ScrollViewer's MaxHeight caps the list at 320 pixels, so a long list scrolls while
        // SizeToContent fits the window height to everything else.
        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Återställ dokument", FontSize = 17, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = "LannoLio avslutades oväntat förra gången. De här dokumenten hade ändringar som inte var sparade – en kopia sparades automatiskt. Markera dem du vill öppna igen; kom ihåg att spara dem sedan.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new ScrollViewer { Content = lista, MaxHeight = 320, Margin = new Thickness(0, 6, 0, 0) },
                knappar,
            },
        };
    }
}
