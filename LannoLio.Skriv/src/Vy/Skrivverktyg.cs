/*
 * The toolbar above the page. Each control calls what the editor, the SkrivVy or a dialog already
 * does, and then gives the focus back to the text. Visa reads the editor's state after every
 * change (format at the caret, paragraph, undo/redo, table cell) into the controls; while it does,
 * _visar keeps their own events from writing the values back.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LannoLio.Core.Ui;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>Skrivs verktygsremsa: format, stycke, infoga, tabell, sida, stavning, pensel och sök.</summary>
internal sealed class Skrivverktyg : UserControl
{
    /// <summary>
    /// The first entry is also what the font box shows when the format at the caret names no font.
    /// </summary>
    private static readonly string[] Typsnitt = ["Calibri", "Arial", "Cambria", "Georgia", "Times New Roman", "Verdana", "Courier New"];
    /// <summary>
    /// A size outside this list is shown as placeholder text rather than as a selection.
    /// </summary>
    private static readonly double[] Storlekar = [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72];
    /// <summary>
    /// The colours are ARGB with full alpha. A null colour removes the text colour and leaves it
    /// automatic.
    /// </summary>
    private static readonly (string Namn, uint? Färg)[] Textfärger =
    [
        ("Automatisk", null), ("Svart", 0xFF000000), ("Grå", 0xFF5C6873), ("Mörkblå", 0xFF1D4E73), ("Blå", 0xFF2E6F9E),
        ("Grön", 0xFF2F8F5B), ("Röd", 0xFFC0392B), ("Orange", 0xFFD35400), ("Lila", 0xFF7D3C98),
    ];

    private readonly SkrivVy _vy;
    /// <summary>
    /// Set while Visa writes the editor's state into the controls. The combo boxes check it, so
    /// their SelectionChanged events do not apply that state back as a new format.
    /// </summary>
    private bool _visar;
    private readonly Button _ångra, _görOm, _tabellverktyg;
    private readonly ComboBox _mall, _typsnitt, _storlek;
    private readonly ToggleButton _fet, _kursiv, _understruken, _genomstruken, _punktlista, _numrerad, _kommentarer, _stavning, _pensel;
    private readonly ToggleButton[] _justering;

    /// <summary>
    /// Looked up at each use, so every handler below acts on the editor the view holds when the
    /// control is clicked.
    /// </summary>
    private Redigerare Red => _vy.Redigerare;

    public Skrivverktyg(SkrivVy vy)
    {
        _vy = vy;
        _ångra = Knapp("↶", "Ångra (Ctrl+Z)", () => Red.Ångra());
        _görOm = Knapp("↷", "Gör om (Ctrl+Y)", () => Red.GörOm());

        // The entries follow Mallinfo.Alla order, so a selected index i maps straight back to
        // Mallinfo.Alla[i]. Visa relies on the same order.
        _mall = Val([.. Mallinfo.Alla.Select(m => Mallinfo.För(m).Namn)], 120, "Formatmall", i => Red.SättMall(Mallinfo.Alla[i]));
        _typsnitt = Val(Typsnitt, 140, "Typsnitt", i => Red.Formatera(f => f with { Typsnitt = Typsnitt[i] }));
        // Sizes are shown in the current culture, and the index maps back to Storlekar. For
        // example, index 4 sets size 12.
        _storlek = Val([.. Storlekar.Select(s => s.ToString(CultureInfo.CurrentCulture))], 70, "Storlek", i => Red.Formatera(f => f with { Storlek = Storlekar[i] }));

        _fet = Växel(new TextBlock { Text = "F", FontWeight = FontWeight.Bold }, "Fet (Ctrl+B)",
            () => Red.Växla(f => f.Fet, (f, på) => f with { Fet = på }));
        _kursiv = Växel(new TextBlock { Text = "K", FontStyle = FontStyle.Italic }, "Kursiv (Ctrl+I)",
            () => Red.Växla(f => f.Kursiv, (f, på) => f with { Kursiv = på }));
        _understruken = Växel(new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline }, "Understruken (Ctrl+U)",
            () => Red.Växla(f => f.Understruken, (f, på) => f with { Understruken = på }));
        _genomstruken = Växel(new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough }, "Genomstruken",
            () => Red.Växla(f => f.Genomstruken, (f, på) => f with { Genomstruken = på }));
        var färg = Färgknapp(new TextBlock { Text = "A", FontWeight = FontWeight.Bold, Foreground = Brushes.Firebrick }, "Textfärg",
            Textfärger, f => Red.Formatera(x => x with { Färg = f }));
        var överstrykning = Färgknapp(new TextBlock { Text = "ab", Background = Brushes.Yellow }, "Överstrykning",
            [("Ingen", null), .. Teckenformat.Överstrykningsfärger.Select(ö => (ö.Namn, (uint?)ö.Färg))], f => Red.Formatera(x => x with { Överstrykning = f }));

        (string Ikon, string Tips, Styckejustering Värde)[] justeringar =
        [
            ("M3,3H21V5H3ZM3,7H15V9H3ZM3,11H21V13H3ZM3,15H15V17H3Z", "Vänsterjustera (Ctrl+L)", Styckejustering.Vänster),
            ("M3,3H21V5H3ZM6,7H18V9H6ZM3,11H21V13H3ZM6,15H18V17H6Z", "Centrera (Ctrl+E)", Styckejustering.Centrerad),
            ("M3,3H21V5H3ZM9,7H21V9H9ZM3,11H21V13H3ZM9,15H21V17H9Z", "Högerjustera (Ctrl+R)", Styckejustering.Höger),
            ("M3,3H21V5H3ZM3,7H21V9H3ZM3,11H21V13H3ZM3,15H21V17H3Z", "Marginaljustera (Ctrl+J)", Styckejustering.Marginaler),
        ];
        // The buttons follow the order of the justeringar array, and Visa checks button i when
        // (int)stycke.Justering equals i. That array's order must therefore match the enum's
        // values.
        _justering = [.. justeringar.Select(j => Växel(Ui.Ikon(Geometry.Parse(j.Ikon), 14), j.Tips, () => Red.SättJustering(j.Värde)))];
        _punktlista = Växel(new TextBlock { Text = "•≡" }, "Punktlista", () => Red.VäxlaLista(Listtyp.Punkt));
        _numrerad = Växel(new TextBlock { Text = "1≡" }, "Numrerad lista", () => Red.VäxlaLista(Listtyp.Numrerad));
        var minska = Knapp("⇤", "Minska indrag", () => Red.ÄndraNivå(-1));
        var öka = Knapp("⇥", "Öka indrag", () => Red.ÄndraNivå(1));
        var radavstånd = Menyknapp("↕", "Radavstånd",
            [.. Styckeavstånd.Radavstånd.Select(r => Post(r.ToString("0.0#", CultureInfo.CurrentCulture), () => Red.SättRadavstånd(r)))]);

        var infoga = Menyknapp("Infoga ▾", "Infoga bild, länk, kommentar, sidbrytning, linje eller innehållsförteckning",
        [
            Post("Bild…", () => _ = DialogAsync(InfogaBildAsync)),
            Post("Länk… (Ctrl+K)", () => _ = _vy.LänkAsync()),
            Post("Kommentar…", () => _ = _vy.NyKommentarAsync()),
            Post("Sidbrytning (Ctrl+Enter)", () => Red.Sidbrytning()),
            Post("Linje", () => Red.InfogaLinje()),
            Post("Innehållsförteckning", () => _vy.InfogaInnehåll()),
        ]);

        // Tabellen: storleksrutnätet, och tabellverktygen när markören står i en cell.
        var rutnät = new Flyout();
        // Picking a size closes the grid first, then inserts a table with that many rows and
        // columns and gives the text back its focus.
        rutnät.Content = Tabellmeny.Rutnätsväljare((rader, kolumner) => { rutnät.Hide(); Red.InfogaTabell(rader, kolumner); _vy.FokuseraText(); });
        // The action is empty because a button with a flyout never runs its action in Knapp. The
        // click only opens the grid.
        var tabell = Knapp("Tabell ▾", "Infoga tabell", () => { });
        tabell.Flyout = rutnät;
        var verktyg = new Flyout();
        // The content is rebuilt each time the menu opens, so the commands and the ✓ on the
        // current table style match the cell at the caret.
        verktyg.Opening += (_, _) => verktyg.Content = Tabellverktyg(verktyg);
        _tabellverktyg = Knapp("Tabellverktyg ▾", "Rader, kolumner, celler, stil och färg för tabellen", () => { });
        _tabellverktyg.Flyout = verktyg;

        _kommentarer = Växel(new TextBlock { Text = "Kommentarer" }, "Visa eller dölj kommentarerna", () => _vy.VisaKommentarer(!_vy.KommentarerSyns));
        var sida = Menyknapp("Sida ▾", "Sidhuvud, sidfot, sidnummer och sidformat",
        [
            Post("Sidhuvud och sidfot…", () => _ = DialogAsync(async f =>
            {
                var d = new SidtextDialog(Red.Dokument.Sidhuvud, Red.Dokument.Sidfot);
                await d.ShowDialog(f);
                if (d.Resultat is var (huvud, fot)) Red.SättSidtexter(huvud, fot);
            })),
            Post("Sidnummer…", () => _ = DialogAsync(async f =>
            {
                var d = new Sidnummerdialog(Red.Dokument.Sidhuvud, Red.Dokument.Sidfot, Red.Dokument.Sidnumrering);
                await d.ShowDialog(f);
                if (d.Resultat is var (huvud, fot, numrering)) Red.SättSidinställningar(huvud, fot, numrering);
            })),
            Post("Sidformat…", () => _ = DialogAsync(async f =>
            {
                var d = new Sidformatdialog(Red.Dokument.Sidformat);
                await d.ShowDialog(f);
                // The format is applied only when the dialog left a result. A cancel leaves the
                // page format as it was.
                if (d.Resultat is { } format) Red.SättSidformat(format);
            })),
        ]);
        _stavning = Växel(new TextBlock { Text = "ABC✓" }, "Visa felstavade ord (F7 går till nästa)", () => _vy.SättStavning(!_vy.Yta.VisaStavfel));
        _pensel = Växel(Ui.Ikon(Geometry.Parse("M7,14C5.3,14 4,15.3 4,17C4,18.3 2.8,19 2,19C2.9,20.2 4.5,21 6,21A4,4 0 0,0 10,17C10,15.3 8.7,14 7,14M20.7,4.6L19.4,3.3C19,2.9 18.4,2.9 18,3.3L9,12.3L11.8,15L20.7,6C21.1,5.7 21.1,5 20.7,4.6Z"), 14), "Hämta format: markera sedan texten som ska få det",
            () => _vy.SättPensel(_vy.Pensel is null ? Red.AktuelltFormat : null));
        // The brush can also change outside this button, so the toolbar refreshes to keep the
        // brush button's state current.
        vy.PenselÄndrad += () => Visa(Red);
        // The toolbar opens the search row without the replace row.
        var sök = Knapp("Sök", "Sök och ersätt (Ctrl+F, Ctrl+H)", () => _vy.Sökfält.Visa(false));

        Content = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                Grupp(_ångra, _görOm), Grupp(_mall, _typsnitt, _storlek),
                Grupp(_fet, _kursiv, _understruken, _genomstruken, färg, överstrykning),
                Grupp([.. _justering, _punktlista, _numrerad, minska, öka, radavstånd]),
                Grupp(infoga, tabell, _tabellverktyg, _kommentarer), Grupp(sida, _stavning, _pensel, sök),
            },
        };
    }

    /// <summary>Visar formatet vid markören, styckets inställningar och vad som går att göra just nu.</summary>
    public void Visa(Redigerare red)
    {
        _visar = true;
        var f = red.AktuelltFormat;
        var stycke = red.AktuelltStycke;
        _ångra.IsEnabled = red.KanÅngra;
        _görOm.IsEnabled = red.KanGöraOm;
        // A style missing from Mallinfo.Alla gives -1, which leaves the style box with no
        // selection.
        _mall.SelectedIndex = Mallinfo.Alla.ToList().IndexOf(stycke.Mall);
        // A null font falls back to index 0. A font outside the list, such as "Garamond", gives
        // -1, so Sätt shows its name as placeholder text.
        Sätt(_typsnitt, Array.IndexOf(Typsnitt, f.Typsnitt ?? Typsnitt[0]), f.Typsnitt);
        // Without a size of its own, the text shows its style's size under the document's theme.
        // For example, 13 is not in Storlekar and appears as placeholder "13".
        double storlek = f.Storlek ?? Mallinfo.För(stycke.Mall, red.Dokument.Tema).Storlek;
        Sätt(_storlek, Array.IndexOf(Storlekar, storlek), storlek.ToString(CultureInfo.CurrentCulture));
        _fet.IsChecked = f.Fet;
        _kursiv.IsChecked = f.Kursiv;
        _understruken.IsChecked = f.Understruken;
        _genomstruken.IsChecked = f.Genomstruken;
        for (int i = 0; i < _justering.Length; i++) _justering[i].IsChecked = (int)stycke.Justering == i;
        _punktlista.IsChecked = stycke.Lista == Listtyp.Punkt;
        _numrerad.IsChecked = stycke.Lista == Listtyp.Numrerad;
        // The table tools are enabled only while the caret is in a table cell.
        _tabellverktyg.IsEnabled = red.AktuellCell is not null;
        _kommentarer.IsChecked = _vy.KommentarerSyns;
        _stavning.IsChecked = _vy.Yta.VisaStavfel;
        _pensel.IsChecked = _vy.Pensel is not null;
        _visar = false;
    }

    /// <summary>Ett värde som inte finns i listan visas som platshållartext.</summary>
    private static void Sätt(ComboBox val, int index, string? text)
    {
        val.SelectedIndex = index;
        // On a miss the selection is cleared and the placeholder shows the real value. On a hit
        // the selected item shows instead.
        if (index < 0) val.PlaceholderText = text;
    }

    private Control Tabellverktyg(Flyout flyout)
    {
        void Klar() { flyout.Hide(); _vy.FokuseraText(); }
        var panel = new StackPanel { Spacing = 2, MinWidth = 220 };
        // Each command also closes the menu and returns focus, through Klar.
        foreach (var (namn, gör) in Tabellmeny.Kommandon(Red))
            panel.Children.Add(Platt(namn, () => { gör(); Klar(); }));
        panel.Children.Add(new TextBlock { Text = "Tabellstil", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
        foreach (var (namn, gäller, gör) in Tabellmeny.Stilar(Red))
            panel.Children.Add(Platt((gäller ? "✓ " : "") + namn, () => { gör(); Klar(); }));
        panel.Children.Add(new TextBlock { Text = "Cellfärg", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
        panel.Children.Add(Tabellmeny.Färgväljare(Red, Klar));
        return panel;
    }

    private async Task InfogaBildAsync(Window fönster)
    {
        var filer = await fönster.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Infoga bild",
            FileTypeFilter = [new FilePickerFileType("Bilder") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp"] }],
        });
        // Cancelling the file picker returns with no image and no message.
        if (filer.Count == 0) return;
        await using var ström = await filer[0].OpenReadAsync();
        // The whole file is copied into memory, because the image readers take a byte array.
        using var minne = new MemoryStream();
        await ström.CopyToAsync(minne);
        byte[] data = minne.ToArray();
        // Bilden får högst textytans bredd (i punkter).
        double maxBredd = Red.Dokument.Sidformat.Textbredd / 2.54 * 72;
        // The raw bytes are tried first. If they cannot be read, they are converted to PNG and
        // read again, and only when both fail does the error dialog appear.
        if ((Bild.Läs(data, maxBredd) ?? (Bild.TillPng(data) is { } png ? Bild.Läs(png, maxBredd) : null)) is { } bild) Red.InfogaBild(bild);
        else await Dialog.VisaAsync(fönster, "Infoga bild", "Bilden gick inte att läsa. Välj en PNG-, JPEG- eller GIF-bild.");
    }

    /// <summary>Kör en dialog med fönstret som ägare och ger sedan fokus tillbaka till texten.</summary>
    private async Task DialogAsync(Func<Window, Task> visa)
    {
        // The dialog runs only when the toolbar sits in a Window that can own it. The text gets
        // its focus back either way.
        if (TopLevel.GetTopLevel(this) is Window fönster) await visa(fönster);
        _vy.FokuseraText();
    }

    // ---- Byggstenar ----

    private static StackPanel Grupp(params Control[] delar)
    {
        // The right margin of 12 sets each group apart when the WrapPanel breaks the row.
        var grupp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(0, 2, 12, 2) };
        grupp.Children.AddRange(delar);
        return grupp;
    }

    private Button Knapp(string text, string tips, Action gör)
    {
        var knapp = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, tips);
        // A button with a flyout only opens the flyout. The action and the focus return are
        // skipped, so the focus stays in the flyout.
        knapp.Click += (_, _) => { if (knapp.Flyout is null) { gör(); _vy.FokuseraText(); } };
        return knapp;
    }

    private ToggleButton Växel(Control innehåll, string tips, Action gör)
    {
        var knapp = new ToggleButton { Content = innehåll, VerticalAlignment = VerticalAlignment.Center, MinWidth = 30 };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, tips);
        // Knappens läge sätts om från redigeraren, också när inget ändrades.
        knapp.Click += (_, _) => { gör(); Visa(Red); _vy.FokuseraText(); };
        return knapp;
    }

    private ComboBox Val(string[] poster, double bredd, string tips, Action<int> välj)
    {
        var val = new ComboBox { ItemsSource = poster, Width = bredd, MinHeight = 0, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(val, tips);
        val.SelectionChanged += (_, _) =>
        {
            // Changes made by Visa are ignored, and so is a selection cleared to -1 by Sätt.
            if (_visar || val.SelectedIndex < 0) return;
            välj(val.SelectedIndex);
            _vy.FokuseraText();
        };
        return val;
    }

    private Button Menyknapp(string text, string tips, MenuItem[] poster)
    {
        // The empty action does nothing, because Knapp skips it once the flyout is set.
        var knapp = Knapp(text, tips, () => { });
        knapp.Flyout = new MenuFlyout { ItemsSource = poster };
        return knapp;
    }

    private MenuItem Post(string text, Action gör)
    {
        var post = new MenuItem { Header = text };
        // Each menu entry runs its command and then returns focus to the text.
        post.Click += (_, _) => { gör(); _vy.FokuseraText(); };
        return post;
    }

    private static Button Platt(string text, Action gör)
    {
        // These buttons return no focus themselves. The callers in Tabellverktyg close the flyout
        // and return focus through Klar.
        var knapp = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        knapp.Click += (_, _) => gör();
        return knapp;
    }

    /// <summary>En knapp vars ruta visar färgerna; "Automatisk"/"Ingen" (null) tar bort färgen.</summary>
    private Button Färgknapp(Control innehåll, string tips, (string Namn, uint? Färg)[] färger, Action<uint?> välj)
    {
        var flyout = new Flyout();
        var rutor = new WrapPanel { MaxWidth = 200 };
        foreach (var (namn, färg) in färger)
        {
            var ruta = new Button
            {
                Width = 22, Height = 22, Margin = new Thickness(2), Padding = new Thickness(0),
                Background = färg is { } f ? new SolidColorBrush(Color.FromUInt32(f)) : Brushes.White,
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Content = färg is null ? "⌀" : null, HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            ToolTip.SetTip(ruta, namn);
            // The flyout is hidden before the colour is applied, and the focus returns to the text
            // afterwards.
            ruta.Click += (_, _) => { flyout.Hide(); välj(färg); _vy.FokuseraText(); };
            rutor.Children.Add(ruta);
        }
        flyout.Content = rutor;
        var knapp = new Button { Content = innehåll, Flyout = flyout, VerticalAlignment = VerticalAlignment.Center };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, tips);
        return knapp;
    }
}
