/*
 * A modal dialog for inserting, editing or removing a link, with a display text and an address. On
 * OK the address is passed through Normalisera, which adds a scheme where one is missing, and an
 * empty address keeps the dialog open. An empty display text falls back to the finished address.
 * Passing a null address means inserting. Any other value means editing and adds a button that
 * removes the link. Resultat stays null on cancel, so the caller must tell three outcomes apart:
 * null, an address, or a removal.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Dialog för att infoga eller redigera en länk, med text som visas och adress.
/// </summary>
internal sealed class Länkdialog : Window
{
    /// <summary>(Text, adress). Adressen är tom när länken ska tas bort.</summary>
    public (string Text, string? Adress)? Resultat { get; private set; }

    /// <summary>
    /// Gör om det användaren skriver till en fullständig länk: en adress utan
    /// schema får "https://" framför, en e-postadress får "mailto:" framför.
    /// </summary>
    public static string Normalisera(string adress)
    {
        // Trimming comes first, so input of only spaces returns empty. The caller treats that as
        // "no address".
        var a = adress.Trim();
        // Input that already has a scheme is returned as it is, in any letter case for mailto and
        // tel. Input with "://" anywhere in it counts as having a scheme.
        if (a.Length == 0
            || a.Contains("://")
            || a.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            return a;
        return a.Contains('@') && !a.Contains('/') ? "mailto:" + a : "https://" + a;
    }

    public Länkdialog(string text, string? adress, bool textKanÄndras)
    {
        // Only null selects insert mode. An empty but non-null address still counts as editing and
        // shows the remove button below.
        Title = adress == null ? "Infoga länk" : "Redigera länk";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        // When the text cannot change, the box is disabled but still shows the text, and that text
        // is still used in the result.
        var textruta = new TextBox { Text = text, IsEnabled = textKanÄndras, MinHeight = 30 };
        var adressruta = new TextBox { Text = adress ?? "", MinHeight = 30, PlaceholderText = "t.ex. exempelsida.example eller namn@exempel.se" };

        var spara = new Button { Content = "OK", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        spara.Classes.Add("primary");
        spara.Click += (_, _) =>
        {
            // Runs on the box's current text, so the address is finished only when the user
            // confirms, not while typing.
            var url = Normalisera(adressruta.Text ?? "");
            if (url.Length == 0) { adressruta.Focus(); return; }
            // With an empty display text the link shows its own finished address, for example the
            // mailto form of an e-mail address.
            Resultat = ((textruta.Text ?? "").Length > 0 ? textruta.Text! : url, url);
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        var knappar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { spara, avbryt },
        };

        // The DockPanel lets the remove button dock to the left, while the OK and Cancel buttons
        // fill the rest and align right.
        var knapprad = new DockPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        if (adress != null)
        {
            var ta_bort = new Button { Content = "Ta bort länken" };
            // Removal returns the text the dialog was opened with and a null address, whatever the
            // user has typed in either box.
            ta_bort.Click += (_, _) => { Resultat = (text, null); Close(); };
            DockPanel.SetDock(ta_bort, Dock.Left);
            knapprad.Children.Add(ta_bort);
        }
        knapprad.Children.Add(knappar);

        var hjälp = new TextBlock
        {
            Text = "Håll ned Ctrl och klicka på länken för att öppna den.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        hjälp.Classes.Add("muted");

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 20),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = Title, FontSize = 17, FontWeight = FontWeight.SemiBold },
                Etikett("Text som visas"),
                textruta,
                Etikett("Adress"),
                adressruta,
                hjälp,
                knapprad,
            },
        };
        // An editable, empty display text gets the first focus. Otherwise the address box does,
        // which is the usual field to change.
        Opened += (_, _) => (textKanÄndras && text.Length == 0 ? textruta : adressruta).Focus();
    }

    /// <summary>
    /// Used for the field captions, which are shown in capitals. The negative bottom margin pulls
    /// each caption close to the box below it.
    /// </summary>
    internal static TextBlock Etikett(string t)
    {
        var e = new TextBlock { Text = t.ToUpperInvariant() };
        e.Margin = new Avalonia.Thickness(0, 8, 0, -2);
        e.Classes.Add("label");
        return e;
    }
}
