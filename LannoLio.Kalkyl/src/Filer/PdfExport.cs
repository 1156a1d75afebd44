/*
 * Turns a sheet's print area into A4 PDF pages with QuestPDF. LäggTillBlad clips the area to the
 * used range and drops hidden rows and columns. When asked, it shrinks the widths to fit the page,
 * and DelaKolumner splits the columns into page-wide groups. Each group gets its own page
 * sequence, whose table Rad fills one row at a time; locked rows repeat as a table header. Charts
 * follow on a separate page as SVG. Skapa builds one sheet, SkapaAlla every sheet with content in
 * one document, and the Spara methods write those bytes to a file.
 */
using System.Globalization;
using LannoLio.Kalkyl.Motor;
using QuestPDF.Elements.Table;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace LannoLio.Kalkyl.Filer;

/// <summary>Exporterar ett blads skrivområde till PDF via QuestPDF (ren .NET).
/// Skrivområdet delas upp i tabellrutor per skrivsida – kolumn för kolumn när
/// bredden inte ryms – med upprepade rubrikrader och samma format som rutnätet.</summary>
public static class PdfExport
{
    /// <summary>
    /// Converts sheet pixel sizes to PDF points, so a 100-pixel column becomes 75 points wide.
    /// </summary>
    private const float PunkterPerBildpunkt = 0.75f;
    /// <summary>
    /// Used only as the vertical gap between charts on the chart page.
    /// </summary>
    private const float Radhöjd = 18f;
    private const float Teckenstorlek = 9f;
    /// <summary>
    /// Fallback chain handed to FontFamily; a cell's own typeface is put in front of it.
    /// </summary>
    private static readonly string[] Typsnitt = ["Segoe UI", "Arial", "Helvetica", "Liberation Sans", "DejaVu Sans"];

    /// <summary>
    /// Runs once before the class is first used; the settings are global to QuestPDF, and with the
    /// two Throw flags off, missing glyphs or font families do not make generation throw.
    /// </summary>
    static PdfExport()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    public static void Spara(Kalkylblad blad, Utskriftsinställningar inställningar, string sökväg)
        => File.WriteAllBytes(sökväg, Skapa(blad, inställningar));

    public static byte[] Skapa(Kalkylblad blad, Utskriftsinställningar inst)
        => Document.Create(dok => LäggTillBlad(dok, blad, inst)).GeneratePdf();

    /// <summary>Alla bladen med innehåll i arbetsboken, vart och ett helt och på egna
    /// sidor. Har inget blad innehåll skrivs det första bladet ut.</summary>
    public static byte[] SkapaAlla(Arbetsbok bok, Utskriftsinställningar inst)
        => Document.Create(dok =>
        {
            // Keeps sheets with cells or charts; DefaultIfEmpty falls back to the first sheet so
            // the document always has a page. Område = null prints each sheet whole, and a title
            // "Budget" on sheet "Jan" becomes "Budget – Jan".
            foreach (var b in bok.Blad.Where(b => b.AntalCeller > 0 || b.Diagrammen.Count > 0).DefaultIfEmpty(bok.Blad[0]))
                LäggTillBlad(dok, b, inst with
                {
                    Område = null,
                    Titel = string.IsNullOrEmpty(inst.Titel) ? b.Namn : inst.Titel + " – " + b.Namn,
                });
        }).GeneratePdf();

    public static void SparaAlla(Arbetsbok bok, Utskriftsinställningar inställningar, string sökväg)
        => File.WriteAllBytes(sökväg, SkapaAlla(bok, inställningar));

