/*
 * Builds a modal dialog in code, with a title, wrapped text and a row of buttons shown over the
 * owner window. The awaited result is the index of the clicked button, and VisaAsync is the
 * one-button case that discards it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.Core.Ui;

/// <summary>Egna dialogrutor i stället för systemets meddelanderutor – de följer temat och typsnittet.</summary>
public static class Dialog
{
    public static Task VisaAsync(Window ägare, string titel, string text) => FrågaAsync(ägare, titel, text, "OK");

    /// <summary>Svaret är knappens nummer, räknat från vänster; -1 om dialogen stängdes med krysset.</summary>
    public static async Task<int> FrågaAsync(Window ägare, string titel, string text, params string[] knappar)
    {
        // Stays -1 unless a button handler sets it, so closing the window with the title bar
        // returns -1.
        var svar = -1;

        var fönster = new Window
        {
            Title = titel,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = ägare.Icon
        };
        // Bound to the BgBrush resource rather than read once, so the background follows resource
        // changes.
        fönster.Bind(TemplatedControl.BackgroundProperty, fönster.GetResourceObservable("BgBrush"));

        // Radbryts när knapparnas text inte får plats i fönstrets bredd.
        var knapprad = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < knappar.Length; i++)
        {
            // Copied on each pass so that each click handler captures its own index.
            var nr = i;
            var knapp = new Button { Content = knappar[i], MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (i == 0) { knapp.Classes.Add("primary"); knapp.IsDefault = true; }
            // Escape clicks the last button only when there are at least two, so with ("Spara",
            // "Avbryt") Escape returns 1, while a lone OK button gets no Escape action.
            if (i == knappar.Length - 1 && knappar.Length > 1) knapp.IsCancel = true;
            knapp.Click += (_, _) => { svar = nr; fönster.Close(); };
            knapprad.Children.Add(knapp);
        }

        var innehåll = new StackPanel { Margin = new Thickness(24, 22, 24, 20), Spacing = 20 };
        innehåll.Children.Add(new TextBlock { Text = titel, FontSize = 17, FontWeight = FontWeight.SemiBold });
        innehåll.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        innehåll.Children.Add(knapprad);
        fönster.Content = innehåll;

        await fönster.ShowDialog(ägare);
        return svar;
    }
}
