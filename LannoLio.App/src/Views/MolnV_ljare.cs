/*
 * Shows cloud documents as clickable rows, filtered by a search box that matches title or folder.
 * Every text change rebuilds the whole row list from the full input. A row click stores that
 * document in Resultat and closes the window, while Stäng closes with Resultat left null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core.Moln;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// <summary>Bläddringsdialog för molnets dokument — med sök i titel och mapp. Stänger när
/// du väljer ett dokument och lämnar [<see cref="Resultat"/>] satt.</summary>
internal sealed class MolnVäljare : Window
{
    /// <summary>Det valda dokumentet, eller <c>null</c> om dialogen stängdes utan val.</summary>
    public MolnPost? Resultat { get; private set; }

    public MolnVäljare(IReadOnlyList<MolnPost> poster)
    {
        Title = "Öppna från molnet";
        Width = 620;
        Height = 560;
        MinWidth = 420;
        MinHeight = 320;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        var sök = new TextBox { PlaceholderText = "Sök bland dokumenten …" };
        var lista = new StackPanel { Spacing = 2 };

        void Bygg()
        {
            // Clears first so rows from the previous search don't pile up.
            lista.Children.Clear();
            // A null or whitespace-only query becomes empty and matches every document. Otherwise
            // matching is a case-insensitive substring test under the current culture, so "
            // rapport " finds "Årsrapport".
            var q = (sök.Text ?? "").Trim();
            var träffar = poster.Where(p => q.Length == 0
                || p.Titel.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || p.Mapp?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true).ToList();
            if (träffar.Count == 0)
                lista.Children.Add(Ui.Text(q.Length > 0
                    ? "Inga dokument matchar sökningen." : "Inga dokument i molnet ännu.", "muted"));
            foreach (var p in träffar)
            {
                var rad = Molnkort.Rad(p);
                // Only rows that are Buttons get a click handler, so any other kind of row can't
                // be chosen.
                if (rad is Button knapp)
                    knapp.Click += (_, _) => { Resultat = p; Close(); };
                lista.Children.Add(rad);
            }
        }

        sök.TextChanged += (_, _) => Bygg();
        // Fills the list once before the user types anything.
        Bygg();

        var stäng = new Button
        {
            Content = "Stäng", MinWidth = 90, IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        stäng.Click += (_, _) => Close();

        var innehåll = new DockPanel { Margin = new Thickness(20, 18) };
        var topp = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 10) };
        topp.Children.Add(new TextBlock
        {
            Text = "Öppna från molnet", FontSize = 17, FontWeight = FontWeight.SemiBold,
        });
        topp.Children.Add(sök);
        DockPanel.SetDock(topp, Dock.Top);
        DockPanel.SetDock(stäng, Dock.Bottom);
        stäng.Margin = new Thickness(0, 10, 0, 0);
        innehåll.Children.Add(topp);
        innehåll.Children.Add(stäng);
        innehåll.Children.Add(new ScrollViewer { Content = lista });
        Content = innehåll;

        // Focuses the search box when the window opens so typing filters straight away.
        Opened += (_, _) => sök.Focus();
    }
}
