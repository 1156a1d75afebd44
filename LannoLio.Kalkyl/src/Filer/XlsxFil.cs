/*
 * Converts between .xlsx files and the Arbetsbok/Kalkylblad model in both directions. Läs opens
 * the file with ClosedXML and builds one Kalkylblad per worksheet through LäsArk. LäsArk carries
 * cells, translated styles, formulas, sizes, filter, merges and frozen panes. Läs then reopens the
 * file with the Open XML SDK for each sheet to read charts and column filters, and finally
 * recalculates every formula. Writing runs the other way: Skapa builds a ClosedXML workbook into a
 * memory stream, and SkrivResultat edits that stream with Open XML to add computed formula values,
 * blank-cell filters and charts before the bytes reach disk.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LannoLio.Core;
using LannoLio.Kalkyl.Motor;
using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Läser (inklusive formler) och skriver .xlsx med ClosedXML och Open XML SDK. Stilarna översätts till
/// bladets cellformat; övriga inställningar (namn, bredder, frysning, sammanfogat, filter) översätts direkt.
/// </summary>
public static class XlsxFil
{
    /// <summary>
    /// Number formats keyed by built-in format id, consulted by TillFormat only when a style's
    /// format string is empty; ids missing here fall back to "General".
    /// </summary>
    private static readonly Dictionary<int, string> InbyggdaFormat = new()
    {
        [0] = "General", [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00", [9] = "0%", [10] = "0.00%",
        [11] = "0.00E+00", [14] = "yyyy-mm-dd", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy",
        [18] = "h:mm AM/PM", [19] = "h:mm:ss AM/PM", [20] = "hh:mm", [21] = "hh:mm:ss", [22] = "yyyy-mm-dd hh:mm",
        [37] = "#,##0;-#,##0", [38] = "#,##0;[Red]-#,##0", [39] = "#,##0.00;-#,##0.00",
        [40] = "#,##0.00;[Red]-#,##0.00", [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mm:ss.0",
        [48] = "##0.0E+0", [49] = "@",
    };

    /// <summary>Teckenbredden (breddenheter) grovt i pixlar.</summary>
    private const double PunkterPerTecken = 7;
    /// <summary>
    /// Pixel padding added to every stored column width, so a width of 8.43 characters becomes 8.43
    /// * 7 + 5 = 64.01, and SkapaArk's (64.01 - 5) / 7 gives 8.43 back.
    /// </summary>
    private const double Marginal = 5;
    /// <summary>
    /// Row heights are multiplied by this factor of 1.6 on read and divided by it on write, so a
    /// height of 15 is stored as 24 and written back as 15.
    /// </summary>
    private const double BildpunkterPerRadpunkt = 96.0 / 60.0;

    /// <summary>
    /// Returns the workbook together with every warning collected from all sheets; a failing chart,
    /// filter or rule read adds a warning instead of aborting the load.
    /// </summary>
    public static Inläsning Läs(string sökväg)
    {
        var varningar = new List<string>();
        var klocka = System.Diagnostics.Stopwatch.StartNew();
        var tider = new System.Text.StringBuilder();
        // Each call logs the time since the previous call and restarts the clock, so every entry
        // covers one step rather than a running total.
        void Tid(string vad) { tider.Append($"{vad} {klocka.ElapsedMilliseconds} ms, "); klocka.Restart(); }

        Arbetsbok arbetsbok;
        // Samma formeltext förekommer i hundratals celler (t.ex. kopierade rader); deras struktur bygger
        // vi en gång per arbetsbok i stället för en gång per cell.
        var formelcache = new Formelcache();
        using (var bok = new XLWorkbook(sökväg))
        {
            Tid("öppna (ClosedXML)");
            var blad = new List<Kalkylblad>();
            foreach (var ark in bok.Worksheets)
            {
                var t = new Lästider();
                // Every sheet gets its own Lästider, but the warning list and the formula cache
                // are shared across the whole workbook.
                blad.Add(LäsArk(bok, ark, varningar, t, formelcache));
                Tid($"blad \"{ark.Name}\" ({blad[^1].AntalCeller} celler: {t})");
            }
            // The using block ends after this, so the ClosedXML workbook is disposed before the
            // Open XML pass opens the same path again, once per sheet.
            arbetsbok = new Arbetsbok(blad);
        }

        // Diagrammen och autofiltrets kolumnfilter läses ur Open XML.
        foreach (var blad in arbetsbok.Blad)
            LäsMedOpenXml(sökväg, blad, varningar);
        // LäsMedOpenXml rebuilds each sheet's column filters from the file, replacing the ones
        // ÅterskapaFilter inferred from hidden rows, so it has to run after LäsArk.
        Tid("diagram och filter");

        // Alla formler räknas om; ett sparat värde kan vara inaktuellt.
        arbetsbok.RäknaOmAllt();
        // Formula cells are counted only for the timing log; the count is taken after
        // recalculation.
        int formler = arbetsbok.Blad.Sum(b => b.Celler.Count(c => c.Value.ÄrFormel));
        Tid($"omräkning ({formler} formler, {arbetsbok.Blad.Sum(b => b.AntalUträkningar)} uträkningar)");

        // TrimEnd strips the trailing ", " that the last Tid call leaves behind.
        Logg.Info($"Läste {Path.GetFileName(sökväg)}: {tider.ToString().TrimEnd(',', ' ')}");
        // Otolkade counts formula texts the shared cache could not parse; up to the cache's own
        // sample, examples are joined with " | " for the log.
        if (formelcache.Otolkade > 0)
            Logg.Info($"{formelcache.Otolkade} formler kunde inte tolkas (de visar filens sparade värde). "
                      + $"Exempel: {string.Join(" | ", formelcache.Exempel)}");
        return new Inläsning(arbetsbok, varningar);
    }

    /// <summary>Läser ett enskilt blad och mäter tiden för varje steg i <paramref name="tider"/>.</summary>
    internal static Kalkylblad LäsArk(XLWorkbook bok, IXLWorksheet ark, List<string> varningar,
        Lästider? tider = null, Formelcache? formelcache = null)
    {
        // Raw Stopwatch ticks; Lästider converts them to milliseconds only when printed.
        static long Nu() => System.Diagnostics.Stopwatch.GetTimestamp();
        tider ??= new Lästider();
        // The defaults let a caller read a single sheet without timing or a shared formula cache.
        formelcache ??= new Formelcache();
        var blad = new Kalkylblad { Namn = ark.Name };
        // Cache from style key to translated Cellformat, local to this sheet, so identical styles
        // are translated only once.
        var kända = new Dictionary<string, Cellformat>();
        // Set once any cell falls outside the model's address range; a single warning is added
        // after the loop, not one per cell.
        bool utanför = false;

        // Cellerna med innehåll eller stil; tiden för stil, formler och värden mäts var för sig.
        foreach (var ixcell in ark.CellsUsed(XLCellsUsedOptions.All))
        {
            // ClosedXML rows and columns are 1-based, the model's addresses 0-based.
            var adress = new CellAdress(ixcell.Address.RowNumber - 1, ixcell.Address.ColumnNumber - 1);
            if (!adress.ÄrGiltig) { utanför = true; continue; }

            // Cellstilarna i ett ark är ofta hundratals identiska, så Cellformat-plockningen slår man upp.
            var t0 = Nu();
            var ixstil = ixcell.Style;
            var nyckel = Stilnyckel(ixstil);
            // Cells whose styles share a key also share one Cellformat instance; standard formats
            // are not stored, which keeps the format map limited to styled cells.
            if (!kända.TryGetValue(nyckel, out var cf)) kända[nyckel] = cf = TillFormat(bok, ixstil);
            if (!cf.ÄrStandard) blad.SättFormat(adress, cf);
            tider.Format += Nu() - t0;

            // Formeln läses i engelsk A1-syntax tillsammans med filens sparade värde.
            if (ixcell.HasFormula)
            {
                t0 = Nu();
                Värde? sparatVärde = null;
                // Reading the cached value can throw; the error is swallowed so the formula still
                // loads, just without a saved value.
                try { sparatVärde = TillVärde(ixcell.CachedValue); } catch { }
                var formelA1 = ixcell.FormulaA1;
                var t1 = Nu();
                tider.Formler += t1 - t0;
                // Parsing is timed separately from fetching the formula text, since parsing goes
                // through the shared cache.
                blad.SättEngelskFormel(adress, formelA1, sparatVärde, formelcache);
                tider.Tolkning += Nu() - t1;
            }
            else
            {
                t0 = Nu();
                // CellsUsed with All also returns cells that only carry a style; those get a
                // format but no value.
                if (!ixcell.IsEmpty(XLCellsUsedOptions.Contents)) blad.SättVärde(adress, TillVärde(ixcell.Value));
                tider.Värden += Nu() - t0;
            }
        }
        var tRest = Nu();

        if (utanför) varningar.Add("Arbetsboken har celler utanför A–ZZ. De lästes inte in.");

        // Kolumnbredder och dolda kolumner fram till den sista använda kolumnen, därefter radhöjder och dolda rader.
        int kolumnDjup = ark.LastColumnUsed()?.ColumnNumber() ?? 0;
        // Only columns up to the last used one and within MaxKolumner are visited, and only widths
        // differing from the sheet default by more than 0.01 are stored.
        for (int kolumn = 1; kolumn <= Math.Min(kolumnDjup, CellAdress.MaxKolumner); kolumn++)
        {
            var ixkolumn = ark.Column(kolumn);
            if (Math.Abs(ixkolumn.Width - ark.ColumnWidth) > 0.01)
                blad.SättKolumnbredd(kolumn - 1, ixkolumn.Width * PunkterPerTecken + Marginal);
            if (ixkolumn.IsHidden) blad.SättKolumnDold(kolumn - 1, true);
        }
        foreach (var ixrad in ark.Rows())
        {
            // Rows beyond MaxRader are skipped without a warning.
            if (ixrad.RowNumber() - 1 >= CellAdress.MaxRader) continue;
            if (ixrad.IsHidden) blad.SättDold(ixrad.RowNumber() - 1, true);
            // Heights within 0.05 of the sheet default are treated as default and not stored.
            if (Math.Abs(ixrad.Height - ark.RowHeight) > 0.05)
                blad.SättRadhöjd(ixrad.RowNumber() - 1, ixrad.Height * BildpunkterPerRadpunkt);
        }

        // Autofilter: intervallet, sparade kolumnvärden och dolda rader.
        var ixfilter = ark.AutoFilter;
        // The filter range's last column is clamped to the model's column limit; its rows are
        // taken as they are.
        if (ixfilter is { IsEnabled: true } && ixfilter.Range is { } fr)
        {
            var område = new Område(
                new CellAdress(fr.FirstRow().RowNumber() - 1, fr.FirstColumn().ColumnNumber() - 1),
                new CellAdress(fr.LastRow().RowNumber() - 1, Math.Min(fr.LastColumn().ColumnNumber() - 1, CellAdress.MaxKolumner - 1)));
            blad.Filter = new Autofilter(område);
            // Gives the filter provisional column filters from the hidden rows; LäsMedOpenXml
            // later overwrites them when the sheet has an autoFilter element.
            ÅterskapaFilter(blad);
        }

        // Kolumnstilar; en cellstil som är densamma som kolumnens tas bort från cellen.
        foreach (var kolumn in ark.Columns().Where(k => k.ColumnNumber() <= CellAdress.MaxKolumner).ToList())
        {
            // Only non-standard column styles are stored, because SättKolumnformat is reached only
            // for them.
            var formatet = TillFormat(bok, kolumn.Style);
            if (formatet is { ÄrStandard: false })
                blad.SättKolumnformat(kolumn.ColumnNumber() - 1, formatet);
        }
        // The loop runs over a copy because SättFormat(adress, null) changes the cell formats
        // while it runs; a cell whose format equals its column's is dropped from the cell map.
        foreach (var (adress, formatet) in blad.AllaCellformat.ToList())
        {
            var kolumnformat = blad.Kolumnformat(adress.Kolumn);
            if (kolumnformat != null && kolumnformat == formatet) blad.SättFormat(adress, null);
        }
        // Negative split values are clamped to zero frozen rows or columns.
        blad.LåstaRader = Math.Max(0, ark.SheetView.SplitRow);
        blad.LåstaKolumner = Math.Max(0, ark.SheetView.SplitColumn);

        var sammanfogade = new List<Område>();
        foreach (var s in ark.MergedRanges)
        {
            // Only the end corner is clamped; a merge whose start lies outside the model, or that
            // shrinks to one cell after clamping, is skipped at 171.
            var område = new Område(new CellAdress(s.RangeAddress.FirstAddress.RowNumber - 1, s.RangeAddress.FirstAddress.ColumnNumber - 1),
                new CellAdress(Math.Min(s.RangeAddress.LastAddress.RowNumber - 1, CellAdress.MaxRader - 1),
                               Math.Min(s.RangeAddress.LastAddress.ColumnNumber - 1, CellAdress.MaxKolumner - 1)));
            if (område.Start.ÄrGiltig && !område.ÄrEnCell) sammanfogade.Add(område);
        }
        if (sammanfogade.Count > 0) blad.SättSammanfogade(sammanfogade);

        // Conditional formatting and list boxes are read last; a failure becomes a warning while
        // the rest of the sheet is kept.
        try { ReglerXlsx.Läs(ark, blad, varningar); }
        catch (Exception ex) { varningar.Add($"Villkorsstyrd formatering och listrutor i \"{blad.Namn}\" kunde inte läsas ({ex.Message})."); }

        tider.Resten += Nu() - tRest;
        return blad;
    }

    /// <summary>Nyckel för en cellstil, så att lika stilar bara översätts en gång.</summary>
    private static string Stilnyckel(IXLStyle s) => string.Join('|',
        s.NumberFormat.Format, s.NumberFormat.NumberFormatId, s.Fill.PatternType,
        FärgTolkning(s.Fill.BackgroundColor), FärgTolkning(s.Font.FontColor), s.Font.Bold, s.Font.Italic, s.Font.Underline,
        s.Alignment.Horizontal, s.Border.TopBorder, s.Border.BottomBorder,
        s.Border.LeftBorder, s.Border.RightBorder, s.Font.FontSize, s.Font.FontName, s.Alignment.WrapText,
        FärgTolkning(s.Border.TopBorderColor), FärgTolkning(s.Border.BottomBorderColor),
        FärgTolkning(s.Border.LeftBorderColor), FärgTolkning(s.Border.RightBorderColor));

    /// <summary>En färg som text för stilnyckeln.</summary>
    private static string FärgTolkning(XLColor? c)
    {
        // Absent colors become "-" so they still produce a stable key.
        if (c == null || !c.HasValue) return "-";
        // Theme colors are keyed by theme index plus tint in round-trip form, so tinted variants
        // of one theme color get different keys without resolving the workbook theme.
        return c.ColorType switch
        {
            XLColorType.Theme => $"t{(int)c.ThemeColor}:{c.ThemeTint:R}",
            XLColorType.Indexed => $"i{c.Indexed}",
            _ => $"c{c.Color.ToArgb()}",
        };
    }

    /// <summary>Arkdelen med namnet (skiftlägesokänsligt); null om arket inte finns.</summary>
    private static WorksheetPart? Bladdel(SpreadsheetDocument dok, string namn)
    {
        // Finds the sheet entry by name ignoring case and takes its relationship id.
        var id = dok.WorkbookPart?.Workbook.Sheets?.Elements<Sheet>()
            .FirstOrDefault(s => string.Equals(s.Name?.Value, namn, StringComparison.OrdinalIgnoreCase))?.Id?.Value;
        // The as-cast yields null when the id points at a part that is not a worksheet.
        return id == null ? null : dok.WorkbookPart!.GetPartById(id) as WorksheetPart;
    }

    /// <summary>
    /// Läser bladets diagram och autofiltrets kolumnfilter ur .xlsx:en med Open XML SDK.
    /// </summary>
    private static void LäsMedOpenXml(string sökväg, Kalkylblad blad, List<string> varningar)
    {
        // Any exception from opening or parsing ends up as one warning for this sheet.
        try
        {
            // Opened read-only; the file is opened anew for each sheet.
            using var dok = SpreadsheetDocument.Open(sökväg, false);
            // A sheet missing from the package is skipped without a warning.
            if (Bladdel(dok, blad.Namn) is not { } arkdel) return;
            blad.SättDiagram(DiagramXlsx.Läs(arkdel, blad, varningar));
            // Column filters are only read when LäsArk already created a filter for this sheet.
            if (blad.Filter is { } autofilter && arkdel.Worksheet.Elements<AutoFilter>().FirstOrDefault() is { } autofil)
            {
                // Clears the filters inferred from hidden rows, so the file's saved values win.
                autofilter.Kolumnfilter.Clear();
                foreach (var filterkolumn in autofil.Elements<FilterColumn>())
                {
                    var filter = filterkolumn.GetFirstChild<Filters>();
                    // Filter columns without a Filters child are skipped, so other kinds of filter
                    // are not carried over.
                    if (filter == null) continue;
                    if (filterkolumn.ColumnId?.Value is not { } fkol) continue;
                    // Filter values without a Val become empty strings.
                    var värden = new HashSet<string>(filter.Elements<Filter>().Select(x => x.Val?.Value ?? ""));
                    // The "(Tomma)" marker stands for the blank-cell filter; SkapaArk and
                    // SkrivResultat look for the same string.
                    if (filter.Blank?.Value ?? false) värden.Add("(Tomma)");
                    // ColumnId counts from the filter range's first column: with a range starting
                    // at column C (index 2), ColumnId 1 lands on index 3.
                    autofilter.Kolumnfilter[autofilter.Område.Start.Kolumn + (int)fkol] = värden;
                }
            }
        }
        catch (Exception ex)
        {
            /* fel här lämnar diagram och kolumnfilter olästa */
            varningar.Add($"Diagram och kolumnfilter i \"{blad.Namn}\" kunde inte läsas ({ex.Message}).");
        }
    }

    /// <summary>
    /// Återskapar autofiltrets kolumnfilter ur de dolda raderna: en kolumn vars synliga värden är färre
    /// än alla dess värden får de synliga värdena som filter.
    /// </summary>
    private static void ÅterskapaFilter(Kalkylblad blad)
    {
        // Without hidden rows no column can appear filtered, so nothing is inferred.
        if (blad.Filter is not { } f || blad.DoldaRader.Count == 0) return;
        for (int kolumn = f.Område.Start.Kolumn; kolumn <= f.Område.Slut.Kolumn; kolumn++)
        {
            var alla = f.OlikaVärden(blad, kolumn).ToHashSet();
            var synliga = new HashSet<string>();
            // Starts one row below the range start, skipping the header row.
            for (int rad = f.Område.Start.Rad + 1; rad <= f.Område.Slut.Rad; rad++)
                if (!blad.ÄrDold(rad)) synliga.Add(Autofilter.Nyckel(blad, new CellAdress(rad, kolumn)));
            // Example: a column whose values are A, B and C, with the only C row hidden, gets {A,
            // B} as its filter; a column with all its values still visible gets none.
            if (synliga.Count < alla.Count) f.Kolumnfilter[kolumn] = synliga;
        }
    }

    /// <summary>En ClosedXML-stil som Cellformat.</summary>
    private static Cellformat TillFormat(XLWorkbook bok, IXLStyle stil)
    {
        // An empty format string means the style uses a built-in id, looked up in InbyggdaFormat.
        var tf = stil.NumberFormat.Format;
        if (string.IsNullOrEmpty(tf)) tf = InbyggdaFormat.GetValueOrDefault(stil.NumberFormat.NumberFormatId, "General");

        // Background color counts only for solid fills; patterned fills are dropped.
        uint? fyllning = stil.Fill.PatternType == XLFillPatternValues.Solid
            ? Färg(bok, stil.Fill.BackgroundColor) : null;
        uint? textfärg = Färg(bok, stil.Font.FontColor);
        // Opaque black text is treated as the default color and stored as null.
        if (textfärg == 0xFF000000) textfärg = null;

        // Values equal to the defaults become null: white fill, a font size equal to the
        // workbook's or not positive, and a font name that is empty or matches the workbook's
        // ignoring case.
        return new Cellformat
        {
            Fet = stil.Font.Bold, Kursiv = stil.Font.Italic,
            Understruken = stil.Font.Underline != XLFontUnderlineValues.None,
            Textfärg = textfärg, Fyllning = fyllning != 0xFFFFFFFF ? fyllning : null,
            Justering = stil.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous => Justering.Centrerad,
                XLAlignmentHorizontalValues.Right => Justering.Höger,
                XLAlignmentHorizontalValues.Left => Justering.Vänster,
                _ => Justering.Standard,
            },
            Talformat = tf,
            Storlek = Math.Abs(stil.Font.FontSize - bok.Style.Font.FontSize) < 0.01 || stil.Font.FontSize <= 0 ? null : stil.Font.FontSize,
            Typsnitt = string.IsNullOrEmpty(stil.Font.FontName) || stil.Font.FontName.Equals(bok.Style.Font.FontName, StringComparison.OrdinalIgnoreCase) ? null : stil.Font.FontName,
            Radbryt = stil.Alignment.WrapText,
            Överkant = Kant(bok, stil.Border.TopBorder, stil.Border.TopBorderColor),
            Underkant = Kant(bok, stil.Border.BottomBorder, stil.Border.BottomBorderColor),
            Vänsterkant = Kant(bok, stil.Border.LeftBorder, stil.Border.LeftBorderColor),
            Högerkant = Kant(bok, stil.Border.RightBorder, stil.Border.RightBorderColor),
        };
    }

    /// <summary>
    /// Missing border colors become opaque black; the medium dash variants map to Mellan, and every
    /// style not listed maps to Tunn.
    /// </summary>
    private static Kantlinje? Kant(XLWorkbook bok, XLBorderStyleValues typ, XLColor färg) => typ switch
    {
        XLBorderStyleValues.None => null,
        XLBorderStyleValues.Double => new Kantlinje(Linjetyp.Dubbel, Färg(bok, färg) ?? 0xFF000000),
        XLBorderStyleValues.Thick => new Kantlinje(Linjetyp.Tjock, Färg(bok, färg) ?? 0xFF000000),
        XLBorderStyleValues.Medium or XLBorderStyleValues.MediumDashed or XLBorderStyleValues.MediumDashDot
            or XLBorderStyleValues.MediumDashDotDot => new Kantlinje(Linjetyp.Mellan, Färg(bok, färg) ?? 0xFF000000),
        _ => new Kantlinje(Linjetyp.Tunn, Färg(bok, färg) ?? 0xFF000000),
    };

    /// <summary>
    /// Writes nothing for a missing border; every Mellan border is written as plain Medium.
    /// </summary>
    private static void SkrivKant(Kantlinje? k, Action<XLBorderStyleValues> typ, Action<XLColor> färg)
    {
        if (k == null) return;
        typ(k.Typ switch { Linjetyp.Mellan => XLBorderStyleValues.Medium, Linjetyp.Tjock => XLBorderStyleValues.Thick,
            Linjetyp.Dubbel => XLBorderStyleValues.Double, _ => XLBorderStyleValues.Thin });
        färg(XLColor.FromArgb((int)k.Färg));
    }

    /// <summary>Färgen som ARGB-heltal, temafärger med sin ton; null om färgen saknas.</summary>
    private static uint? Färg(XLWorkbook bok, XLColor färg)
    {
        // A null or unset color returns null, meaning no color.
        if (färg == null || !färg.HasValue) return null;
        try
        {
            // Direct and indexed colors with zero alpha count as absent; theme colors are resolved
            // through the workbook theme and then tinted. Any exception gives null.
            return färg.ColorType switch
            {
                XLColorType.Color or XLColorType.Indexed => färg.Color.A != 0 ? (uint?)färg.Color.ToArgb() : null,
                XLColorType.Theme => bok.Theme.ResolveThemeColor(färg.ThemeColor)?.Color is { } tc
                    ? Tona((uint)tc.ToArgb(), färg.ThemeTint) : (uint?)null,
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>Excels färgton: tonar mot vitt (positiv) eller svart (negativ), kanal för kanal.</summary>
    private static uint Tona(uint argb, double tint)
    {
        // Example for a channel value of 100: tint 0.4 gives 100 + 155 * 0.4 = 162, tint -0.25
        // gives 100 * 0.75 = 75.
        byte Kanal(int skift)
        {
            int v = (int)(argb >> skift & 0xFF);
            return (byte)Math.Clamp(Math.Round(tint >= 0 ? v + (255 - v) * tint : v * (1 + tint)), 0, 255);
        }
        // Alpha is always forced to FF, whatever the input's alpha.
        return 0xFF000000 | (uint)Kanal(16) << 16 | (uint)Kanal(8) << 8 | Kanal(0);
    }

    /// <summary>
    /// Only set flags and non-null values are written, so a false or null property leaves the
    /// target style as it is.
    /// </summary>
    private static void SkrivFormat(IXLStyle stil, Cellformat f)
    {
        if (f.Fet) stil.Font.Bold = true;
        if (f.Kursiv) stil.Font.Italic = true;
        if (f.Understruken) stil.Font.Underline = XLFontUnderlineValues.Single;
        if (f.Textfärg is { } t) stil.Font.FontColor = XLColor.FromArgb((int)t);
        if (f.Fyllning is { } fyll) { stil.Fill.PatternType = XLFillPatternValues.Solid; stil.Fill.BackgroundColor = XLColor.FromArgb((int)fyll); }
        // Alignment is always written; Standard maps to General.
        stil.Alignment.Horizontal = f.Justering switch
        {
            Justering.Centrerad => XLAlignmentHorizontalValues.Center,
            Justering.Höger => XLAlignmentHorizontalValues.Right,
            Justering.Vänster => XLAlignmentHorizontalValues.Left,
            _ => XLAlignmentHorizontalValues.General,
        };
        // A general number format is not written, leaving the style's existing format.
        if (!Talformat.ÄrAllmänt(f.Talformat)) stil.NumberFormat.Format = f.Talformat!;
        if (f.Storlek is { } s) stil.Font.FontSize = s;
        if (f.Typsnitt is { } n) stil.Font.FontName = n;
        if (f.Radbryt) stil.Alignment.WrapText = true;
        SkrivKant(f.Överkant, t => stil.Border.TopBorder = t, c => stil.Border.TopBorderColor = c);
        SkrivKant(f.Underkant, t => stil.Border.BottomBorder = t, c => stil.Border.BottomBorderColor = c);
        SkrivKant(f.Vänsterkant, t => stil.Border.LeftBorder = t, c => stil.Border.LeftBorderColor = c);
        SkrivKant(f.Högerkant, t => stil.Border.RightBorder = t, c => stil.Border.RightBorderColor = c);
    }

    /// <summary>
    /// Dates become OLE automation day numbers flagged as dates; a time span becomes a fraction of
    /// days without the flag, so 12 hours is 0.5. Unlisted error codes become Värdefel and any
    /// other type becomes Tom.
    /// </summary>
    private static Värde TillVärde(XLCellValue v) => v.Type switch
    {
        XLDataType.Number => Värde.FrånTal(v.GetNumber()),
        XLDataType.Text => Värde.FrånText(v.GetText()),
        XLDataType.Boolean => Värde.FrånBool(v.GetBoolean()),
        XLDataType.DateTime => Värde.FrånTal(v.GetDateTime().ToOADate(), true),
        XLDataType.TimeSpan => Värde.FrånTal(v.GetTimeSpan().TotalDays),
        XLDataType.Error => Värde.FrånFel(v.GetError() switch
        {
            XLError.DivisionByZero => Feltyp.Division0,
            XLError.NameNotRecognized => Feltyp.Namn,
            XLError.CellReference => Feltyp.Referens,
            XLError.NumberInvalid => Feltyp.Ogiltigt,
            XLError.NoValueAvailable => Feltyp.Saknas,
            _ => Feltyp.Värdefel,
        }),
        _ => Värde.Tom,
    };

    /// <summary>
    /// Sparar bladets arbetsbok (eller bladet ensamt, om det inte hör till någon) i en .xlsx-fil.
    /// </summary>
    public static void Skriv(Kalkylblad blad, string sökväg) => Skriv(blad.Bok ?? new Arbetsbok([blad]), sökväg);

    /// <summary>
    /// Skriver hela arbetsboken till .xlsx. Excel räknar om formlerna vid öppning (FullCalculationOnLoad),
    /// men de uträknade värdena sparas också i filen.
    /// </summary>
    public static void Skriv(Arbetsbok arbetsbok, string sökväg)
    {
        // ClosedXML skriver arbetsboken till minnet; därefter läggs formlernas uträknade värden,
        // filter på tomma celler och diagrammen in med Open XML innan filen skrivs.
        using (var ms = new MemoryStream())
        {
            // The ClosedXML workbook is saved and disposed before Open XML opens the same stream.
            using (var bok = Skapa(arbetsbok))
                bok.SaveAs(ms);
            // SkrivResultat edits the stream in place; the package's disposal writes its changes
            // back into it.
            SkrivResultat(arbetsbok, ms);
            // The target file is only written after both steps succeed, so an exception leaves any
            // existing file untouched.
            File.WriteAllBytes(sökväg, ms.ToArray());
        }
    }

    private static void SkrivResultat(Arbetsbok arbetsbok, MemoryStream fil)
    {
        // Opened editable so formula values, filters and charts can be changed in the saved
        // package.
        using var dok = SpreadsheetDocument.Open(fil, true);
        foreach (var blad in arbetsbok.Blad)
            if (Bladdel(dok, blad.Namn) is { } arkdel)
                SkrivResultat(blad, arkdel);
    }

    private static void SkrivResultat(Kalkylblad blad, WorksheetPart del)
    {
        // Only cells holding a formula element are visited; plain values were already written by
        // ClosedXML.
        foreach (var cell in del.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Where(c => c.CellFormula != null))
        {
            // Cells whose reference does not parse into a model address are left alone.
            if (cell.CellReference?.Value is not { } referens || !CellAdress.FörsökTolka(referens, out var adress))
                continue;
            var värde = blad.HämtaVärde(adress);
            // Numbers use round-trip invariant text with no data type, text is stored as an inline
            // string, and booleans as 1 or 0; circular-reference errors and empty results get a
            // null literal.
            var (literal, typ) = värde.Typ switch
            {
                VärdeTyp.Tal => (värde.Tal.ToString("R", System.Globalization.CultureInfo.InvariantCulture), (CellValues?)null),
                VärdeTyp.Text => (värde.Text, (CellValues?)CellValues.String),
                VärdeTyp.Logiskt => (värde.Logiskt ? "1" : "0", (CellValues?)CellValues.Boolean),
                VärdeTyp.Fel when värde.Fel != Feltyp.Cirkel => (Värde.EngelskFelkod(värde.Fel), (CellValues?)CellValues.Error),
                _ => ((string?)null, (CellValues?)null),
            };
            // A null literal leaves the cell without a computed value.
            if (literal == null) continue;
            cell.CellValue = new CellValue(literal);
            cell.DataType = typ is { } t ? new EnumValue<CellValues>(t) : null;
        }
        if (blad.Filter is { } tomfilter && tomfilter.Kolumnfilter.Any(kv => kv.Value.Contains("(Tomma)")) &&
            del.Worksheet.Elements<AutoFilter>().FirstOrDefault() is { } xmlfilter)
        {
            // Filtret på tomma celler sätts direkt i autofiltrets kolumner, eftersom det inte
            // skrivs med ClosedXML:s kolumnfilter.
            foreach (var (kolumn, värden) in tomfilter.Kolumnfilter.Where(kv => kv.Value.Contains("(Tomma)")))
            {
                // Filter column ids count from the range's first column: with a range starting at
                // column B (index 1), a blank filter on index 3 gets id 2.
                uint id = (uint)(kolumn - tomfilter.Område.Start.Kolumn);
                var kolumnfilter = xmlfilter.Elements<FilterColumn>().FirstOrDefault(x => x.ColumnId?.Value == id);
                // A filter column is created when ClosedXML wrote none, as happens when "(Tomma)"
                // was the column's only value.
                if (kolumnfilter == null) xmlfilter.Append(kolumnfilter = new FilterColumn { ColumnId = id });
                var filter = kolumnfilter.GetFirstChild<Filters>();
                if (filter == null) kolumnfilter.Append(filter = new Filters());
                filter.Blank = true;
            }
        }
        // Charts are written last, and the worksheet is saved after all edits.
        DiagramXlsx.Skriv(blad, del);
        del.Worksheet.Save();
    }

    internal static XLWorkbook Skapa(Kalkylblad blad) => Skapa(blad.Bok ?? new Arbetsbok([blad]));

    /// <summary>Bygger en ClosedXML-arbetsbok med ett ark per blad.</summary>
    internal static XLWorkbook Skapa(Arbetsbok arbetsbok)
    {
        var bok = new XLWorkbook();
        foreach (var blad in arbetsbok.Blad)
            SkapaArk(bok, blad);
        // Makes Excel recalculate every formula on opening, alongside the values SkrivResultat
        // stores.
        bok.FullCalculationOnLoad = true;
        return bok;
    }

    private static void SkapaArk(XLWorkbook bok, Kalkylblad blad)
    {
        // A blank sheet name is replaced by "Blad1".
        var ark = bok.AddWorksheet(string.IsNullOrWhiteSpace(blad.Namn) ? "Blad1" : blad.Namn);
        ark.RowHeight = 18;
        // Column and row formats are written before cell formats so the cells' own formats are
        // applied on top.
        foreach (var (kolumn, kolumnformat) in blad.AllaKolumnformat)
            SkrivFormat(ark.Column(kolumn + 1).Style, kolumnformat);
        foreach (var (radindex, radformat) in blad.AllaRadformat)
            SkrivFormat(ark.Row(radindex + 1).Style, radformat);

        foreach (var (adress, format) in blad.AllaCellformat)
        {
            var cell = ark.Cell(adress.Rad + 1, adress.Kolumn + 1);
            // Resets the cell to the workbook's default style before applying its format, so only
            // the Cellformat's own properties apply.
            cell.Style = bok.Style;
            SkrivFormat(cell.Style, format);
        }
        foreach (var (adress, cell) in blad.Celler)
        {
            var ixcell = ark.Cell(adress.Rad + 1, adress.Kolumn + 1);
            // Datum lagras som tal; ett datumformat sätts bara om cellen inte redan har ett eget talformat.
            bool formaterad = !Talformat.ÄrAllmänt(blad.Format(adress).Talformat);
            if (blad.EngelskFormel(adress) is { } formel)
            {
                // Only the formula text is stored here; its computed value is added later by
                // SkrivResultat.
                ixcell.FormulaA1 = formel;
                if (cell.Värde.ÄrDatum && !formaterad) ixcell.Style.NumberFormat.Format = "yyyy-mm-dd";
            }
            else switch (cell.Värde.Typ)
            {
                case VärdeTyp.Tal when cell.Värde.ÄrDatum:
                    ixcell.Value = DateTime.FromOADate(cell.Värde.Tal);
                    // Example: a day number of 45000.5 has a time of 12:00, so it gets "yyyy-mm-dd
                    // hh:mm"; a whole day number gets "yyyy-mm-dd".
                    if (!formaterad) ixcell.Style.NumberFormat.Format =
                        DateTime.FromOADate(cell.Värde.Tal).TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm";
                    break;
                case VärdeTyp.Tal: ixcell.Value = cell.Värde.Tal; break;
                case VärdeTyp.Text: ixcell.Value = cell.Värde.Text; break;
                case VärdeTyp.Logiskt: ixcell.Value = cell.Värde.Logiskt; break;
                case VärdeTyp.Fel:
                    // Any error kind not listed, including Värdefel, is written as
                    // IncompatibleValue.
                    ixcell.Value = cell.Värde.Fel switch
                    {
                        Feltyp.Division0 => XLError.DivisionByZero, Feltyp.Namn => XLError.NameNotRecognized,
                        Feltyp.Referens => XLError.CellReference, Feltyp.Ogiltigt => XLError.NumberInvalid,
                        Feltyp.Saknas => XLError.NoValueAvailable, _ => XLError.IncompatibleValue,
                    };
                    break;
            }
        }
        // Inverse of the read conversion: 64.01 pixels gives 8.43, and widths of 5 pixels or less
        // are raised to 0.5.
        foreach (var (kolumn, bredd) in blad.Kolumnbredder)
            ark.Column(kolumn + 1).Width = Math.Max(0.5, (bredd - Marginal) / PunkterPerTecken);

        if (blad.LåstaRader > 0 || blad.LåstaKolumner > 0)
            ark.SheetView.Freeze(blad.LåstaRader, blad.LåstaKolumner);

        ReglerXlsx.Skriv(ark, blad);
        foreach (var område in blad.Sammanfogade)
            ark.Range(område.Start.Rad + 1, område.Start.Kolumn + 1, område.Slut.Rad + 1, område.Slut.Kolumn + 1).Merge(false);
        if (blad.Filter is { } f)
        {
            var område = f.Område;
            // The autofilter covers the model's range converted to 1-based coordinates.
            var autofilter = ark.Range(område.Start.Rad + 1, område.Start.Kolumn + 1, område.Slut.Rad + 1, område.Slut.Kolumn + 1).SetAutoFilter();
            foreach (var (kolumn, värden) in f.Kolumnfilter)
            {
                // Filter columns are numbered from 1 inside the range: a range starting at index 2
                // puts model column 4 in filter column 3.
                var filterkolumn = autofilter.Column(kolumn - område.Start.Kolumn + 1);
                // The blank marker is not passed to ClosedXML; SkrivResultat adds it to the saved
                // XML instead.
                foreach (var värde in värden.Where(v => v != "(Tomma)"))
                    filterkolumn.AddFilter(värde, false);
            }
        }
        foreach (int r in blad.DoldaRader) ark.Row(r + 1).Hide();
        // Stored heights are divided back, so 24 becomes 15.
        foreach (var (r, h) in blad.Radhöjder) ark.Row(r + 1).Height = h / BildpunkterPerRadpunkt;
        foreach (int k in blad.DoldaKolumner) ark.Column(k + 1).Hide();
    }

    /// <summary>Inläsningstider för ett blad, i Stopwatch-tick.</summary>
    internal sealed class Lästider
    {
        /// <summary>
        /// Each field sums raw Stopwatch ticks added by LäsArk for one kind of step.
        /// </summary>
        public long Format;
        public long Formler;
        public long Tolkning;
        public long Värden;
        public long Resten;

        /// <summary>
        /// Ticks to milliseconds: with a frequency of 10,000,000 ticks per second, 25,000,000 ticks
        /// give 2500 ms.
        /// </summary>
        private static long Ms(long t) => t * 1000L / System.Diagnostics.Stopwatch.Frequency;

        public override string ToString() =>
            $"format {Ms(Format)} ms, formler från filen {Ms(Formler)} ms, tolka formler {Ms(Tolkning)} ms, värden {Ms(Värden)} ms, bredder/rader/filter {Ms(Resten)} ms";
    }
}
