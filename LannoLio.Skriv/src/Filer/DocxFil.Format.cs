/*
 * Reads and writes Word documents by turning Open XML elements into the editor's own values for
 * character formats, highlights, paragraph styles, list types, images, table borders, spans, page
 * fields and measurements. The reader gathers the main part, styles, numbering, comment map and a
 * warning set, so that its helpers can resolve references against them. Unsupported content is not
 * rejected; the helpers add a warning text and leave it out or show it in a simpler way.
 */
using System.Globalization;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using F = LannoLio.Skriv.Modell.Formatmall;
using L = LannoLio.Skriv.Modell.Listtyp;

namespace LannoLio.Skriv.Filer;

/// <summary>
/// Läser och skriver Word-dokument i ooxml-formatet (.docx).
/// </summary>
public static partial class DocxFil
{
    // Stil-id och stilnamn som Word använder för varje formatmall.
    private static readonly Dictionary<F, (string StilId, string Namn)> Mallar = new()
    {
        [F.Normal] = ("Normal", "Normal"),
        [F.Titel] = ("Title", "Title"),
        [F.Rubrik1] = ("Heading1", "heading 1"),
        [F.Rubrik2] = ("Heading2", "heading 2"),
        [F.Rubrik3] = ("Heading3", "heading 3"),
        [F.Citat] = ("Quote", "Quote"),
    };

    // ───── Läsning ─────

    private sealed partial class Läsare
    {
        public MainDocumentPart huvud;
        /// <summary>
        /// Maps each run to its comment text. Kommentar returns null for runs that are not in the
        /// map.
        /// </summary>
        public Dictionary<Run, string> kommentarAv;
        public Dictionary<string, Style> stilar;
        public Numbering numrering;
        /// <summary>
        /// A set, so a warning raised by many images or runs is stored only once.
        /// </summary>
        public HashSet<string> varningar;
        public List<Stycke> stycken;
        public SectionProperties sektion;

        internal string LänkAdress(string id)
        {
            // Looks up the hyperlink relationship by id. An id with no matching relationship gives
            // null.
            HyperlinkRelationship h = huvud.HyperlinkRelationships.FirstOrDefault(r => r.Id == id);
            return h?.Uri.OriginalString;
        }

        internal string Kommentar(Run r)
        {
            return kommentarAv.GetValueOrDefault(r);
        }

        // Känns stilen inte igen på namnet går man uppåt i stilträdet, högst tio steg.
        internal F MallFörStil(string? id, int djup = 0)
        {
            // Cycles in basedOn chains end here: after eleven levels, or at an unknown or null id,
            // the id itself is matched by name.
            if (id is null || djup > 10 || !stilar.TryGetValue(id, out Style s))
                return MallAvNamn(id);
            F mall = MallAvNamn(s.StyleName?.Val?.Value ?? id);
            // Only a Normal result leads to the parent style, so a style derived from a heading
            // still maps to that heading.
            return mall != F.Normal ? mall : MallFörStil(s.BasedOn?.Val?.Value, djup + 1);
        }

        internal L? ListtypFörStil(string? id)
        {
            if (id is null || !stilar.TryGetValue(id, out Style s)
                || s.StyleParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value is not { } numId)
                return null;

            return ListtypFörNumrering(numId);
        }

