/*
 * Builds the settings window shown before a sheet is turned into a PDF, for export or for
 * printing; the utskrift flag changes the title and the OK label and adds an explanatory line.
 * Options adapt to the sheet: the selection, all-sheets, repeated-rows and chart choices are
 * disabled or hidden when they cannot apply. Clicking OK copies every control state into a new
 * Utskriftsinställningar in Resultat and closes. Cancel closes with Resultat left null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Filer;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Dialogen som bestämmer hur bladet ska bli till PDF.
/// </summary>
internal sealed class PdfDialog : Window
{
    /// <summary>
    /// Stays null unless OK was clicked, so a null result means the dialog was dismissed.
    /// </summary>
    public Utskriftsinställningar? Resultat { get; private set; }

    public PdfDialog(Kalkylblad blad, Område markering, string titel, bool utskrift)
    {
        Title = utskrift ? "Skriv ut" : "Exportera som PDF";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("BgBrush"));

        var stående = new RadioButton { Content = "Stående", GroupName = "orientering", IsChecked = true };
        var liggande = new RadioButton { Content = "Liggande", GroupName = "orientering", Margin = new Avalonia.Thickness(16, 0, 0, 0) };
        // Hela, baraMarkering and allaBlad share one group name, so at most one of the three is
        // checked at a time.
        var hela = new RadioButton { Content = "Hela bladet", GroupName = "område", IsChecked = true };
        // The label shows the selection's text form; the option is disabled when the selection is
        // a single cell.
        var baraMarkering = new RadioButton
        {
            Content = $"Markeringen ({markering})",
            GroupName = "område",
            Margin = new Avalonia.Thickness(16, 0, 0, 0),
            IsEnabled = !markering.ÄrEnCell
        };
        // A sheet without a book counts as one sheet, so the all-sheets option stays hidden unless
        // the book holds at least two.
        var antalBlad = blad.Bok?.Blad.Count ?? 1;
        var allaBlad = new RadioButton
        {
            Content = $"Alla blad ({antalBlad})",
            GroupName = "område",
            Margin = new Avalonia.Thickness(16, 0, 0, 0),
            IsVisible = antalBlad > 1
        };
        var anpassa = new CheckBox { Content = "Anpassa till sidbredd (krymp så att alla kolumner får plats)", IsChecked = true };
        var rutnät = new CheckBox { Content = "Skriv ut rutnät", IsChecked = true };
        // The label follows the number of locked rows; for example, 3 gives "Upprepa rad 1–3 …".
        // With 0 locked rows the box is unchecked and disabled.
        var rubriker = new CheckBox
        {
            Content = blad.LåstaRader switch
            {
                0 => "Upprepa rubrikrader (lås rader för att använda)",
                1 => "Upprepa rad 1 överst på varje sida",
                var n => $"Upprepa rad 1–{n} överst på varje sida"
            },
            IsChecked = blad.LåstaRader > 0,
            IsEnabled = blad.LåstaRader > 0
        };
        // Charts follow the same pattern: 0 disables and unchecks the box, 1 uses the singular
        // text, and 4 gives "Ta med diagrammen (4 st)".
        var diagram = new CheckBox
        {
            Content = blad.Diagrammen.Count switch
            {
                0 => "Ta med diagram (bladet har inga)",
                1 => "Ta med diagrammet",
                var n => $"Ta med diagrammen ({n} st)"
            },
            IsChecked = blad.Diagrammen.Count > 0,
            IsEnabled = blad.Diagrammen.Count > 0
        };

        var ok = new Button { Content = utskrift ? "Skriv ut…" : "Spara PDF…", MinWidth = 100, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            // Orientation is read from liggande alone, because stående is only its radio partner.
            // Område carries the selection only when that option was picked and is otherwise null,
            // while AllaBlad is a separate flag. Disabled boxes that start unchecked always give
            // false.
            Resultat = new Utskriftsinställningar
            {
                Liggande = liggande.IsChecked == true,
                AnpassaTillBredd = anpassa.IsChecked == true,
                Rutnät = rutnät.IsChecked == true,
                UpprepaRubrikrader = rubriker.IsChecked == true,
                Område = baraMarkering.IsChecked == true ? markering : null,
                AllaBlad = allaBlad.IsChecked == true,
                TaMedDiagram = diagram.IsChecked == true,
                Titel = titel
            };
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        // The heading text reuses Title, so it follows the utskrift flag.
        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = Title, FontSize = 17, FontWeight = FontWeight.SemiBold },
                Rubrik("Sida"),
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { stående, liggande } },
                Rubrik("Vad"),
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { hela, baraMarkering, allaBlad } },
                Rubrik("Utseende"),
                anpassa,
                rutnät,
                rubriker,
                diagram,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { ok, avbryt }
                }
            }
        };
        if (utskrift)
        {
            var förklaring = new TextBlock
            {
                Text = "Bladet görs om till en PDF som öppnas i datorns PDF-visare. Skriv ut därifrån – då kan du välja skrivare, antal kopior och sidor.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            förklaring.Classes.Add("muted");
            // Index 1 places the explanation directly under the heading and above the "Sida"
            // section.
            panel.Children.Insert(1, förklaring);
        }
        Content = panel;
    }

    private static TextBlock Rubrik(string text)
    {
        // The negative bottom margin pulls the next control up toward its section label.
        var t = new TextBlock { Text = text.ToUpperInvariant(), Margin = new Avalonia.Thickness(0, 4, 0, -4) };
        t.Classes.Add("label");
        return t;
    }
}
