/*
 * Shows a small window for renaming a sheet: a text box seeded with the current name, an error
 * line and OK/Cancel buttons. Each edit passes the raw text to the supplied check, which returns
 * an error message or null. A message is shown and disables OK. OK stores the trimmed text in
 * Resultat and closes, while Cancel closes and leaves it null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.Kalkyl.Vy;

/// <summary>En liten rutad blankett – byt namn på bladet.</summary>
internal sealed class Namndialog : Window
{
    /// <summary>
    /// Null until OK is clicked; closing through Cancel or the window frame leaves it null.
    /// </summary>
    public string? Resultat { get; private set; }

    public Namndialog(string namn, Func<string, string?> kontrollera)
    {
        Title = "Byt namn på blad";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("BgBrush"));

        var fält = new TextBox { Text = namn };
        var fel = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#C4453A")),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        void Kolla()
        {
            // The check sees the untrimmed text, with a null Text treated as empty; only the
            // stored result is trimmed.
            var m = kontrollera(fält.Text ?? "");
            fel.Text = m ?? "";
            fel.IsVisible = m is not null;
            ok.IsEnabled = m is null;
        }
        fält.TextChanged += (_, _) => Kolla();
        ok.Click += (_, _) => { Resultat = (fält.Text ?? "").Trim(); Close(); };
        avbryt.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Bladets namn", FontSize = 17, FontWeight = FontWeight.SemiBold },
                fält,
                fel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { ok, avbryt }
                }
            }
        };

        // Focus and select-all are posted to the UI dispatcher so they run after the open event
        // has finished, letting the whole name be replaced by typing.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { fält.Focus(); fält.SelectAll(); });
    }
}
