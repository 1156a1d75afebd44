/*
 * Builds a dialog for picking a template to start from. Each available module that has templates
 * gets a header with its icon and upper-cased name, followed by a wrapping row of clickable cards.
 * Clicking a card stores that module and template in Resultat and closes the window. Cancel closes
 * the window and leaves Resultat null, so callers check Resultat after the window closes.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

internal sealed class Mallväljare : Window
{
    /// <summary>
    /// Stays null unless a card is clicked.
    /// </summary>
    public (IModul Modul, Mall Mall)? Resultat { get; private set; }

    public Mallväljare()
    {
        Title = "Ny från mall"; Width = 860; Height = 620; MinWidth = 520; MinHeight = 400;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var innehåll = new StackPanel { Margin = new Thickness(28, 22), Spacing = 14 };
        innehåll.Children.Add(Ui.Text("Ny från mall", "h1"));
        innehåll.Children.Add(Ui.Text("Välj en mall att börja från. Det som står inom hakparenteser – [Ditt namn] – fyller du i själv.", "muted"));

        // Modules that are unavailable or have no templates get no header, so an empty result
        // shows only the intro text and the Cancel button.
        foreach (var modul in ModulRegister.Alla.Where(m => m.ÄrTillgänglig && m.Mallar.Count > 0))
        {
            innehåll.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0),
                Children = { Ui.Ikon(modul.Ikon, 16, new SolidColorBrush(modul.Färg)), Ui.Text(modul.Namn.ToUpperInvariant(), "label") } });
            // The negative top margin tightens the gap between the module header and its cards.
            var rad = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, -6, 0, 0) };
            foreach (var mall in modul.Mallar) rad.Children.Add(Kort(modul, mall));
            innehåll.Children.Add(rad);
        }

        // IsCancel also lets Escape trigger this button, closing without a result.
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        var fot = new Border { Padding = new Thickness(28, 12), BorderThickness = new Thickness(0, 1, 0, 0),
                               Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { avbryt } } };
        fot[!Border.BorderBrushProperty] = fot.GetResourceObservable("BorderBrush").ToBinding();
        // The footer is docked at the bottom and added first, so the ScrollViewer as last child
        // fills the rest and the footer stays visible while content scrolls.
        DockPanel.SetDock(fot, Dock.Bottom);

        Content = new DockPanel { Children =
        {
            fot,
            new ScrollViewer { Content = innehåll },
        } };
    }

    private Button Kort(IModul modul, Mall mall)
    {
        // A template's own icon is path data parsed into a Geometry. Without one, the module icon
        // is used.
        var ikon = mall.Ikon is { } egen ? Geometry.Parse(egen) : modul.Ikon;
        var namn = Ui.Text(mall.Namn, "h2");
        namn.Margin = new Thickness(0, 12, 0, 4);
        var beskrivning = Ui.Text(mall.Beskrivning, "muted");
        beskrivning.TextWrapping = TextWrapping.Wrap;
        var kort = new Button { Width = 240,
            Content = new StackPanel { Children =
            {
                Ui.IconBubble(ikon, modul.Färg, 40),
                namn,
                beskrivning,
            } } };
        kort.Classes.Add("modulkort");
        // Resultat is assigned before Close so it is already set when the window closes.
        kort.Click += (_, _) => { Resultat = (modul, mall); Close(); };
        return kort;
    }
}
