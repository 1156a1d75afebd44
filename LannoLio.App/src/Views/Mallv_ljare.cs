/*
 * Builds a dialog that lists template cards and records which one the user clicks. The caller
 * reads the result from the two properties after the window closes. First come the user's cloud
 * templates, filtered to modules that are available, then one heading and a row of cards for each
 * available module that has templates. A cloud card sets EgenMall and a module card sets Resultat,
 * and either one then closes the window. Cancelling, or closing the window any other way, leaves
 * both properties null.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Moduler;
using LannoLio.Core.Moln;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// <summary>Dialogruta för att välja en mall utan att först ha öppnat en modul.</summary>
internal sealed class Mallväljare : Window
{
    /// <summary>Vad som valdes – inget om man avbröt.</summary>
    public (IModul Modul, Mall Mall)? Resultat { get; private set; }

    /// <summary>En av dina sparade mallar i molnet, om du valde just den.</summary>
    public MolnPost? EgenMall { get; private set; }

    /// <summary>
    /// A null list is treated as an empty one. In that case the cloud section is left out and only
    /// the module sections appear.
    /// </summary>
    public Mallväljare(IReadOnlyList<MolnPost>? egna = null)
    {
        Title = "Ny från mall";
        Width = 860;
        Height = 620;
        MinWidth = 520;
        MinHeight = 400;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound to the resource rather than read once, so it follows the
        // resource if the theme changes it later.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var innehåll = new StackPanel { Margin = new Thickness(28, 22), Spacing = 14 };

        innehåll.Children.Add(Ui.Text("Ny från mall", "h1"));
        innehåll.Children.Add(Ui.Text(
            "Välj en mall att börja från. Det som står inom hakparenteser "
                + "– [Ditt namn] – fyller du i själv.",
            "muted"));

        // Dina egna mallar i molnet, om du har sparat några. Bara de mallar
        // vars modul är tillgänglig.
        var egnaTillgängliga = (egna ?? []).Where(p => ModulRegister.Alla
            .Any(m => m.ÄrTillgänglig && m.Moln?.Sort == p.Sort)).ToList();
        // The filter above keeps only posts whose Sort matches an available module's Moln.Sort.
        // EgetKort depends on this, because it looks up a module with First.
        if (egnaTillgängliga.Count > 0)
        {
            innehåll.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    Ui.Ikon(Geometry.Parse("M6.5,20Q4.22,20 2.61,18.43Q1,16.85 1,14.58Q1,12.63 2.17,11.1Q3.35,9.57 5.25,9.15Q5.88,6.85 7.75,5.43Q9.63,4 12,4Q14.93,4 16.96,6.04Q19,8.07 19,11Q20.73,11.2 21.86,12.5Q23,13.78 23,15.5Q23,17.38 21.69,18.69Q20.38,20 18.5,20Z"), 16, new SolidColorBrush(Molnkort.Färg)),
                    Ui.Text("MINA MALLAR (I MOLNET)", "label"),
                },
            });
            // The negative top margin cancels part of the panel's 14-pixel Spacing, which pulls
            // the cards closer to their heading.
            var egnaRad = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, -6, 0, 0) };
            foreach (var p in egnaTillgängliga)
                egnaRad.Children.Add(EgetKort(p));
            innehåll.Children.Add(egnaRad);
        }

        // A module that is unavailable or has no templates gets no heading and no row.
        foreach (var modul in ModulRegister.Alla.Where(m => m.ÄrTillgänglig && m.Mallar.Count > 0))
        {
            innehåll.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    Ui.Ikon(modul.Ikon, 16, new SolidColorBrush(modul.Färg)),
                    Ui.Text(modul.Namn.ToUpperInvariant(), "label"),
                },
            });
            var rad = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, -6, 0, 0) };
            foreach (var mall in modul.Mallar)
                rad.Children.Add(Kort(modul, mall));
            innehåll.Children.Add(rad);
        }

        // IsCancel lets Escape trigger this button as well. Either way the window closes with
        // nothing chosen.
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        var fot = new Border
        {
            Padding = new Thickness(28, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { avbryt } },
        };
        fot[!Border.BorderBrushProperty] = fot.GetResourceObservable("BorderBrush").ToBinding();
        // The footer must be added before the ScrollViewer. The DockPanel's last child fills the
        // remaining space, so this order puts the footer at the bottom and lets the card area
        // scroll.
        DockPanel.SetDock(fot, Dock.Bottom);

        var yta = new DockPanel();
        yta.Children.Add(fot);
        yta.Children.Add(new ScrollViewer { Content = innehåll });
        Content = yta;
    }

    /// <summary>En knapp per egen mall – namn och ikon är modulens,
    /// titeln är ens eget val.</summary>
    private Button EgetKort(MolnPost p)
    {
        // First finds a match here only because the constructor passes in posts that already match
        // a module. Any other post would make First throw.
        var modul = ModulRegister.Alla.First(m => m.Moln?.Sort == p.Sort);
        var titel = Ui.Text(p.Titel, "h2");
        titel.Margin = new Thickness(0, 12, 0, 4);

        var knapp = new Button
        {
            Width = 240,
            Content = new StackPanel
            {
                Children =
                {
                    Ui.IconBubble(modul.Ikon, modul.Färg, 40),
                    titel,
                    Ui.Text("Egen mall · " + modul.Namn, "muted"),
                },
            },
        };
        // The "modulkort" class lets both kinds of card share the same style.
        knapp.Classes.Add("modulkort");
        knapp.Click += (_, _) =>
        {
            // Only EgenMall is set here, so Resultat stays null for a cloud choice.
            EgenMall = p;
            Close();
        };
        return knapp;
    }

    /// <summary>
    /// Builds one card that shows the template's name and description. Clicking it records the
    /// module and template pair.
    /// </summary>
    private Button Kort(IModul modul, Mall mall)
    {
        // Mallens egen pictogram om den har en, annars modulens.
        var geometri = mall.Ikon is { } ikon ? Geometry.Parse(ikon) : modul.Ikon;

        var titel = Ui.Text(mall.Namn, "h2");
        titel.Margin = new Thickness(0, 12, 0, 4);
        var beskr = Ui.Text(mall.Beskrivning, "muted");
        // Wrapping keeps long descriptions within the card's fixed 240-pixel width.
        beskr.TextWrapping = TextWrapping.Wrap;

        var knapp = new Button
        {
            Width = 240,
            Content = new StackPanel
            {
                Children =
                {
                    Ui.IconBubble(geometri, modul.Färg, 40),
                    titel, beskr,
                },
            },
        };
        knapp.Classes.Add("modulkort");
        knapp.Click += (_, _) =>
        {
            // Only Resultat is set here, so EgenMall stays null for a module template.
            Resultat = (modul, mall);
            Close();
        };
        return knapp;
    }
}
