/*
 * Builds the start screen in code: a welcome row with logo and version badge, a wrap panel of
 * cards, a recent-files card and an about link. There is one card per registered module, plus a
 * template card and an open-file card. Clicks on cards and rows are handed to the owning
 * MainWindow, which does the creating and opening. The recent-files rows live in the _senaste
 * panel. Uppdatera refills that panel from AppState.SenasteFiler once at construction and again
 * whenever the list raises Ändrad.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LannoLio.Core.Ui;
using LannoLio.Core.Moduler;

namespace LannoLio.App.Views;

/// Startskärmen: välkomst och knappar för att skapa nytt eller öppna en fil.
public sealed class Startsida : UserControl
{
    private readonly MainWindow _fönster;
    /// <summary>
    /// Kept as a field so Uppdatera can clear and refill just this panel without rebuilding the
    /// rest of the page.
    /// </summary>
    private readonly StackPanel _senaste = new StackPanel { Spacing = 2 };

    public Startsida(MainWindow fönster)
    {
        _fönster = fönster;

        var kolumn = new StackPanel
        {
            Margin = new Thickness(40, 30, 40, 30),
            Spacing = 22,
            MaxWidth = 1100,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };

        // Välkomstrad: logotypen i en kakel + versionsmärket.
        var välkomst = new DockPanel();
        var logotyp = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Child = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://LannoLio/Assets/Logo.png"))),
                Height = 80,
            },
        };
        // Bound to the resource observable rather than assigned once, so the tile follows any
        // change to the LogoBackBrush resource, such as a theme switch.
        logotyp[!Border.BackgroundProperty] = logotyp.GetResourceObservable("LogoBackBrush").ToBinding();
        var märke = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Child = new TextBlock
            {
                Text = AppInfo.VisningsVersion,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
            },
        };
        märke[!Border.BackgroundProperty] = märke.GetResourceObservable("AccentGradient").ToBinding();
        välkomst.Children.Add(logotyp);
        DockPanel.SetDock(logotyp, Avalonia.Controls.Dock.Left);
        // As the last DockPanel child, this panel fills the space to the right of the docked logo,
        // keeping the badge next to it.
        välkomst.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { märke } });
        kolumn.Children.Add(välkomst);

        // ── Skapa nytt ────────────────────────────────────────────────────
        kolumn.Children.Add(Ui.Text("SKAPA NYTT ELLER ÖPPNA", "label"));

        var kort = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, -10, 0, 0) };
        // Every module gets a card, unavailable ones included; Kort disables those because they
        // get no click action.
        foreach (var modul in ModulRegister.Alla)
            kort.Children.Add(Modulkort(modul));

        // Mallar från alla moduler samlat, och öppna-kortet med filtyperna som klarar att öppnas.
        var mallnamn = ModulRegister.Alla.Where(m => m.ÄrTillgänglig).SelectMany(m => m.Mallar)
                                          .Select(m => m.Namn)
                                          .Select(n => n.Length > 1 && char.IsLower(n[1]) ? char.ToLower(n[0]) + n[1..] : n).ToList();
        // Names come only from available modules. A name whose second character is lowercase gets
        // its first letter lowercased so it reads inside a sentence: "Budget" becomes "budget",
        // while "CSV" stays unchanged. The card is added only when at least one template exists,
        // and its text shows the first three names.
        if (mallnamn.Count > 0)
            kort.Children.Add(Kort(Avalonia.Media.Geometry.Parse("M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18,20H6V4H13V9H18V20M12,10.5L13.2,13.1L16,13.4L13.9,15.3L14.5,18L12,16.6L9.5,18L10.1,15.3L8,13.4L10.8,13.1L12,10.5Z"),
                                   Color.Parse("#2C7468"), "Ny från mall…", string.Join(", ", mallnamn.Take(3)) + " och fler färdiga dokument att börja från.", null, async () => await _fönster.NyFrånMallAsync()));

        // Extensions are pooled from every file type and deduplicated, so one extension shared by
        // two types is listed once.
        var filtyper = ModulRegister.AllaFiltyper.SelectMany(f => f.Ändelser).Distinct().ToList();
        // With one extension ".a" the result is ".a"; with ".a", ".b", ".c" it is ".a, .b och .c";
        // with five or more it is the first four followed by " …". With none it is an empty
        // string.
        string filändelser = filtyper.Count switch
        {
            0 => "",
            <= 4 => filtyper.Count == 1 ? string.Join("", filtyper) : string.Join(", ", filtyper[..^1]) + " och " + filtyper[^1],
            _ => string.Join(", ", filtyper.Take(4)) + " …",
        };
        kort.Children.Add(Kort(Ui.Geometri("Ikon.ÖppnaMapp"), Color.Parse("#2E6F9E"), "Öppna fil…",
            $"Väljer rätt modul efter filtypen ({filändelser}).", null, async () => await _fönster.ÖppnaFilAsync()));

        kolumn.Children.Add(kort);

        // ── Senaste filer ─────────────────────────────────────────────────
        var filrubrik = new DockPanel();
        // The handler only empties the stored list; _senaste itself is redrawn by Uppdatera
        // through the Ändrad subscription.
        var töm = Ui.Knapp("Töm listan", (_, _) => AppState.SenasteFiler.Töm());
        töm.Classes.Add("link");
        // Docked right and added before the title panel, so the title fills the remaining width on
        // the left.
        DockPanel.SetDock(töm, Avalonia.Controls.Dock.Right);
        filrubrik.Children.Add(töm);
        filrubrik.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children = { Ui.Ikon(Ui.Geometri("Ikon.Klocka")), Ui.Text("Senaste filer", "h2") } });

        var senasteRuta = new StackPanel { Spacing = 10, Children = { filrubrik, _senaste } };
        var senasteKort = Ui.Card(senasteRuta, Array.Empty<string>());
        senasteKort.Padding = new Thickness(16, 14);
        kolumn.Children.Add(senasteKort);

        // Versionsrad längst ned som öppnar "Om programmet".
        var om = Ui.Knapp($"{AppInfo.Namn} {AppInfo.VisningsVersion} · Om programmet", (_, _) => _fönster.VisaOm());
        om.Classes.Add("link");
        kolumn.Children.Add(om);

        // The scroll viewer keeps the whole column reachable when the window is shorter than its
        // content.
        Content = new ScrollViewer { Content = kolumn };
        // Ties the page to the shared recent-files list so the rows follow every change raised by
        // it.
        AppState.SenasteFiler.Ändrad += (_, _) => Uppdatera();
        // The first fill is done directly, since no change event has fired yet.
        Uppdatera();
    }

    /// Ett stort modulkort: ikonen i en färgad cirkel, rubrik, beskrivning och eventuellt märke.
    private Control Modulkort(IModul modul) =>
        Kort(modul.Ikon, modul.Färg, modul.NyttDokumentText, modul.Beskrivning,
             modul.ÄrTillgänglig ? null : "Kommer snart", modul.ÄrTillgänglig ? () => _fönster.NyttDokument(modul) : null);

    /// Gör modulkort och öppna-kortet av samma sort.
    private static Avalonia.Controls.Button Kort(Avalonia.Media.Geometry ikon, Avalonia.Media.Color färg, string rubrik,
                                                  string text, string? märke, Action? klick)
    {
        var texter = new DockPanel();
        // The badge is added first and docked right, so the icon bubble added after it takes the
        // rest of the top row.
        if (märke is not null)
        {
            var badge = Ui.Badge(märke, true);
            DockPanel.SetDock(badge, Avalonia.Controls.Dock.Right);
            badge.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            texter.Children.Add(badge);
        }
        texter.Children.Add(Ui.IconBubble(ikon, färg, 44));
        var rubrikEtikett = Ui.Text(rubrik, "h2");
        rubrikEtikett.Margin = new Thickness(0, 14, 0, 4);
        var innehåll = new StackPanel { Children = { texter, rubrikEtikett, Ui.Text(text, "muted") } };
        // A card without a click action is disabled; this is how module cards marked "Kommer
        // snart" become unclickable.
        var kort = new Button { Content = innehåll, IsEnabled = klick is not null };
        kort.Classes.Add("modulkort");
        if (klick is not null) kort.Click += (_, _) => klick();
        return kort;
    }

    /// <summary>
    /// Clears and rebuilds every row from the current list. An empty list gives a single hint text
    /// instead of rows.
    /// </summary>
    public void Uppdatera()
    {
        _senaste.Children.Clear();
        var filer = AppState.SenasteFiler.Alla;
        if (filer.Count == 0)
        {
            _senaste.Children.Add(Ui.Text("Inga filer ännu. Skapa ett nytt kalkylblad eller öppna en fil.", "muted"));
            return;
        }
        foreach (var fil in filer)
            _senaste.Children.Add(Rad(fil));
    }

    private Control Rad(LannoLio.Core.Installningar.SenasteFil fil)
    {
        // Null when the stored ModulId matches no registered module; the row then falls back to a
        // generic file icon in grey.
        var modul = ModulRegister.HittaId(fil.ModulId);
        // Columns: icon bubble, name and folder stretching in the middle, last-used time at the
        // right.
        var rad = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        rad.Children.Add(Ui.IconBubble(modul?.Ikon ?? Ui.Geometri("Ikon.Fil"), modul?.Färg ?? Colors.Gray, 32));

        var uppgifter = new StackPanel { Margin = new Thickness(12, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        uppgifter.Children.Add(new TextBlock { Text = fil.Namn, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // PathSegmentEllipsis trims the folder path by whole segments rather than single
        // characters.
        var mapp = new TextBlock { Text = fil.Mapp, FontSize = 12, TextTrimming = TextTrimming.PathSegmentEllipsis };
        mapp.Classes.Add("muted");
        uppgifter.Children.Add(mapp);
        Grid.SetColumn(uppgifter, 1);
        rad.Children.Add(uppgifter);

        var tid = Ui.Text(Tid(fil.Använd), "muted");
        tid.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        tid.FontSize = 12;
        Grid.SetColumn(tid, 2);
        rad.Children.Add(tid);

        var knapp = new Button { Content = rad };
        knapp.Classes.Add("listrad");
        // The tooltip carries the full path, because the name and folder above may be trimmed.
        ToolTip.SetTip(knapp, fil.Sökväg);
        knapp.Click += async (_, _) => await _fönster.ÖppnaSökvägAsync(fil.Sökväg);
        return knapp;
    }

    private static string Tid(DateTime t)
    {
        // A file used today at 14:05 shows "i dag 14:05", yesterday "i går 14:05". Anything older
        // shows day, abbreviated Swedish month and year, without a time.
        if (t.Date == DateTime.Today) return $"i dag {t:HH:mm}";
        if (t.Date == DateTime.Today.AddDays(-1)) return $"i går {t:HH:mm}";
        return t.ToString("d MMM yyyy", new System.Globalization.CultureInfo("sv-SE"));
    }
}
