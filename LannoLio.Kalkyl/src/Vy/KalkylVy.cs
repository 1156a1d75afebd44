/*
 * The view of one sheet: the format toolbar, a formula bar, the find bar and the grid with its
 * scroll bars. Every change to the sheet is built as an Ändring and run through the view's own
 * Ångrastack, so it can be undone; changes the Ändring type has no field for (freeze panes,
 * filter) go through MedBild, which takes a snapshot of the sheet to undo with. Ändrad tells
 * KalkylDokument that the sheet was changed through the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core.Ui;
using LannoLio.Kalkyl.Motor;
using Formler = LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Ett kalkylblad på skärmen: verktygsfält, formelrad, sökfält och rutnät.</summary>
internal sealed class KalkylVy : UserControl
{
    /// <summary>
    /// The view's own undo stack. Every change made through Utför is handed to it together with the
    /// sheet, and Ångra and GörOm take changes back out of it; no other stack is involved.
    /// </summary>
    private readonly Ångrastack _ångra = new();
    private readonly Formatverktyg _verktyg;
    private readonly Kalkylsökfält _sökfält;
    /// <summary>
    /// Shows either the active cell's address or, for a larger selection, its size, e.g. a
    /// selection of three rows and two columns reads "3R × 2K".
    /// </summary>
    private readonly TextBlock _adress = new() { Width = 80, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
    /// <summary>
    /// Error line at the right end of the formula bar; Visa empties it on every refresh and VisaFel
    /// fills it when a cell entry is refused.
    /// </summary>
    private readonly TextBlock _fel = new() { Foreground = new SolidColorBrush(Color.Parse("#C4453A")), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
    /// <summary>
    /// The formula bar editor; Enter writes its text to the active cell, Escape reloads the cell's
    /// stored input.
    /// </summary>
    private readonly TextBox _formelrad = new() { MinHeight = 28, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>Det senast kopierade eller urklippta, så att en inklistring här kan flytta formlerna och formaten med.</summary>
    private (Område Område, string Text, bool Klipp)? _kopia;

    /// <summary>
    /// Builds the grid, toolbar and find bar around one sheet, wires their events to this view and
    /// lays them out; Visa runs last so the bars show the starting cell.
    /// </summary>
    public KalkylVy(Kalkylblad blad)
    {
        // Blad is assigned before the grid is created because the grid reads the sheet through
        // this view's Blad property.
        Blad = blad;
        Rutnät = new Rutnät(this);
        _verktyg = new Formatverktyg(this);
        _sökfält = new Kalkylsökfält(this) { Margin = new Thickness(8, 4) };
        // Every selection change refreshes the address, the formula bar text and the toolbar
        // state.
        Rutnät.MarkeringÄndrad += Visa;
        // While the in-cell editor is open, the formula bar mirrors what is typed there.
        Rutnät.RedigeringÄndrad += text => _formelrad.Text = text;
        // Any change raised by the sheet itself, whether or not it came through this view, redraws
        // the grid.
        blad.Ändrat += (_, _) => Rutnät.Uppdatera();
        // Entering the formula bar first commits an open in-cell edit, so the two editors never
        // hold different text for the same cell.
        _formelrad.GotFocus += (_, _) => Rutnät.Bekräfta();
        // Enter returns focus to the grid only when SättCell accepted the text; a refused entry
        // leaves focus in the formula bar with the error shown. Escape throws the typed text away
        // by reloading it in Visa. Any other key is left unhandled.
        _formelrad.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && SättCell(Rutnät.Aktiv, _formelrad.Text ?? "")) FokuseraRutnät();
            else if (e.Key == Key.Escape) { Visa(); FokuseraRutnät(); }
            else return;
            e.Handled = true;
        };

        var verktyg = new Border { Child = _verktyg, Padding = new Thickness(6, 4) };
        verktyg.Classes.Add("toolbar");
        var formelrad = new DockPanel { Margin = new Thickness(6, 4) };
        DockPanel.SetDock(_adress, Dock.Left);
        DockPanel.SetDock(_fel, Dock.Right);
        formelrad.Children.AddRange([_adress, new TextBlock { Text = "fx", FontStyle = FontStyle.Italic, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, [DockPanel.DockProperty] = Dock.Left }, _fel, _formelrad]);
        // Two-by-two grid: the cell grid fills the star cell, the vertical scroll bar sits in the
        // Auto column and the horizontal one in the Auto row.
        var yta = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetColumn(Rutnät.Lodrät, 1);
        Grid.SetRow(Rutnät.Vågrät, 1);
        yta.Children.AddRange([Rutnät, Rutnät.Lodrät, Rutnät.Vågrät]);
        var panel = new DockPanel();
        // Toolbar, formula bar and find bar are docked to the top in that order; the grid area,
        // added last without a dock, takes the remaining space.
        foreach (var c in new Control[] { verktyg, formelrad, _sökfält }) { DockPanel.SetDock(c, Dock.Top); panel.Children.Add(c); }
        panel.Children.Add(yta);
        Content = panel;
        Visa();
    }

    public Kalkylblad Blad { get; }
    public Rutnät Rutnät { get; }
    public CellAdress AktivCell => Rutnät.Aktiv;
    /// <summary>Bladet har ändrats genom vyn.</summary>
    public event EventHandler? Ändrad;

    /// <summary>
    /// Null when the view is not inside a Window; the dialog methods then return without doing
    /// anything.
    /// </summary>
    private Window? Fönster => TopLevel.GetTopLevel(this) as Window;

    public void FokuseraRutnät()
    {
        // Rutnät.Fokusera sends focus to the in-cell editor if one is open, otherwise to the grid.
        Rutnät.Fokusera();
        // Just efter att vyn visats finns den inte i fönstret än; då tar den fokus när den laddats.
        Dispatcher.UIThread.Post(() => { if (!_sökfält.IsKeyboardFocusWithin) Rutnät.Fokusera(); }, DispatcherPriority.Loaded);
    }

    public void MarkeraCell(CellAdress a) => Rutnät.Markera(a);

    /// <summary>Visar den aktiva cellen i formelraden och dess format i verktygsfältet.</summary>
    private void Visa()
    {
        var m = Rutnät.Markering;
        // A single cell, or a selection that is exactly one merged area, shows the start address;
        // anything else shows rows × columns, e.g. B2:D5 gives "4R × 3K".
        _adress.Text = m.ÄrEnCell || Blad.SammanfogatVid(m.Start) == m ? m.Start.ToString() : $"{m.Rader}R × {m.Kolumner}K";
        // The formula bar is not overwritten while a cell is being edited, since RedigeringÄndrad
        // is feeding it the editor's text at that time.
        if (!Rutnät.Redigerar) _formelrad.Text = Blad.HämtaIndata(Rutnät.Aktiv);
        // Any refresh clears a previous error, so moving to another cell hides it.
        _fel.Text = "";
        _verktyg.Visa(AktivtFormat);
        _verktyg.VisaFilter(Blad.Filter is not null);
    }

    private void VisaFel(string text) => _fel.Text = text;

    // ── Ändringar och ångra ──

    /// <summary>Gör ändringen så att den går att ångra.</summary>
    public void Utför(Ändring ä)
    {
        // An empty change is dropped before it reaches the stack, so it creates no undo step and
        // raises no Ändrad.
        if (ä.ÄrTom) return;
        // The stack receives the change together with the sheet; everything the view does to the
        // sheet's content passes through this call.
        _ångra.Utför(Blad, ä);
        Efter();
    }

    /// <summary>
    /// Shared tail of doing, undoing and redoing: redraw the grid, refresh the bars, then tell the
    /// document that the sheet changed.
    /// </summary>
    private void Efter()
    {
        Rutnät.Uppdatera();
        Visa();
        Ändrad?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>En ändring som Ändring saknar fält för: bladet återställs från en ögonblicksbild när den ångras.</summary>
    private void MedBild(Action gör) => Utför(new Ändring
    {
        Struktur = () =>
        {
            // The snapshot is taken before gör runs, so undoing brings back the sheet as it was
            // just before the change.
            var bild = Blad.Ögonblick();
            gör();
            // gör edits the sheet's properties directly, so the change is announced explicitly
            // afterwards.
            Blad.MeddelaÄndring();
            // The returned delegate is the undo step: it restores the snapshot and then
            // recalculates every formula on the sheet.
            return () => { Blad.Återställ(bild); Blad.RäknaOmAllt(); };
        },
    });

    public void Ångra()
    {
        // Undo while editing a cell cancels the edit instead of undoing a stored change.
        if (Rutnät.Redigerar) { Rutnät.Avbryt(); return; }
        // The stack returns the undone change, or null when there is nothing to undo; only then is
        // the selection restored and the view refreshed.
        if (_ångra.Ångra(Blad) is { } ä) Återgå(ä);
    }

    public void GörOm()
    {
        // Redo first commits an open edit; if that entry is refused, for example a formula that
        // cannot be parsed, nothing is redone.
        if (Rutnät.Bekräfta() && _ångra.GörOm(Blad) is { } ä) Återgå(ä);
    }

    private void Återgå(Ändring ä)
    {
        // A change that stored a selection brings it back, so after undo or redo the affected area
        // is shown selected.
        if (ä.Markering is { } m) Rutnät.Markera(m.Start, m.Slut);
        Efter();
    }

    public bool Bekräfta() => Rutnät.Bekräfta();

    /// <summary>Felet i en formel, eller null om texten inte är en formel eller går att tolka.</summary>
    private static string? Formelfel(string text)
    {
        // Only text of at least two characters starting with '=' is checked, so a lone "=" or
        // plain text is never reported as a formula error.
        if (text.Length < 2 || text[0] != '=') return null;
        // The parse runs only as a check with the Swedish dialect; its result is discarded and the
        // sheet parses the stored text again itself.
        try { Formler.Parser.Tolka(text, Formler.Dialekt.Svensk); return null; }
        catch (Formler.FormelFel e) { return "Formeln går inte att tolka: " + e.Message; }
    }

    /// <summary>Skriver in text i en cell; false (och felet visas) för en felaktig formel eller ett värde utanför listan.</summary>
    public bool SättCell(CellAdress a, string text)
    {
        // Formula errors are checked before list rules, so a bad formula is reported even in a
        // cell that has a drop-down list.
        if (Formelfel(text) is { } fel) { VisaFel(fel); return false; }
        // TillåtetListval gives the value to store, or null when the cell's list forbids the text;
        // the stored value is the returned one, not the raw text.
        if (Blad.TillåtetListval(a, text) is not { } tillåtet) { VisaFel("Välj ett av värdena i listan (Alt+pil ned)."); return false; }
        // The change covers one cell and records that cell as the selection to restore on undo or
        // redo.
        var ä = Ändring.AvCeller(Blad, [(a, tillåtet)], new Område(a));
        // "75 %", "100 kr" och "1 000" ger cellen ett talformat, om den inte redan har ett.
        if (Talformat.Föreslå(tillåtet) is { } kod && Talformat.ÄrAllmänt(Blad.Format(a).Talformat))
            ä.LäggFormat(Blad, a, Blad.Format(a) with { Talformat = kod });
        // The value and any suggested number format go into one change, so a single undo removes
        // both.
        Utför(ä);
        return true;
    }

    /// <summary>Ersätter cellernas indata i ett steg; formler som inte längre går att tolka hoppas över.</summary>
    public (int Byttes, int Hoppades) ErsättCeller(IReadOnlyList<(CellAdress, string)> byten)
    {
        // Entries whose formula cannot be parsed are left out, not reported one by one; e.g. five
        // replacements with one broken formula return (4, 1).
        var godtagna = byten.Where(b => Formelfel(b.Item2) is null).ToList();
        // All accepted replacements form one change, so one undo reverts the whole replace, and
        // the current selection is stored with it.
        Utför(Ändring.AvCeller(Blad, godtagna, Rutnät.Markering));
        return (godtagna.Count, byten.Count - godtagna.Count);
    }

    /// <summary>Hela rader eller kolumner klipps till det använda området, så att de inte gås igenom cell för cell.</summary>
    private Område Begränsa(Område o)
    {
        // Only areas above 10,000 cells are clipped, and only when the sheet has a used area. The
        // end is pulled in to the used area's last row and column but never before the start, so
        // the result keeps at least one cell: a whole column A with data ending at row index 49
        // becomes rows 0 to 49 of column A.
        if (o.AntalCeller <= 10_000 || Blad.AnväntOmråde() is not { } använt) return o;
        return new Område(o.Start, new CellAdress(Math.Min(o.Slut.Rad, Math.Max(använt.Slut.Rad, o.Start.Rad)),
            Math.Min(o.Slut.Kolumn, Math.Max(använt.Slut.Kolumn, o.Start.Kolumn))));
    }

    // ── Urklipp ──

    public async Task KopieraAsync(bool klipp)
    {
        // An open edit is committed first so the copied text includes it; a refused entry stops
        // the copy.
        if (!Bekräfta()) return;
        var o = Begränsa(Rutnät.Markering);
        var text = Urklipp.TillText(Blad, o);
        // The area, text and cut flag are kept so that a later paste in this view can recognise
        // its own copy and move formulas and formats.
        _kopia = (o, text, klipp);
        // The system clipboard gets the same tab-separated text when a top level exists; without
        // one only the internal copy is kept.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } urklipp) await urklipp.SetTextAsync(text);
    }

    public async Task KlistraInAsync()
    {
        if (!Bekräfta()) return;
        // Text is null when there is no top level or the clipboard holds no text.
        string? text = TopLevel.GetTopLevel(this)?.Clipboard is { } urklipp ? await urklipp.TryGetTextAsync() : null;
        var start = Rutnät.Markering.Start;
        var celler = new Dictionary<CellAdress, string>();
        var format = new Dictionary<CellAdress, Cellformat?>();
        Område mål;
        // The internal path is taken when the clipboard still holds exactly the text copied here,
        // or when there is no clipboard text at all; any other text is pasted as plain values.
        if (_kopia is { } k && (text is null || text == k.Text))
        {
            // Kopierat här: formlerna flyttas med (utklippta behåller sina hänvisningar) och formaten följer med.
            int dr = start.Rad - k.Område.Start.Rad, dk = start.Kolumn - k.Område.Start.Kolumn;
            // For a cut, every source cell is first cleared along with its format; the writes
            // below then overwrite those entries where source and target overlap.
            if (k.Klipp)
                foreach (var a in k.Område.Celler()) { celler[a] = ""; format[a] = null; }
            foreach (var a in k.Område.Celler())
            {
                var till = new CellAdress(a.Rad + dr, a.Kolumn + dk);
                // Cells that would land outside the sheet are skipped, so a paste near the last
                // row or column is cut short.
                if (!till.ÄrGiltig) continue;
                var indata = Blad.HämtaIndata(a);
                // A copy shifts the formula's references by the same offset as the cells, e.g.
                // pasting one row lower moves the references one row down; a cut keeps the text
                // unchanged.
                celler[till] = k.Klipp ? indata : Formler.Flyttning.FlyttaIndata(indata, dr, dk);
                // The format taken is the source cell's own format from EgetFormat, which may be
                // null; LäggFormat below applies it to the target as given.
                format[till] = Blad.EgetFormat(a);
            }
            // A cut is moved only once: clearing _kopia makes a second paste go through the
            // plain-text path.
            if (k.Klipp) _kopia = null;
            // The target area has the same size as the copied area, starting at the top-left of
            // the current selection.
            mål = new Område(start, new CellAdress(start.Rad + k.Område.Rader - 1, start.Kolumn + k.Område.Kolumner - 1));
        }
        else if (!string.IsNullOrEmpty(text))
        {
            // The clipboard text is split into rows of cell texts; each value is written as it
            // stands, without moving formulas or bringing formats.
            var rader = Urklipp.FrånText(text);
            for (int i = 0; i < rader.Count; i++)
                for (int j = 0; j < rader[i].Count; j++)
                    if (new CellAdress(start.Rad + i, start.Kolumn + j) is { ÄrGiltig: true } a) celler[a] = rader[i][j];
            // The target spans the number of rows and the widest row, e.g. rows of three and one
            // values give a 2×3 area; Max(0, …) keeps it at least one cell.
            mål = new Område(start, start.Flytta(Math.Max(0, rader.Count - 1), Math.Max(0, rader.Max(r => r.Count) - 1)));
        }
        else return;
        // Values and formats go into one change, so a single undo reverts the whole paste.
        var ä = Ändring.AvCeller(Blad, celler.Select(kv => (kv.Key, kv.Value)), mål);
        foreach (var (a, f) in format) ä.LäggFormat(Blad, a, f);
        Utför(ä);
        // The pasted area is selected afterwards.
        Rutnät.Markera(mål.Start, mål.Slut);
    }

    public void Radera()
    {
        // While editing, Delete belongs to the editor, so nothing is cleared here.
        if (Rutnät.Redigerar) return;
        var o = Begränsa(Rutnät.Markering);
        // Only the cells CellerI returns for the clipped area get an empty entry, not every
        // address in it.
        Utför(Ändring.AvCeller(Blad, Blad.CellerI(o).Select(kv => (kv.Key, "")).ToList(), o));
    }

    // ── Format ──

    public Cellformat AktivtFormat => Blad.Format(Rutnät.Aktiv);
    public Cellformat? AktivtCellformat => Blad.Format(Rutnät.Aktiv);

    /// <summary>Ändrar formatet i markeringen; hela rader och kolumner får rad- och kolumnformat.</summary>
    public void Formatera(Func<Cellformat, Cellformat> ändra)
    {
        if (!Bekräfta()) return;
        var m = Rutnät.Markering;
        var ä = new Ändring();
        // A selection spanning every row counts as whole columns, and one spanning every column
        // counts as whole rows; select-all matches the column test first, so it becomes column
        // formats.
        bool helaKolumner = m.Rader == CellAdress.MaxRader, helaRader = m.Kolumner == CellAdress.MaxKolumner;
        // Each column or row format change stores its old value (possibly null) and the new one; a
        // missing format starts from Cellformat.Standard before ändra is applied.
        if (helaKolumner)
            for (int k = m.Start.Kolumn; k <= m.Slut.Kolumn; k++)
                ä.Kolumnformat.Add((k, Blad.Kolumnformat(k), ändra(Blad.Kolumnformat(k) ?? Cellformat.Standard)));
        else if (helaRader)
            for (int r = m.Start.Rad; r <= m.Slut.Rad; r++)
                ä.Radformat.Add((r, Blad.Radformat(r), ändra(Blad.Radformat(r) ?? Cellformat.Standard)));
        // For whole rows or columns only cells that already carry a format inside the selection
        // are changed, instead of every address in a full column; a normal selection lists each of
        // its cells.
        var celler = helaKolumner || helaRader ? Blad.AllaCellformat.Keys.Where(m.Innehåller).ToList() : m.Celler();
        // Each cell gets ändra applied to its currently shown format, so a cell's own format is
        // updated along with the row or column format instead of hiding it.
        foreach (var a in celler) ä.LäggFormat(Blad, a, ändra(Blad.Format(a)));
        Utför(ä);
        Rutnät.Focus();
    }

    /// <summary>
    /// Like Formatera but ändra also receives the cell address, so the new format can depend on the
    /// cell's position inside the area; it never touches row or column formats.
    /// </summary>
    private void FormateraCeller(Område m, Func<CellAdress, Cellformat, Cellformat> ändra)
    {
        if (!Bekräfta()) return;
        var ä = new Ändring();
        foreach (var a in m.Celler()) ä.LäggFormat(Blad, a, ändra(a, Blad.Format(a)));
        Utför(ä);
        FokuseraRutnät();
    }

    public void SättKanter(Kantval val)
    {
        // The selection is clipped first, so borders on whole columns end at the used area instead
        // of the last row of the sheet.
        var m = Begränsa(Rutnät.Markering);
        var tunn = Kantlinje.Tunn;
        FormateraCeller(m, (a, f) =>
        {
            // Position flags of the cell within the area; a single selected cell is on all four
            // edges at once.
            bool över = a.Rad == m.Start.Rad, under = a.Rad == m.Slut.Rad, vänster = a.Kolumn == m.Start.Kolumn, höger = a.Kolumn == m.Slut.Kolumn;
            Cellformat Yttre(Kantlinje k) => f with
            {
                Överkant = över ? k : f.Överkant, Underkant = under ? k : f.Underkant,
                Vänsterkant = vänster ? k : f.Vänsterkant, Högerkant = höger ? k : f.Högerkant,
            };
            // Options limited to one edge only change cells on that edge, e.g. Underkant on B2:D4
            // changes only row 4, and every other cell falls through to the last arm unchanged;
            // Ingen removes all four lines from every cell.
            return val switch
            {
                Kantval.Alla => f with { Överkant = tunn, Underkant = tunn, Vänsterkant = tunn, Högerkant = tunn },
                Kantval.Yttre => Yttre(tunn),
                Kantval.TjockYttre => Yttre(Kantlinje.Tjock),
                Kantval.Underkant when under => f with { Underkant = tunn },
                Kantval.TjockUnderkant when under => f with { Underkant = Kantlinje.Tjock },
                Kantval.DubbelUnderkant when under => f with { Underkant = Kantlinje.Dubbel },
                Kantval.Överkant when över => f with { Överkant = tunn },
                Kantval.Vänster when vänster => f with { Vänsterkant = tunn },
                Kantval.Höger when höger => f with { Högerkant = tunn },
                Kantval.Ingen => f with { Överkant = null, Underkant = null, Vänsterkant = null, Högerkant = null },
                _ => f,
            };
        });
    }

    // ── Formatpensel ──

    public Cellformat? Pensel { get; private set; }
    public event Action? PenselÄndrad;

    /// <summary>
    /// PenselÄndrad is raised on every call, also when the brush is cleared, so the toolbar can
    /// show its state.
    /// </summary>
    public void SättPensel(Cellformat? format)
    {
        Pensel = format;
        PenselÄndrad?.Invoke();
    }

    /// <summary>Ger den nyss markerade cellerna penselns format, och lägger sedan undan penseln.</summary>
    public void TillämpaPensel()
    {
        // Nothing happens unless a brush is loaded.
        if (Pensel is not { } format) return;
        // The brush is cleared before it is used, so it paints exactly one selection.
        SättPensel(null);
        // Every format in the selection is replaced whole by the brush's format, not merged with
        // it.
        Formatera(_ => format);
    }

    // ── Tangenter ──

    /// <summary>Ctrl+tangent i rutnätet; false om tangenten inte betyder något här.</summary>
    public bool Kortkommando(Key tangent, bool skift)
    {
        switch (tangent)
        {
            case Key.Z: Ångra(); break;
            case Key.Y: GörOm(); break;
            case Key.X: _ = KopieraAsync(true); break;
            case Key.C: _ = KopieraAsync(false); break;
            case Key.V: _ = KlistraInAsync(); break;
            case Key.A: Rutnät.MarkeraAllt(); break;
            // Bold, italic and underline toggle from the active cell's state: that value is read
            // once and given to the whole selection, so a mixed selection ends up all on or all
            // off.
            case Key.F: bool fet = !AktivtFormat.Fet; Formatera(f => f with { Fet = fet }); break;
            case Key.K: bool kursiv = !AktivtFormat.Kursiv; Formatera(f => f with { Kursiv = kursiv }); break;
            case Key.U: bool under = !AktivtFormat.Understruken; Formatera(f => f with { Understruken = under }); break;
            case Key.B: VisaSök(false); break;
            case Key.H: VisaSök(true); break;
            case Key.D: FyllFrån(nedåt: true); break;
            case Key.R: FyllFrån(nedåt: false); break;
            // Ctrl+plus and Ctrl+minus insert or delete rows unless the selection covers every row
            // (whole columns, including select-all); then they act on columns.
            case Key.OemPlus or Key.Add: Omflytta(Rutnät.Markering.Rader != CellAdress.MaxRader, true); break;
            case Key.OemMinus or Key.Subtract: Omflytta(Rutnät.Markering.Rader != CellAdress.MaxRader, false); break;
            // False tells the grid the key was not used, so it leaves the key unhandled.
            default: return false;
        }
        return true;
    }

    // ── Fyll, infoga och ta bort, dölj ──

    /// <summary>Fyller målet från källan med Autofyll: serier fortsätter, formler flyttas med, formaten följer.</summary>
    public void Fyll(Område källa, Område mål)
    {
        // Autofyll returns, for each target cell, its address, new input and format; values and
        // formats become one change.
        var fyllt = Autofyll.Fyll(Blad, källa, mål);
        var ä = Ändring.AvCeller(Blad, fyllt.Select(x => (x.adress, x.indata)), mål);
        foreach (var (a, _, f) in fyllt) ä.LäggFormat(Blad, a, f);
        Utför(ä);
        Rutnät.Markera(mål.Start, mål.Slut);
    }

    /// <summary>Ctrl+D och Ctrl+R: markeringens första rad eller kolumn (eller cellen ovanför/till vänster) fylls ut.</summary>
    private void FyllFrån(bool nedåt)
    {
        // With a single row (Ctrl+D) or single column (Ctrl+R) selected, the area is extended by
        // the cell above or to the left, so that cell becomes the source, e.g. Ctrl+D on B5 fills
        // B5 from B4.
        var m = Begränsa(Rutnät.Markering);
        if (nedåt ? m.Rader == 1 && m.Start.Rad > 0 : m.Kolumner == 1 && m.Start.Kolumn > 0)
            m = new Område(nedåt ? m.Start.Flytta(-1, 0) : m.Start.Flytta(0, -1), m.Slut);
        // The source is the first row (or column) of the area; a multi-row selection B2:C6 fills
        // B3:C6 from B2:C2.
        var källa = new Område(m.Start, nedåt ? m.Slut with { Rad = m.Start.Rad } : m.Slut with { Kolumn = m.Start.Kolumn });
        // When the source is the whole area, as for a single cell in the top row, there is nothing
        // to fill.
        if (källa != m) Fyll(källa, m);
    }

    /// <summary>Infogar eller tar bort markeringens rader eller kolumner.</summary>
    public void Omflytta(bool rader, bool infoga)
    {
        if (!Bekräfta()) return;
        var m = Rutnät.Markering;
        // The start index and count come from the selection, e.g. rows 5 to 7 selected give three
        // rows from row 5.
        var f = rader
            ? (infoga ? Omflyttning.InfogaRader(m.Start.Rad, m.Rader) : Omflyttning.TaBortRader(m.Start.Rad, m.Rader))
            : (infoga ? Omflyttning.InfogaKolumner(m.Start.Kolumn, m.Kolumner) : Omflyttning.TaBortKolumner(m.Start.Kolumn, m.Kolumner));
        // The structural change runs through Arbetsbok.Omflytta with the sheet's book as well as
        // the sheet, and the selection is stored so undo and redo show it again.
        Utför(new Ändring { Struktur = () => Arbetsbok.Omflytta(Blad.Bok, Blad, f), Markering = m });
    }

    /// <summary>Döljer markeringens rader (eller hela kolumner), eller visar de dolda i markeringen.</summary>
    public void Dölj(bool dölj)
    {
        var m = Rutnät.Markering;
        // Whole columns are detected by all rows being selected; every other selection, including
        // a plain cell range, counts as rows. Select-all sets both flags.
        bool kolumner = m.Rader == CellAdress.MaxRader, rader = m.Kolumner == CellAdress.MaxKolumner || !kolumner;
        var ä = new Ändring();
        // Hiding needs exactly one of the two, so select-all hides nothing; a cell range hides its
        // rows.
        if (dölj && !(kolumner && rader))
        {
            // Each entry is (row or not, index, hidden before, hidden after), so undo can restore
            // each index's earlier state.
            if (kolumner) for (int k = m.Start.Kolumn; k <= m.Slut.Kolumn; k++) ä.Dolda.Add((false, k, Blad.ÄrKolumnDold(k), true));
            else for (int r = m.Start.Rad; r <= m.Slut.Rad; r++) ä.Dolda.Add((true, r, Blad.ÄrDold(r), true));
        }
        else if (!dölj)
        {
            // Showing only touches indexes already hidden inside the selection; with select-all
            // both hidden rows and hidden columns are shown.
            if (rader) foreach (var r in Blad.DoldaRader.Where(r => r >= m.Start.Rad && r <= m.Slut.Rad)) ä.Dolda.Add((true, r, true, false));
            if (kolumner) foreach (var k in Blad.DoldaKolumner.Where(k => k >= m.Start.Kolumn && k <= m.Slut.Kolumn)) ä.Dolda.Add((false, k, true, false));
        }
        Utför(ä);
    }

    // ── Låsta rutor, sortering och filter ──

    public void LåsRutor(int rader, int kolumner)
    {
        if (!Bekräfta()) return;
        // Both frozen counts are set inside one snapshot, so one undo restores them together.
        MedBild(() => { Blad.LåstaRader = rader; Blad.LåstaKolumner = kolumner; });
        FokuseraRutnät();
    }

    /// <summary>Det som sorteras eller blir diagram: markeringen, eller den ifyllda tabellen runt en ensam cell.</summary>
    private Område Tabell()
    {
        var m = Rutnät.Markering;
        // A single cell expands to the filled table around it via Sortering.AktuelltOmråde; a
        // larger selection is used as selected, clipped if huge.
        return m.ÄrEnCell ? Sortering.AktuelltOmråde(Blad, m.Start) : Begränsa(m);
    }

    public void SorteraSnabbt(bool fallande)
    {
        if (!Bekräfta()) return;
        var o = Tabell();
        // A quick sort uses the active cell's column as its only key, and Sortering.HarRubrik
        // decides whether the first row stays on top.
        Utför(Sortering.Sortera(Blad, o, [new Sorteringsnyckel(Rutnät.Aktiv.Kolumn, fallande)], Sortering.HarRubrik(Blad, o)));
        FokuseraRutnät();
    }

    public async Task SorteraMedDialogAsync()
    {
        // An edit that cannot be committed, or the lack of a Window, cancels before the dialog
        // opens.
        if (!Bekräfta() || Fönster is not { } fönster) return;
        var o = Tabell();
        var dialog = new SorteraDialog(Blad, o, Rutnät.Aktiv.Kolumn, Sortering.HarRubrik(Blad, o));
        await dialog.ShowDialog(fönster);
        // A cancelled dialog leaves Resultat null and the sheet unchanged.
        if (dialog.Resultat is { } val) Utför(Sortering.Sortera(Blad, o, val.Nycklar, val.Rubrik));
        FokuseraRutnät();
    }

    public void VäxlaFilter()
    {
        if (!Bekräfta()) return;
        // A second call removes the filter; both adding and removing go through snapshots, so
        // either can be undone.
        if (Blad.Filter is not null) MedBild(() => Blad.TaBortFilter());
        else
        {
            var o = Tabell();
            MedBild(() => Blad.SkapaFilter(o));
        }
        FokuseraRutnät();
    }

    /// <summary>Filtermenyn för en kolumn, från pilknappen i filtrets rubrikrad.</summary>
    public void VisaFiltermeny(int kolumn)
    {
        if (Blad.Filter is not { } filter) return;
        // Utöka runs on the filter before its distinct values are read for the menu.
        filter.Utöka(Blad);
        var meny = new Filtermeny(filter.OlikaVärden(Blad, kolumn), filter.Kolumnfilter.GetValueOrDefault(kolumn));
        var ruta = new Flyout { Content = meny, Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Closing the menu with a choice runs inside a snapshot: null removes the column's filter,
        // anything else replaces it, then the filter is applied, all as one undo step.
        meny.Klar += val =>
        {
            ruta.Hide();
            MedBild(() =>
            {
                if (val is null) Blad.Filter!.Kolumnfilter.Remove(kolumn);
                else Blad.Filter!.Kolumnfilter[kolumn] = val;
                Blad.TillämpaFilter();
            });
        };
        meny.Sortera += fallande =>
        {
            ruta.Hide();
            // Sorting from the filter menu uses the filter's own area and always treats its first
            // row as the header.
            Utför(Sortering.Sortera(Blad, Blad.Filter!.Område, [new Sorteringsnyckel(kolumn, fallande)], true));
        };
        meny.Avbruten += () => ruta.Hide();
        // However the flyout closes (choice, sort, cancel or outside click) focus returns to the
        // grid.
        ruta.Closed += (_, _) => FokuseraRutnät();
        // The grid moves Punkt under the clicked filter button before calling this, so the menu
        // opens there.
        ruta.ShowAt(Rutnät.Punkt);
    }

    // ── Diagram ──

    public void InfogaDiagram(Diagramtyp typ)
    {
        if (!Bekräfta()) return;
        var data = Tabell();
        var diagram = new Diagram
        {
            Typ = typ, Data = data,
            Ankare = new CellAdress(data.Start.Rad, Math.Min(data.Slut.Kolumn + 2, CellAdress.MaxKolumner - 1)),
        };
        // The change holds the old and a new list of charts, so undo can put the old list back.
        Utför(new Ändring { Diagram = (Blad.Diagrammen, [.. Blad.Diagrammen, diagram]) });
        FokuseraRutnät();
    }

    /// <summary>Byter ut ett diagram (flyttat, ändrat) eller tar bort det (null).</summary>
    public void ErsättDiagram(Diagram gammalt, Diagram? nytt)
    {
        var före = Blad.Diagrammen;
        // The chart is found by Id; a null replacement is dropped by OfType, which removes that
        // chart.
        Utför(new Ändring { Diagram = (före, före.Select(d => d.Id == gammalt.Id ? nytt : d).OfType<Diagram>().ToList()) });
        if (nytt is null) FokuseraRutnät();
    }

    public async Task RedigeraDiagramAsync(Diagram diagram)
    {
        if (Fönster is not { } fönster) return;
        var dialog = new DiagramDialog(diagram);
        await dialog.ShowDialog(fönster);
        if (dialog.Resultat is { } nytt) ErsättDiagram(diagram, nytt);
    }

    // ── Sammanfogning ──

    public async Task SammanfogaAsync(bool centrera)
    {
        if (!Bekräfta()) return;
        var m = Begränsa(Rutnät.Markering);
        // A single cell has nothing to merge.
        if (m.ÄrEnCell) return;
        // Every filled cell other than the top-left one is listed for clearing.
        var andra = Blad.CellerI(m).Where(kv => kv.Key != m.Start).Select(kv => (kv.Key, "")).ToList();
        // The question is asked only when values would be lost and a window exists; any answer
        // other than the first button stops the merge.
        if (andra.Count > 0 && Fönster is { } fönster && await Dialog.FrågaAsync(fönster, "Sammanfoga celler",
                "Bara värdet i den övre vänstra cellen behålls. De andra värdena tas bort.", "Sammanfoga", "Avbryt") != 0)
            return;
        var före = Blad.Sammanfogade;
        var ä = Ändring.AvCeller(Blad, andra, m);
        // Existing merges that overlap the new area are dropped and the new area added, e.g.
        // merging A1:C1 over an older A1:B1 leaves only A1:C1.
        ä.Sammanfogade = (före, [.. före.Where(o => !o.Överlappar(m)), m]);
        // Centring is stored on the top-left cell, whose format is the one drawn for the merged
        // area.
        if (centrera) ä.LäggFormat(Blad, m.Start, Blad.Format(m.Start) with { Justering = Justering.Centrerad });
        Utför(ä);
        Rutnät.Markera(m.Start, m.Slut);
    }

    public void DelaUpp()
    {
        var m = Rutnät.Markering;
        var före = Blad.Sammanfogade;
        // Every merge touching the selection is split, not just the one under the active cell; no
        // change is made when none overlaps.
        if (före.Any(o => o.Överlappar(m))) Utför(new Ändring { Sammanfogade = (före, före.Where(o => !o.Överlappar(m)).ToList()) });
        FokuseraRutnät();
    }

    // ── Villkorsstyrd formatering och listrutor ──

    private void SättFormatregler(IReadOnlyList<Formatregel> regler)
    {
        Utför(new Ändring { Formatregler = (Blad.Formatregler, regler) });
        FokuseraRutnät();
    }

    public async Task NyFormatregelAsync()
    {
        if (!Bekräfta() || Fönster is not { } fönster) return;
        // The rule dialog gets the clipped selection as the rule's area.
        var dialog = new Formatregeldialog(Begränsa(Rutnät.Markering));
        await dialog.ShowDialog(fönster);
        if (dialog.Resultat is { } regel) SättFormatregler([.. Blad.Formatregler, regel]);
        FokuseraRutnät();
    }

    /// <summary>
    /// A colour scale rule over the clipped selection is appended after the existing rules.
    /// </summary>
    public void NyFärgskala(bool omvänd)
        => SättFormatregler([.. Blad.Formatregler, new Formatregel(Begränsa(Rutnät.Markering), Motor.Villkor.Färgskala) { Omvänd = omvänd }]);

    /// <summary>
    /// A rule is removed if its area overlaps the selection at all, even partly.
    /// </summary>
    public void TaBortFormatreglerIMarkeringen()
        => SättFormatregler(Blad.Formatregler.Where(r => !r.Område.Överlappar(Rutnät.Markering)).ToList());

    public async Task VisaReglerAsync()
    {
        if (Fönster is not { } fönster) return;
        var dialog = new Regellistdialog(Blad.Formatregler, Blad.Listregler);
        await dialog.ShowDialog(fönster);
        // Both rule lists are replaced in one step, so one undo restores both.
        if (dialog.Ändrad)
            Utför(new Ändring { Formatregler = (Blad.Formatregler, dialog.Formatregler), Listregler = (Blad.Listregler, dialog.Listregler) });
        FokuseraRutnät();
    }

    public async Task ListrutaAsync()
    {
        if (!Bekräfta() || Fönster is not { } fönster) return;
        var m = Begränsa(Rutnät.Markering);
        var nu = Blad.ListregelFör(Rutnät.Aktiv);
        // The check returns an error text or null: an unreadable reference gives a hint, a named
        // sheet that the book lacks gives its name, and when the sheet has no book any named sheet
        // is reported missing.
        var dialog = new Listregeldialog(m, nu, källa => !Listregel.FörsökTolkaKälla(källa, out var blad, out _)
            ? "Skriv området som t.ex. H2:H8 eller Listor!A1:A20."
            : blad is not null && Blad.Bok?.Hitta(blad) is null ? $"Det finns inget blad som heter \"{blad}\"." : null);
        await dialog.ShowDialog(fönster);
        var före = Blad.Listregler;
        // Removing needs an existing rule under the active cell; otherwise a new rule replaces any
        // rule with exactly the same area, while other overlapping rules stay.
        if (dialog.TaBort && nu is not null) Utför(new Ändring { Listregler = (före, före.Where(r => r != nu).ToList()) });
        else if (dialog.Resultat is { } regel) Utför(new Ändring { Listregler = (före, [.. före.Where(r => r.Område != m), regel]) });
        FokuseraRutnät();
    }

    /// <summary>Listrutans val under den aktiva cellen (pilen i cellen eller Alt+pil ned).</summary>
    public void VisaListval()
    {
        // Nothing opens when the cell has no list or an empty one.
        if (Blad.Listval(Rutnät.Aktiv) is not { Count: > 0 } val) return;
        var meny = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var v in val)
        {
            var punkt = new MenuItem { Header = v };
            // A chosen value goes through SättCell, so it is checked and can be undone like typed
            // input.
            punkt.Click += (_, _) => { SättCell(Rutnät.Aktiv, v); FokuseraRutnät(); };
            meny.Items.Add(punkt);
        }
        meny.ShowAt(Rutnät.Punkt);
    }

    // ── Summa och sök ──

    /// <summary>SUMMA över talen ovanför (annars till vänster) om den aktiva cellen, eller under varje markerad kolumn.</summary>
    public void Autosumma()
    {
        if (!Bekräfta()) return;
        var m = Begränsa(Rutnät.Markering);
        // For a multi-cell selection, each column gets a SUMMA of its selected part in the row
        // just below, clamped to the last row: B2:C5 writes =SUMMA(B2:B5) in B6 and =SUMMA(C2:C5)
        // in C6.
        if (!m.ÄrEnCell)
        {
            var rad = Math.Min(m.Slut.Rad + 1, CellAdress.MaxRader - 1);
            Utför(Ändring.AvCeller(Blad, Enumerable.Range(m.Start.Kolumn, m.Kolumner).Select(k =>
                (new CellAdress(rad, k), $"=SUMMA({new Område(new CellAdress(m.Start.Rad, k), new CellAdress(m.Slut.Rad, k))})")).ToList(), m));
            return;
        }
        var a = m.Start;
        // Tal walks from the nearest neighbour in one direction while values are numbers and
        // returns the run from the far end to the near one; it returns null when the neighbour is
        // not a number or there is no neighbour at the sheet's edge.
        Område? Tal(int dr, int dk)
        {
            var närmast = a.Flytta(dr, dk);
            // At the sheet's edge Flytta returns the same cell, so the comparison with a stops the
            // search there.
            if (närmast == a || !Blad.HämtaVärde(närmast).ÄrTal) return null;
            var längst = närmast;
            while (längst.Flytta(dr, dk) is var n && n != längst && Blad.HämtaVärde(n).ÄrTal) längst = n;
            return new Område(längst, närmast);
        }
        // Numbers above are preferred over numbers to the left: with A2:A4 numeric above A5, A5
        // gets =SUMMA(A2:A4). With neither, the editor opens with an empty SUMMA to fill in.
        if ((Tal(-1, 0) ?? Tal(0, -1)) is { } område) SättCell(a, $"=SUMMA({område})");
        else Rutnät.Redigera("=SUMMA()");
        FokuseraRutnät();
    }

    public void VisaSök(bool medErsätt)
    {
        // The find bar only opens once any open edit has been committed.
        if (Bekräfta()) _sökfält.Visa(medErsätt);
    }
}
