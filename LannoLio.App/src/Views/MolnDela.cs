/*
 * Builds a fixed-width sharing window for one cloud document and keeps it in step with the sharing
 * state the cloud returns. Every user action goes through GörAsync, which calls a
 * MolnKlient.Nuvarande method with _id, disables the window while waiting, and on success hands
 * the returned MolnDelning to Rita. A MolnFel is shown in the red text instead. Rita sets the link
 * controls and rebuilds one row per person, raising _ritar meanwhile so that the change events its
 * own assignments trigger are not sent back to the cloud.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core.Moln;

namespace LannoLio.App.Views;

/// Dela ett molndokument med andra: en länk som den som får den kan öppna,
/// och/eller en eller flera e-postadresser med rättighet att läsa eller ändra.
sealed class MolnDela : Window
{
    readonly int _id;
    readonly CheckBox _länkPå;
    readonly TextBox _länk;
    readonly Button _kopiera;
    readonly StackPanel _personer;
    readonly TextBlock _fel;
    /// <summary>
    /// True only while Rita is running. The checkbox and role handlers return early while it is
    /// set.
    /// </summary>
    bool _ritar;

    public MolnDela(int id, string titel, MolnDelning delning)
    {
        _id = id;
        Title = "Dela";
        Width = 500;
        // Width stays fixed, while the height grows and shrinks as person rows are added or
        // removed.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound to the BgBrush resource, so it follows a theme change.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        _länkPå = new CheckBox { Content = "Vem som helst med länken kan läsa dokumentet" };
        _länk = new TextBox { IsReadOnly = true };
        _kopiera = new Button { Content = "Kopiera", MinWidth = 80 };
        _personer = new StackPanel { Spacing = 6 };
        _fel = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#C4453A")), TextWrapping = TextWrapping.Wrap, IsVisible = false };

        _länkPå.IsCheckedChanged += async (_, _) =>
        {
            // Rita setting IsChecked also raises this event, so without the guard every redraw
            // would send the link setting again.
            if (_ritar) return;
            await GörAsync(() => MolnKlient.Nuvarande.SättLänkAsync(_id, _länkPå.IsChecked == true));
        };
        _kopiera.Click += async (_, _) =>
        {
            // Nothing is copied when the window has no clipboard or no link is shown.
            if (Clipboard is { } urklipp && _länk.Text is { Length: > 0 } text)
            {
                await urklipp.SetTextAsync(text);
                _kopiera.Content = "Kopierad ✓";
            }
        };

        TextBlock etikett(string t) => new() { Text = t.ToUpperInvariant(), Margin = new Thickness(0, 10, 0, 0), Classes = { "label" } };

        var epost = new TextBox { PlaceholderText = "namn@exempel.se" };
        var fårÄndra = new CheckBox { Content = "Får ändra" };
        var dela = new Button { Content = "Dela", MinWidth = 80, IsDefault = true, Classes = { "primary" } };
        dela.Click += async (_, _) =>
        {
            // Blank or whitespace-only input just moves focus to the box and sends nothing.
            if (string.IsNullOrWhiteSpace(epost.Text)) { epost.Focus(); return; }
            // The address is cleared only on success, so after a MolnFel the typed address stays
            // for correcting.
            if (await GörAsync(() => MolnKlient.Nuvarande.DelaMedAsync(_id, epost.Text, fårÄndra.IsChecked == true)))
                epost.Text = "";
        };

        var lägg = new DockPanel();
        var rättighet = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0) };
        rättighet.Children.Add(fårÄndra);
        rättighet.Children.Add(dela);
        DockPanel.SetDock(rättighet, Dock.Right);
        lägg.Children.Add(rättighet);
        lägg.Children.Add(epost);

        var kopiering = new DockPanel();
        DockPanel.SetDock(_kopiera, Dock.Right);
        _kopiera.Margin = new Thickness(8, 0, 0, 0);
        kopiering.Children.Add(_kopiera);
        kopiering.Children.Add(_länk);

        // IsCancel lets Escape close the window, just as Dela's IsDefault lets Enter share.
        var klar = new Button
        {
            Content = "Klar",
            MinWidth = 90,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        };
        klar.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 6,
            Children =
            {
                // Inte dokumentets id eller sökväg — det är titeln vi vill visa.
                new TextBlock { Text = $"Dela \"{titel}\"", FontSize = 17, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                etikett("Länk"),
                _länkPå,
                kopiering,
                etikett("Personer"),
                _personer,
                lägg,
                new TextBlock { Text = "Den du delar med behöver ett konto på molnet.example/office. Dokumentet syns sedan under Delat med mig.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Classes = { "muted" } },
                _fel,
                klar,
            },
        };
        // Fills the controls from the state passed in, before any cloud call is made.
        Rita(delning);
    }

    /// Kör en delningsåtgärd mot molnet och ritar om. Ett fel från molnet visas i rutan.
    async Task<bool> GörAsync(Func<Task<MolnDelning>> gör)
    {
        // Any earlier error is hidden, and the whole window is disabled so a second action cannot
        // start while this one waits. The finally block re-enables it on success and on failure.
        _fel.IsVisible = false;
        IsEnabled = false;
        // Exceptions other than MolnFel are not caught here and pass on to the caller.
        try { Rita(await gör()); return true; }
        catch (MolnFel ex) { _fel.Text = ex.Message; _fel.IsVisible = true; return false; }
        finally { IsEnabled = true; }
    }

    void Rita(MolnDelning d)
    {
        _ritar = true;
        _länkPå.IsChecked = d.Länk is not null;
        _länk.Text = d.Länk ?? "";
        _länk.IsVisible = _kopiera.IsVisible = d.Länk is not null;
        // Resets the label that the copy handler changed to "Kopierad ✓".
        _kopiera.Content = "Kopiera";

        // Rows are rebuilt from scratch on every redraw. Each row's handlers capture that row's
        // person and combo box.
        _personer.Children.Clear();
        if (d.Personer.Count == 0)
            _personer.Children.Add(new TextBlock { Text = "Inte delat med någon än.", FontSize = 12, Classes = { "muted" } });
        foreach (var p in d.Personer)
        {
            // Any value of FårÄndra other than false selects "Kan ändra" (index 1). Index 0 means
            // read-only.
            var roll = new ComboBox { ItemsSource = new[] { "Kan läsa", "Kan ändra" }, SelectedIndex = p.FårÄndra != false ? 1 : 0, MinWidth = 110 };
            var ta = new Button { Content = "✕", Padding = new Thickness(8, 2) };
            ToolTip.SetTip(ta, $"Sluta dela med {(p.Namn.Length > 0 ? p.Namn : p.Epost)}");
            roll.SelectionChanged += async (_, _) =>
            {
                // Inget skickas medan listan ritas eller när inget är valt.
                if (_ritar || roll.SelectedIndex < 0) return;
                // Index 1 is sent as edit rights and index 0 as read-only.
                await GörAsync(() => MolnKlient.Nuvarande.ÄndraDelningAsync(_id, p.Id, roll.SelectedIndex == 1));
            };
            ta.Click += async (_, _) => await GörAsync(() => MolnKlient.Nuvarande.SlutaDelaMedAsync(_id, p.Id));

            var rad = new DockPanel();
            var handlingar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            handlingar.Children.Add(roll);
            handlingar.Children.Add(ta);
            DockPanel.SetDock(handlingar, Dock.Right);
            rad.Children.Add(handlingar);
            rad.Children.Add(
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { new TextBlock { Text = p.Namn.Length > 0 ? p.Namn : p.Epost }, new TextBlock { Text = p.Epost, FontSize = 12, Classes = { "muted" } } },
                });
            _personer.Children.Add(rad);
        }
        // Cleared only after all rows exist, so setting SelectedIndex on new combo boxes sends
        // nothing.
        _ritar = false;
    }
}
