/*
 * Shows a fixed-width dialog for entering a link's display text and address. Pressing OK
 * normalizes the address, stores a (text, address) pair in Resultat and closes. When an existing
 * address was passed in, a third button also appears; it stores the original text with a null
 * address. Cancel or closing the window leaves Resultat null, so callers read it after the dialog
 * closes.
 */
namespace LannoLio.Skriv.Vy;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>Dialog för att infoga eller redigera en länk ovanpå markerad text.</summary>
internal sealed class Länkdialog : Window
{
    /// <summary>
    /// Null means the dialog was cancelled. A null Adress means the link should be removed.
    /// </summary>
    public (string Text, string? Adress)? Resultat { get; private set; }

    public Länkdialog(string text, string? adress, bool textKanÄndras)
    {
        // The same null check on adress also decides, further down, whether the remove button is
        // added.
        Title = adress == null ? "Infoga länk" : "Redigera länk";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Bind(BackgroundProperty, this.GetResourceObservable("BgBrush"));

        var textruta = new TextBox { Text = text, MinHeight = 30, IsEnabled = textKanÄndras };
        var adressruta = new TextBox
        {
            Text = adress ?? "",
            MinHeight = 30,
            PlaceholderText = "t.ex. minsida.example eller namn@exempel.se",
        };

        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            var nyAdress = Normalisera(adressruta.Text ?? "");
            // An address that is empty or only whitespace keeps the dialog open and moves focus to
            // the address field.
            if (nyAdress.Length == 0)
            {
                adressruta.Focus();
                return;
            }
            Resultat = ((textruta.Text ?? "").Length > 0 ? textruta.Text! : nyAdress, nyAdress);
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        var knappar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (adress != null)
        {
            // Ta bort länken behåller texten.
            var ta = new Button { Content = "Ta bort länken" };
            ta.Click += (_, _) =>
            {
                // This uses the text passed to the constructor, not the current contents of the
                // text box.
                Resultat = (text, null);
                Close();
            };
            DockPanel.SetDock(ta, Dock.Left);
            knappar.Children.Add(ta);
        }
        knappar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, avbryt },
        });

        var grundText = new TextBlock
        {
            Text = "Håll ned Ctrl och klicka på länken för att öppna den.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        grundText.Classes.Add("muted");
        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = Title, FontSize = 17, FontWeight = FontWeight.SemiBold },
                Etikett("Text som visas"),
                textruta,
                Etikett("Adress"),
                adressruta,
                grundText,
                knappar,
            },
        };
        // Focus goes to the text field only when it is editable and empty. Otherwise it goes to
        // the address field.
        Opened += (_, _) => (textKanÄndras && text.Length == 0 ? textruta : adressruta).Focus();

        // Builds an uppercased "label" heading. The -2 bottom margin pulls it close to the box
        // below it.
        TextBlock Etikett(string t)
        {
            var e = new TextBlock { Text = t.ToUpperInvariant() };
            e.Margin = new Thickness(0, 8, 0, -2);
            e.Classes.Add("label");
            return e;
        }
    }

    /// <summary>Skriver man bara en domän så menar man det som en länk.</summary>
    public static string Normalisera(string adress)
    {
        var a = adress.Trim();
        // A trimmed address that is empty or already has a scheme is returned unchanged.
        if (a.Length == 0
            || a.Contains("://", StringComparison.Ordinal)
            || a.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            return a;
        }
        return a.Contains('@') && !a.Contains('/') ? "mailto:" + a : "https://" + a;
    }
}
