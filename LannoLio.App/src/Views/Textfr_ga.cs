/*
 * Modal window that asks for one line of text; the box is prefilled and fully selected on open, so
 * typing replaces the text. Resultat stays null unless OK is pressed with text that is not blank;
 * then it holds the trimmed text and the window closes. Avbryt or closing the window leaves it
 * null, so callers read Resultat after the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.App.Views;

/// <summary>Modal som frågar efter en kort text.</summary>
internal sealed class Textfråga : Window
{
    public string? Resultat { get; private set; }

    public Textfråga(string titel, string förklaring, string etikett, string text, string okText = "OK")
    {
        Title = titel;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var ruta = new TextBox { Text = text, MinHeight = 30 };

        // IsDefault lets Enter trigger OK, and IsCancel on Avbryt lets Escape close the window
        // without a result.
        var ok = new Button { Content = okText, MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += delegate
        {
            // Blank or whitespace-only input keeps the window open and moves focus back to the box
            // instead of closing.
            if (string.IsNullOrWhiteSpace(ruta.Text))
            {
                ruta.Focus();
                return;
            }
            Resultat = ruta.Text.Trim();
            Close();
        };

        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += delegate { Close(); };

        var förklaringsruta = new TextBlock { Text = förklaring, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        förklaringsruta.Classes.Add("muted");

        // The label is upper-cased with the invariant culture, so the shown text does not depend
        // on the user's locale.
        var etiketten = new TextBlock { Text = etikett.ToUpperInvariant(), Margin = new Thickness(0, 6, 0, -2) };
        etiketten.Classes.Add("label");

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = titel, FontSize = 17, FontWeight = FontWeight.SemiBold },
                förklaringsruta,
                etiketten,
                ruta,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { ok, avbryt }
                }
            }
        };

        Opened += delegate
        {
            ruta.Focus();
            ruta.SelectAll();
        };
    }
}
