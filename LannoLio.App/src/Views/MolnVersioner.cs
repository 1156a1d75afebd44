/*
 * Shows the cloud versions of a document as one text row each and returns the version the user
 * picks to restore. Rows keep the order of the versions list, so the selected index picks the
 * version directly. The Restore button turns on only when the caller allows restoring and a row is
 * selected. Clicking it sets Vald and closes; any other way of closing leaves Vald null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Moln;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// <summary>Molnet sparar en version med jämna mellanrum medan ett dokument ändras.
/// Listar de äldre och låter dig återställa — det du har <i>nu</i> sparas då först som
/// en version, så du kan alltid ångra dig.</summary>
internal sealed class MolnVersioner : Window
{
    /// <summary>Versionen som valdes för återställning, eller <c>null</c>.</summary>
    public MolnVersion? Vald { get; private set; }

    public MolnVersioner(string titel, IReadOnlyList<MolnVersion> versioner, bool kanÅterställa)
    {
        Title = "Versioner i molnet";
        Width = 460;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binds the background to the BgBrush resource so it follows resource changes instead of
        // being set once.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        // Rows are built in the same order as versioner, which the restore handler relies on when
        // it indexes by SelectedIndex. An empty author shows as okänd. A version's own title is
        // appended only when it differs from the current one: a version titled "Budget" of a
        // document now called "Budget 2" gets "· Budget" added.
        var lista = new ListBox
        {
            ItemsSource = versioner
                .Select(v =>
                    $"{v.Skapad:d MMM yyyy HH:mm}   ·   {(v.Av.Length > 0 ? v.Av : "okänd")}" +
                    (v.Titel != titel ? "   ·   " + v.Titel : "")).ToList(),
            SelectionMode = SelectionMode.Single,
        };

        var återställ = new Button
        {
            Content = "Återställ", MinWidth = 100, IsEnabled = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        återställ.Classes.Add("primary");
        var stäng = new Button
        {
            Content = "Stäng", MinWidth = 90, IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        stäng.Click += (_, _) => Close();

        // Read-only users can still select rows, but the button stays off whenever kanÅterställa
        // is false.
        lista.SelectionChanged += (_, _) => återställ.IsEnabled =
            kanÅterställa && lista.SelectedIndex >= 0;
        återställ.Click += (_, _) =>
        {
            // Guards against a click with no selection, so Vald is never read from index −1.
            if (lista.SelectedIndex < 0) return;
            Vald = versioner[lista.SelectedIndex];
            Close();
        };

        var knappar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
        };
        knappar.Children.Add(återställ);
        knappar.Children.Add(stäng);

        var beskrivning = new TextBlock
        {
            Text = versioner.Count == 0
                ? "Inga äldre versioner än. Molnet sparar en version med jämna mellanrum "
                  + "medan dokumentet ändras."
                : kanÅterställa
                    ? "Välj en version och tryck Återställ. Det du har nu sparas först som "
                      + "en version, så du kan ångra dig."
                    : "Du har bara läsrätt till dokumentet och kan inte återställa versioner.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
        };
        beskrivning.Classes.Add("muted");

        var innehåll = new DockPanel { Margin = new Thickness(24, 20) };
        var rubrik = new TextBlock
        {
            Text = $"Versioner av \"{titel}\"",
            FontSize = 17, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The docked parts are added before the list because a DockPanel gives its last child the
        // remaining space, so the list must stay last to fill the middle.
        DockPanel.SetDock(rubrik, Dock.Top);
        DockPanel.SetDock(beskrivning, Dock.Top);
        DockPanel.SetDock(knappar, Dock.Bottom);
        beskrivning.Margin = new Thickness(0, 0, 0, 10);
        innehåll.Children.Add(rubrik);
        innehåll.Children.Add(beskrivning);
        innehåll.Children.Add(knappar);
        innehåll.Children.Add(lista);
        Content = innehåll;
    }
}
