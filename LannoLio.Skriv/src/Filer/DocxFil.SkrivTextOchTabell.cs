/*
 * Converts the model's formatted text bits and table-cell paragraphs into Word document elements.
 * Run maps one text bit's character format to run properties and splits its text at tabs and
 * newlines into text, tab and break children. Tabellxml walks a contiguous range of cell
 * paragraphs, starting a row whenever the row index changes and a cell whenever the cell position
 * changes. It hands each paragraph to the caller's styckexml callback, saying whether that
 * paragraph starts and ends its cell. Column widths are fractions of the text width, scaled to
 * twips.
 */
using System.Globalization;
using LannoLio.Skriv.Modell;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace LannoLio.Skriv.Filer;

/// <summary>
/// Läser och skriver Word-dokument (.docx) enligt OOXML.
/// </summary>
public static partial class DocxFil
{
    /// <summary>
    /// Builds one run, adding only the properties the format actually sets.
    /// </summary>
    private static Run Run(Textbit b)
    {
        var rPr = new RunProperties();
        var format = b.Format;
        if (format.Typsnitt is { } typsnitt)
            rPr.Append(new RunFonts
                { Ascii = typsnitt, HighAnsi = typsnitt, ComplexScript = typsnitt });
        if (format.Fet) rPr.Append(new Bold());
        if (format.Kursiv) rPr.Append(new Italic());
        if (format.Genomstruken) rPr.Append(new Strike());
        if (format.Färg is { } färg)
            rPr.Append(new Color { Val = Hex(färg) });
        else if (format.Länk is not null)
            rPr.Append(new Color { Val = Hex(Teckenformat.Länkfärg) });
        if (format.Storlek is { } storlek)
            rPr.Append(new FontSize { Val = Halvpunkter(storlek) });
        Shading? skuggning = null;
        if (format.Överstrykning is { } överstryk)
        {
            // Finds the entry whose Item2 equals the highlight colour; if none matches,
            // FirstOrDefault yields a default tuple whose Item3 is null.
            var ordfärg = Teckenformat.Överstrykningsfärger.FirstOrDefault(
                f => f.Item2 == överstryk).Item3;
            // Word highlight accepts only named colours, so an unmatched colour falls back to
            // shading with the exact fill.
            if (ordfärg is not null)
                rPr.Append(new Highlight
                    { Val = new HighlightColorValues(ordfärg) });
            else
                skuggning = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Fill = Hex(överstryk),
                    Color = "auto"
                };
        }
        if (format.Understruken || format.Länk is not null)
            rPr.Append(new Underline { Val = UnderlineValues.Single });
        // Shading follows the underline in the schema's run-property order.
        if (skuggning is not null) rPr.Append(skuggning);
        var run = new Run();
        // An unformatted run gets no empty properties element.
        if (rPr.HasChildren) run.Append(rPr);