    private static void LäggTillBlad(IDocumentContainer dok, Kalkylblad blad, Utskriftsinställningar inst)
    {
        // Falls back from the requested area to the used range, then to the single cell at row 0,
        // column 0 for an empty sheet.
        Område omr = inst.Område ?? blad.AnväntOmråde() ?? new Område(new CellAdress(0, 0));
        // Pulls the end in to the used range but never before the start: an area of rows 0–99 with
        // data ending at row 9 becomes 0–9; with data ending at row 3 and the area starting at row
        // 5, the end becomes 5.
        if (blad.AnväntOmråde() is { } an)
            omr = new Område(omr.Start,
                new CellAdress(Math.Max(omr.Start.Rad, Math.Min(omr.Slut.Rad, an.Slut.Rad)),
                    Math.Max(omr.Start.Kolumn, Math.Min(omr.Slut.Kolumn, an.Slut.Kolumn))));
        PageSize sida = inst.Liggande ? PageSizes.A4.Landscape() : PageSizes.A4;
        // Both margins of 42.525 points, as set on the page below.
        float tillgängligBredd = sida.Width - 85.05f;     // sidans bredd minus marginalerna, i punkter
        // Visible locked rows inside the area become header rows; they are left out of the body
        // rows so each appears once per page, in the header.
        var rubrikrader = inst.UpprepaRubrikrader
            ? Enumerable.Range(0, blad.LåstaRader).Where(r => r >= omr.Start.Rad && r <= omr.Slut.Rad && !blad.ÄrDold(r)).ToList()
            : [];
        var rader = Enumerable.Range(omr.Start.Rad, omr.Rader).Where(r => !blad.ÄrDold(r) && !rubrikrader.Contains(r)).ToList();
        var kolumner = Enumerable.Range(omr.Start.Kolumn, omr.Kolumner)
            .Where(k => !blad.ÄrKolumnDold(k))
            .Select(k => (kolumn: k, w: (float)blad.Kolumnbredd(k) * PunkterPerBildpunkt))
            .ToList();

        // Förminska till sidans bredd (minst 30 %) och dela upp det som ändå inte ryms.
        float bredd = kolumner.Sum(k => k.w);
        float skala = 1f;
        List<List<(int kolumn, float w)>> grupper;
        if (inst.AnpassaTillBredd && bredd > tillgängligBredd)
        {
            // The table is drawn in unscaled points and then scaled, so groups are cut at
            // available width divided by scale. With 510 points available, 1000 points of columns
            // gives scale 0.51 and one group; 2000 points hits the 0.3 floor and groups are cut at
            // 1700 points.
            skala = Math.Max(0.3f, tillgängligBredd / bredd);
            grupper = DelaKolumner(kolumner, tillgängligBredd / skala);
        }
        else
        {
            grupper = DelaKolumner(kolumner, tillgängligBredd);
        }

        // Taken once, so every page of this sheet shows the same time.
        string datum = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Each column group is its own page sequence; QuestPDF continues its rows onto as many
        // pages as needed.
        foreach (List<(int kolumn, float w)> grupp in grupper)
        {
        dok.Page(p =>
        {
            p.Size(sida);
            p.Margin(42.525f);
            p.DefaultTextStyle(t => t.FontSize(Teckenstorlek).FontFamily(Typsnitt));

            p.Header().PaddingBottom(6).Row(rad =>
            {
                rad.RelativeItem().Text(inst.Titel).FontSize(8).FontColor("#66727F");
                rad.ConstantItem(120).AlignRight().Text(datum).FontSize(8).FontColor("#66727F");
            });

            // Scale shrinks the whole table, text and row heights included.
            p.Content().Scale(skala).Table(tabell =>
            {
                tabell.ColumnsDefinition(c =>
                {
                    foreach ((_, float breddPunkter) in grupp)
                        c.ConstantColumn(breddPunkter);
                });

                // Rows added to the table header repeat on every page the table breaks onto.
                if (rubrikrader.Count > 0)
                    tabell.Header(h =>
                    {
                        foreach (int r in rubrikrader)
                            Rad(blad, inst, r, grupp, () => h.Cell());
                    });

                foreach (int r in rader)
                    Rad(blad, inst, r, grupp, () => tabell.Cell());
            });

            Sidfot(p);
        });
        }

        // Diagrammen skrivs ut på en egen sida.
        if (inst.TaMedDiagram && blad.Diagrammen.Count > 0)
        {
            dok.Page(p =>
            {
                p.Size(sida);
                p.Margin(42.525f);
                p.DefaultTextStyle(t => t.FontSize(Teckenstorlek).FontFamily(Typsnitt));
                p.Header().PaddingBottom(6).Row(rad =>
                {
                    rad.RelativeItem().Text(inst.Titel).FontSize(8).FontColor("#66727F");
                    rad.ConstantItem(120).AlignRight().Text(datum).FontSize(8).FontColor("#66727F");
                });
                p.Content().Column(kolumn =>
                {
                    kolumn.Spacing(Radhöjd);
                    // Charts follow reading order: by anchor row, then column.
                    foreach (Diagram d in blad.Diagrammen.OrderBy(d => d.Ankare.Rad).ThenBy(d => d.Ankare.Kolumn))
                    {
                        var data = Diagramdata.Läs(blad, d.Data, d.SerierIRader);
                        var layout = Diagramlayout.Rita(d, data, d.Bredd, d.Höjd);
                        string svg = DiagramSvg.Skapa(layout, d.Bredd, d.Höjd);
                        // Width is capped at the available width and height keeps the chart's
                        // aspect ratio: an 800×400-pixel chart is 600 points wide, so with 510
                        // points available it becomes 510×255.
                        float w = Math.Min((float)d.Bredd * PunkterPerBildpunkt, tillgängligBredd);
                        float h = w * (float)(d.Höjd / d.Bredd);
                        kolumn.Item().AlignCenter()
                            .Width(w).Height(h).Border(0.5f).BorderColor("#DCE3EA")
                            .Svg(svg);
                    }
                });
                Sidfot(p);
            });
        }
    }

