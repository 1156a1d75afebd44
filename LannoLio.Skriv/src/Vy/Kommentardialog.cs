/*
 * A modal dialog that shows the selected text as a quote above a multi-line box and collects a new
 * comment for it. Saving trims the input and accepts it only when something remains. The result
 * goes into Resultat and the window closes. Cancelling or closing the window in any other way
 * leaves Resultat null, so the caller must check it for null after the dialog has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Dialog där du skriver kommentaren till den markerade texten.
/// </summary>
internal sealed class Kommentardialog : Window
{
    /// <summary>
    /// Set only by the save handler, and only to a trimmed, non-empty text of at most 2000
    /// characters. Otherwise it stays null.
    /// </summary>
    public string? Resultat { get; private set; }

    public Kommentardialog(string citat)
    {
        Title = "Ny kommentar";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binds the background to the BgBrush resource instead of copying it once, so the dialog
        // follows that resource if it changes.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var ruta = new TextBox
        {
            MinHeight = 90,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Skriv din kommentar …",
            MaxLength = 2000,
        };

        var spara = new Button
        {
            Content = "Spara",
            MinWidth = 90,
            IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        spara.Classes.Add("primary");
        spara.Click += (_, _) =>
        {
            // Text of only spaces or line breaks trims to empty, so Save keeps the dialog open and
            // puts the focus back in the box instead of returning an empty comment.
            var text = (ruta.Text ?? "").Trim();
            if (text.Length == 0) { ruta.Focus(); return; }
            Resultat = text;
            Close();
        };

        var avbryt = new Button
        {
            Content = "Avbryt",
            MinWidth = 90,
            IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Closes without setting Resultat. Escape reaches this handler too because of IsCancel.
        avbryt.Click += (_, _) => Close();

        var knappar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 4, 0, 0),
            Children = { spara, avbryt },
        };

        var citatRuta = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFE0B400)),
            BorderThickness = new Avalonia.Thickness(3, 0, 0, 0),
            Padding = new Avalonia.Thickness(10, 4),
            Child = new TextBlock
            {
                Text = $"”{citat}”",
                FontStyle = FontStyle.Italic,
                TextWrapping = TextWrapping.Wrap,
            },
        };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = Title, FontSize = 17, FontWeight = FontWeight.SemiBold },
                citatRuta,
                ruta,
                knappar,
            },
        };
        // Focus is set once the window has opened, so the user can start typing at once.
        Opened += (_, _) => ruta.Focus();
    }
}
