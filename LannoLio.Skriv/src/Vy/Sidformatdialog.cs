/*
 * Builds the page-setup window in code and keeps a live preview, an error line and the OK button
 * in step with the chosen paper, orientation and margins. Every input change runs one local update
 * routine. That routine reads the controls into a fresh Sidformat, resizes the preview and
 * reselects the matching margin preset. A shared uppdaterar flag stops the preset box and the
 * margin fields from setting off each other. Resultat is assigned only when OK is pressed, so
 * cancelling or closing the window leaves it unset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LannoLio.Skriv.Modell;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoLio.Skriv.Vy;

// Sidformat: pappersstorlek, orientering och marginaler,
// med en sidmodell som visar resultatet direkt medan värdena skrivs.
internal sealed partial class Sidformatdialog : Window
{
    // Förvalda marginaler i cm.
    private static readonly (string Namn, double Ö, double N, double V, double H)[] Förval =
    [
        ("Normal", 2.5, 2.5, 2.5, 2.5),
        ("Smal", 1.27, 1.27, 1.27, 1.27),
        ("Mellan", 2.54, 2.54, 1.91, 1.91),
        ("Bred", 2.54, 2.54, 5.08, 5.08),
    ];

    // Resultatet, satt först när användaren trycker OK.
    public Sidformat Resultat { get; private set; }

    public Sidformatdialog(Sidformat nu)
    {
        Title = "Sidformat";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binding to the resource observable, rather than reading the brush once, lets the
        // background follow later changes to the BgBrush resource.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var stående = new RadioButton { Content = "Stående", GroupName = "orientering",
            IsChecked = !nu.Liggande, Margin = new Thickness(0, 0, 16, 0) };
        var liggande = new RadioButton { Content = "Liggande", GroupName = "orientering", IsChecked = nu.Liggande };

        // Pappersstorleken anges i bredd × höjd i stående läge.
        (Pappersstorlek Papper, string Namn)[] papperslista =
        [
            (Pappersstorlek.A4, "A4 (21 × 29,7 cm)"),
            (Pappersstorlek.A5, "A5 (14,8 × 21 cm)"),
            (Pappersstorlek.Letter, "US Letter (21,6 × 27,9 cm)"),
        ];
        // If nu.Papper is not in the list, FindIndex gives -1 and Math.Max falls back to the first
        // entry, A4.
        var pappersval = new ComboBox
        {
            MinHeight = 30, Width = 250,
            ItemsSource = papperslista.Select(p => p.Namn).ToList(),
            SelectedIndex = Math.Max(0, Array.FindIndex(papperslista, p => p.Papper == nu.Papper)),
        };

        var överst = Fält(nu.Överst);
        var nederst = Fält(nu.Nederst);
        var vänster = Fält(nu.Vänster);
        var höger = Fält(nu.Höger);

        // When the margins match no preset, the index is -1 and the placeholder text shows.
        var förval = new ComboBox
        {
            MinHeight = 30, Width = 250, PlaceholderText = "Egna",
            ItemsSource = Förval.Select(f => f.Namn + " (" + Beskriv(f.Ö, f.N, f.V, f.H) + ")").ToList(),
        };

        var fel = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#C4453A")),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };

        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ok.Classes.Add("primary");

        // Sidmodellen: ett stiliserat pappersark med textyta – den skalas i förhållande
        // till de valda måtten.
        var papper = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#B7C0C8")),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#D6E4EF")),
                BorderBrush = new SolidColorBrush(Color.Parse("#2E6F9E")),
                BorderThickness = new Thickness(1),
            },
        };
        // The fixed square frame gives the sheet a constant slot, so resizing the preview never
        // changes the dialog's layout.
        var sida = new Border { Width = 132.74, Height = 132.74, Child = papper };

        // Set while the code itself writes to controls, so that the change events those writes
        // raise are ignored instead of looping back.
        bool uppdaterar = false;

        // Reads the current control state. A cleared field counts as 0 cm, and no paper selection
        // counts as the first paper.
        Sidformat Sidformat() => new Sidformat(
            liggande.IsChecked.GetValueOrDefault(),
            (double)överst.Value.GetValueOrDefault(),
            (double)nederst.Value.GetValueOrDefault(),
            (double)vänster.Value.GetValueOrDefault(),
            (double)höger.Value.GetValueOrDefault())
        {
            Papper = papperslista[Math.Max(0, pappersval.SelectedIndex)].Papper,
        };

        void Uppdatera()
        {
            // Returns while the preset handler fills in the four fields, so the preview is redrawn
            // once afterwards rather than after each field.
            if (uppdaterar)
                return;
            var m = Sidformat();
            // The preview scale is 4.2 px per cm. A page with Bredd 21 and Höjd 29.7 is drawn 88.2
            // × 124.74 px, and a 2.5 cm margin becomes a 10.5 px inset around the text area.
            papper.Width = m.Bredd * 4.2;
            papper.Height = m.Höjd * 4.2;
            var textyta = (Border)papper.Child!;
            textyta.Margin = new Thickness(m.Vänster * 4.2, m.Överst * 4.2, m.Höger * 4.2, m.Nederst * 4.2);

            fel.Text = m.ÄrGiltigt ? "" : "Marginalerna är för stora – texten behöver minst 3 cm åt båda hållen.";
            fel.IsVisible = !m.ÄrGiltigt;
            // Disabling OK is what blocks confirming while ÄrGiltigt is false.
            ok.IsEnabled = m.ÄrGiltigt;

            // Selecting the preset raises SelectionChanged, and the flag makes that handler return
            // without writing the preset back into the fields.
            uppdaterar = true;
            // Nära absorbs rounding through decimal, so typing 1.27 on all four sides still
            // selects Smal.
            förval.SelectedIndex = Array.FindIndex(Förval, v =>
                Nära(v.Ö, m.Överst) && Nära(v.N, m.Nederst) && Nära(v.V, m.Vänster) && Nära(v.H, m.Höger));
            uppdaterar = false;
        }

        foreach (var rb in new[] { stående, liggande })
            rb.IsCheckedChanged += (_, _) => Uppdatera();
        pappersval.SelectionChanged += (_, _) => Uppdatera();
        foreach (var f in (NumericUpDown[])[överst, nederst, vänster, höger])
            f.ValueChanged += (_, _) => Uppdatera();

        förval.SelectionChanged += (_, _) =>
        {
            if (uppdaterar || förval.SelectedIndex < 0)
                return;
            var v = Förval[förval.SelectedIndex];
            // Each of the four assignments raises ValueChanged, and with the flag set those calls
            // to Uppdatera return at once. The single call after clearing the flag then redraws
            // with all four new values.
            uppdaterar = true;
            överst.Value = (decimal)v.Ö;
            nederst.Value = (decimal)v.N;
            vänster.Value = (decimal)v.V;
            höger.Value = (decimal)v.H;
            uppdaterar = false;
            Uppdatera();
        };

        // The first sync makes the preview, the error state and the preset box reflect nu before
        // the window is shown.
        Uppdatera();
        ok.Click += (_, _) =>
        {
            Resultat = Sidformat();
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // Closing without setting Resultat is what tells the caller the dialog was cancelled.
        avbryt.Click += (_, _) => Close();

        var marginaler = new StackPanel { Spacing = 6 };
        marginaler.Children.Add(Rubrik("Papper"));
        marginaler.Children.Add(pappersval);
        marginaler.Children.Add(Rubrik("Orientering"));
        marginaler.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { stående, liggande } });
        marginaler.Children.Add(Rubrik("Marginaler"));
        marginaler.Children.Add(förval);
        marginaler.Children.Add(Fältrad("Överst", överst));
        marginaler.Children.Add(Fältrad("Nederst", nederst));
        marginaler.Children.Add(Fältrad("Vänster", vänster));
        marginaler.Children.Add(Fältrad("Höger", höger));

        var layout = new DockPanel();
        // The preview is docked to the right, and marginaler, as the last child, fills the space
        // to its left.
        DockPanel.SetDock(sida, Avalonia.Controls.Dock.Right);
        layout.Children.Add(sida);
        layout.Children.Add(marginaler);

        var innehåll = new StackPanel { Margin = new Thickness(24, 20), Spacing = 6 };
        innehåll.Children.Add(new TextBlock { Text = "Sidformat", FontSize = 17, FontWeight = FontWeight.SemiBold });
        innehåll.Children.Add(layout);
        var info = new TextBlock
            { Text = "Sidhuvud och sidfot står mitt i den övre och nedre marginalen.", TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        info.Classes.Add("muted");
        innehåll.Children.Add(info);
        innehåll.Children.Add(fel);
        innehåll.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, avbryt },
        });
        Content = innehåll;

        static bool Nära(double a, double b) => Math.Abs(a - b) < 0.005;

        // The second form prints only ö and v. For Mellan it shows 2.54 top and bottom and 1.91 at
        // the sides, while n and h are not printed.
        static string Beskriv(double ö, double n, double v, double h)
            => ö == n && n == v && v == h
                ? $"{ö:0.##} cm runt om"
                : $"{ö:0.##} cm upptill och nedtill, {v:0.##} cm vid sidorna";
    }
}