    /// <summary>
    /// Page numbers count the whole document, so with SkapaAlla they run across all sheets.
    /// </summary>
    private static void Sidfot(PageDescriptor p) =>
        p.Footer().AlignCenter().Text(t =>
        {
            t.DefaultTextStyle(s => s.FontSize(8).FontColor("#66727F"));
            t.Span("Sida ");
            t.CurrentPageNumber();
            t.Span(" av ");
            t.TotalPages();
        });

    /// <summary>Delar upp kolumnerna i grupper som ryms inom en sidbredd – kolumn
    /// för kolumn när inte allt ryms. Minst en kolumn per tabell.</summary>
    private static List<List<(int kolumn, float w)>> DelaKolumner(List<(int kolumn, float w)> kolumner, float bredd)
    {
        // Greedy split: fills the current group until the next column would overflow, then starts
        // a new one.
        var grupper = new List<List<(int kolumn, float w)>>();
        var aktuell = new List<(int kolumn, float w)>();
        float summa = 0;
        foreach (var k in kolumner)
        {
            // The Count check puts a column wider than the page in a group of its own instead of
            // an empty one; widths 200, 200, 200 on 500 points give [200, 200] and [200].
            if (aktuell.Count > 0 && summa + k.w > bredd)
            {
                grupper.Add(aktuell);
                aktuell = [];
                summa = 0;
            }
            aktuell.Add(k);
            summa += k.w;
        }
        if (aktuell.Count > 0)
            grupper.Add(aktuell);
        return grupper;
    }

