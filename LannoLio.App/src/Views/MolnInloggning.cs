/*
 * Shows a fixed-size sign-in dialog that collects an e-mail address and a password and passes them
 * to the shared cloud client's LoggaInAsync. The click handler checks the input first, disables
 * the sign-in button during the call, and closes the window only when the call returns without
 * throwing. A MolnFel is shown inline so the user can try again. Callers show the window and read
 * Inloggad after it closes to learn whether sign-in succeeded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core;
using LannoLio.Core.Moln;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// <summary>
/// Logga in med samma konto som LannoLio Webb. E-post och lösenord. Är man redan inloggad syns sin e-post.
/// </summary>
internal sealed class MolnInloggning : Window
{
    /// <summary>
    /// Stays false on cancel, on closing the window, or after a failed attempt; it is set only
    /// after LoggaInAsync returns without an exception.
    /// </summary>
    public bool Inloggad { get; private set; }

    public MolnInloggning()
    {
        Title = "Logga in på molnet";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binds the background to the BgBrush resource rather than copying it once, so the dialog
        // follows later resource changes.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        // Prefilled with the client's current e-mail; the Opened handler below uses this to choose
        // which field gets focus.
        var epost = new TextBox { PlaceholderText = "namn@exempel.se", Text = MolnKlient.Nuvarande.Epost };
        var lösenord = new TextBox { PasswordChar = '•', PlaceholderText = "Lösenord" };
        var fel = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#C4453A")), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var logga = new Button { Content = "Logga in", MinWidth = 100, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        logga.Classes.Add("primary");
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var glömt = new Button { Content = "Inget konto? Skapa ett på kontoret.example/office" };
        glömt.Classes.Add("link");
        // Opens the account-creation page through the system instead of inside the app.
        glömt.Click += (_, _) => Systemet.Öppna("https://kontoret.example/office/");

        logga.Click += async (_, _) =>
        {
            fel.IsVisible = false;
            // The e-mail must contain non-whitespace, but the password is only checked for being
            // empty, so a password of spaces reaches the server.
            if (string.IsNullOrWhiteSpace(epost.Text) || string.IsNullOrEmpty(lösenord.Text))
            {
                fel.Text = "Fyll i e-postadress och lösenord.";
                fel.IsVisible = true;
                return;
            }
            // Disabling the button blocks a second, overlapping login started by another click or
            // by Enter, since the button is IsDefault.
            logga.IsEnabled = false;
            logga.Content = "Loggar in …";
            try
            {
                await MolnKlient.Nuvarande.LoggaInAsync(epost.Text, lösenord.Text);
                Inloggad = true;
                // Closing only on success keeps the dialog open after an error so the user can
                // correct the input.
                Close();
            }
            catch (MolnFel f)
            {
                // Only MolnFel is caught and shown here; other exception types are not handled in
                // this handler.
                fel.Text = f.Message;
                fel.IsVisible = true;
            }
            finally
            {
                // Runs on every path, so after an error the button is usable again with its
                // original caption.
                logga.IsEnabled = true;
                logga.Content = "Logga in";
            }
        };
        avbryt.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Logga in på molnet", FontSize = 17, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = "Samma konto som LannoLio Webb på kontoret.example/office. Då kan du öppna och spara dina dokument i molnet – och fortsätta på webben, i mobilen eller på en annan dator.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock { Text = "E-postadress", Margin = new Thickness(0, 6, 0, 0) },
                epost,
                new TextBlock { Text = "Lösenord" },
                lösenord,
                fel,
                glömt,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { logga, avbryt },
                },
            },
        };

        // When the e-mail is already filled in, focus goes straight to the password field.
        Opened += (_, _) => (string.IsNullOrEmpty(epost.Text) ? epost : lösenord).Focus();
    }
}
