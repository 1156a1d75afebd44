/*
 * Builds the spreadsheet's formatting toolbar and ties each control to one KalkylVy. Most controls
 * either call one of the view's commands directly or pass a transform to _vy.Formatera that
 * returns a copy of a Cellformat with one property changed. The reverse direction is Visa, which
 * pushes a cell's format into the combo boxes, toggles and colour swatches. It sets _uppdaterar
 * while doing so, and the change handlers check that flag so their own programmatic updates are
 * not written back to the sheet. The brush toggle and the filter toggle are also kept in step with
 * state that the view reports.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using LannoLio.Core.Ui;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Det sammanhängande formatverktygsfältet: pensel,
/// typsnitt, storlek, textstilar, färger, justering, talformat, låsta rutor, sortering, filter,
/// diagram, sammanfogning, kantlinjer, villkorsstyrd formatering, listruta, summa och sökning.</summary>
internal sealed class Formatverktyg : UserControl
{
    /// <summary>
    /// The view every control acts on; commands, the active cell, the active format and the sheet
    /// are all reached through it.
    /// </summary>
    private readonly KalkylVy _vy;
    private readonly ComboBox _typsnitt;
    private readonly ComboBox _storlek;
    private readonly ToggleButton _fet, _kursiv, _understruken;
    private readonly ToggleButton _vänster, _mitten, _höger;
    private readonly ComboBox _talformat;
    private readonly ToggleButton _radbryt, _filter;
    /// <summary>
    /// Small preview swatches inside the text colour and fill buttons; only Visa repaints them.
    /// </summary>
    private readonly Border _textfärgsstreck, _fyllnadsruta;
    /// <summary>
    /// True only while Visa is filling the controls. The combo box handlers, Växel and Justera
    /// return early while it is set.
    /// </summary>
    private bool _uppdaterar;

    /// <summary>
    /// The order must match the items of _typsnitt, because the handler and Visa convert between
    /// SelectedIndex and this array by position. The first entry is stored as null and Visa maps
    /// null back to it.
    /// </summary>
    private static readonly string[] Typsnitt = ["Calibri", "Arial", "Cambria", "Consolas", "Georgia", "Segoe UI", "Times New Roman", "Verdana"];
    /// <summary>
    /// Indexed by position in the same way as Typsnitt. Sizes are matched with a 0.01 tolerance
    /// rather than exact equality.
    /// </summary>
    private static readonly double[] Storlekar = [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36];
    /// <summary>
    /// Each entry holds the label, the code stored in Cellformat.Talformat, and the sample text
    /// shown right-aligned in the dropdown. Visa matches codes exactly, so any other code leaves
    /// the box unselected.
    /// </summary>
    private static readonly (string namn, string kod, string exempel)[] Format =
    [
        ("Allmänt", "General", "1234,5"),
        ("Tal", "#,##0.00", "1 234,50"),
        ("Valuta", "#,##0.00 \"kr\"", "1 234,50 kr"),
        ("Procent", "0%", "12%"),
        ("Datum", "yyyy-mm-dd", "2026-11-07"),
        ("Långt datum", "d mmmm yyyy", "7 november 2026"),
        ("Datum och tid", "yyyy-mm-dd hh:mm", "2026-11-07 14:30"),
        ("Text", "@", "0701"),
    ];
    /// <summary>
    /// ARGB values passed to Color.FromUInt32, shown as swatches in array order. Visa falls back to
    /// the same value as the first entry when a cell has no text colour.
    /// </summary>
    private static readonly uint[] Textfärger = [0xFF1F2933, 0xFF66727F, 0xFFC4453A, 0xFFB7790F, 0xFF2F8F5B, 0xFF2C7468,
        0xFF2E6F9E, 0xFF1D4E73, 0xFF7A4E9E, 0xFFA04C1F];
    /// <summary>
    /// Same ARGB form as Textfärger; the fill flyout lays the swatches out in this order.
    /// </summary>
    private static readonly uint[] Fyllnadsfärger =
    [
        0xFFF1F4F7, 0xFFDDEBF5, 0xFFDDEFEA, 0xFFE1F3E8, 0xFFFBF0D4, 0xFFF9E1DD, 0xFFEDE4F5, 0xFFFCE6D7,
        0xFFDCE3EA, 0xFFFFF6BF, 0xFFB9D3E7, 0xFFA9D8C9, 0xFFBFE3CD, 0xFFEBD59C, 0xFFEDBDB6,
    ];

    public Formatverktyg(KalkylVy vy)
    {
        _vy = vy;

        // Each item gets its own FontFamily, so every name in the list is drawn in that font.
        _typsnitt = new ComboBox
        {
            Width = 130,
            MinHeight = 30,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsSource = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(Typsnitt, t => new ComboBoxItem { Content = t, FontFamily = new FontFamily(t) })),
        };
        ToolTip.SetTip(_typsnitt, "Typsnitt");
        _typsnitt.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when Visa found no matching font, and indexing Typsnitt with it
            // would throw.
            if (_uppdaterar || _typsnitt.SelectedIndex < 0) return;
            var t = Typsnitt[_typsnitt.SelectedIndex];
            // Choosing the first entry stores null, so the cell carries no explicit font. Any
            // other entry is stored by name.
            _vy.Formatera(f => f with { Typsnitt = t == "Calibri" ? null : t });
        };

        _storlek = new ComboBox
        {
            Width = 66,
            MinHeight = 30,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Storlekar, s => s.ToString("0.#"))),
        };
        ToolTip.SetTip(_storlek, "Teckenstorlek (punkter)");
        _storlek.SelectionChanged += (_, _) =>
        {
            if (_uppdaterar || _storlek.SelectedIndex < 0) return;
            var st = Storlekar[_storlek.SelectedIndex];
            // A size within 0.01 of Cellformat.Standardstorlek is stored as null rather than as a
            // number, which keeps the cell without an explicit size.
            _vy.Formatera(f => f with { Storlek = Math.Abs(st - Cellformat.Standardstorlek) < 0.01 ? null : st });
        };

        // Each Växel call pairs a reader for one boolean property with a setter that returns a
        // copy of the format with that property changed.
        _radbryt = Växel(Ui.Ikon(Avalonia.Media.Geometry.Parse(
            "M4,5H20V7H4V5M4,11H17A3,3 0 0,1 20,14A3,3 0 0,1 17,17H15V19L12,16L15,13V15H17A1,1 0 0,0 18,14A1,1 0 0,0 17,13H4V11M4,17H10V19H4V17Z"), 15),
            "Radbryt texten i cellen (raden blir högre)", f => f.Radbryt, (f, v) => f with { Radbryt = v });
        _fet = Växel(new TextBlock { Text = "F", FontWeight = FontWeight.Bold }, "Fet (Ctrl+F)", f => f.Fet, (f, v) => f with { Fet = v });
        _kursiv = Växel(new TextBlock { Text = "K", FontStyle = FontStyle.Italic, FontWeight = FontWeight.SemiBold }, "Kursiv (Ctrl+K)", f => f.Kursiv, (f, v) => f with { Kursiv = v });
        _understruken = Växel(new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline, FontWeight = FontWeight.SemiBold }, "Understruken (Ctrl+U)", f => f.Understruken, (f, v) => f with { Understruken = v });

        // The coloured strip under the "A" glyph; Visa repaints it with the active cell's text
        // colour.
        _textfärgsstreck = new Border { Height = 3, Width = 14, Background = Brushes.Black, CornerRadius = new         CornerRadius(1) };
        var textfärg = Knapp(new StackPanel { Spacing = 1, Children = { new TextBlock { Text = "A", FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }, _textfärgsstreck } },
            "Textfärg");
        // A swatch passes its colour value and the "none" button passes null, which clears
        // Textfärg.
        textfärg.Flyout = Färgväljare(Textfärger, "Automatisk (svart)", f => _vy.Formatera(c => c with { Textfärg = f }));

        _fyllnadsruta = new Border { Width = 16, Height = 14, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#9AA8B6")), Background = Brushes.White };
        var fyllnad = Knapp(_fyllnadsruta, "Fyllnadsfärg");
        // Null clears Fyllning, and Visa then shows the swatch as white.
        fyllnad.Flyout = Färgväljare(Fyllnadsfärger, "Ingen fyllning", f => _vy.Formatera(c => c with { Fyllning = f }));

        // All three buttons share the toggle-off rule in Justera, so clicking the active alignment
        // resets it.
        _vänster = Justera(Justering.Vänster, "Ikon.Vänster", "Vänsterjustera");
        _mitten = Justera(Justering.Centrerad, "Ikon.Centrera", "Centrera");
        _höger = Justera(Justering.Höger, "Ikon.Höger", "Högerjustera");

        _talformat = new ComboBox
        {
            Width = 150,
            MinHeight = 30,
            VerticalAlignment = VerticalAlignment.Center,
            PlaceholderText = "Anpassat",
            // Raderna ritas ur en mall (inte färdiga kontroller), så att rutan visar det valda i temats färger.
            ItemsSource = Format,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<(string namn, string kod, string exempel)>((f, _) => new DockPanel
            {
                Children =
                {
                    new TextBlock { Text = f.exempel, Classes = { "muted" }, FontSize = 12,
                        Margin = new Thickness(12, 0, 0, 0), [DockPanel.DockProperty] = Dock.Right },
                    new TextBlock { Text = f.namn },
                },
            }),
        };
        ToolTip.SetTip(_talformat, "Talformat – hur tal och datum visas");
        _talformat.SelectionChanged += (_, _) =>
        {
            if (_uppdaterar || _talformat.SelectedIndex < 0) return;
            // The code is read once here, and the lambda applies that same string to whatever
            // format Formatera passes it.
            var kod = Format[_talformat.SelectedIndex].kod;
            _vy.Formatera(c => c with { Talformat = kod });
        };
        var mer = Knapp(new TextBlock { Text = "+,0", FontWeight = FontWeight.SemiBold }, "Fler decimaler");
        // Both buttons go through ÄndraDecimaler; only the sign of the step differs.
        mer.Click += (_, _) => ÄndraDecimaler(+1);
        var färre = Knapp(new TextBlock { Text = "−,0", FontWeight = FontWeight.SemiBold }, "Färre decimaler");
        färre.Click += (_, _) => ÄndraDecimaler(-1);

        // Lås rutor: en knapp med en innehållsmeny.
        var låsa = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                Ui.Ikon(Ui.Geometri("Ikon.LåsRutor"), 16),
                new TextBlock { Text = "Lås rutor", VerticalAlignment = VerticalAlignment.Center },
                Ui.Ikon(Ui.Geometri("Ikon.PilNed"), 10),
            },
        }, "Låt rader eller kolumner alltid synas när du rullar");
        var låsMeny = new MenuFlyout();
        // LåsRutor takes a row count and a column count: (1, 0) locks the top row, (0, 1) locks
        // the first column, and (0, 0) below unlocks.
        låsMeny.Items.Add(Menyval("Lås översta raden", () => _vy.LåsRutor(1, 0)));
        låsMeny.Items.Add(Menyval("Lås första kolumnen", () => _vy.LåsRutor(0, 1)));
        // The active cell's Rad and Kolumn are passed unchanged as the two counts, which matches
        // the menu text about rows above and columns to the left of the selection.
        låsMeny.Items.Add(Menyval("Lås rader ovanför och kolumner till vänster om markeringen",
            () => _vy.LåsRutor(_vy.Rutnät.Aktiv.Rad, _vy.Rutnät.Aktiv.Kolumn)));
        låsMeny.Items.Add(new Separator());
        låsMeny.Items.Add(Menyval("Lås upp", () => _vy.LåsRutor(0, 0)));
        låsa.Flyout = låsMeny;

        // Sortera: tre alternativ.
        var upp = Knapp(new TextBlock { Text = "A→Ö", FontWeight = FontWeight.SemiBold, FontSize = 12 },
            "Sortera stigande efter den markerade kolumnen (A till Ö, minst först)");
        // The argument is the descending flag: false sorts ascending here, true sorts descending
        // below.
        upp.Click += (_, _) => _vy.SorteraSnabbt(false);
        var ned = Knapp(new TextBlock { Text = "Ö→A", FontWeight = FontWeight.SemiBold, FontSize = 12 },
            "Sortera fallande (Ö till A, störst först)");
        ned.Click += (_, _) => _vy.SorteraSnabbt(true);
        var sorteraMeny = Knapp(new TextBlock { Text = "Sortera…" }, "Sortera efter flera kolumner");
        // The dialog is awaited inside the async event lambda, so the handler finishes only after
        // the dialog flow ends.
        sorteraMeny.Click += async (_, _) => await _vy.SorteraMedDialogAsync();

        _filter = new ToggleButton
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new PathIcon { Data = Avalonia.Media.Geometry.Parse("M3,4H21L14,12V19L10,21V12Z"), Width = 14, Height = 14 },
                    new TextBlock { Text = "Filter", VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        _filter.Classes.Add("verktyg");
        ToolTip.SetTip(_filter, "Filtrera tabellen: pilknappar i rubrikraden väljer vilka rader som syns");
        // Clicking flips IsChecked locally. VisaFilter lets the owner set it back to the view's
        // real filter state.
        _filter.Click += (_, _) => _vy.VäxlaFilter();

        var diagram = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new PathIcon { Data = Avalonia.Media.Geometry.Parse("M4,20V12H8V20Z M10,20V4H14V20Z M16,20V9H20V20Z"), Width = 14, Height = 14 },
                new TextBlock { Text = "Diagram", VerticalAlignment = VerticalAlignment.Center },
                Ui.Ikon(Ui.Geometri("Ikon.PilNed"), 10),
            },
        }, "Infoga ett diagram av den markerade tabellen");
        var diagramMeny = new MenuFlyout();
        // One menu item per Diagramtyp value, in enum order, labelled by Diagram.Namn. The foreach
        // variable is a fresh variable on each iteration, so every item inserts its own type.
        foreach (var typ in Enum.GetValues<Diagramtyp>())
            diagramMeny.Items.Add(Menyval(Diagram.Namn(typ), () => _vy.InfogaDiagram(typ)));
        diagram.Flyout = diagramMeny;

        var kanter = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new PathIcon { Data = Avalonia.Media.Geometry.Parse(
                    "M3,3H21V21H3V3M5,5V11H11V5H5M13,5V11H19V5H13M5,13V19H11V13H5M13,13V19H19V13H13Z"), Width = 14, Height = 14 },
                Ui.Ikon(Ui.Geometri("Ikon.PilNed"), 10),
            },
        }, "Kantlinjer runt de markerade cellerna");
        var kantMeny = new MenuFlyout();
        // As with the diagram menu, each lambda captures its own val from the tuple list.
        foreach (var (text, val) in new (string, Kantval)[]
        {
            ("Alla kantlinjer", Kantval.Alla), ("Yttre kantlinjer", Kantval.Yttre), ("Tjock yttre kantlinje", Kantval.TjockYttre),
            ("Nederkant", Kantval.Underkant), ("Tjock nederkant", Kantval.TjockUnderkant), ("Dubbel nederkant (under en summa)", Kantval.DubbelUnderkant),
            ("Överkant", Kantval.Överkant), ("Vänsterkant", Kantval.Vänster), ("Högerkant", Kantval.Höger),
        }) kantMeny.Items.Add(Menyval(text, () => _vy.SättKanter(val)));
        kantMeny.Items.Add(new Separator());
        // "No border" sits after the separator so it is kept apart from the border styles.
        kantMeny.Items.Add(Menyval("Ingen kantlinje", () => _vy.SättKanter(Kantval.Ingen)));
        kanter.Flyout = kantMeny;

        var sammanfoga = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new PathIcon { Data = Avalonia.Media.Geometry.Parse(
                    "M3,5H21V19H3V5M5,7V17H19V7H5M7,12L10,9V11H14V9L17,12L14,15V13H10V15L7,12Z"), Width = 14, Height = 14 },
                Ui.Ikon(Ui.Geometri("Ikon.PilNed"), 10),
            },
        }, "Sammanfoga de markerade cellerna till en");
        var sammanfogaMeny = new MenuFlyout();
        // The returned task is discarded, so the menu click returns without waiting for the merge
        // to finish.
        sammanfogaMeny.Items.Add(Menyval("Sammanfoga och centrera", () => _ = _vy.SammanfogaAsync(true)));
        sammanfogaMeny.Items.Add(Menyval("Sammanfoga celler", () => _ = _vy.SammanfogaAsync(false)));
        // DelaUpp matches Action, so it is passed as a method group.
        sammanfogaMeny.Items.Add(Menyval("Dela upp celler", _vy.DelaUpp));
        sammanfoga.Flyout = sammanfogaMeny;

        var villkor = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new PathIcon { Data = Avalonia.Media.Geometry.Parse(
                    "M3,3H10V10H3Z M14,3H21V10H14Z M3,14H10V21H3Z M14,14H21V21H14Z"), Width = 14, Height = 14 },
                new TextBlock { Text = "Färga celler", VerticalAlignment = VerticalAlignment.Center },
                Ui.Ikon(Ui.Geometri("Ikon.PilNed"), 10),
            },
        }, "Villkorsstyrd formatering: färga cellerna efter deras värde");
        var villkorMeny = new MenuFlyout();
        // These asynchronous commands are started and their tasks discarded, in the same way as
        // the merge items.
        villkorMeny.Items.Add(Menyval("Markera celler som är …", () => _ = _vy.NyFormatregelAsync()));
        villkorMeny.Items.Add(Menyval("Färgskala: lägst rött, högst grönt", () => _vy.NyFärgskala(false)));
        villkorMeny.Items.Add(Menyval("Färgskala: lägst grönt, högst rött", () => _vy.NyFärgskala(true)));
        villkorMeny.Items.Add(new Separator());
        villkorMeny.Items.Add(Menyval("Ta bort färgregler från markeringen", _vy.TaBortFormatreglerIMarkeringen));
        villkorMeny.Items.Add(Menyval("Alla regler i bladet …", () => _ = _vy.VisaReglerAsync()));
        villkor.Flyout = villkorMeny;

        var listruta = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new PathIcon { Data = Avalonia.Media.Geometry.Parse("M3,5H15V7H3Z M3,11H15V13H3Z M3,17H15V19H3Z M17,10H23L20,14Z"), Width = 14, Height = 14 },
                new TextBlock { Text = "Listruta", VerticalAlignment = VerticalAlignment.Center },
            },
        }, "Låt de markerade cellerna få en lista med värden att välja mellan");
        // The task is discarded here as well; the click returns at once.
        listruta.Click += (_, _) => _ = _vy.ListrutaAsync();

        var summa = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = "Σ", FontWeight = FontWeight.Bold, FontSize = 15 },
                new TextBlock { Text = "Summa", VerticalAlignment = VerticalAlignment.Center },
            },
        }, "Summera talen ovanför (eller i markeringen) med SUMMA");
        // Autosumma decides from the view's state whether to sum above the cell or the selection.
        summa.Click += (_, _) => _vy.Autosumma();

        var sök = Knapp(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new PathIcon { Data = Avalonia.Media.Geometry.Parse(
                    "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z"), Width = 14, Height = 14 },
                new TextBlock { Text = "Sök", VerticalAlignment = VerticalAlignment.Center },
            },
        }, "Sök (Ctrl+B) och ersätt (Ctrl+H)");
        // Opens the search panel, with the argument passed as true.
        sök.Click += (_, _) => _vy.VisaSök(true);

        // Verktygen ligger på en rad och bryts till nästa rad först när platsen inte räcker.
        Content = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                Pensel(),
                _typsnitt,
                _storlek,
                Avdelare(),
                _fet,
                _kursiv,
                _understruken,
                Avdelare(),
                textfärg,
                fyllnad,
                kanter,
                Avdelare(),
                _vänster,
                _mitten,
                _höger,
                _radbryt,
                sammanfoga,
                Avdelare(),
                _talformat,
                mer,
                färre,
                Avdelare(),
                låsa,
                Avdelare(),
                upp,
                ned,
                sorteraMeny,
                _filter,
                Avdelare(),
                diagram,
                Avdelare(),
                villkor,
                listruta,
                Avdelare(),
                summa,
                sök,
            },
        };
    }

    /// <summary>
    /// The brush is a toggle. Checking it captures the active cell's format as the brush, and
    /// unchecking it clears the brush with null. PenselÄndrad keeps the checked state equal to
    /// whether _vy.Pensel is set, so changes made by the view also show here.
    /// </summary>
    private ToggleButton Pensel()
    {
        var knapp = new ToggleButton
        {
            Content = new PathIcon { Data = Avalonia.Media.Geometry.Parse(
                "M18,4V3A1,1 0 0,0 17,2H5A1,1 0 0,0 4,3V7A1,1 0 0,0 5,8H17A1,1 0 0,0 18,7V6H19V10H9V21A1,1 0 0,0 10,22H12A1,1 0 0,0 13,21V12H21V4H18Z"), Width = 14, Height = 14 },
        };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, "Hämta format: klicka, och markera sedan cellerna som ska få samma utseende");
        knapp.Click += (_, _) =>
        {
            // ToggleButton flips IsChecked before raising Click, so the value read here is already
            // the new state.
            _vy.SättPensel(knapp.IsChecked == true ? _vy.AktivtCellformat : null);
            // Focus is moved back to the grid so the following selection of target cells happens
            // there.
            _vy.FokuseraRutnät();
        };
        _vy.PenselÄndrad += () => knapp.IsChecked = _vy.Pensel is not null;
        return knapp;
    }

    /// <summary>
    /// Shared factory for plain buttons. It applies the "verktyg" style class and the tooltip, and
    /// callers add either a Click handler or a Flyout.
    /// </summary>
    private static Button Knapp(object innehåll, string tips)
    {
        var knapp = new Button { Content = innehåll };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, tips);
        return knapp;
    }

    /// <summary>
    /// The new value is the negation of the active cell's flag, not of the button's IsChecked. For
    /// example, if the active cell is bold, clicking sets Fet to false for every format Formatera
    /// passes through sätt, whatever those cells were before.
    /// </summary>
    private ToggleButton Växel(object innehåll, string tips, Func<Cellformat, bool> läs, Func<Cellformat, bool, Cellformat> sätt)
    {
        var knapp = new ToggleButton { Content = innehåll };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, tips);
        knapp.Click += (_, _) =>
        {
            if (_uppdaterar) return;
            var nytt = !läs(_vy.AktivtFormat);
            _vy.Formatera(f => sätt(f, nytt));
        };
        return knapp;
    }

    /// <summary>
    /// Builds one alignment toggle with an icon looked up by resource key through Ui.Geometri.
    /// </summary>
    private ToggleButton Justera(Justering justering, string ikon, string tips)
    {
        var knapp = new ToggleButton { Content = Ui.Ikon(Ui.Geometri(ikon), 15) };
        knapp.Classes.Add("verktyg");
        ToolTip.SetTip(knapp, tips);
        knapp.Click += (_, _) =>
        {
            if (_uppdaterar) return;
            // Clicking the alignment the active cell already has resets it to Justering.Standard,
            // which Visa shows as all three buttons unchecked. Example: if the cell is Centrerad,
            // the centre button gives Standard and the right button gives Höger.
            var ny = _vy.AktivtFormat.Justering == justering ? Justering.Standard : justering;
            _vy.Formatera(f => f with { Justering = ny });
        };
        return knapp;
    }

    /// <summary>
    /// The look of the divider comes entirely from the "verktygsavdelare" style class.
    /// </summary>
    private static Border Avdelare()
    {
        var b = new Border();
        b.Classes.Add("verktygsavdelare");
        return b;
    }

    /// <summary>
    /// Adapts a plain Action to a MenuItem click, so menu entries do not have to deal with event
    /// arguments.
    /// </summary>
    private static MenuItem Menyval(string text, Action klick)
    {
        var val = new MenuItem { Header = text };
        val.Click += (_, _) => klick();
        return val;
    }

    /// <summary>En meny med färgrutor (och ett val utan färg).</summary>
    private static Flyout Färgväljare(uint[] färger, string ingenText, Action<uint?> välj)
    {
        // Each call builds its own flyout, so the text colour and fill buttons do not share swatch
        // instances.
        var flyout = new Flyout();
        // The fixed width forces the WrapPanel to break the swatches into rows.
        var rutnät = new WrapPanel { Orientation = Orientation.Horizontal, Width = 140 };
        // Each swatch's handler captures its own färg from the loop variable.
        foreach (var färg in färger)
        {
            var ruta = new Button { Background = new SolidColorBrush(Color.FromUInt32(färg)) };
            ruta.Classes.Add("färgruta");
            ruta.Click += (_, _) =>
            {
                // The flyout is hidden before the callback runs, so it is already closed while the
                // formatting is applied.
                flyout.Hide();
                välj(färg);
            };
            rutnät.Children.Add(ruta);
        }
        // This is the only way to pass null, which clears the colour instead of setting one.
        var ingen = new Button
        {
            Content = ingenText, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 6, 2, 0),
        };
        ingen.Click += (_, _) =>
        {
            flyout.Hide();
            välj(null);
        };
        flyout.Content = new StackPanel { Children = { rutnät, ingen } };
        return flyout;
    }

    private void ÄndraDecimaler(int steg)
    {
        // The active cell's address and current value are read here and passed, together with the
        // current format code, to Talformat.ÄndraDecimaler.
        CellAdress a = _vy.Rutnät.Aktiv;
        Värde värde = _vy.Blad.HämtaVärde(a);
        // The new code is computed once from the active cell. The same resulting code is then
        // applied to every format that Formatera passes to the lambda.
        var nytt = Talformat.ÄndraDecimaler(_vy.AktivtFormat.Talformat, steg, värde);
        _vy.Formatera(f => f with { Talformat = nytt });
    }

    /// <summary>Återspeglar filterläget.</summary>
    public void VisaFilter(bool på) => _filter.IsChecked = på;

    /// <summary>Visar cellens format i verktygsfältet.</summary>
    public void Visa(Cellformat f)
    {
        // Raised so the SelectionChanged handlers triggered by the assignments below return early.
        // It is cleared again at the end of the method.
        _uppdaterar = true;
        // Null maps to the first font. A font outside the list gives -1, which clears the
        // selection, and the placeholder then shows the font's own name.
        _typsnitt.SelectedIndex = Array.IndexOf(Typsnitt, f.Typsnitt ?? "Calibri");
        if (_typsnitt.SelectedIndex < 0) _typsnitt.PlaceholderText = f.Typsnitt;
        // Null is compared as Cellformat.Standardstorlek. A size such as 10.5 matches no entry, so
        // the selection is cleared and the placeholder shows "10.5".
        _storlek.SelectedIndex = Array.FindIndex(Storlekar, x => Math.Abs(x - (f.Storlek ?? Cellformat.Standardstorlek)) < 0.01);
        if (_storlek.SelectedIndex < 0) _storlek.PlaceholderText = (f.Storlek ?? Cellformat.Standardstorlek).ToString("0.#");
        _fet.IsChecked = f.Fet;
        _radbryt.IsChecked = f.Radbryt;
        _kursiv.IsChecked = f.Kursiv;
        _understruken.IsChecked = f.Understruken;
        _vänster.IsChecked = f.Justering == Justering.Vänster;
        _mitten.IsChecked = f.Justering == Justering.Centrerad;
        _höger.IsChecked = f.Justering == Justering.Höger;
        // Codes must match exactly. Any unlisted code gives -1, and the box shows its "Anpassat"
        // placeholder.
        _talformat.SelectedIndex = Array.FindIndex(Format, x => x.kod == f.Talformat);
        // A null text colour paints the strip with the same value as the first entry in
        // Textfärger.
        _textfärgsstreck.Background = new SolidColorBrush(Color.FromUInt32(f.Textfärg ?? 0xFF1F2933));
        // Without a fill, the swatch shows white.
        _fyllnadsruta.Background = f.Fyllning is { } ff ? new SolidColorBrush(Color.FromUInt32(ff)) : Brushes.White;
        _uppdaterar = false;
    }
}
