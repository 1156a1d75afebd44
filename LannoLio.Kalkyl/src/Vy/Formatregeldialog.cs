/*
 * Builds a dialog where the user picks a condition, one or two comparison values and a ready-made
 * style, and turns them into a conditional format rule for the given cell range. A local Uppdatera
 * function keeps the second value field, the hint text and the preview box in step with the two
 * combo boxes. It runs on each selection change and once at construction. The OK handler checks
 * the inputs and shows an inline message if they fail; otherwise it stores the rule and closes the
 * dialog.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Markera celler som uppfyller ett villkor med en färdig stil – utan att behöva
/// skriva några formler. Förhandsvisar med ett exempeltal.
/// </summary>
internal sealed class Formatregeldialog : Regelfönster
{
    /// <summary>
    /// Only the OK handler sets this, and only after the inputs pass, so it stays null unless OK
    /// succeeds.
    /// </summary>
    public Motor.Formatregel? Resultat { get; private set; }

    /// <summary>
    /// A combo box position maps straight to an entry here, because the names shown come from this
    /// same array in the same order.
    /// </summary>
    private static readonly (Motor.Villkor Val, string Namn)[] Villkoren =
    {
        (Motor.Villkor.StörreÄn, "Större än"),
        (Motor.Villkor.MindreÄn, "Mindre än"),
        (Motor.Villkor.Mellan, "Mellan"),
        (Motor.Villkor.LikaMed, "Lika med"),
        (Motor.Villkor.InteLikaMed, "Inte lika med"),
        (Motor.Villkor.StörreÄnEllerLikaMed, "Större än eller lika med"),
        (Motor.Villkor.MindreÄnEllerLikaMed, "Mindre än eller lika med"),
        (Motor.Villkor.InnehållerText, "Innehåller texten"),
    };

    public Formatregeldialog(Motor.Område område) : base("Markera celler", 470)
    {
        var villkor = new ComboBox
        {
            ItemsSource = Villkoren.Select(v => v.Namn).ToList(), SelectedIndex = 0,
            Width = 220, MinHeight = 30,
        };
        var värde1 = new TextBox { Width = 120, MinHeight = 30, Watermark = "t.ex. 1000" };
        var och = new TextBlock { Text = "och", VerticalAlignment = VerticalAlignment.Center };
        var värde2 = new TextBox { Width = 120, MinHeight = 30 };

        // Starts on the third preset. This index looks up the same Färdiga list for the preview
        // and for the final rule.
        var stil = new ComboBox
        {
            ItemsSource = Motor.Formatstil.Färdiga.Select(f => f.Namn).ToList(), SelectedIndex = 2,
            Width = 300, MinHeight = 30,
        };
        // Förhandsvisar med ett exempeltal – också som förklaring av vad valet gör.
        var exempel = new Border
        {
            Padding = new Avalonia.Thickness(10, 4), CornerRadius = new Avalonia.CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = "1 234,50" },
        };
        var fel = new TextBlock
        {
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#C4453A")), FontSize = 12,
            IsVisible = false,
        };

        void Uppdatera()
        {
            // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, so the lookup falls
            // back to the first condition.
            var v = Villkoren[Math.Max(0, villkor.SelectedIndex)].Val;
            // Only Mellan needs a second value, so the "och" label and the second box are hidden
            // for every other condition.
            och.IsVisible = värde2.IsVisible = v == Motor.Villkor.Mellan;
            värde1.Watermark = v == Motor.Villkor.InnehållerText ? "t.ex. Klar" : "t.ex. 1000";

            var s = Motor.Formatstil.Färdiga[Math.Max(0, stil.SelectedIndex)].Stil;
            // Fyllning is a packed colour value. A style without a fill is previewed on white.
            exempel.Background = s.Fyllning.HasValue
                ? new SolidColorBrush(Avalonia.Media.Color.FromUInt32(s.Fyllning.Value)) : Brushes.White;
            if (exempel.Child is TextBlock txt)
            {
                // When the style has no text colour, a fixed dark default is used.
                txt.Foreground = new SolidColorBrush(
                    Avalonia.Media.Color.FromUInt32(s.Textfärg ?? 0xFF1F2933));
                txt.FontWeight = s.Fet ? FontWeight.Bold : FontWeight.Normal;
            }
        }
        villkor.SelectionChanged += (_, _) => Uppdatera();
        stil.SelectionChanged += (_, _) => Uppdatera();
        // Applies the default selections to the preview before any change event has fired.
        Uppdatera();

        var ok = Primär("OK");
        ok.Click += (_, _) =>
        {
            var val = Villkoren[Math.Max(0, villkor.SelectedIndex)].Val;
            // Text may be null, so it is replaced with an empty string before trimming.
            var v1 = (värde1.Text ?? "").Trim();
            var v2 = (värde2.Text ?? "").Trim();
            string? fel_ = null;
            // The checks run in order: an empty first value fails, then the six comparison
            // conditions need a number, then Mellan needs two numbers. InnehållerText accepts any
            // non-empty text.
            if (v1.Length == 0) fel_ = "Skriv ett värde att jämföra med.";
            else if ((val is Motor.Villkor.StörreÄn or Motor.Villkor.MindreÄn
                     or Motor.Villkor.LikaMed or Motor.Villkor.InteLikaMed
                     or Motor.Villkor.StörreÄnEllerLikaMed or Motor.Villkor.MindreÄnEllerLikaMed)
                     && Motor.Formatregel.Tal(v1) is null)
                fel_ = "Skriv ett tal, t.ex. 1000 eller 12,5.";
            else if (val == Motor.Villkor.Mellan && (Motor.Formatregel.Tal(v1) is null || Motor.Formatregel.Tal(v2) is null))
                fel_ = "Skriv två tal – det lägsta och det högsta.";
            // On failure the dialog stays open with the message shown, and Resultat is not
            // touched.
            if (fel_ != null) { fel.Text = fel_; fel.IsVisible = true; return; }

            // The second value is kept only for Mellan. For other conditions, anything typed in
            // the hidden box is replaced by an empty string.
            Resultat = new Motor.Formatregel(område, val, v1,
                val == Motor.Villkor.Mellan ? v2 : "",
                Motor.Formatstil.Färdiga[Math.Max(0, stil.SelectedIndex)].Stil);
            Close();
        };

        Sätt("Markera celler som är …", new Control[]
        {
            Dämpad("Gäller " + Celler(område) + ". Cellernas eget format ändras inte – färgen läggs ovanpå så länge villkoret stämmer."),
            Rubrik("Villkor"),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { villkor, värde1, och, värde2 } },
            Rubrik("Format"),
            stil, exempel, fel,
        }, null, ok, Avbryt("Avbryt"));
    }
}
