/*
 * A window for editing a page's orientation and its four margins in centimetres, with preset
 * choices and a scaled preview of the sheet. The constructor builds the controls from the incoming
 * Sidformat. Every change to a radio button, field or preset runs the local Visa function, which
 * rebuilds a Sidformat from the controls, redraws the preview, shows or hides the error and
 * enables OK only for a valid format. The uppdaterar flag stops the preset list and the fields
 * from retriggering each other. Resultat is assigned only when OK is clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Skriv.Modell;
using System;
using System.Linq;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Sidformat – hur hela arket ser ut. Orientering, och hur långt texten ska
/// vara från pappers ändar åt varje håll.
///
/// Måtten är i centimeter, som i Word.
/// </summary>
internal sealed class Sidformatdialog : Window
{
    /// <summary>
    /// The combo box items are built from this array in the same order, so SelectedIndex indexes
    /// straight into it.
    /// </summary>
    private static readonly (string Namn, double Överst, double Nederst, double Vänster, double Höger)[] Förval =
    [
        ("Normal", 2.5, 2.5, 2.5, 2.5),
        ("Smal", 1.27, 1.27, 1.27, 1.27),
        ("Mellan", 2.54, 2.54, 1.91, 1.91),
        ("Bred", 2.54, 2.54, 5.08, 5.08),
    ];

    private RadioButton liggande = null!;
    private NumericUpDown överst = null!, nederst = null!, vänster = null!, höger = null!;
    /// <summary>
    /// True while the code itself is changing controls, so the change handlers fired by those
    /// writes return at once.
    /// </summary>
    private bool uppdaterar;
    private Border papper = null!, textyta = null!;
    private TextBlock fel = null!;
    private Button ok = null!;
    private ComboBox förval = null!;

    /// <summary>
    /// The tolerance absorbs rounding from the double-to-decimal-to-double round trip through the
    /// fields, so 1.27 still matches Smal, while a user's 1.3 does not.
    /// </summary>
    private static bool Nära(double a, double b) => Math.Abs(a - b) < 0.005;

    /// <summary>
    /// When the sides differ, only top and left are shown, which assumes top equals bottom and left
    /// equals right, as in each preset; Mellan gives "2.54 cm upptill och nedtill, 1.91 cm vid
    /// sidorna".
    /// </summary>
    private static string Beskriv(double ö, double n, double v, double h)
    {
        if (ö == n && n == v && v == h) return $"{ö:0.##} cm runt om";
        return $"{ö:0.##} cm upptill och nedtill, {v:0.##} cm vid sidorna";
    }

    public Sidformat Resultat { get; private set; }

    public Sidformatdialog(Sidformat nu)
    {
        Title = "Sidformat";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound to the BgBrush resource rather than copied, so it follows
        // resource changes.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        // Orientering.
        var stående = new RadioButton { Content = "Stående", GroupName = "orientering", IsChecked = !nu.Liggande, Margin = new Thickness(0, 0, 16, 0) };
        liggande = new RadioButton { Content = "Liggande", GroupName = "orientering", IsChecked = nu.Liggande };

        // Avstånden till pappers ändar.
        överst = Siffra(nu.Överst);
        nederst = Siffra(nu.Nederst);
        vänster = Siffra(nu.Vänster);
        höger = Siffra(nu.Höger);

        // Förval.
        förval = new ComboBox
        {
            MinHeight = 30,
            Width = 250,
            PlaceholderText = "Egna",
            ItemsSource = Förval.Select(f => f.Namn + " (" + Beskriv(f.Överst, f.Nederst, f.Vänster, f.Höger) + ")").ToList(),
        };

        fel = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#C4453A")), TextWrapping = TextWrapping.Wrap, FontSize = 12 };

        ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");

        // Förhandsvisningen – ett A4-blad med texten nedlagd i rätt marginaler.
        textyta = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#D6E4EF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#2E6F9E")),  // blå kant som markerar texten
            BorderThickness = new Thickness(1),
        };
        papper = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#B7C0C8")),
            BorderThickness = new Thickness(1),
            Child = textyta,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A fixed-size box holds the centred paper, so the dialog's layout stays put when the
        // paper's width and height change.
        var bild = new Border { Width = 132.74, Height = 132.74, Child = papper };

        void Visa()
        {
            // Skipped while the preset handler writes its four values, so no redraw runs on a
            // half-updated set of margins.
            if (uppdaterar) return;
            var f = Sidformatet();
            // The preview uses 4.2 pixels per centimetre, so a 2.5 cm margin becomes 10.5 pixels
            // of inset.
            papper.Width = f.Bredd * 4.2;
            papper.Height = f.Höjd * 4.2;
            textyta.Margin = new Thickness(f.Vänster * 4.2, f.Överst * 4.2, f.Höger * 4.2, f.Nederst * 4.2);
            fel.Text = f.ÄrGiltigt ? "" : "Marginalerna är för stora – texten behöver minst 3 cm åt båda hållen.";
            fel.IsVisible = !f.ÄrGiltigt;
            // With OK disabled, an invalid format cannot be returned, including through Enter on
            // the default button.
            ok.IsEnabled = f.ÄrGiltigt;
            uppdaterar = true;
            // FindIndex gives -1 when no preset matches, which clears the selection and shows the
            // "Egna" placeholder; the flag makes the SelectionChanged handler ignore this write.
            förval.SelectedIndex = System.Array.FindIndex(Förval, v => Nära(v.Överst, f.Överst) && Nära(v.Nederst, f.Nederst) && Nära(v.Vänster, f.Vänster) && Nära(v.Höger, f.Höger));
            uppdaterar = false;
        }

        foreach (var knapp in new[] { stående, liggande })
            knapp.IsCheckedChanged += (_, _) => Visa();
        foreach (var siffra in new[] { överst, nederst, vänster, höger })
            siffra.ValueChanged += (_, _) => Visa();
        förval.SelectionChanged += (_, _) =>
        {
            // A cleared selection has index -1 and must not be used to index Förval.
            if (uppdaterar || förval.SelectedIndex < 0) return;
            var v = Förval[förval.SelectedIndex];
            uppdaterar = true;
            // All preset values lie within the fields' 0.5–10 range.
            överst.Value = (decimal)v.Överst;
            nederst.Value = (decimal)v.Nederst;
            vänster.Value = (decimal)v.Vänster;
            höger.Value = (decimal)v.Höger;
            uppdaterar = false;
            // A single redraw once all four margins hold the preset's values.
            Visa();
        };
        // Shows the incoming format's preview, error state and matching preset before the window
        // opens.
        Visa();

        ok.Click += (_, _) =>
        {
            // Read again from the controls at click time, not from the last preview.
            Resultat = Sidformatet();
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Closing this way leaves Resultat unassigned.
        avbryt.Click += (_, _) => Close();

        var innehåll = new StackPanel { Spacing = 6 };
        innehåll.Children.Add(Rubrik("Orientering"));
        innehåll.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { stående, liggande } });
        innehåll.Children.Add(Rubrik("Marginaler"));
        innehåll.Children.Add(förval);
        innehåll.Children.Add(Rad("Överst", överst));
        innehåll.Children.Add(Rad("Nederst", nederst));
        innehåll.Children.Add(Rad("Vänster", vänster));
        innehåll.Children.Add(Rad("Höger", höger));

        var panel = new DockPanel();
        // The dock is set before adding; the last child, innehåll, fills the remaining space.
        DockPanel.SetDock(bild, Dock.Right);
        panel.Children.Add(bild);
        panel.Children.Add(innehåll);

        var rot = new StackPanel { Margin = new Thickness(24, 20), Spacing = 6 };
        rot.Children.Add(new TextBlock { Text = "Sidformat", FontSize = 17, FontWeight = FontWeight.SemiBold });
        rot.Children.Add(panel);
        rot.Children.Add(new TextBlock { Text = "Pappret är A4. Sidhuvud och sidfot står mitt i den övre och nedre marginalen.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        rot.Children.Add(fel);
        rot.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { ok, avbryt } });
        Content = rot;
    }

    /// <summary>
    /// An empty field becomes 0, below the fields' 0.5 minimum, and an undetermined radio state
    /// counts as portrait.
    /// </summary>
    private Sidformat Sidformatet() => new(
        liggande.IsChecked ?? false,
        (double)(överst.Value ?? 0),
        (double)(nederst.Value ?? 0),
        (double)(vänster.Value ?? 0),
        (double)(höger.Value ?? 0));

    /// <summary>
    /// Range 0.5 to 10 cm in 0.1 steps; "0.0#" shows 2.5 as "2.5" and 1.27 as "1.27".
    /// </summary>
    internal static NumericUpDown Siffra(double värde) => new()
    {
        Value = (decimal)värde,
        Minimum = 0.5m,
        Maximum = 10,
        Increment = (decimal)0.1,
        FormatString = "0.0#",
        Width = 120, MinHeight = 30
    };

    /// <summary>
    /// The negative bottom margin pulls the following control closer to its heading.
    /// </summary>
    internal static TextBlock Rubrik(string t) => new() { Text = t.ToUpperInvariant(), Classes = { "label" }, Margin = new Thickness(0, 8, 0, -2) };

    /// <summary>
    /// The fixed 70-pixel label width keeps the fields lined up across rows.
    /// </summary>
    internal static Control Rad(string etikett, Control fält) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = { new TextBlock { Text = etikett, Width = 70, VerticalAlignment = VerticalAlignment.Center }, fält, new TextBlock { Text = "cm", VerticalAlignment = VerticalAlignment.Center } }
    };
}