    /// <summary>
    /// Every column of the group must use up one cell or a spanned slot, in order, because each
    /// nyCell call creates the next cell in table order and rows would shift otherwise.
    /// </summary>
    private static void Rad(Kalkylblad blad, Utskriftsinställningar inst, int rad,
        List<(int kolumn, float w)> grupp, Func<ITableCellContainer> nyCell)
    {
        float höjd = (float)blad.Radhöjd(rad) * PunkterPerBildpunkt;
        for (int i = 0; i < grupp.Count; i++)
        {
            int kolumn = grupp[i].kolumn;
            var adress = new CellAdress(rad, kolumn);

            int span = 1;
            // Skips the merge lookup on sheets without merges.
            var sammanfogat = blad.Sammanfogade.Count > 0 ? blad.SammanfogatVid(adress) : null;
            if (sammanfogat is { } s)
            {
                // Reached for covered cells whose merge starts in an earlier group or row; they
                // get an empty cell of row height with the merge's fill so the row stays aligned.
                if (s.Start != adress)                  // övertäckt av en sammanfogad ruta
                {
                    var dolda = nyCell().Height(höjd);
                    if (blad.VisatFormat(s.Start).Fyllning is { } fs)
                        dolda.Background(Hex(fs));
                    continue;
                }
            }

            var värde = blad.HämtaVärde(adress);
            var format = blad.VisatFormat(adress);
            var tf = Talformat.Formatera(värde, format.Talformat);
            // Without explicit alignment numbers go right, text left, and anything else centered.
            var just = format.Justering != Justering.Standard ? format.Justering
                : värde.ÄrTal ? Justering.Höger : värde.ÄrText ? Justering.Vänster : Justering.Centrerad;

            // Textrutor spannas över tomma, formatlösa rutor till höger.
            span = 1;
            if (värde.ÄrText && just == Justering.Vänster)
            {
                // Rough text width: 0.55 of the font size per character plus 6 points, so 20
                // characters take 20·9·0.55+6 = 105 points.
                float breddPunkter = tf.Text.Length * Teckenstorlek * 0.55f + 6f;
                float bredd = grupp[i].w;
                // Lets left-aligned text spill into neighbours to the right while it doesn't fit,
                // stopping at a non-empty, filled or bordered cell or at the group's end.
                while (bredd < breddPunkter && i + span < grupp.Count)
                {
                    var granne = blad.HämtaVärde(new CellAdress(rad, grupp[i + span].kolumn));
                    if (!granne.ÄrTom)
                        break;
                    var gf = blad.VisatFormat(new CellAdress(rad, grupp[i + span].kolumn));
                    if (gf is null || gf.Fyllning is not null || gf.HarKanter)
                        break;
                    bredd += grupp[i + span].w;
                    span++;
                }
            }
            // A merge overrides the spill: the span covers this group's columns up to the merge's
            // last column, hidden columns being absent from the group.
            if (sammanfogat is { } spann)
            {
                span = 1;
                while (i + span < grupp.Count && grupp[i + span].kolumn <= spann.Slut.Kolumn)
                    span++;
            }

            var ruta = nyCell();
            if (span > 1)
                ruta.ColumnSpan((uint)span);

            // Fast radhöjd, även för tomma rutor.
            var innehåll = ruta.Height(höjd);
            if (format.Fyllning is { } bakgrund0)
                innehåll = innehåll.Background(Hex(bakgrund0));
            if (inst.Rutnät)
                innehåll = innehåll.Border(0.4f).BorderColor("#D3DAE1");
            // All four edges share one colour, taken from the first edge present in the order top,
            // bottom, left, right; absent edges get width 0.
            if (format.HarKanter)
            {
                var farg = (format.Överkant ?? format.Underkant ?? format.Vänsterkant ?? format.Högerkant)!.Färg;
                innehåll = innehåll.BorderTop(Kantbredd(format.Överkant)).BorderBottom(Kantbredd(format.Underkant))
                    .BorderLeft(Kantbredd(format.Vänsterkant)).BorderRight(Kantbredd(format.Högerkant))
                    .BorderColor(Hex(farg));
            }
            innehåll = innehåll.PaddingHorizontal(3).AlignMiddle();
            innehåll = just switch
            {
                Justering.Centrerad => innehåll.AlignCenter(),
                Justering.Höger => innehåll.AlignRight(),
                _ => innehåll.AlignLeft()
            };

            if (!värde.ÄrTom)
            {
                // Scales relative to the standard size, so a cell at 1.5 times standard is drawn
                // at 13.5 points.
                float teckenstorlek = Teckenstorlek * (float)((format.Storlek ?? Cellformat.Standardstorlek) / Cellformat.Standardstorlek);
                // Wrapped non-numeric text gets as many lines as fit the row height at 1.25 line
                // spacing, at least one; a 36-point row at 9 points gives (36−2)/11.25 → 3 lines.
                // Everything else is clamped to one line with an ellipsis.
                int radbryt = format.Radbryt && !värde.ÄrTal
                    ? Math.Max(1, (int)((höjd - 2) / (teckenstorlek * 1.25f))) : 1;
                var text = innehåll.Text(tf.Text).FontSize(teckenstorlek).ClampLines(radbryt, "…");
                if (format.Typsnitt is { } t)
                    text.FontFamily([t, ..Typsnitt]);
                // Errors get a fixed colour; otherwise the number format's colour wins over the
                // cell's text colour.
                if ((värde.ÄrFel ? (uint?)0xFFC4453A : tf.Färg ?? format.Textfärg) is { } färg)
                    text.FontColor(Hex(färg));
                if (format.Fet) text.Bold();
                if (format.Kursiv) text.Italic();
                if (format.Understruken) text.Underline();
            }
            // Skips the columns the span already covered.
            i += span - 1;
        }
    }

    /// <summary>
    /// Drops the alpha byte: 0xFF336699 becomes "#336699".
    /// </summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any other line type, thin included, is drawn at 0.6 points.
    /// </summary>
    internal static float Kantbredd(Kantlinje? k) => k is null ? 0f : k.Typ switch
    {
        Linjetyp.Mellan => 1.2f,
        Linjetyp.Tjock => 2f,
        Linjetyp.Dubbel => 1.6f,
        _ => 0.6f,
    };
}