        internal L ListtypFörNumrering(int numId)
        {
            NumberingInstance instans = numrering?.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID is { } x && x.Value == numId);
            int? abs = instans?.AbstractNumId?.Val?.Value;
            AbstractNum mall = numrering?.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId is { } x ? x.Value == abs : abs is null);
            Level nivå = mall?.Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == 0);

            // Utan numreringsinstans blir det ingen lista; saknas formatet på nivå 0 blir det punktlista.
            if (instans is null)
                return L.Ingen;

            NumberFormatValues? fmt = nivå?.NumberingFormat?.Val?.Value;
            if (fmt == NumberFormatValues.None)
                return L.Ingen;
            // Any level-0 format other than bullet or none, such as decimal or lowerLetter, counts
            // as numbered. A missing format falls through to a bullet list.
            if (fmt is { } f && f != NumberFormatValues.Bullet)
                return L.Numrerad;
            return L.Punkt;
        }

        // Bilder i andra format än PNG, JPEG och GIF görs om till PNG när det går.
        internal Bild LäsBild(Drawing d)
        {
            DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent store = d.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
            string rel = d.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault()?.Embed?.Value;
            if (rel is null || store is null) return null;

            // Anchored drawings have no Inline element. They are still read, but are placed inline
            // with the text.
            if (d.Inline is null) varningar.Add("Dokumentet innehåller bilder som flyter fritt på sidan. De visas i nivå med texten.");
            try
            {
                if (huvud.GetPartById(rel) is not ImagePart ip) return null;
                using MemoryStream ms = new MemoryStream();
                using (Stream strom = ip.GetStream()) strom.CopyTo(ms);
                byte[] data = ms.ToArray();
                // Conversion is tried only when the size probe cannot read the original bytes.
                byte[] png = Bild.Storlek(data) is null ? Bild.TillPng(data) : null;
                if (png is not null) data = png;
                (string typ, int bredd, int höjd)? info = Bild.Storlek(data);
                if (info is null)
                {
                    varningar.Add("Dokumentet innehåller bilder i ett format som inte stöds (bara PNG, JPEG och GIF).");
                    return null;
                }

                // Extents are in EMU, and 12700 EMU make one point, so a Cx of 1270000 gives a
                // width of 100 pt. A missing value gives 0.
                double vBredd = (store.Cx?.Value ?? 0L) / (double)EmuPerPunkt;
                double vHöjd = (store.Cy?.Value ?? 0L) / (double)EmuPerPunkt;
                return new Bild(data, info.Value.typ, vBredd, vHöjd);
            }
            catch (ArgumentOutOfRangeException) { return null; }
        }
    }

    private static Teckenformat Format(RunProperties rPr, double mallstorlek)
    {
        if (rPr is null) return Teckenformat.Standard;
        // w:sz is in half-points, so "24" becomes 12 pt.
        double? storlek = double.TryParse(rPr.FontSize?.Val?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double hp)
            ? hp / 2 : null;
        // En storlek som är densamma som mallens sparas inte.
        if (storlek is { } s && Math.Abs(s - mallstorlek) < 0.01) storlek = null;
        // Only a six-digit hex colour other than black is kept, with full alpha added, so "FF0000"
        // becomes 0xFFFF0000. "auto" and black give null.
        string farg = rPr.Color?.Val?.Value;
        Teckenformat f = new()
        {
            Fet = Påslagen(rPr.Bold),
            Kursiv = Påslagen(rPr.Italic),
            Understruken = rPr.Underline?.Val is { } u && u.Value != UnderlineValues.None,
            Genomstruken = Påslagen(rPr.Strike) || Påslagen(rPr.DoubleStrike),
            Färg = farg is { Length: 6 } && farg != "000000" && uint.TryParse(farg, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb)
                ? 0xFF00_0000 | rgb : null,
            Storlek = storlek,
        };
        // Calibri är standardtypsnittet och lagras inte.
        string typsnitt = rPr.RunFonts?.Ascii?.Value;
        return f with
        {
            Typsnitt = typsnitt is not null and not "Calibri" ? typsnitt : null,
            Överstrykning = Överstrykning(rPr),
        };
    }

    private static uint? Överstrykning(RunProperties rPr)
    {
        if (rPr.Highlight?.Val?.Value is { } high && high != HighlightColorValues.None)
        {
            // The highlight's XML name is matched, ignoring case, against the names in the table.
            // A name that is not found gives a default tuple with rgb 0 and falls back to the
            // first entry's colour.
            string namn = ((IEnumValue)high).Value;
            uint rgb = Teckenformat.Överstrykningsfärger.FirstOrDefault(
                x => x.Item3.Equals(namn, StringComparison.OrdinalIgnoreCase)).Item2;
            return rgb != 0 ? rgb : Teckenformat.Överstrykningsfärger[0].Item2;
        }
        // Run shading is used as the highlight when no named highlight is set. White is treated as
        // no highlight, so fill "FFFF00" gives 0xFFFFFF00 and "FFFFFF" gives null.
        if (rPr.Shading?.Fill?.Value is { Length: 6 } bgr && bgr != "auto"
            && uint.TryParse(bgr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint fyll)
            && fyll != 0xFF_FFFF)
        {
            return 0xFF00_0000 | fyll;
        }
        return null;
    }

    /// <summary>
    /// Writes a single-line border of size 4, in eighths of a point, or an explicit nil border that
    /// hides any inherited one.
    /// </summary>
    internal static T Kant<T>(bool med) where T : BorderType, new() => med
        ? new T { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" }
        : new T { Val = BorderValues.Nil };

    internal static int Kolumnspann(TableCell c)
        => Math.Max(1, c.TableCellProperties?.GridSpan?.Val?.Value ?? 1);

    internal static bool ÄrTabbstopp(OpenXmlElement e)
        => e.Parent is Tabs;

    internal static string Fältplatshållare(string instr)
        => instr?.Trim().Split(' ')[0].ToUpperInvariant() switch
        {
            "PAGE" => "{sida}",
            "NUMPAGES" or "SECTIONPAGES" => "{sidor}",
            _ => ""
        };

    internal static double TwipsTillCm(double? twips, double standard)
        => twips is > 0 ? Math.Round(twips.Value / 1440d * 2.54, 2) : standard;

    internal static double? TwipsTillPunkter(string twips)
        => double.TryParse(twips, NumberStyles.Integer, CultureInfo.InvariantCulture, out double t)
            ? t / 20d : null;

    // Booleska element kan slås av med val="0" eller "false".
    internal static bool Påslagen(OnOffType v) => v is not null && (v.Val == null || v.Val.Value);
}