        // Radbrytning och tabb som riktiga OOXML-element inom runnen.
        var start = 0;
        // The loop runs to Length inclusive so the segment after the last separator is flushed.
        // For "a\tb", i=1 emits Text "a" and a TabChar; i=3 emits Text "b". For "\n\n", two Breaks
        // are emitted and no empty Text, because i > start fails.
        for (var i = 0; i <= b.Text.Length; i++)
        {
            if (i < b.Text.Length && b.Text[i] is not ('\t' or '\n')) continue;
            // Preserve keeps leading and trailing spaces, which Word would otherwise collapse.
            if (i > start) run.Append(new Text(b.Text[start..i])
                { Space = SpaceProcessingModeValues.Preserve });
            if (i < b.Text.Length)
                run.Append(b.Text[i] == '\t' ? new TabChar() : (OpenXmlElement)new Break());
            start = i + 1;
        }
        return run;
    }

    /// <summary>Konverterar centimeter till twips (1/1440 tum, 1 cm ≈ 567).</summary>
    private static int Cm(double cm) => (int)Math.Round(cm / 2.54 * 1440);

    /// <summary>Konverterar en punktstorlek till en twips-sträng.</summary>
    private static string Twips(double punkter) =>
        ((int)Math.Round(punkter * 20)).ToString(CultureInfo.InvariantCulture);

    /// <summary>Bygger tabellen som slutliga cellavstycken [start..slut],
    /// med mergade celler, fyllningar och kanter enligt tabellutseendet.
    /// <paramref name="textbredd"/> är sidans textyta i twips.</summary>
    private static Table Tabellxml(Textdokument dok, int start, int slut,
        Func<Stycke, bool, bool, Paragraph> styckexml, int textbredd)
    {
        // The table is taken from the first paragraph, so every paragraph in the range must have a
        // Cell in that table.
        var tabell = dok.Stycken[start].Cell!.Tabell;
        // Widths are fractions of the text width, e.g. 0.25 × 9000 = 2250 twips.
        var kolumnbredder = tabell.Kolumnbredder
            .Select(bredd => (int)Math.Round(bredd * textbredd)).ToArray();
        var (topp, botten, vänster, höger) =
            Tabellutseende.Kanter(tabell.Stil);
        // Inside horizontal lines reuse the bottom border and inside vertical lines the left one.
        // Fixed layout keeps the grid widths. Cell margins are 45 twips vertically and 108
        // horizontally.
        var tabellEl = new Table(
            new TableProperties(
                new TableWidth
                {
                    Width = kolumnbredder.Sum().ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Dxa
                },
                new TableBorders(
                    Kant<TopBorder>(topp),
                    Kant<LeftBorder>(vänster),
                    Kant<BottomBorder>(botten),
                    Kant<RightBorder>(höger),
                    Kant<InsideHorizontalBorder>(botten),
                    Kant<InsideVerticalBorder>(vänster)),
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableCellMarginDefault(
                    new TopMargin { Width = "45", Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin
                    {
                        Width = 108, Type = TableWidthValues.Dxa
                    },
                    new BottomMargin { Width = "45", Type = TableWidthUnitValues.Dxa },
                    new TableCellRightMargin
                    {
                        Width = 108, Type = TableWidthValues.Dxa
                    })),
            new TableGrid(kolumnbredder.Select(
                b => new GridColumn { Width = b.ToString(CultureInfo.InvariantCulture) })));
        // rad and cell persist across paragraphs. cell stays null for a horizontally covered
        // position, so that position's paragraphs are not written.
        TableRow? rad = null;
        TableCell? cell = null;
        Cellplats? föregåendeCell = null;
        for (var i = start; i <= slut; i++)
        {
            var s = dok.Stycken[i];
            var plats = s.Cell!;
            // The first paragraph always opens a row.
            if (föregåendeCell is null || plats.Rad != föregåendeCell.Rad)
            {
                tabellEl.Append(rad = new TableRow());
                if (tabell.Rubrikrad && plats.Rad == 0)
                    rad.Append(new TableRowProperties(new TableHeader()));
            }
            if (!Cellplats.SammaCell(plats, föregåendeCell))
            {
                // The column is clamped to the last grid column so it always indexes a width.
                var kolumn = Math.Min(plats.Kolumn, kolumnbredder.Length - 1);
                var spann = tabell.SpannVid(plats.Rad, kolumn);
                var täckt = tabell.ÄrTäckt(plats.Rad, kolumn);
                // A covered position gets no cell when the covering span starts in another column
                // or on the same row. A position covered in the span's own column on a later row
                // falls through and becomes a vertical-merge continuation cell.
                if (täckt && spann is { } sp && (sp.Kolumn != kolumn
                    || sp.Rad == plats.Rad))
                {
                    // Täckt av en sammanfogning åt sidan: ingen egen cell.
                    cell = null;
                }
                else
                {
                    // The cell width sums the spanned grid columns, e.g. 2 columns from column 1
                    // with widths 2250, 3000 and 3000 gives 6000.
                    var kolumner = spann?.Kolumner ?? 1;
                    var cellPr = new TableCellProperties(
                        new TableCellWidth
                        {
                            Width = kolumnbredder.Skip(kolumn).Take(kolumner)
                                .Sum().ToString(CultureInfo.InvariantCulture),
                            Type = TableWidthUnitValues.Dxa
                        });
                    if (kolumner > 1)
                        cellPr.Append(new GridSpan
                            { Val = kolumner });
                    // A null Val marks a continuation of the merge, and Restart marks the top
                    // cell.
                    if (spann is { Rader: > 1 })
                        cellPr.Append(new VerticalMerge
                        {
                            Val = täckt ? null : MergedCellValues.Restart
                        });
                    // Only uncovered cells are filled; the fill keeps the low 24 bits as six hex
                    // digits.
                    if (!täckt
                        && Tabellutseende.Fyllning(tabell,
                            plats.Rad, kolumn) is { } fyllning)
                        cellPr.Append(new Shading
                        {
                            Val = ShadingPatternValues.Clear,
                            Color = "auto",
                            Fill = (fyllning & 0xFFFFFF).ToString(
                                "X6", CultureInfo.InvariantCulture)
                        });
                    // rad is non-null because the first iteration always creates a row.
                    rad!.Append(cell = new TableCell(cellPr));
                }
            }
            // Är detta cellens sista stycke?
            var cellSlut = i == slut || !Cellplats.SammaCell(
                dok.Stycken[i + 1].Cell, plats);
            // cellSlut is true at slut or when the next paragraph is in another cell; because of
            // short-circuiting, i + 1 is read only before slut. The second argument marks the
            // cell's first paragraph.
            cell?.Append(styckexml(s,
                !Cellplats.SammaCell(plats, föregåendeCell), cellSlut));
            föregåendeCell = plats;
        }
        return tabellEl;
    }
}
