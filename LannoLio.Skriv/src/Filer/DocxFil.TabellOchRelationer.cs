/*
 * Converts a Word table into a flat run of paragraphs, each tied by a Cellplats to its row and
 * column, and supplies helpers that add numbering instances, image parts, hyperlink relationships
 * and comment numbers while saving. LäsTabell works in three passes: it first sizes the grid, then
 * walks the rows to record merged-cell spans and fill colours while emitting paragraphs bound to a
 * provisional Tabell, and finally rebinds those paragraphs to the finished Tabell. The save
 * helpers each keep a caller-owned dictionary or list, so repeated images, addresses and comment
 * ids map back to the part, relationship or number created the first time.
 */
using System.Globalization;
using System.IO.Compression;
using System.Collections.Immutable;
using Avalonia.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace LannoLio.Skriv.Filer;

/// <summary>
/// Läser och skriver dokument i Office Open XML (.docx) med OpenXML SDK.
/// </summary>
public static partial class DocxFil
{
    /// <summary>
    /// Läser en tabell till stycken med cellplatser. Kolumnbredder, sammanfogade celler, cellfärger,
    /// rubrikrad och dolda kantlinjer förs över till tabellen.
    /// </summary>
    private static void LäsTabell(
        Table t, List<Stycke> stycken,
        Func<string, int, Formatmall> läsFormatmall,
        Func<string, Listtyp?> läsListtyp, Func<int, Listtyp> listtyp,
        Func<Drawing, Bild?> läsBild, HashSet<string> varningar,
        Func<string, string> länkFör, Func<Run, string?>? kommentarFör = null)
    {
        // When the last paragraph already sits in a cell, an empty paragraph is put in between, so
        // the new table's cells do not follow straight after another table's cells.
        if (stycken.Count > 0 && stycken[^1].Cell is not null)
        {
            stycken.Add(Stycke.Tomt);
        }

        // Rows with no cells are dropped here, so r below counts only rows that have cells.
        var rader = t.Elements<TableRow>().Select(rad => rad.Elements<TableCell>().ToList())
                .Where(rad => rad.Count > 0).ToList();
        if (rader.Count == 0)
        {
            return;
        }

        // Grid column widths that are missing or do not parse become 0, which later rules out
        // using them.
        var bredder = t.GetFirstChild<TableGrid>()?.Elements<GridColumn>()
            .Select(g => double.TryParse(g.Width?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 0)
            .ToList() ?? [];
        // The column count is the larger of the grid size and the widest row summed over
        // Kolumnspann; for example, a three-column grid with a row whose two cells each give 2
        // yields 4 columns.
        int antalKolumner = Math.Max(bredder.Count, rader.Max(rad => rad.Sum(Kolumnspann)));

        // Stored widths are kept only when there is one for every column and all are positive;
        // otherwise the columns are made even.
        var tabell = bredder.Count == antalKolumner && bredder.All(w => w > 0)
            ? Tabell.Med(bredder)
            : Tabell.Jämn(antalKolumner);

        // Marks where this table's paragraphs start, so the final pass rebinds only them.
        int början = stycken.Count;
        // Keyed by the anchor cell's row and column; the value holds how many rows and columns the
        // merge covers.
        var spann = new Dictionary<(int rad, int kolumn), (int rader, int kolumner)>();
        var bakgrunder = ImmutableDictionary.CreateBuilder<(int, int), uint>();

        for (int r = 0; r < rader.Count; r++)
        {
            int k = 0;
            foreach (var cell in rader[r])
            {
                var innehåll = new List<Stycke>();

                // En cell i forts-raden vid sammanfogning lämnas tom: innehållet står i ankarraden.
                var forts = cell.TableCellProperties?.VerticalMerge is { } vm && vm.Val?.Value != MergedCellValues.Restart;
                if (forts)
                {
                    // The anchor is the span in the same column that ends just above this row: an
                    // anchor at row 1 with 1 row matches row 2 (1+1=2) and becomes 2 rows, then
                    // matches row 3 (1+2=3). If no anchor matches, the continuation is dropped.
                    var ankare = spann.Keys.Where(p => p.kolumn == k && p.rad < r && p.rad + spann[p].rader == r)
                                          .Select(p => (Nullable<(int, int)>)p).FirstOrDefault();
                    if (ankare is var (ar, ak))
                    {
                        spann[(ar, ak)] = (spann[(ar, ak)].rader + 1, spann[(ar, ak)].kolumner);
                    }
                }
                else
                {
                    if (Kolumnspann(cell) > 1 || cell.TableCellProperties?.VerticalMerge is not null)
                    {
                        // A new span starts with one row, and its width is cut to the columns that
                        // remain: at k=2 of 4 columns, a value of 3 becomes 2.
                        spann[(r, k)] = (1, Math.Min(Kolumnspann(cell), antalKolumner - k));
                    }

                    // Only a six-character hex fill counts as a colour.
                    if (cell.TableCellProperties?.Shading?.Fill?.Value is { Length: 6 } fyllning
                        && fyllning != "auto" && uint.TryParse(fyllning, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var färg))
                    {
                        // The top byte is set to FF for full opacity, so fill FF0000 becomes
                        // 0xFFFF0000.
                        bakgrunder[(r, k)] = 0xFF000000 | färg;
                    }
                }

                if (cell.Descendants<Table>().Any())
                {
                    varningar.Add("Dokumentet har tabeller i tabeller. De inre visas som vanlig text i cellen.");
                }

                if (!forts)
                {
                    // Descendants also reaches paragraphs inside nested tables, so their text
                    // lands flat in this cell.
                    foreach (var p in cell.Descendants<Paragraph>())
                    {
                        innehåll.AddRange(LäsStycken(p, läsFormatmall, läsListtyp, listtyp, läsBild, varningar, länkFör, kommentarFör));
                    }
                }

                // Every cell yields at least one paragraph, which keeps each grid slot filled,
                // continuation cells included.
                if (innehåll.Count == 0)
                {
                    innehåll.Add(Stycke.Tomt);
                }

                // En cell som spänner över flera kolumner ger sitt innehåll i den första kolumnen
                // och ett tomt stycke i var och en av de övriga.
                for (int rd = 0; rd < Kolumnspann(cell) && k < antalKolumner; rd++)
                {
                    // The first column a cell covers gets its content, and each further column
                    // gets one empty paragraph, so k still tracks the true grid column for the
                    // next cell.
                    foreach (var stycke in rd == 0 ? innehåll : [Stycke.Tomt])
                    {
                        // Page breaks and spacing before and after are cleared inside cells; the
                        // Cellplats points at the provisional table for now.
                        stycken.Add(stycke with
                        {
                            Cell = new Cellplats(tabell, r, k),
                            NySidaFöre = false,
                            Avstånd = stycke.Avstånd with { Före = null, Efter = null },
                        });
                    }
                    k++;
                }
            }

            // Kolumner som raden inte fyller får tomma stycken.
            while (k < antalKolumner)
            {
                // Padding gives each row exactly antalKolumner slots, so short rows still fill the
                // grid.
                stycken.Add(Stycke.Tomt with { Cell = new Cellplats(tabell, r, k) });
                k++;
            }
        }

        // Only spans that really cover more than one row or column are kept as merges; the header
        // flag reads the first row element, empty or not.
        var byggd = tabell with
        {
            Sammanfogade = spann.Where(x => x.Value.rader > 1 || x.Value.kolumner > 1)
                                .Select(x => new Cellspann(x.Key.rad, x.Key.kolumn, x.Value.rader, x.Value.kolumner)).ToArray().ToImmutableArray(),
            Cellfärger = bakgrunder.ToImmutable(),
            Rubrikrad = t.Elements<TableRow>().FirstOrDefault()?.TableRowProperties?.GetFirstChild<TableHeader>() is not null,
        };

        // En tabell vars övre kant och inre linjer alla är satta till Nil får stilen UtanRamar, annars Rutnät.
        var kanter = t.GetFirstChild<TableProperties>()?.TableBorders;
        // The style is UtanRamar only when the top, inside horizontal and inside vertical borders
        // are all Nil; any other or missing value gives Rutnät.
        byggd = byggd with
        {
            Stil = kanter?.TopBorder?.Val?.Value == BorderValues.Nil
                && kanter.InsideHorizontalBorder?.Val?.Value == BorderValues.Nil
                && kanter.InsideVerticalBorder?.Val?.Value == BorderValues.Nil
                ? Tabellstil.UtanRamar : Tabellstil.Rutnät,
        };
        tabell = byggd;
        // The paragraphs captured the table value made before spans, colours and style were known,
        // so each is pointed at the finished table.
        for (int i = början; i < stycken.Count; i++)
        {
            if (stycken[i].Cell is { } mål)
            {
                stycken[i] = stycken[i] with { Cell = mål with { Tabell = tabell } };
            }
        }
    }

    /// <summary>
    /// Lägger till en numreringsinstans som pekar på den abstrakta numreringen och startar om
    /// nivå 0 på 1. Ger instansens id.
    /// </summary>
    private static int SkapaOmstart(List<NumberingInstance> nummer, int abstraktId)
    {
        // Ids follow list position, starting at 1, so the caller must add instances only through
        // this method to keep them unique.
        int numId = nummer.Count + 1;
        // The level-0 override makes this instance count from 1 again while sharing the abstract
        // numbering's formatting.
        nummer.Add(new NumberingInstance(
            new AbstractNumId { Val = abstraktId },
            new LevelOverride(new StartOverrideNumberingValue { Val = 1 }) { LevelIndex = 0 }) { NumberID = numId });
        return numId;
    }

    /// <summary>
    /// Lägger bilden som en bilddel i paketet och ger relationens id. Samma datavektor återanvänder sin del.
    /// </summary>
    private static string SkapaBildrelation(MainDocumentPart huvud, Dictionary<byte[], string> bilddelar, Bild bild)
    {
        // An image whose Data is already a key reuses its part and relationship instead of adding
        // another copy.
        if (bilddelar.TryGetValue(bild.Data, out var id))
        {
            return id;
        }
        // Only jpeg and gif are mapped to their own types; any other Typ is stored as PNG.
        var del = huvud.AddImagePart(bild.Typ switch { "jpeg" => ImagePartType.Jpeg, "gif" => ImagePartType.Gif, _ => ImagePartType.Png });
        using (var data = new MemoryStream(bild.Data))
        {
            del.FeedData(data);
        }

        // The new relationship id is remembered under the same data for later calls.
        return bilddelar[bild.Data] = huvud.GetIdOfPart(del);
    }

    /// <summary>Lägger till en extern hyperlänkrelation för adressen och ger dess id, eller null om adressen inte är en giltig URI. Samma adress ger samma id.</summary>
    private static string? SkapaHyperlänkrelation(MainDocumentPart huvud, Dictionary<string, string?> länkar, string adress)
    {
        // Cached results include null, so an address that failed to parse is not tried again.
        if (länkar.TryGetValue(adress, out var id))
        {
            return id;
        }

        try
        {
            // The relationship is marked external, and relative addresses are accepted as well as
            // absolute ones.
            id = huvud.AddHyperlinkRelationship(new Uri(adress, UriKind.RelativeOrAbsolute), true).Id;
        }
        catch (UriFormatException)
        {
            // An unparsable address yields null, so the caller can leave the link out.
            id = null;
        }

        return länkar[adress] = id;
    }

    /// <summary>Kommentarsnumret för ett kommentar-id; ett nytt id får nästa nummer i tur och ordning.</summary>
    private static int KommentarsnumretFör(Dictionary<string, int> kommentarnr, string id)
        => kommentarnr.TryGetValue(id, out var nr) ? nr : kommentarnr[id] = kommentarnr.Count;
}
