/*
 * Shows a read-only reference window of keyboard shortcuts, built from a static table of groups.
 * The constructor walks the table once. It adds an uppercase heading for each group and a
 * two-column row for each shortcut, then wraps everything in a scroller, and Escape closes the
 * window. No keys are bound here: the table is display text only, so it has to be edited by hand
 * whenever a module's shortcuts change.
 */
using Avalonia;
using Avalonia.Controls;
using Key = Avalonia.Input.Key;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.App.Views;

/// <summary>Alla genvägar i alla delar – det som visas med F1.</summary>
internal sealed class Kortkommandon : Window
{
    /// <summary>
    /// Each entry pairs a group heading with its ordered rows of key text and description. Groups
    /// and rows appear on screen in array order.
    /// </summary>
    private static readonly (string, (string tangent, string vad)[])[] Grupper =
    [
        ("Överallt", [("Ctrl+N", "Nytt kalkylblad"), ("Ctrl+O", "Öppna fil"), ("Ctrl+S", "Spara"),
            ("Ctrl+Skift+S", "Spara som"), ("Ctrl+P", "Skriv ut"), ("Ctrl+W", "Stäng fliken"),
            ("Ctrl+Z / Ctrl+Y", "Ångra / gör om"), ("Ctrl+X / C / V", "Klipp ut / kopiera / klistra in"),
            ("Ctrl+A", "Markera allt"), ("F1", "Den här listan")]),
        ("Skriv", [("Ctrl+B / I / U", "Fet / kursiv / understruken"),
            ("Ctrl+L / E / R / J", "Vänster / centrera / höger / marginaljustera"),
            ("Ctrl+Alt+1–3", "Rubrik 1–3"), ("Ctrl+Skift+N eller Ctrl+Alt+0", "Normal text"),
            ("Ctrl+Enter", "Sidbrytning"), ("Skift+Enter", "Radbrytning i stycket"),
            ("Ctrl+F / Ctrl+H", "Sök / ersätt"), ("F3 / Skift+F3", "Nästa / föregående träff"),
            ("Ctrl+K", "Infoga eller redigera länk"), ("F7", "Nästa felstavade ord"),
            ("Ctrl+klick", "Öppna en länk"), ("Ctrl+mushjul", "Zooma")]),
        ("Presentera", [("F5 / Skift+F5", "Spela upp från början / från den här bilden"),
            ("Dubbelklick, Enter eller F2", "Redigera texten"),
            ("Ctrl+B / I / U", "Fet / kursiv / understruken (det markerade, när du skriver)"),
            ("Pilar (Skift = 10 steg)", "Flytta det valda"), ("Delete", "Ta bort det valda"),
            ("Page Up / Page Down", "Förra / nästa bild"), ("Esc", "Sluta skriva / avsluta uppspelningen")]),
        ("Kalkyl", [("F2", "Redigera cellen"), ("Enter / Tab", "Nästa cell nedåt / åt höger"),
            ("Ctrl+pil", "Till kanten av tabellen"), ("Skift+pil", "Utöka markeringen"),
            ("Ctrl+F / K / U", "Fet / kursiv / understruken"), ("Delete", "Rensa cellerna"),
            ("Ctrl+plus / Ctrl+minus", "Infoga / ta bort rader eller kolumner"),
            ("Ctrl+D / Ctrl+R", "Fyll nedåt / åt höger"), ("Ctrl+B / Ctrl+H", "Sök / ersätt"),
            ("Alt+pil ned", "Öppna en listruta"), ("Esc", "Avbryt redigeringen")]),
    ];

    public Kortkommandon()
    {
        Title = "Kortkommandon";
        Width = 560;
        Height = 620;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound to the BgBrush resource rather than read once, so it follows
        // along if that resource is replaced while the window is open.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var innehåll = new StackPanel { Margin = new Thickness(24, 16), Spacing = 4 };
        innehåll.Children.Add(new TextBlock { Text = "Kortkommandon", FontSize = 17, FontWeight = FontWeight.SemiBold });
        foreach (var (rubrik, rader) in Grupper)
        {
            // Headings are uppercased with invariant rules, which still map å, ä and ö to Å, Ä and
            // Ö.
            var etikett = new TextBlock
            {
                Text = rubrik.ToUpperInvariant(),
                Margin = new Thickness(0, 12, 0, 2),
            };
            etikett.Classes.Add("label");
            innehåll.Children.Add(etikett);
            foreach (var (tangent, vad) in rader)
            {
                // A fixed 190-pixel key column keeps the descriptions aligned across every group.
                // The star column takes the rest of the width and lets long descriptions wrap.
                var rad = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*") };
                // The font list falls back from Consolas to Menlo to the generic monospace family,
                // so the keys stay fixed-width on systems that lack the first choices.
                rad.Children.Add(new TextBlock
                {
                    Text = tangent,
                    FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var beskrivning = new TextBlock { Text = vad, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(beskrivning, 1);
                rad.Children.Add(beskrivning);
                innehåll.Children.Add(rad);
            }
        }
        Content = new ScrollViewer { Content = innehåll };
        // Escape is handled by hand because this window has no button with IsCancel.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
