/*
 * Builds the start page once in the constructor as a scrolling column: logo and version, a wrap
 * panel of cards, the cloud card, the recent-files card and an about link. Every card is a button
 * made by Kort, which is disabled when it gets no click action. The module cards, the template
 * card and the open-file card all pass their clicks to the main window. Only the recent-files rows
 * are rebuilt later, by Uppdatera, which runs once at the end of the constructor and again on
 * every Ändrad event of AppState.SenasteFiler.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LannoLio.Core;
using LannoLio.Core.Installningar;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;

namespace LannoLio.App.Views;

/// <summary>
/// Startsidan — låter användaren skapa ett nytt dokument, börja från mall, öppna en fil
/// eller välja bland de senaste filerna.
/// </summary>
public sealed class Startsida : UserControl
{
    /// <summary>
    /// Main window that every card and recent-file row hands its action to.
    /// </summary>
    private readonly MainWindow _fönster;
    /// <summary>
    /// Holds the recent-file rows; Uppdatera empties and refills it on every call, so rows added
    /// here from elsewhere would be lost.
    /// </summary>
    private readonly StackPanel _senaste = new() { Spacing = 2 };
    private readonly Molnkort _molnkort;

    public Startsida(MainWindow fönster)
    {
        _fönster = fönster;

        var sida = new StackPanel
        {
            Margin = new Thickness(40, 30),
            Spacing = 22,
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // Logotypen med versionen intill.
        var logotyp = new DockPanel();
        var logoBild = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://LannoLio/Assets/Logo.png"))),
                Height = 80
            }
        };
        // Binding to the resource observable, rather than reading the brush once, lets the
        // background follow later changes to the LogoBackBrush resource.
        logoBild[!Border.BackgroundProperty] = logoBild.GetResourceObservable("LogoBackBrush").ToBinding();
        var logoVersionKropp = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Child = new TextBlock
            {
                Text = AppInfo.VisningsVersion,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            }
        };
        logoVersionKropp[!Border.BackgroundProperty] = logoVersionKropp.GetResourceObservable("AccentGradient").ToBinding();

        logotyp.Children.Add(logoBild);
        // Docked left so the horizontal panel added after it fills the remaining width beside the
        // logo, as the DockPanel's last child.
        DockPanel.SetDock(logoBild, Dock.Left);
        logotyp.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { logoVersionKropp }
        });

        sida.Children.Add(logotyp);

        sida.Children.Add(Ui.Text("SKAPA NYTT ELLER ÖPPNA", "label"));

        // Ett kort per modul.
        var korten = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, -10, 0, 0) };
        // Each registered module gets one card, in register order; unavailable modules still get a
        // card, but it is disabled.
        foreach (var modul in ModulRegister.Alla)
            korten.Children.Add(Modulkort(modul));

        // Ett kort för det som inte binds till någon modul. Det tar upp i stället för att gömmas
        // i menyn — det här är en sida för den som inte vet var programmet börjar.
        var filtyper = ModulRegister.AllaFiltyper.SelectMany(f => f.Ändelser).Distinct().ToList();
        // Joins the distinct extensions into readable Swedish text. For example, .xlsx, .csv and
        // .ods give ".xlsx, .csv och .ods", while six extensions give the first four followed by
        // an ellipsis. Distinct compares strings ordinally, so extensions that differ only in case
        // are listed separately.
        string ändelser = filtyper.Count switch
        {
            0 => "",
            1 => filtyper[0],
            <= 4 => string.Join(", ", filtyper[..^1]) + " och " + filtyper[^1],
            _ => string.Join(", ", filtyper.Take(4)) + " …"
        };

        // Färdiga dokument som går att börja nytt med från mall.
        var mallnamn = ModulRegister.Alla.Where(m => m.ÄrTillgänglig).SelectMany(m => m.Mallar).Select(m => m.Namn)
            .Select(n => n.Length > 1 && char.IsLower(n[1]) ? char.ToLower(n[0]) + n[1..] : n).ToList();
        // Template names come only from available modules. A name whose second letter is lower
        // case gets its first letter lowered so it reads mid-sentence: Faktura becomes faktura,
        // while PDF is left as is. The template card is added only when at least one name exists,
        // and its text shows at most the first three.
        if (mallnamn.Count > 0)
        {
            korten.Children.Add(Kort(Geometry.Parse(
                    "M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18,20H6V4H13V9H18V20M12,10.5L13.2,13.1L16,13.4L13.9,15.3L14.5,18L12,16.6L9.5,18L10.1,15.3L8,13.4L10.8,13.1L12,10.5Z"),
                Color.Parse("#2C7468"), "Ny från mall…",
                string.Join(", ", mallnamn.Take(3)) + " och fler färdiga dokument att börja från.",
                null, async () => await _fönster.NyFrånMallAsync()));
        }
        // The open-file card is always added, after any template card, and its text embeds the
        // extension list built above.
        korten.Children.Add(Kort(Ui.Geometri("Ikon.ÖppnaMapp"), Color.Parse("#2E6F9E"),
            "Öppna fil…", $"Väljer rätt modul efter filtypen ({ändelser}).", null,
            async () => await _fönster.ÖppnaFilAsync()));

        sida.Children.Add(korten);

        // Molnet.
        _molnkort = new Molnkort(fönster);
        // _molnkort must be assigned before the first Uppdatera call at the end of the
        // constructor, because Uppdatera refreshes it too.
        sida.Children.Add(_molnkort);

        // Senaste filerna — klicket öppnar rätt modul automatiskt.
        var senaste = new DockPanel();
        // The handler does not rebuild the rows itself; they change only when Uppdatera runs, as
        // it does on the list's Ändrad event.
        var töm = Ui.Knapp("Töm listan", delegate { AppState.SenasteFiler.Töm(); });
        töm.Classes.Add("link");
        // Docked right and added first, so the title panel added next fills the rest of the row as
        // the last child.
        DockPanel.SetDock(töm, Dock.Right);
        senaste.Children.Add(töm);
        senaste.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Children = { Ui.Ikon(Ui.Geometri("Ikon.Klocka"), 16), Ui.Text("Senaste filer", "h2") }
        });

        // _senaste sits below the header inside the card, so rebuilding its children leaves the
        // header and the clear button in place.
        var senasteKort = Ui.Card(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                senaste,
                _senaste
            }
        });
        senasteKort.Padding = new Thickness(16, 14);
        sida.Children.Add(senasteKort);
        var omKnapp = Ui.Knapp($"{AppInfo.Namn} {AppInfo.VisningsVersion} · Om programmet", delegate { _fönster.VisaOm(); });
        omKnapp.Classes.Add("link");
        sida.Children.Add(omKnapp);

        // The ScrollViewer lets the column scroll vertically when its content is taller than the
        // view.
        Content = new ScrollViewer { Content = sida };

        // The handler stays attached for the life of the page and rebuilds the rows on every
        // change; the direct call after it fills the list the first time.
        AppState.SenasteFiler.Ändrad += delegate { Uppdatera(); };
        Uppdatera();
    }

    /// <summary>
    /// An unavailable module gets a Kommer snart badge and no click action, which makes Kort return
    /// a disabled button.
    /// </summary>
    private Control Modulkort(IModul modul)
    {
        return Kort(modul.Ikon, modul.Färg, modul.NyttDokumentText, modul.Beskrivning,
            modul.ÄrTillgänglig ? null : "Kommer snart",
            modul.ÄrTillgänglig ? () => _fönster.NyttDokument(modul) : null);
    }

    /// <summary>
    /// Builds a card as a button that holds an icon row, a heading and muted text. A null klick
    /// both disables the button and leaves it without a handler. A badge, when given, is added to
    /// the DockPanel before the icon bubble, so the bubble takes the remaining space as the last
    /// child and the badge sits at the top right.
    /// </summary>
    private static Button Kort(Geometry ikon, Color färg, string rubrik, string text, string? märke, Action? klick)
    {
        var översta = new DockPanel();
        if (märke != null)
        {
            var pill = Ui.Badge(märke, true);
            DockPanel.SetDock(pill, Dock.Right);
            pill.VerticalAlignment = VerticalAlignment.Top;
            översta.Children.Add(pill);
        }
        översta.Children.Add(Ui.IconBubble(ikon, färg, 44));

        var rubriken = Ui.Text(rubrik, "h2");
        rubriken.Margin = new Thickness(0, 14, 0, 4);

        var kropp = new StackPanel();
        kropp.Children.Add(översta);
        kropp.Children.Add(rubriken);
        kropp.Children.Add(Ui.Text(text, "muted"));

        var kort = new Button { Content = kropp, IsEnabled = klick != null };
        kort.Classes.Add("modulkort");
        if (klick != null) kort.Click += delegate { klick(); };
        return kort;
    }

    /// <summary>Uppdaterar listan med senaste filerna.</summary>
    public void Uppdatera()
    {
        // Every rebuild also starts a refresh of the cloud card, with the argument false.
        _molnkort.UppdateraAsync(false);
        _senaste.Children.Clear();
        var filer = AppState.SenasteFiler.Alla;
        // An empty list shows a single placeholder line instead of rows and returns early.
        if (filer.Count == 0)
        {
            _senaste.Children.Add(Ui.Text("Inga filer ännu. Skapa ett nytt kalkylblad eller öppna en fil.", "muted"));
            return;
        }
        foreach (var fil in filer)
            _senaste.Children.Add(Rad(fil));
    }

    private Control Rad(SenasteFil fil)
    {
        // The row also handles a null module, such as an id with no registered module, by falling
        // back to the generic file icon and gray.
        var modul = ModulRegister.HittaId(fil.ModulId);

        // The icon and the time take their natural widths, and the name and folder column takes
        // the space between them.
        var rad = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        rad.Children.Add(Ui.IconBubble(modul?.Ikon ?? Ui.Geometri("Ikon.Fil"), modul?.Färg ?? Colors.Gray, 32));

        var text = new StackPanel { Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = fil.Namn, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // Folder paths are shortened by whole path segments rather than by characters.
        text.Children.Add(new TextBlock { Text = fil.Mapp, FontSize = 12, TextTrimming = TextTrimming.PathSegmentEllipsis, Classes = { "muted" } });
        Grid.SetColumn(text, 1);
        rad.Children.Add(text);

        var tid = Ui.Text(Tid(fil.Använd), "muted");
        tid.VerticalAlignment = VerticalAlignment.Center;
        tid.FontSize = 12;
        Grid.SetColumn(tid, 2);
        rad.Children.Add(tid);

        var knapp = new Button { Content = rad, Classes = { "listrad" } };
        // The tooltip shows the full path, since the visible name and folder text may be
        // shortened.
        ToolTip.SetTip(knapp, fil.Sökväg);
        // The handler captures this row's fil, so each row opens its own path.
        knapp.Click += async delegate { await _fönster.ÖppnaSökvägAsync(fil.Sökväg); };
        return knapp;
    }

    /// <summary>
    /// Formats a time against the local calendar day. Today gives "i dag" plus hour and minute,
    /// such as "i dag 14:05". The day before gives "i går" with the time. Any other date, including
    /// one after today, gives the day, the abbreviated Swedish month and the year, with no time.
    /// </summary>
    private static string Tid(DateTime t)
    {
        if (t.Date == DateTime.Today) return $"i dag {t:HH:mm}";
        if (t.Date == DateTime.Today.AddDays(-1)) return $"i går {t:HH:mm}";
        return t.ToString("d MMM yyyy", new CultureInfo("sv-SE"));
    }
}
