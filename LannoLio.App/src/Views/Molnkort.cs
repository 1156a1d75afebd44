/*
 * Builds the start page's cloud card: a header with the signed-in account and action links, and
 * below it either a sign-in prompt or the eight most recently updated cloud documents.
 * UppdateraAsync rebuilds everything; it runs from the constructor and again, posted to the UI
 * thread, whenever the client's sign-in state changes. The fields _hämtad and _hämtar throttle
 * fetches and keep them from overlapping. Rad turns each MolnPost into a row by finding the module
 * whose cloud sort matches. Opening documents, signing in and signing out are handed to the owning
 * MainWindow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core.Moduler;
using LannoLio.Core.Moln;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// <summary>
/// Startsidans molnkort – samma konto som LannoLio Webb. Logga in och öppna
/// dina dokument i molnet härifrån, utan att gå in på en modul först.
/// </summary>
internal sealed class Molnkort : UserControl
{
    /// <summary>
    /// Used as the header icon and as the fallback icon for rows whose sort matches no module.
    /// </summary>
    public const string Ikon = "M6.5,20Q4.22,20 2.61,18.43Q1,16.85 1,14.58Q1,12.63 2.17,11.1Q3.35,9.57 5.25,9.15Q5.88,6.85 7.75,5.43Q9.63,4 12,4Q14.93,4 16.96,6.04Q19,8.07 19,11Q20.73,11.2 21.86,12.5Q23,13.78 23,15.5Q23,17.38 21.69,18.69Q20.38,20 18.5,20Z"; // cloud
    public static readonly Color Färg = Color.Parse("#2E6F9E");

    private readonly MainWindow _fönster;
    private readonly StackPanel _innehåll = new() { Spacing = 2 };
    private readonly StackPanel _knappar = new() { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _vem = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Time of the last successful fetch; MinValue makes the first non-forced call fetch at once.
    /// </summary>
    private DateTime _hämtad = DateTime.MinValue;
    /// <summary>
    /// Set while a ListaAsync call is in flight so that a second call cannot start an overlapping
    /// fetch.
    /// </summary>
    private bool _hämtar;

    public Molnkort(MainWindow fönster)
    {
        _fönster = fönster;
        _vem.Classes.Add("muted");

        var rubrik = new DockPanel();
        DockPanel.SetDock(_knappar, Dock.Right);
        rubrik.Children.Add(_knappar);
        rubrik.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { Ui.Ikon(Geometry.Parse(Ikon), 16), Ui.Text("I molnet", "h2"), _vem },
        });

        var stack = new StackPanel { Spacing = 10, Children = { rubrik, _innehåll } };
        var kort = Ui.Card(stack);
        kort.Padding = new Thickness(16, 14);
        Content = kort;

        // Återställ listan och sidhuvudet när molnsessionen försvinner eller återkommer.
        MolnKlient.Nuvarande.InloggningÄndrad += (_, _) =>
            Dispatcher.UIThread.Post(() => _ = UppdateraAsync(true));

        // A constructor cannot await, so the first refresh is started and its task is discarded.
        _ = UppdateraAsync(true);
    }

    /// <summary>Visar inloggat konto eller inloggningsprompten, och topp 8 i molnet.</summary>
    public async Task UppdateraAsync(bool tvinga = false)
    {
        var klient = MolnKlient.Nuvarande;
        // The header links are rebuilt on every call, because the signed-in and signed-out states
        // show different buttons.
        _knappar.Children.Clear();
        if (!klient.ÄrInloggad)
        {
            _vem.Text = "";
            // The signed-out state replaces the whole list with the prompt and returns before any
            // fetch is made.
            _innehåll.Children.Clear();
            _innehåll.Children.Add(Ui.Text("Logga in med ditt konto på kontoret.example/office för att öppna och spara dokument i molnet – samma dokument som på webben och i mobilen.", "muted"));
            var logga = Ui.Knapp("Logga in på molnet", async (_, _) => await _fönster.LoggaInIMolnetAsync(), primary: true);
            logga.HorizontalAlignment = HorizontalAlignment.Left;
            logga.Margin = new Thickness(0, 6, 0, 0);
            _innehåll.Children.Add(logga);
            return;
        }

        // With an empty Namn only the e-mail is shown; otherwise the name and e-mail are joined
        // with a middle dot.
        _vem.Text = klient.Namn.Length > 0 ? klient.Namn + " · " + klient.Epost : klient.Epost;
        _knappar.Children.Add(Länk("Visa alla …", async () => await _fönster.ÖppnaFrånMolnetAsync()));
        _knappar.Children.Add(Länk("Uppdatera", async () => await UppdateraAsync(true)));
        _knappar.Children.Add(Länk("Logga ut", async () => await _fönster.LoggaUtFrånMolnetAsync()));

        // The header is already rebuilt at this point, so skipping the fetch still refreshes the
        // account line. A non-forced call 10 s after a fetch returns here, while one 31 s after
        // fetches again. Even a forced call returns while a fetch is running, so clicking
        // Uppdatera during a fetch adds nothing.
        if (_hämtar || (!tvinga && DateTime.Now - _hämtad < TimeSpan.FromSeconds(30))) return;
        _hämtar = true;
        // The placeholder appears only when the list is empty, so an existing list stays visible
        // during a refresh.
        if (_innehåll.Children.Count == 0) _innehåll.Children.Add(Ui.Text("Hämtar dokumenten …", "muted"));
        try
        {
            var poster = await klient.ListaAsync();
            // The timestamp is set only on success, so after a MolnFel the next non-forced call
            // tries again at once.
            _hämtad = DateTime.Now;
            _innehåll.Children.Clear();
            if (poster.Count == 0)
                _innehåll.Children.Add(Ui.Text("Inga dokument i molnet ännu. Öppna ett dokument och välj Arkiv › Spara i molnet.", "muted"));
            // Sorted newest first and cut to eight, so with 12 documents only the 8 latest are
            // shown.
            foreach (var p in poster.OrderByDescending(p => p.Uppdaterad).Take(8))
            {
                var rad = Rad(p);
                // The handler captures this row's own post p, so each row opens its own document.
                if (rad is Button knapp)
                    knapp.Click += async (_, _) => await _fönster.ÖppnaMolndokumentAsync(p);
                _innehåll.Children.Add(rad);
            }
        }
        catch (MolnFel f)
        {
            // The error message replaces the list; _hämtad keeps its old value.
            _innehåll.Children.Clear();
            _innehåll.Children.Add(Ui.Text(f.Message, "muted"));
        }
        finally { _hämtar = false; }
    }

    private static Button Länk(string text, Func<Task> klick)
    {
        // Wraps an async delegate as a click handler and styles the button as a link.
        var knapp = Ui.Knapp(text, async (_, _) => await klick());
        knapp.Classes.Add("link");
        return knapp;
    }

    public static Control Rad(MolnPost p)
    {
        // The first module whose Moln.Sort equals the post's sort wins; modules with a null Moln
        // never match.
        var modul = ModulRegister.Alla.FirstOrDefault(m => m.Moln?.Sort == p.Sort);
        var rutnät = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        rutnät.Children.Add(Ui.IconBubble(modul?.Ikon ?? Geometry.Parse(Ikon), modul != null ? modul.Färg : Färg));
        var mitt = new StackPanel { Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center };
        mitt.Children.Add(new TextBlock { Text = p.Titel, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // Known sorts get a capitalised label, and any other sort string is shown unchanged.
        var detaljer = new List<string> { p.Sort switch { "kalkyl" => "Kalkyl", "skriv" => "Skriv", "presentera" => "Presentera", _ => p.Sort } };
        if (p.Mapp is { } mapp) detaljer.Add("Mapp: " + mapp);
        // Shared posts name the owner, or fall back to "någon" when Ägare is null, and add a
        // read-only note when FårÄndras is false.
        if (p.ÄrDelat) detaljer.Add(p.FårÄndras ? "Delat av " + (p.Ägare ?? "någon") : "Delat av " + (p.Ägare ?? "någon") + " (bara läsa)");
        mitt.Children.Add(new TextBlock { Text = string.Join(" · ", detaljer), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "muted" } });
        Grid.SetColumn(mitt, 1);
        rutnät.Children.Add(mitt);
        var höger = Ui.Text(Tid(p.Uppdaterad), "muted");
        höger.VerticalAlignment = VerticalAlignment.Center;
        höger.FontSize = 12;
        Grid.SetColumn(höger, 2);
        rutnät.Children.Add(höger);
        // Rows without a matching module are disabled, and a tooltip points to the web version
        // instead.
        var rad = new Button { Content = rutnät, IsEnabled = modul != null };
        rad.Classes.Add("listrad");
        if (modul == null)
        {
            ToolTip.SetTip(rad, "Öppna den här på kontoret.example/office – den finns inte i LannoLio för Windows än.");
            ToolTip.SetShowOnDisabled(rad, true);
        }
        return rad;
    }

    private static string Tid(DateTime t)
    {
        // MinValue stands for a missing timestamp and shows no text.
        if (t == DateTime.MinValue) return "";
        // Compared with the local calendar date: a time today shows as "i dag" plus hours and
        // minutes, yesterday as "i går", and anything older as day, short Swedish month and year.
        if (t.Date == DateTime.Today) return "i dag " + t.ToString("HH:mm");
        if (t.Date == DateTime.Today.AddDays(-1)) return "i går " + t.ToString("HH:mm");
        return t.ToString("d MMM yyyy", new System.Globalization.CultureInfo("sv-SE"));
    }
}
