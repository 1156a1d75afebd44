/*
 * A right-hand side panel that lists the document's comments as cards and rebuilds itself from an
 * editor state that Uppdatera receives. It does not watch the editor itself. The owner must call
 * Uppdatera after changes, and a call that finds the same comments and the same active comment
 * does nothing. Each card shows the quote, the comment, the author and time, and a Done button
 * that deletes the comment. Clicking a card asks the editor to show that comment. New comments,
 * closing the panel and returning focus to the text all go back through the owning SkrivVy.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Skriv.Modell;
using System.Globalization;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Högerkolumn med dokumentets kommentarer.
/// </summary>
internal sealed class Kommentarpanel : UserControl
{
    private readonly SkrivVy _vy;
    private readonly StackPanel _lista = new() { Spacing = 8 };
    private readonly Button _ny;
    private readonly TextBlock _rubrik = new() { FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The comments and the active id from the last rebuild. Uppdatera compares against these to
    /// skip work, so they must only change together with the card list.
    /// </summary>
    private IReadOnlyList<Kommentar> _visade = [];
    private string? _aktiv;

    public Kommentarpanel(SkrivVy vy)
    {
        _vy = vy;
        Width = 280;

        _ny = new Button { Content = "+ Ny kommentar", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(_ny, "Markera text i ett stycke först, så kommenterar du den");
        // The button's enabled state comes from KanKommentera in Uppdatera. The panel itself does
        // not check for a selection before asking the view for a new comment.
        _ny.Click += async (_, _) => await vy.NyKommentarAsync();

        var stäng = new Button
        {
            Content = "✕",
            Padding = new Avalonia.Thickness(8, 2),
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(stäng, "Stäng panelen");
        // Hiding goes through the view rather than toggling IsVisible here, so the view decides
        // the layout.
        stäng.Click += (_, _) => vy.VisaKommentarer(false);

        var rubrikrad = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(stäng, Dock.Right);
        rubrikrad.Children.Add(stäng);
        rubrikrad.Children.Add(_rubrik);

        var innehåll = new DockPanel { Margin = new Avalonia.Thickness(12) };
        DockPanel.SetDock(rubrikrad, Dock.Top);
        DockPanel.SetDock(_ny, Dock.Top);
        innehåll.Children.Add(rubrikrad);
        innehåll.Children.Add(_ny);
        innehåll.Children.Add(new ScrollViewer { Content = _lista, Margin = new Avalonia.Thickness(0, 10, 0, 0) });

        var ram = new Border
        {
            Child = innehåll,
            BorderThickness = new Avalonia.Thickness(1, 0, 0, 0),
        };
        ram.Classes.Add("toolbar");
        Content = ram;
    }

    /// <summary>
    /// Läser av redigerarens kommentarer och bygger om listan bara när
    /// kommentarerna eller den aktiva kommentaren har ändrats.
    /// </summary>
    public void Uppdatera(Redigerare red)
    {
        var kommentarer = red.Dokument.LevandeKommentarer();
        var aktiv = red.KommentarVidMarkören;
        // This is set before the early return, so the button stays current even when the list is
        // not rebuilt.
        _ny.IsEnabled = red.KanKommentera;

        // Compared in order, element by element, with the comments' own equality. A change in
        // count or order, or a move of the cursor to another comment, forces a full rebuild.
        if (kommentarer.SequenceEqual(_visade) && aktiv == _aktiv) return;
        _visade = kommentarer;
        _aktiv = aktiv;

        // With three comments the heading reads "Kommentarer (3)". With none the count is left
        // out.
        _rubrik.Text = kommentarer.Count == 0 ? "Kommentarer" : $"Kommentarer ({kommentarer.Count})";
        _lista.Children.Clear();
        // An empty document gets a hint text instead of cards, and the method returns before the
        // card loop.
        if (kommentarer.Count == 0)
        {
            var tom = new TextBlock
            {
                Text = "Inga kommentarer. Markera text och välj Ny kommentar.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            };
            tom.Classes.Add("muted");
            _lista.Children.Add(tom);
            return;
        }
        // Only the card whose Id equals the comment at the cursor is drawn as active.
        foreach (var k in kommentarer) _lista.Children.Add(Kort(red, k, k.Id == aktiv));
    }

    private Control Kort(Redigerare red, Kommentar k, bool aktiv)
    {
        var citat = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFE0B400)),
            BorderThickness = new Avalonia.Thickness(3, 0, 0, 0),
            Padding = new Avalonia.Thickness(8, 2),
            Child = new TextBlock
            {
                Text = k.Citat,
                FontStyle = FontStyle.Italic,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF4A5560)),
            },
        };
        var metarad = new TextBlock
        {
            Text = (k.Av.Length > 0 ? k.Av + " · " : "") + k.När.LocalDateTime.ToString("d MMM HH:mm", CultureInfo.GetCultureInfo("sv-SE")),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF6B7785)),
        };
        var klar = new Button
        {
            Content = "✓ Klar",
            Padding = new Avalonia.Thickness(8, 2),
            FontSize = 12,
        };
        ToolTip.SetTip(klar, "Ta bort kommentaren – texten blir kvar");
        klar.Click += (_, e) =>
        {
            // Marks the click as handled so it does not bubble further up from the Done button.
            e.Handled = true;
            // Only the comment is deleted, not the quoted text. The list is not rebuilt here but
            // on the next Uppdatera.
            red.TaBortKommentar(k.Id);
            _vy.FokuseraText();
        };
        var rad = new DockPanel();
        DockPanel.SetDock(klar, Dock.Right);
        rad.Children.Add(klar);
        rad.Children.Add(metarad);

        var kort = new Border
        {
            Padding = new Avalonia.Thickness(10, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Avalonia.Thickness(aktiv ? 2 : 1),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(aktiv ? 0xFFE0B400u : 0xFFD5DCE3u)),
            Background = new SolidColorBrush(Color.FromUInt32(aktiv ? 0xFFFFF8DCu : 0xFFFFFFFFu)),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    citat,
                    new TextBlock
                    {
                        Text = k.Text,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brushes.Black,
                    },
                    rad,
                },
            },
        };
        // The whole card reacts to a click. The focus moves back to the text only when the editor
        // reports that it could show the comment.
        kort.PointerReleased += (_, _) =>
        {
            if (red.VisaKommentar(k.Id)) _vy.FokuseraText();
        };
        return kort;
    }
}
