/*
 * Builds a read-only window that lists keyboard shortcuts from a static table of groups. The
 * constructor walks the table once. It adds an uppercase heading for each group and a two-column
 * row for each shortcut to one vertical panel, then wraps that panel in a scroller. The table is
 * display text only and binds no keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.App.Views;

/// Listan över kortkommandon – den öppnas med F1.
internal sealed class Kortkommandon : Window
{
    /// <summary>
    /// Each entry pairs a group heading with its ordered rows of key text and description. Groups
    /// and rows appear on screen in array order.
    /// </summary>
    private static readonly (string grupp, (string tangent, string vad)[] rader)[] Grupper =
    {
        ("Överallt", new[]
        {
            ("Ctrl+N", "Nytt kalkylblad"), ("Ctrl+O", "Öppna fil"),
            ("Ctrl+S", "Spara"), ("Ctrl+Skift+S", "Spara som"),
            ("Ctrl+P", "Skriv ut"), ("Ctrl+W", "Stäng fliken"),
            ("Ctrl+Z / Ctrl+Y", "Ångra / gör om"), ("Ctrl+X / C / V", "Klipp ut / kopiera / klistra in"),
            ("Ctrl+A", "Markera allt"), ("F1", "Den här listan"),
        }),
        ("Skriv", new[]
        {
            ("Ctrl+F / K / U", "Fet / kursiv / understruken"),
            ("Ctrl+L / E / R / J", "Vänster / centrera / höger / marginaljustera"),
            ("Ctrl+Alt+1–3", "Rubrik 1–3"), ("Ctrl+Skift+N", "Normal text"),
            ("Ctrl+Enter", "Sidbrytning"), ("Skift+Enter", "Radbrytning i stycket"),
            ("Ctrl+B / Ctrl+H", "Sök / ersätt"), ("F3 / Skift+F3", "Nästa / föregående träff"),
            ("F7", "Nästa felstavade ord"), ("Ctrl+klick", "Öppna en länk"),
            ("Ctrl+mushjul", "Zooma"),
        }),
        ("Kalkyl", new[]
        {
            ("F2", "Redigera cellen"), ("Enter / Tab", "Nästa cell nedåt / åt höger"),
            ("Ctrl+pil", "Till kanten av tabellen"), ("Skift+pil", "Utöka markeringen"),
            ("Ctrl+F / K / U", "Fet / kursiv / understruken"), ("Delete", "Rensa cellerna"),
            ("Ctrl+plus / Ctrl+minus", "Infoga / ta bort rader eller kolumner"),
            ("Ctrl+D / Ctrl+R", "Fyll nedåt / åt höger"), ("Ctrl+B / Ctrl+H", "Sök / ersätt"),
            ("Alt+pil ned", "Öppna en listruta"), ("Esc", "Avbryt redigeringen"),
        }),
    };

    public Kortkommandon()
    {
        Title = "Kortkommandon";
        Width = 560;
        Height = 620;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binding to the BgBrush resource, rather than reading it once, lets the background follow
        // if that resource is replaced while the window is open.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var innehåll = new StackPanel { Margin = new Avalonia.Thickness(24, 16), Spacing = 4 };
        innehåll.Children.Add(new TextBlock
            { Text = "Kortkommandon", FontSize = 17, FontWeight = FontWeight.SemiBold });

        foreach (var (grupp, rader) in Grupper)
        {
            // Invariant uppercasing still maps å, ä and ö to Å, Ä and Ö.
            innehåll.Children.Add(new TextBlock
                { Text = grupp.ToUpperInvariant(), Margin = new Avalonia.Thickness(0, 12, 0, 2), Classes = { "label" } });
            foreach (var (tangent, vad) in rader)
            {
                // A fixed 190-pixel key column keeps descriptions aligned across all groups. The
                // star column takes the remaining width so long descriptions wrap.
                var rad = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*") };
                rad.Children.Add(new TextBlock
                {
                    Text = tangent, FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                    FontSize = 12, VerticalAlignment = VerticalAlignment.Center
                });
                var text = new TextBlock { Text = vad, TextWrapping = TextWrapping.Wrap };
                // Without this, the description would land in column 0 on top of the key text.
                Grid.SetColumn(text, 1);
                rad.Children.Add(text);
                innehåll.Children.Add(rad);
            }
        }

        // The scroller keeps rows reachable when the list is taller than 620 pixels.
        Content = new ScrollViewer { Content = innehåll };
        KeyDown += (_, e) =>
        {
            // Escape is handled by hand because the window has no button that closes it.
            if (e.Key == Key.Escape) Close();
        };
    }
}
