/*
 * Reads and writes OpenDocument spreadsheet packages, which are ZIP archives of XML parts. Läs
 * loads content.xml, styles.xml and settings.xml. It builds one Stilbok over the style and content
 * parts and turns each table element into a Kalkylblad, with all sheets sharing one warning list,
 * and then recalculates the workbook. Skriv writes the uncompressed mimetype entry, the manifest,
 * one object folder per chart, and then styles, settings and content. The content document is
 * built first, with the same Regelstilar instance that Stilfilen then reads. Formatkod turns ODF
 * data styles into number-format codes, and SkapaDatastil turns codes back into data styles.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using LannoLio.Kalkyl.Motor;
using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// OpenDocument-kalkylark (<c>.ods</c>) — ZIP med <c>content.xml</c>, <c>styles.xml</c> och
/// <c>settings.xml</c>.
/// </summary>
public static class OdsFil
{
    /// <summary>
    /// Element and attribute names are built from these namespace URIs, so reading matches only
    /// nodes in exactly these namespaces; Namnrymder declares the same URIs with fixed prefixes
    /// when writing.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace Number = "urn:oasis:names:tc:opendocument:xmlns:datastyle:1.0";
    private static readonly XNamespace Config = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";
    private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private static readonly XNamespace Of = "urn:oasis:names:tc:opendocument:xmlns:of:1.2";

    /// <summary>
    /// Written as the content of the first, uncompressed ZIP entry and as the media type of the
    /// root entry in the manifest.
    /// </summary>
    public const string Mimetyp = "application/vnd.oasis.opendocument.spreadsheet";

    /// <summary>
    /// Pixels per inch for every length conversion in both directions: 0.25in becomes 24 px, and 24
    /// px is written back as 0.25in.
    /// </summary>
    private const double BildpunkterPerTum = 96;

    public static Inläsning Läs(string sökväg)
    {
        // The archive stays open for the whole read because LäsTabell passes it to DiagramOds.Läs
        // for embedded chart objects.
        using var zip = ZipFile.OpenRead(sökväg);
        var innehåll = Hämta(zip, "content.xml");
        var stilbokXml = Hämta(zip, "styles.xml");
        var inställningar = Hämta(zip, "settings.xml");
        var varningar = new List<string>();
        // Only table elements directly under office:spreadsheet count as sheets, and their
        // document order becomes the workbook's sheet order.
        var tabeller = innehåll.Descendants(Office + "spreadsheet").Elements(Table + "table")
            .ToList();
        if (tabeller.Count == 0)
            throw new InvalidDataException("Filen innehåller inget kalkylblad.");

        // Styles are indexed from styles.xml first and content.xml second, so a content style with
        // the same family and name overwrites the styles.xml entry.
        var stilbok = new Stilbok(stilbokXml, innehåll);
        // ToList forces every sheet to be read now, while the archive captured by the lambda is
        // still open; the archive is disposed when Läs returns.
        var alla = tabeller.Select(t => LäsTabell(zip, t, stilbok, innehåll,
            inställningar, varningar)).ToList();
        // Cacheade värden i filen är de senast beräknade; gör allt konsekvent.
        var bok = new Arbetsbok(alla);
        bok.RäknaOmAllt();
        return new Inläsning(bok, varningar);

        static XDocument Hämta(ZipArchive zip, string namn)
        {
            // A missing part becomes a document with a single un-namespaced root, so every later
            // Descendants query on it finds nothing instead of failing.
            var post = zip.GetEntry(namn);
            if (post is null)
                return new XDocument(new XElement("tom"));
            using var ström = post.Open();
            // Whitespace is preserved so that text inside text:p reaches Celltext unchanged.
            return XDocument.Load(ström, LoadOptions.PreserveWhitespace);
        }
    }

    private static Kalkylblad LäsTabell(ZipArchive zip, XElement tabell, Stilbok stilbok,
        XDocument innehåll, XDocument inställningar, List<string> varningar)
    {
        // A table without table:name gets the fixed name "Blad1", which is also the key used for
        // its frozen panes and filter.
        string namn = (string?)tabell.Attribute(Table + "name") ?? "Blad1";
        var blad = new Kalkylblad { Namn = namn };
        // Set when a cell with content falls outside the sheet limits; it produces at most one
        // warning after the rows are read.
        bool utanför = false;

        // Columns are counted across all table-column elements, including those nested in column
        // groups, and each one advances by its repeat count.
        int kolumn = 0;
        foreach (var k in tabell.Descendants(Table + "table-column"))
        {
            int antal = Upprepning(k, "number-columns-repeated");
            var bredd = stilbok.Kolumnbredd((string?)k.Attribute(Table + "style-name"));
            var format = stilbok.Cellformat((string?)k.Attribute(Table + "default-cell-style-name"));
            // Widths are applied to every repeated column up to MaxKolumner. The hidden flag and
            // the column format are applied only when the run repeats fewer than 1000 times, so a
            // long trailing run does not mark thousands of columns.
            for (int n = 0; n < antal && kolumn < CellAdress.MaxKolumner; n++, kolumn++)
            {
                if (bredd is { } b)
                    blad.SättKolumnbredd(kolumn, b);
                var synlighet = (string?)k.Attribute(Table + "visibility");
                if ((synlighet == "collapse" || synlighet == "filter") && antal < 1000)
                    blad.SättKolumnDold(kolumn, true);
                if (format is not null && !format.ÄrStandard && antal < 1000)
                    blad.SättKolumnformat(kolumn, format);
            }
        }

        var diagram = new List<Diagram>();
        // Frames in table:shapes are read with a null anchor; frames inside cells are read later
        // with the cell as anchor.
        foreach (var ram in tabell.Element(Table + "shapes")?.Elements(DiagramOds.Draw + "frame")
                            ?? Enumerable.Empty<XElement>())
            if (DiagramOds.Läs(zip, ram, null, blad, TillBildpunkter) is { } d)
                diagram.Add(d);

        // Covered cells are counted as positions so that column indexes stay aligned after a
        // merged cell.
        static bool ÄrCell(XElement e) =>
            e.Name == Table + "table-cell" || e.Name == Table + "covered-table-cell";

        int rad = 0;
        // Each entry pairs a validation name with the block of cells it covers; the names are
        // resolved against the document's validations after all rows are read.
        var valideringar = new List<(string, Område)>();
        var sammanfogade = new List<Område>();
        foreach (var r in tabell.Descendants(Table + "table-row"))
        {
            // Row heights are skipped for runs of more than 1000 rows, and also when the row style
            // has no custom height.
            int antalRader = Upprepning(r, "number-rows-repeated");
            if (antalRader <= 1000
                && stilbok.Radhöjd((string?)r.Attribute(Table + "style-name")) is { } höjd)
                for (int n = 0; n < antalRader && rad + n < CellAdress.MaxRader; n++)
                    blad.SättRadhöjd(rad + n, höjd);

            int kol = 0;
            // First pass over the row: collects merged areas and validation blocks without
            // creating cells, and advances the column by each cell's repeat count.
            foreach (var c in r.Elements().Where(ÄrCell))
            {
                int upprepade = Upprepning(c, "number-columns-repeated");
                // Only a real table-cell can start a merge. A cell at row 2, column 1 spanning 3
                // columns and 2 rows gives the area (2,1)–(3,3), with each corner clamped to the
                // sheet limits.
                if (c.Name == Table + "table-cell"
                    && (Upprepning(c, "number-columns-spanned") > 1 || Upprepning(c, "number-rows-spanned") > 1)
                    && kol < CellAdress.MaxKolumner && rad < CellAdress.MaxRader)
                    sammanfogade.Add(new Område(new CellAdress(rad, kol),
                        new CellAdress(Math.Min(rad + Upprepning(c, "number-rows-spanned") - 1, CellAdress.MaxRader - 1),
                            Math.Min(kol + Upprepning(c, "number-columns-spanned") - 1, CellAdress.MaxKolumner - 1))));
                var validering = (string?)c.Attribute(Table + "content-validation-name");
                // The validation block covers all repeated rows and columns: at (0,0), with 5
                // repeated rows and 4 repeated columns, it is (0,0)–(4,3).
                if (validering is not null && kol < CellAdress.MaxKolumner && rad < CellAdress.MaxRader)
                    valideringar.Add((validering, new Område(new CellAdress(rad, kol),
                        new CellAdress(Math.Min(rad + antalRader - 1, CellAdress.MaxRader - 1),
                            Math.Min(kol + upprepade - 1, CellAdress.MaxKolumner - 1)))));
                kol += upprepade;
            }

            var synlig = (string?)r.Attribute(Table + "visibility");
            // Both "filter" and "collapse" mark every repeated row as hidden, stopping at
            // MaxRader.
            if (synlig == "filter" || synlig == "collapse")
                for (int n = 0; n < antalRader && rad + n < CellAdress.MaxRader; n++)
                    blad.SättDold(rad + n, true);

            var celler = r.Elements().Where(ÄrCell).ToList();
            // A row run whose cells have no content, no style and no frames is skipped by
            // advancing the row counter, so a run of a million blank rows costs nothing. The
            // counter may pass MaxRader, and the capped loops below then do nothing.
            if (celler.All(c => !HarInnehåll(c) && c.Attribute(Table + "style-name") is null
                                && !c.Elements(DiagramOds.Draw + "frame").Any()))
            {
                rad += antalRader;
                continue;
            }

            // The same cell list is replayed once for each repeated row, with rad advancing as it
            // goes; rows at or beyond MaxRader are dropped.
            for (int n = 0; n < antalRader && rad < CellAdress.MaxRader; n++, rad++)
            {
                int kolumnNr = 0;
                foreach (var c in celler)
                {
                    int upprepade = Upprepning(c, "number-columns-repeated");
                    bool harInnehåll = HarInnehåll(c);
                    var stilnamn = (string?)c.Attribute(Table + "style-name");
                    // Cell-anchored charts are read only on the first repetition, so a repeated
                    // row does not duplicate them.
                    if (n == 0)
                        foreach (var ram in c.Elements(DiagramOds.Draw + "frame"))
                            if (DiagramOds.Läs(zip, ram, new CellAdress(rad, kolumnNr), blad,
                                    TillBildpunkter) is { } d)
                                diagram.Add(d);
                    // Empty cells are skipped when they have no style, or when the run is longer
                    // than 1000 columns. The column index still advances so the following cells
                    // keep their positions.
                    if (!harInnehåll && (stilnamn is null || upprepade > 1000))
                    {
                        kolumnNr += upprepade;
                        continue;
                    }
                    for (int m = 0; m < upprepade; m++, kolumnNr++)
                    {
                        var adress = new CellAdress(rad, kolumnNr);
                        if (!adress.ÄrGiltig)
                        {
                            // Only cells with content raise the warning; styled empty cells beyond
                            // the limits are dropped silently.
                            if (harInnehåll) utanför = true;
                            continue;
                        }
                        var format = stilbok.Cellformat(stilnamn);
                        // A format is stored per cell only when it differs from the column's
                        // format, or from the standard format if the column has none. A cell
                        // without a style name stores nothing and keeps what its column gives.
                        if (format is not null
                            && format != (blad.Kolumnformat(kolumnNr) ?? Cellformat.Standard))
                            blad.SättFormat(adress, format);
                        if (harInnehåll)
                            LäsCell(blad, adress, c);
                    }
                }
            }
        }

        // The warning list is shared by all sheets, so the prefix check keeps this message to a
        // single entry per workbook.
        if (utanför && !varningar.Any(v => v.StartsWith("Bladet har celler utanför")))
            varningar.Add("Bladet har celler utanför A–ZZ eller under rad 1 048 576. De lästes inte in.");
        // After the cells: frozen panes from settings.xml, the autofilter from content.xml,
        // conditional formats, merges, list validations and finally the charts.
        LäsLåstaRutor(inställningar, namn, blad);
        LäsFilter(innehåll, namn, blad);
        ReglerOds.LäsVillkorsformat(tabell, blad, stilbok.Cellformat, varningar);
        if (sammanfogade.Count > 0)
            blad.SättSammanfogade(sammanfogade);
        if (valideringar.Count > 0)
            blad.SättListregler(ReglerOds.Listregler(ReglerOds.LäsValideringar(innehåll), valideringar));
        blad.SättDiagram(diagram);
        return blad;
    }

    private static int Upprepning(XElement e, string attribut) =>
        int.TryParse((string?)e.Attribute(Table + attribut), out var antal) && antal > 0 ? antal : 1;

    private static bool HarInnehåll(XElement c) =>
        c.Attribute(Office + "value-type") is not null
        || c.Attribute(Table + "formula") is not null
        || c.Elements(Text + "p").Any();

    private static void LäsCell(Kalkylblad blad, CellAdress a, XElement c)
    {
        var värde = LäsVärde(c);
        var formel = (string?)c.Attribute(Table + "formula");
        if (formel is not null)
        {
            // The namespace prefix is cut off up to the colon and the '=' is kept: "of:=SUM(A1)"
            // has ":=" at index 2, so the text passed on is "=SUM(A1)". A formula without ":=" is
            // passed on unchanged, together with the cached value from the file.
            int kolon = formel.IndexOf(":=", StringComparison.Ordinal);
            blad.SättFilformel(a, kolon >= 0 ? formel[(kolon + 1)..] : formel,
                Dialekt.OpenFormula, värde, null);
            return;
        }
        blad.SättVärde(a, värde);
    }

    private static Värde LäsVärde(XElement c)
    {
        var typ = (string?)c.Attribute(Office + "value-type");
        switch (typ)
        {
            // Numeric types are parsed with the invariant culture. A percentage stays the stored
            // fraction (0.25 for 25 %), and a missing or unparsable value gives an empty value.
            case "float" or "percentage" or "currency":
                return double.TryParse((string?)c.Attribute(Office + "value"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var tal)
                    ? Värde.FrånTal(tal, false) : Värde.Tom;
            case "date":
                // The date text is turned into a serial day number by ToOADate and marked as a
                // date; unparsable text gives an empty value.
                return DateTime.TryParse((string?)c.Attribute(Office + "date-value"),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum)
                    ? Värde.FrånTal(datum.ToOADate(), true) : Värde.Tom;
            case "time":
                // The time value is an XML duration, so "PT12H00M00S" becomes 0.5 days. A
                // malformed duration makes XmlConvert throw FormatException, unlike the TryParse
                // branches.
                var tid = (string?)c.Attribute(Office + "time-value");
                return tid is null
                    ? Värde.Tom : Värde.FrånTal(XmlConvert.ToTimeSpan(tid).TotalDays, false);
            case "boolean":
                // Only the exact text "true" gives true; any other text or a missing attribute
                // gives false.
                return Värde.FrånBool((string?)c.Attribute(Office + "boolean-value") == "true");
        }
        var text = Celltext(c);
        // A cell with neither a value type nor text is empty. Text from a formula cell that parses
        // as an error code becomes an error value; all other text stays text.
        if (typ is null && text.Length == 0)
            return Värde.Tom;
        if (c.Attribute(Table + "formula") is not null && Värde.FörsökTolkaFelkod(text, out var fel))
            return Värde.FrånFel(fel);
        return Värde.FrånText(text);
    }

    private static string Celltext(XElement c)
    {
        // Reads text:c, the number of spaces a text:s element stands for; a missing, invalid or
        // non-positive count means one.
        static int Antal(XElement s) =>
            int.TryParse((string?)s.Attribute(Text + "c"), out var k) && k > 0 ? k : 1;

        var stycken = new List<string>();
        int totalt = 0;
        foreach (var p in c.Elements(Text + "p"))
        {
            var sb = new System.Text.StringBuilder();
            void Gå(XElement e)
            {
                // Text nodes are appended as they are. Nested elements such as spans are walked
                // recursively, and text:s, text:tab and text:line-break become spaces, a tab and a
                // newline.
                foreach (var nod in e.Nodes())
                {
                    if (nod is XText t)
                        sb.Append(t.Value);
                    else if (nod is XElement barn)
                    {
                        if (barn.Name == Text + "s")
                            sb.Append(' ', Math.Min(Antal(barn), Math.Max(0, 32767 - totalt - sb.Length)));
                        else if (barn.Name == Text + "tab") sb.Append('\t');
                        else if (barn.Name == Text + "line-break") sb.Append('\n');
                        else Gå(barn);
                    }
                }
            }
            Gå(p);
            // The counter adds one for the newline that will join this paragraph to the next.
            totalt += sb.Length + 1;
            stycken.Add(sb.ToString());
        }
        // Paragraphs become lines joined by '\n', which SkapaCell splits again when writing.
        return string.Join("\n", stycken);
    }

    private static void LäsFilter(XDocument innehåll, string bladnamn, Kalkylblad blad)
    {
        // Takes the text after the last dot and drops the '$' signs, so "Blad1.$A$1" becomes "A1".
        static string Cell(string v) => v[(v.LastIndexOf('.') + 1)..].Replace("$", "");

        foreach (var område in innehåll.Descendants(Table + "database-range"))
        {
            // Only database ranges that show filter buttons count as autofilters.
            if ((string?)område.Attribute(Table + "display-filter-buttons") != "true") continue;
            var adress = (string?)område.Attribute(Table + "target-range-address");
            if (adress is null) continue;
            var delar = adress.Split(':');
            // The sheet name is the text before the last dot of the first address, with '$' and
            // quotes trimmed; an address without a sheet name is accepted for any sheet.
            var namn = delar[0][..Math.Max(0, delar[0].LastIndexOf('.'))].Trim('$', '\'');
            if (namn.Length > 0 && namn != bladnamn) continue;
            if (!CellAdress.FörsökTolka(Cell(delar[0]), out var start)
                || !CellAdress.FörsökTolka(Cell(delar[^1]), out var slut))
                continue;

            var filter = new Autofilter(new Område(start, slut));
            // Each condition's field number is relative to the range's first column: with the
            // range starting in column 2 and field-number 1, the filter goes to column 3.
            foreach (var villkor in område.Descendants(Table + "filter-condition"))
            {
                if (!int.TryParse((string?)villkor.Attribute(Table + "field-number"), out var fält))
                    continue;
                var op = (string?)villkor.Attribute(Table + "operator");
                List<string> värden;
                // Only "empty", "=" or a missing operator are read; conditions with any other
                // operator are skipped.
                if (op == "empty")
                    värden = [""];
                else if (op is "=" or null)
                {
                    // Values come from the filter-set-item children; without any, the condition's
                    // own value attribute is used.
                    värden = villkor.Elements(Table + "filter-set-item")
                        .Select(e => (string?)e.Attribute(Table + "value") ?? "").ToList();
                    if (värden.Count == 0)
                        värden.Add((string?)villkor.Attribute(Table + "value") ?? "");
                }
                else
                    continue;
                int kolumn = start.Kolumn + fält;
                if (!filter.Kolumnfilter.TryGetValue(kolumn, out var mängd))
                    filter.Kolumnfilter[kolumn] = mängd = [];
                // An empty value is stored as "(Tomma)", the marker Filterområde turns back into
                // an empty string when writing.
                foreach (var v in värden)
                    mängd.Add(v.Length == 0 ? "(Tomma)" : v);
            }
            blad.Filter = filter;
            // The first matching range sets the sheet's filter and ends the search.
            return;
        }
    }

    private static void LäsLåstaRutor(XDocument inställningar, string bladnamn, Kalkylblad blad)
    {
        // The first map entry anywhere in settings.xml whose name equals the sheet name is used,
        // so frozen panes are matched by sheet name.
        var post = inställningar.Descendants(Config + "config-item-map-entry")
            .FirstOrDefault(e => (string?)e.Attribute(Config + "name") == bladnamn);
        if (post is null) return;

        // Reads a named integer setting, or 0 when it is missing or not an integer.
        int Tal(string namn) =>
            int.TryParse(post.Elements(Config + "config-item")
                .FirstOrDefault(e => (string?)e.Attribute(Config + "name") == namn)?.Value,
                out var tal) ? tal : 0;

        // Split mode 2 is the mode LåstaRutor writes for frozen panes. The horizontal position
        // gives frozen columns and the vertical position gives frozen rows.
        if (Tal("HorizontalSplitMode") == 2)
            blad.LåstaKolumner = Tal("HorizontalSplitPosition");
        if (Tal("VerticalSplitMode") == 2)
            blad.LåstaRader = Tal("VerticalSplitPosition");
    }

    /// <summary>
    /// Indexes styles once and resolves cell formats on demand, keeping a cache per style name.
    /// </summary>
    private sealed class Stilbok
    {
        /// <summary>
        /// Keyed by "family/name", so a cell style and a column style with the same name do not
        /// collide.
        /// </summary>
        private readonly Dictionary<string, XElement> _stilar = new();
        /// <summary>
        /// Data styles are keyed by name alone: any element in the number namespace that has a
        /// style:name.
        /// </summary>
        private readonly Dictionary<string, XElement> _datastilar = new();
        /// <summary>
        /// Caches null results too, so unknown style names are looked up only once.
        /// </summary>
        private readonly Dictionary<string, Cellformat?> _cache = new();

        public Stilbok(params XDocument[] dokument)
        {
            foreach (var dok in dokument)
                foreach (var e in dok.Descendants())
                {
                    var namn = (string?)e.Attribute(Style + "name");
                    if (namn is null) continue;
                    if (e.Name == Style + "style") _stilar[Nyckel(e, namn)] = e;
                    else if (e.Name.Namespace == Number) _datastilar[namn] = e;
                }
        }

        private static string Nyckel(XElement e, string namn) =>
            (string?)e.Attribute(Style + "family") + "/" + namn;

        /// <summary>Radhöjden, om den är en anpassad höjd som skiljer sig från standardhöjden.</summary>
        public double? Radhöjd(string? stilnamn)
        {
            // Returns null for an unknown style, for an optimal (automatic) height, for a length
            // TillBildpunkter cannot read, and for a height within 1.5 px of the standard row
            // height.
            if (stilnamn is null || !_stilar.TryGetValue("table-row/" + stilnamn, out var stil))
                return null;
            var egenskaper = stil.Element(Style + "table-row-properties");
            if ((string?)egenskaper?.Attribute(Style + "use-optimal-row-height") == "true")
                return null;
            var höjd = (string?)egenskaper?.Attribute(Style + "row-height");
            double? bildpunkter = höjd is null ? null : TillBildpunkter(höjd);
            return bildpunkter is { } p && Math.Abs(p - Kalkylblad.StandardRadhöjd) >= 1.5 ? p : null;
        }

        /// <summary>Kolumnbredden, om stilen har en egen.</summary>
        public double? Kolumnbredd(string? stilnamn)
        {
            // Returns the width in pixels: "2.54cm" gives 96. Returns null when the style or width
            // is missing or the unit is unknown.
            if (stilnamn is null || !_stilar.TryGetValue("table-column/" + stilnamn, out var stil))
                return null;
            var bredd = (string?)stil.Element(Style + "table-column-properties")
                ?.Attribute(Style + "column-width");
            return bredd is null ? null : TillBildpunkter(bredd);
        }

        /// <summary>Cellformatet som stilen med ärvning från föräldrastilar ger, eller
        /// <c>null</c> för standardformatet.</summary>
        public Cellformat? Cellformat(string? stilnamn)
        {
            // Results are cached under the style name, since many cells share one style.
            if (stilnamn is null) return null;
            if (_cache.TryGetValue(stilnamn, out var sparat)) return sparat;

            var kedja = new List<XElement>();
            string? aktuell = stilnamn;
            // Walks up the parent-style-name chain, inserting each style at the front so the root
            // comes first and each child overrides its parents. The walk stops at 20 levels, which
            // also ends a cyclic chain. For ce1 whose parent is Default, the chain is [Default,
            // ce1].
            while (aktuell is not null
                   && _stilar.TryGetValue("table-cell/" + aktuell, out var stil)
                   && kedja.Count < 20)
            {
                kedja.Insert(0, stil);
                aktuell = (string?)stil.Attribute(Style + "parent-style-name");
            }
            // A name with no table-cell style resolves to null, which means the standard format.
            if (kedja.Count == 0) return _cache[stilnamn] = null;

            var f = Motor.Cellformat.Standard;
            foreach (var stil in kedja)
            {
                var textegenskaper = stil.Element(Style + "text-properties");
                var cellegenskaper = stil.Element(Style + "table-cell-properties");
                var styckeegenskaper = stil.Element(Style + "paragraph-properties");

                string? storlek = (string?)textegenskaper?.Attribute(Fo + "font-size");
                // Only sizes in points are read. A size within 0.01 of the standard size is stored
                // as null, so it counts as default.
                if (storlek is not null && storlek.EndsWith("pt")
                    && double.TryParse(storlek[..^2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var pt))
                    f = f with { Storlek = Math.Abs(pt - Motor.Cellformat.Standardstorlek) < 0.01 ? null : pt };

                // style:font-name is preferred over fo:font-family. Quotes are trimmed, and the
                // three listed names become null, which means the default font.
                string? typsnitt = (string?)textegenskaper?.Attribute(Style + "font-name")
                                   ?? (string?)textegenskaper?.Attribute(Fo + "font-family");
                if (typsnitt is not null)
                    f = f with
                    {
                        Typsnitt = typsnitt.Trim('\'') is "Calibri" or "Liberation Sans" or "Arial"
                            ? null : typsnitt.Trim('\''),
                    };

                // Radbrytning ligger i cellens egenskaper i OpenDocument, inte i stycket.
                string? radbryt = (string?)cellegenskaper?.Attribute(Fo + "wrap-option");
                if (radbryt is not null)
                    f = f with { Radbryt = radbryt == "wrap" };

                string? vikt = (string?)textegenskaper?.Attribute(Fo + "font-weight");
                // "bold", or a numeric weight above 500, sets bold. "normal" or "400" clears a
                // bold inherited from a parent style.
                if (vikt is not null)
                    f = f with
                    {
                        Fet = vikt.StartsWith("bold") || (int.TryParse(vikt, out var viktnr) && viktnr > 500),
                    };

                string? stil2 = (string?)textegenskaper?.Attribute(Fo + "font-style");
                if (stil2 is not null)
                    f = f with { Kursiv = stil2 is "italic" or "oblique" };

                string? understrykning = (string?)textegenskaper?.Attribute(Style + "text-underline-style");
                if (understrykning is not null)
                    f = f with { Understruken = understrykning != "none" };

                string? färg = (string?)textegenskaper?.Attribute(Fo + "color");
                // Opaque black becomes null, the default text color; a color that Färg cannot read
                // is ignored.
                if (färg is not null && Färg(färg) is { } fc)
                    f = f with
                    {
                        Textfärg = fc == 0xFF000000u ? null : fc,
                    };

                string? fyllning = (string?)cellegenskaper?.Attribute(Fo + "background-color");
                if (fyllning is not null)
                    f = f with { Fyllning = fyllning == "transparent" ? null : Färg(fyllning) };

                string? kant = (string?)cellegenskaper?.Attribute(Fo + "border");
                // The shorthand border sets all four sides first, and the per-side attributes that
                // follow override it.
                if (kant is not null)
                    f = f with { Överkant = Kant(kant), Underkant = Kant(kant),
                                 Vänsterkant = Kant(kant), Högerkant = Kant(kant) };
                string? över = (string?)cellegenskaper?.Attribute(Fo + "border-top");
                if (över is not null) f = f with { Överkant = Kant(över) };
                string? under = (string?)cellegenskaper?.Attribute(Fo + "border-bottom");
                if (under is not null) f = f with { Underkant = Kant(under) };
                string? vänster = (string?)cellegenskaper?.Attribute(Fo + "border-left");
                if (vänster is not null) f = f with { Vänsterkant = Kant(vänster) };
                string? höger = (string?)cellegenskaper?.Attribute(Fo + "border-right");
                if (höger is not null) f = f with { Högerkant = Kant(höger) };

                string? justering = (string?)styckeegenskaper?.Attribute(Fo + "text-align");
                if (justering is not null)
                    f = f with
                    {
                        Justering = justering switch
                        {
                            "start" or "left" => Justering.Vänster,
                            "center" => Justering.Centrerad,
                            "end" or "right" => Justering.Höger,
                            _ => Justering.Standard,
                        },
                    };

                var datanamn = (string?)stil.Attribute(Style + "data-style-name");
                // A data style name that was never indexed leaves the inherited number format
                // unchanged.
                if (datanamn is not null && _datastilar.TryGetValue(datanamn, out var data))
                    f = f with { Talformat = Formatkod(data) };
            }

            return _cache[stilnamn] = f;
        }

        /// <summary>ODF-datastilen som Excel-formatkod.</summary>
        private string Formatkod(XElement data)
        {
            // Builds the code by walking the data style's children in order. Each child adds its
            // own piece, so the layout of the data style is kept.
            var kod = new System.Text.StringBuilder();
            foreach (var e in data.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "number":
                    {
                        // Decimals are clamped to 0–30 and integer digits to 1–30. With grouping
                        // the integer part is always "#,##0": two decimals with grouping give
                        // "#,##0.00", and two decimals without grouping and with
                        // min-integer-digits 1 give "0.00".
                        int decimaler = Math.Clamp((int?)e.Attribute(Number + "decimal-places") ?? 0, 0, 30);
                        int heltal = Math.Clamp((int?)e.Attribute(Number + "min-integer-digits") ?? 1, 1, 30);
                        bool gruppering = (string?)e.Attribute(Number + "grouping") == "true";
                        kod.Append(gruppering ? "#,##0" : new string('0', heltal));
                        if (decimaler > 0)
                            kod.Append('.').Append('0', decimaler);
                        break;
                    }
                    case "scientific-number":
                    {
                        // Scientific notation defaults to 2 decimals, giving "0.00E+00"; the
                        // exponent is always written with two digits.
                        int decimaler = Math.Clamp((int?)e.Attribute(Number + "decimal-places") ?? 2, 0, 30);
                        kod.Append('0');
                        if (decimaler > 0)
                            kod.Append('.').Append('0', decimaler);
                        kod.Append("E+00");
                        break;
                    }
                    case "text":
                        // A "%" text inside a percentage style becomes the percent operator. Text
                        // made only of separators is copied raw into date and time styles. Other
                        // text is quoted with its own quote characters removed.
                        if (e.Value == "%" && data.Name.LocalName == "percentage-style")
                            kod.Append('%');
                        else if (e.Value.Length > 0
                                 && data.Name.LocalName is "date-style" or "time-style"
                                 && e.Value.All(c => "-/:., ".Contains(c)))
                            kod.Append(e.Value);
                        else if (e.Value.Length > 0)
                            kod.Append('"').Append(e.Value.Replace("\"", "")).Append('"');
                        break;
                    case "currency-symbol":
                        if (e.Value.Length > 0)
                            kod.Append('"').Append(e.Value).Append('"');
                        break;
                    case "text-content":
                        kod.Append('@');
                        break;
                    case "year":
                        // A long year, a "-" text, a long month, a "-" text and a long day give
                        // "yyyy-mm-dd"; a textual month gives "mmm" or "mmmm".
                        kod.Append((string?)e.Attribute(Number + "style") == "long" ? "yyyy" : "yy");
                        break;
                    case "month":
                    {
                        bool lång = (string?)e.Attribute(Number + "style") == "long";
                        bool text = (string?)e.Attribute(Number + "textual") == "true";
                        kod.Append(text ? lång ? "mmmm" : "mmm" : lång ? "mm" : "m");
                        break;
                    }
                    case "day":
                        kod.Append((string?)e.Attribute(Number + "style") == "long" ? "dd" : "d");
                        break;
                    case "day-of-week":
                        kod.Append((string?)e.Attribute(Number + "style") == "long" ? "dddd" : "ddd");
                        break;
                    case "hours":
                        kod.Append((string?)e.Attribute(Number + "style") == "long" ? "hh" : "h");
                        break;
                    case "minutes":
                        kod.Append((string?)e.Attribute(Number + "style") == "long" ? "mm" : "m");
                        break;
                    case "seconds":
                        kod.Append((string?)e.Attribute(Number + "style") == "long" ? "ss" : "s");
                        break;
                    case "boolean":
                        // A boolean style has no format code here, so the result is "General".
                        return "General";
                }
            }
            return kod.Length == 0 ? "General" : kod.ToString();
        }
    }

    /// <summary>RGB till ARGB med full täckning.</summary>
    private static uint? Färg(string hex)
    {
        // "#1a2b3c" becomes 0xFF1A2B3C. Input that is not exactly six hex digits, such as "#abc"
        // or "transparent", gives null.
        hex = hex.TrimStart('#');
        return hex.Length == 6
               && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? 0xFF000000u | rgb : null;
    }

    /// <summary>ODF:s längdfält i bildpunkter (CSS-px).</summary>
    private static double? TillBildpunkter(string längd)
    {
        // Reads the longest leading run of digits, '-' and '.' as the number; the rest must be
        // exactly one of the listed units. "12pt" is 1/6 in, which is 16 px. A bare "0" has an
        // empty unit and gives null, and so does a word like "solid".
        int i = 0;
        while (i < längd.Length
               && (char.IsAsciiDigit(längd[i]) || längd[i] is '-' or '.')) i++;
        if (!double.TryParse(längd[..i], NumberStyles.Float, CultureInfo.InvariantCulture,
                out var tal))
            return null;
        double? tumVärde = längd[i..] switch
        {
            "in" => tal,
            "cm" => tal / 2.54,
            "mm" => tal / 25.4,
            "pt" => tal / 72.0,
            "pc" => tal / 6.0,
            "px" => tal / BildpunkterPerTum,
            _ => null,
        };
        return tumVärde is { } tum ? tum * BildpunkterPerTum : null;
    }

    public static void Skriv(Kalkylblad blad, string sökväg)
    {
        // A sheet that does not belong to a workbook is wrapped in a new single-sheet workbook
        // before writing.
        Skriv(blad.Bok ?? new Arbetsbok([blad]), sökväg);
    }

    public static void Skriv(Kalkylblad blad, Stream ström)
    {
        Skriv(blad.Bok ?? new Arbetsbok([blad]), ström);
    }

    public static void Skriv(Arbetsbok bok, string sökväg)
    {
        // File.Create replaces any existing file at the path.
        using var fil = File.Create(sökväg);
        Skriv(bok, fil);
    }

    public static void Skriv(Arbetsbok bok, Stream ström)
    {
        // leaveOpen keeps the caller's stream usable. The archive writes its central directory
        // when it is disposed at the end of this method.
        using var zip = new ZipArchive(ström, ZipArchiveMode.Create, leaveOpen: true);

        // Charts are numbered across the whole workbook in sheet order and then chart order.
        // Tabell numbers the frames in the same order, so "Object N" refers to the same chart in
        // both places.
        var diagram = bok.Blad
            .SelectMany(b => b.Diagrammen.Select(d => (Blad: b, D: d))).ToList();

        // The mimetype entry comes first, stored without compression and as UTF-8 without a byte
        // order mark, as the ODF package format requires.
        using (var ms = new StreamWriter(zip.CreateEntry("mimetype",
                   CompressionLevel.NoCompression).Open(), new System.Text.UTF8Encoding(false)))
            ms.Write(Mimetyp);

        SkrivXml(zip, "META-INF/manifest.xml", Manifestet(diagram.Count));

        // Each chart gets its own object folder with the content from DiagramOds and a minimal
        // styles document.
        for (int nr = 0; nr < diagram.Count; nr++)
        {
            var (blad, post) = diagram[nr];
            SkrivXml(zip, $"Object {nr + 1}/content.xml", DiagramOds.Innehåll(blad, post));
            SkrivXml(zip, $"Object {nr + 1}/styles.xml",
                new XDocument(new XElement(Office + "document-styles",
                    new XAttribute(XNamespace.Xmlns + "office", Office),
                    new XAttribute(Office + "version", "1.2"))));
        }

        var regelstilar = new ReglerOds.Regelstilar();
        var innehåll = Innehållet(bok, regelstilar);
        SkrivXml(zip, "styles.xml", Stilfilen(regelstilar));
        SkrivXml(zip, "settings.xml", Inställningsfilen(bok));
        SkrivXml(zip, "content.xml", innehåll);
    }

    private static void SkrivXml(ZipArchive zip, string namn, XDocument dokument)
    {
        // Every XML part is compressed. The writer is disposed before the entry stream, so its
        // buffered output is flushed into the entry.
        using var ström = zip.CreateEntry(namn, CompressionLevel.Optimal).Open();
        using var w = XmlWriter.Create(ström,
            new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) });
        dokument.Save(w);
    }

    private static XDocument Manifestet(int antalDiagram)
    {
        // Lists the package root, the three main parts, and three entries for each chart: the
        // object folder, its content and its styles. Two charts give 10 file-entry elements.
        return new(new XElement(Manifest + "manifest",
            new XAttribute(XNamespace.Xmlns + "manifest", Manifest),
            new XAttribute(Manifest + "version", "1.2"),
            new XElement(Manifest + "file-entry",
                new XAttribute(Manifest + "full-path", "/"),
                new XAttribute(Manifest + "version", "1.2"),
                new XAttribute(Manifest + "media-type", Mimetyp)),
            Filpost("content.xml", "text/xml"),
            Filpost("styles.xml", "text/xml"),
            Filpost("settings.xml", "text/xml"),
            Enumerable.Range(1, antalDiagram).SelectMany(i => new[]
            {
                Filpost($"Object {i}/", "application/vnd.oasis.opendocument.chart"),
                Filpost($"Object {i}/content.xml", "text/xml"),
                Filpost($"Object {i}/styles.xml", "text/xml"),
            })));

        static XElement Filpost(string sökväg, string typ) => new(Manifest + "file-entry",
            new XAttribute(Manifest + "full-path", sökväg),
            new XAttribute(Manifest + "media-type", typ));
    }

    /// <summary>
    /// Declares the prefixes for every namespace the parts use, plus office:version 1.2, on the
    /// root of each written document.
    /// </summary>
    private static XAttribute[] Namnrymder() =>
    [
        new(XNamespace.Xmlns + "office", Office),
        new(XNamespace.Xmlns + "style", Style),
        new(XNamespace.Xmlns + "text", Text),
        new(XNamespace.Xmlns + "table", Table),
        new(XNamespace.Xmlns + "fo", Fo),
        new(XNamespace.Xmlns + "number", Number),
        new(XNamespace.Xmlns + "config", Config),
        new(XNamespace.Xmlns + "of", Of),
        new(XNamespace.Xmlns + "draw", DiagramOds.Draw),
        new(XNamespace.Xmlns + "svg", DiagramOds.Svg),
        new(XNamespace.Xmlns + "xlink", DiagramOds.Xlink),
        new(XNamespace.Xmlns + "chart", DiagramOds.Chart),
        new(XNamespace.Xmlns + "calcext", ReglerOds.Calcext),
        new(Office + "version", "1.2"),
    ];

    /// <summary>
    /// Contains the named "Default" cell style that every cell style from SkapaCellstil names as
    /// its parent, followed by the styles returned by regelstilar.Stilar().
    /// </summary>
    private static XDocument Stilfilen(ReglerOds.Regelstilar regelstilar) =>
        new(new XElement(Office + "document-styles",
            Namnrymder(),
            new XElement(Office + "styles",
                new XElement(Style + "style",
                    new XAttribute(Style + "name", "Default"),
                    new XAttribute(Style + "family", "table-cell")),
                regelstilar.Stilar())));

    // ---------------------------------------------------------------------
    //  settings.xml — låsta rutor per blad.
    // ---------------------------------------------------------------------

    private static XDocument Inställningsfilen(Arbetsbok bok) =>
        new(new XElement(Office + "document-settings",
            Namnrymder(),
            new XElement(Office + "settings",
                new XElement(Config + "config-item-set",
                    new XAttribute(Config + "name", "ooo:view-settings"),
                    new XElement(Config + "config-item-map-indexed",
                        new XAttribute(Config + "name", "Views"),
                        new XElement(Config + "config-item-map-entry",
                            Post("ViewId", "string", "view1"),
                            new XElement(Config + "config-item-map-named",
                                new XAttribute(Config + "name", "Tables"),
                                bok.Blad.Select(LåstaRutor))))))));

    /// <summary>
    /// The value becomes the element's text content, so an int is written as its decimal digits.
    /// </summary>
    private static XElement Post(string namn, string typ, object värde) =>
        new(Config + "config-item",
            new XAttribute(Config + "name", namn),
            new XAttribute(Config + "type", typ),
            värde);

    private static XElement LåstaRutor(Kalkylblad blad)
    {
        // The entry is named after the sheet, which is the name LäsLåstaRutor matches on when the
        // file is read again.
        var post = new XElement(Config + "config-item-map-entry",
            new XAttribute(Config + "name", blad.Namn));
        if (blad.LåstaKolumner > 0)
            post.Add(Post("HorizontalSplitMode", "short", 2),
                     Post("HorizontalSplitPosition", "int", blad.LåstaKolumner),
                     Post("PositionLeft", "int", 0),
                     Post("PositionRight", "int", blad.LåstaKolumner));
        if (blad.LåstaRader > 0)
            post.Add(Post("VerticalSplitMode", "short", 2),
                     Post("VerticalSplitPosition", "int", blad.LåstaRader),
                     Post("PositionTop", "int", 0),
                     Post("PositionBottom", "int", blad.LåstaRader));
        // ActiveSplitRange is 3 with both frozen rows and frozen columns, 2 with rows only, and is
        // omitted with columns only. One frozen column and two frozen rows give both split blocks
        // and the value 3.
        if (blad.LåstaKolumner > 0 && blad.LåstaRader > 0)
            post.Add(Post("ActiveSplitRange", "short", 3));
        else if (blad.LåstaRader > 0)
            post.Add(Post("ActiveSplitRange", "short", 2));
        return post;
    }

    // ---------------------------------------------------------------------

    private static XDocument Innehållet(Arbetsbok bok, ReglerOds.Regelstilar regelstilar)
    {
        // The local functions below share these dictionaries and the automatic-styles element. A
        // style is added only when a cell, column or row first needs it, and equal formats, codes,
        // widths and heights reuse one name.
        var autoStilar = new XElement(Office + "automatic-styles");
        var cellstilar = new Dictionary<Cellformat, string>();
        var datastilar = new Dictionary<string, string>();
        var kolumnstilar = new Dictionary<double, string>();
        // ro1 is the shared style for rows at the standard height and for the empty rows that fill
        // gaps.
        autoStilar.Add(new XElement(Style + "style",
            new XAttribute(Style + "name", "ro1"),
            new XAttribute(Style + "family", "table-row"),
            new XElement(Style + "table-row-properties",
                new XAttribute(Style + "row-height", "0.25in"),
                new XAttribute(Style + "use-optimal-row-height", "false"))));   // 18 punkter
        var radstilar = new Dictionary<double, string>();
        var huvud = new XElement(Office + "spreadsheet");
        // Gives the workbook's validations element, or null when there are none, together with
        // each sheet's cell-to-validation-name map that Tabell reads.
        var valideringar = ReglerOds.Valideringar(bok, out var valideringsceller);
        if (valideringar is not null) huvud.Add(valideringar);
        var databasområden = new XElement(Table + "database-ranges");
        int diagramnr = 0;
        // Every sheet with an autofilter gets a database range, numbered by how many ranges exist
        // already: 0, 1, 2 and so on.
        foreach (var blad in bok.Blad)
        {
            huvud.Add(Tabell(blad));
            if (blad.Filter is { } f)
                databasområden.Add(Filterområde(blad.Namn, f, databasområden.Elements().Count()));
        }
        if (databasområden.HasElements) huvud.Add(databasområden);

        return new XDocument(new XElement(Office + "document-content",
            Namnrymder(),
            autoStilar,
            new XElement(Office + "body", huvud)));

        string? Cellstil(Cellformat? f)
        {
            // Null and the standard format get no style. Other formats are keyed by value, so the
            // first distinct format becomes ce1 and the next ce2, and its data style is created
            // first so the cell style can name it.
            if (f is null || f.ÄrStandard) return null;
            if (cellstilar.TryGetValue(f, out var namn)) return namn;
            namn = "ce" + (cellstilar.Count + 1);
            cellstilar[f] = namn;
            autoStilar.Add(SkapaCellstil(namn, f, Datastilnamn(f.Talformat)));
            return namn;
        }

        string? Datastilnamn(string kod)
        {
            // General codes need no data style. Names start at N100 and count up with each
            // distinct code; if no style is created, the code is not cached.
            if (Talformat.ÄrAllmänt(kod)) return null;
            if (datastilar.TryGetValue(kod, out var namn)) return namn;
            namn = "N" + (datastilar.Count + 100);
            var stil = SkapaDatastil(namn, kod);
            if (stil is null) return null;
            datastilar[kod] = namn;
            autoStilar.Add(stil);
            return namn;
        }

        string Kolumnstil(double bredd)
        {
            // Every written column gets a style, including columns at the default width. The width
            // in pixels is written in inches with up to four decimals: 100 px gives "1.0417in".
            if (kolumnstilar.TryGetValue(bredd, out var namn)) return namn;
            namn = "co" + (kolumnstilar.Count + 1);
            kolumnstilar[bredd] = namn;
            autoStilar.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", namn),
                new XAttribute(Style + "family", "table-column"),
                new XElement(Style + "table-column-properties",
                    new XAttribute(Style + "column-width",
                        (bredd / BildpunkterPerTum).ToString("0.####", CultureInfo.InvariantCulture) + "in"))));
            return namn;
        }

        string Radstil(double höjd)
        {
            // Heights within 0.5 px of the standard height reuse ro1. Other heights get ro2, ro3
            // and so on, because ro1 is already taken: 36 px is written as "0.375in".
            if (Math.Abs(höjd - Kalkylblad.StandardRadhöjd) < 0.5) return "ro1";
            if (radstilar.TryGetValue(höjd, out var namn)) return namn;
            namn = "ro" + (radstilar.Count + 2);
            radstilar[höjd] = namn;
            autoStilar.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", namn),
                new XAttribute(Style + "family", "table-row"),
                new XElement(Style + "table-row-properties",
                    new XAttribute(Style + "row-height",
                        (höjd / BildpunkterPerTum).ToString("0.####", CultureInfo.InvariantCulture) + "in"),
                    new XAttribute(Style + "use-optimal-row-height", "false"))));
            return namn;
        }

        XElement Tabell(Kalkylblad blad)
        {
            var tabell = new XElement(Table + "table", new XAttribute(Table + "name", blad.Namn));

            var ramar = new Dictionary<CellAdress, List<XElement>>();
            // The chart counter is shared across sheets, so frame names match the object folders
            // that Skriv numbers in the same order.
            foreach (var diagram in blad.Diagrammen)
            {
                diagramnr++;
                if (!ramar.TryGetValue(diagram.Ankare, out var lista))
                    ramar[diagram.Ankare] = lista = [];
                lista.Add(DiagramOds.Ram(blad, diagram, $"Object {diagramnr}", diagramnr));
            }

            var använt = blad.AnväntOmråde();
            // Columns are written up to the furthest column that has content, a cell format, a
            // width, a column format or the hidden flag; -1 means none.
            int sistaFormaterade = blad.AllaCellformat.Keys.Select(a => a.Kolumn)
                .Concat(blad.Kolumnbredder.Keys)
                .Concat(blad.AllaKolumnformat.Keys)
                .Concat(blad.DoldaKolumner)
                .DefaultIfEmpty(-1).Max();
            int sistaKolumn = Math.Max(använt is { } omr ? omr.Slut.Kolumn : -1, sistaFormaterade);
            for (int k = 0; k <= sistaKolumn; k++)
            {
                var kolumnElement = new XElement(Table + "table-column",
                    new XAttribute(Table + "style-name", Kolumnstil(blad.Kolumnbredd(k))));
                if (Cellstil(blad.Kolumnformat(k)) is { } stil)
                    kolumnElement.Add(new XAttribute(Table + "default-cell-style-name", stil));
                if (blad.ÄrKolumnDold(k))
                    kolumnElement.Add(new XAttribute(Table + "visibility", "collapse"));
                tabell.Add(kolumnElement);
            }
            // An empty sheet still gets one plain column element.
            if (sistaKolumn < 0)
                tabell.Add(new XElement(Table + "table-column"));

            // Rows and columns are kept sorted so they come out in order and gaps can be computed.
            // Rows that only carry hidden flags or heights get an empty column set.
            var perRad = new SortedDictionary<int, SortedSet<int>>();
            void LäggTill(CellAdress a)
            {
                if (!perRad.TryGetValue(a.Rad, out var s)) perRad[a.Rad] = s = [];
                s.Add(a.Kolumn);
            }

            foreach (var (a, _) in blad.Celler)
                LäggTill(a);
            foreach (var a in blad.AllaCellformat.Keys)
                LäggTill(a);
            foreach (var r in blad.DoldaRader)
                if (!perRad.ContainsKey(r)) perRad[r] = [];
            foreach (var r in blad.Radhöjder.Keys)
                if (!perRad.ContainsKey(r)) perRad[r] = [];
            foreach (var a in ramar.Keys)
                LäggTill(a);
            var validering = valideringsceller.GetValueOrDefault(blad)
                             ?? new Dictionary<CellAdress, string>();
            foreach (var a in validering.Keys)
                LäggTill(a);
            // Merged areas are keyed by their top-left cell, which is the cell that receives the
            // span attributes.
            var sammanfogade = blad.Sammanfogade.ToDictionary(s => s.Start);
            foreach (var a in sammanfogade.Keys)
                LäggTill(a);
            // Estimates the last row a chart reaches, using the standard row height for every row.
            // With a standard height of 20, a chart anchored at row 3 with offset 10 and height
            // 200 reaches row 3 + ceil(10.5) = 14. An empty row there makes the table reach down
            // under the chart.
            int sistaDiagramrad = blad.Diagrammen
                .Select(d => d.Ankare.Rad + (int)Math.Ceiling((d.FörskjutningY + d.Höjd) / Kalkylblad.StandardRadhöjd))
                .DefaultIfEmpty(-1).Max();
            if (sistaDiagramrad >= 0 && !perRad.ContainsKey(sistaDiagramrad))
                perRad[sistaDiagramrad] = [];

            int nästaRad = 0;
            foreach (var (rad, kolumner) in perRad)
            {
                // Missing rows become one repeated empty row: after row 0, the next listed row
                // being 5 gives a run of 4.
                if (rad > nästaRad)
                    tabell.Add(new XElement(Table + "table-row",
                        new XAttribute(Table + "style-name", "ro1"),
                        new XAttribute(Table + "number-rows-repeated", rad - nästaRad),
                        new XElement(Table + "table-cell")));
                var radElement = new XElement(Table + "table-row",
                    new XAttribute(Table + "style-name", Radstil(blad.Radhöjd(rad))));
                if (blad.ÄrDold(rad))
                    radElement.Add(new XAttribute(Table + "visibility", "filter"));
                int nästaKolumn = 0;
                foreach (var kolumn in kolumner)
                {
                    // Missing columns within a row become one empty cell repeated over the gap.
                    if (kolumn > nästaKolumn)
                        radElement.Add(new XElement(Table + "table-cell",
                            new XAttribute(Table + "number-columns-repeated", kolumn - nästaKolumn)));
                    var adress = new CellAdress(rad, kolumn);
                    var cell = SkapaCell(blad, adress, Cellstil(blad.EgetFormat(adress)),
                        ramar.GetValueOrDefault(adress));
                    if (validering.TryGetValue(adress, out var namn))
                        cell.Add(new XAttribute(Table + "content-validation-name", namn));
                    if (sammanfogade.TryGetValue(adress, out var område))
                        cell.Add(new XAttribute(Table + "number-columns-spanned", område.Kolumner),
                                 new XAttribute(Table + "number-rows-spanned", område.Rader));
                    radElement.Add(cell);
                    nästaKolumn = kolumn + 1;
                }
                // A row kept only for a height or hidden flag still needs one cell.
                if (kolumner.Count == 0)
                    radElement.Add(new XElement(Table + "table-cell"));
                tabell.Add(radElement);
                nästaRad = rad + 1;
            }
            // A table with no rows at all still gets one row with one cell.
            if (perRad.Count == 0)
                tabell.Add(new XElement(Table + "table-row", new XElement(Table + "table-cell")));

            tabell.Add(ReglerOds.Villkorsformat(blad, regelstilar));
            return tabell;
        }
    }

    private static XElement Filterområde(string bladnamn, Autofilter filter, int nr)
    {
        // The sheet name is quoted only when it contains a space or a dot, so LäsFilter's split at
        // the last dot still finds the cell address.
        var adress = bladnamn.Contains(' ') || bladnamn.Contains('.')
            ? $"'{bladnamn}'" : bladnamn;
        var område = new XElement(Table + "database-range",
            new XAttribute(Table + "name", $"__Anonymous_Sheet_DB__{nr}"),
            new XAttribute(Table + "target-range-address",
                $"{adress}.{filter.Område.Start}:{adress}.{filter.Område.Slut}"),
            new XAttribute(Table + "display-filter-buttons", "true"));
        if (filter.Kolumnfilter.Count > 0)
        {
            var och = new XElement(Table + "filter-and");
            foreach (var (kolumn, värden) in filter.Kolumnfilter)
            {
                // The "(Tomma)" marker goes back to an empty value. The first value also fills the
                // condition's own value attribute, and all values are written as set items, which
                // LäsFilter reads in preference to that attribute.
                var lista = värden.Select(v => v == "(Tomma)" ? "" : v).ToList();
                och.Add(new XElement(Table + "filter-condition",
                    new XAttribute(Table + "field-number", kolumn - filter.Område.Start.Kolumn),
                    new XAttribute(Table + "value", lista.FirstOrDefault() ?? ""),
                    new XAttribute(Table + "operator", "="),
                    lista.Select(v => new XElement(Table + "filter-set-item",
                        new XAttribute(Table + "value", v)))));
            }
            område.Add(new XElement(Table + "filter", och));
        }
        return område;
    }

    private static XElement SkapaCell(Kalkylblad blad, CellAdress a, string? stil,
        List<XElement>? ramar = null)
    {
        // The style and any chart frames are added even when the address holds no cell.
        var e = new XElement(Table + "table-cell");
        if (stil is not null)
            e.Add(new XAttribute(Table + "style-name", stil));
        if (ramar is not null)
            e.Add(ramar);
        var cell = blad.HämtaCell(a);
        if (cell is null) return e;

        // The formula text is written with the "of:=" prefix that LäsCell strips when reading.
        if (blad.Filformel(a, Dialekt.OpenFormula) is { } formel)
            e.Add(new XAttribute(Table + "formula", "of:=" + formel));

        var värde = cell.Värde;
        var talformat = blad.Format(a).Talformat;
        switch (värde.Typ)
        {
            case VärdeTyp.Tal:
                // A number is written as a date when the value is marked as a date or its format
                // code is a date code. The date-value holds only the date when the time of day is
                // zero, and the date and time otherwise.
                if (värde.ÄrDatum || Talformat.ÄrDatumkod(talformat))
                {
                    var dygn = DateTime.FromOADate(värde.Tal);
                    e.Add(new XAttribute(Office + "value-type", "date"),
                        new XAttribute(Office + "date-value",
                            dygn.TimeOfDay == TimeSpan.Zero
                                ? dygn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                : dygn.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
                }
                else
                {
                    // A format code containing '%' makes the value type "percentage"; the number
                    // is written in round-trip form, so it reads back as the same double.
                    e.Add(new XAttribute(Office + "value-type",
                              talformat.Contains('%') ? "percentage" : "float"),
                          new XAttribute(Office + "value", värde.Tal.ToString("R",
                              CultureInfo.InvariantCulture)));
                }
                break;
            case VärdeTyp.Logiskt:
                e.Add(new XAttribute(Office + "value-type", "boolean"),
                      new XAttribute(Office + "boolean-value", värde.Logiskt ? "true" : "false"));
                break;
            case VärdeTyp.Text:
            // Text and error values share the string type; the visible text is written as
            // paragraphs below.
            case VärdeTyp.Fel:
                e.Add(new XAttribute(Office + "value-type", "string"));
                break;
        }

        // An error cell is written with its English error code as the text, which LäsVärde turns
        // back into an error because the cell has a formula.
        string innehåll = värde.ÄrFel
            ? Värde.EngelskFelkod(värde.Fel)
            : blad.Visningstext(a).Text;
        // Each line becomes its own paragraph, matching the '\n' join in Celltext.
        foreach (var rad in innehåll.Split('\n'))
            e.Add(new XElement(Text + "p", Textnoder(rad)));
        return e;
    }

    /// <summary>Radens text med tabbar och inledande, upprepade eller avslutande mellanslag
    /// som egna element.</summary>
    private static IEnumerable<object> Textnoder(string rad)
    {
        // Tabs become text:tab. A space at the start or end of the line, or one that follows
        // another space, starts a run written as text:s. "a  b" gives "a ", <text:s/>, "b", and "a
        // b" gives "a ", <text:s text:c="2"/>, "b".
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < rad.Length; i++)
        {
            char c = rad[i];
            if (c == '\t')
            {
                if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                yield return new XElement(Text + "tab");
                continue;
            }
            if (c == ' ')
            {
                if (i == 0 || rad[i - 1] == ' ' || i == rad.Length - 1)
                {
                    int antal = 0;
                    // Consumes the whole run of spaces. The step back leaves i on its last space,
                    // so the loop increment lands on the next character.
                    while (i < rad.Length && rad[i] == ' ') { antal++; i++; }
                    i--;
                    if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                    yield return new XElement(Text + "s", antal > 1 ? new XAttribute(Text + "c", antal) : null);
                    continue;
                }
            }
            sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    // ---------------------------------------------------------------------
    //  Automatiska stilar
    // ---------------------------------------------------------------------

    private static string KantText(Kantlinje k)
    {
        // Each line type maps to a width and style that Kant reads back as the same type. A medium
        // black line is written as "1.76pt solid #000000".
        string bredd = k.Typ switch
        {
            Linjetyp.Mellan => "1.76pt solid ",
            Linjetyp.Tjock => "2.49pt solid ",
            Linjetyp.Dubbel => "2.01pt double ",
            _ => "0.74pt solid ",
        };
        return bredd + Hex(k.Färg);
    }

    private static Kantlinje? Kant(string text)
    {
        // Any "none" or "hidden" token means no border.
        var delar = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (delar.Length == 0 || delar.Contains("none") || delar.Contains("hidden"))
            return null;
        // The width is the first token TillBildpunkter can read, else 1 px. The color is the first
        // '#' token Färg can read, else opaque black.
        double bredd = delar.Select(TillBildpunkter).FirstOrDefault(b => b.HasValue) ?? 1;
        uint färg = delar.Select(d => d.StartsWith('#') ? Färg(d) : null)
            .FirstOrDefault(c => c.HasValue) ?? 0xFF000000u;
        // "double" wins over the width. Otherwise 0.74pt is 0.99 px (thin), 1.76pt is 2.35 px
        // (medium) and 2.49pt is 3.32 px (thick), which matches what KantText writes.
        var typ = delar.Contains("double") ? Linjetyp.Dubbel : bredd >= 3 ? Linjetyp.Tjock
            : bredd >= 2 ? Linjetyp.Mellan : Linjetyp.Tunn;
        return new Kantlinje(typ, färg);
    }

    private static XElement SkapaCellstil(string namn, Cellformat f, string? datastil)
    {
        // Every cell style inherits from "Default", the named style that Stilfilen writes.
        var stil = new XElement(Style + "style",
            new XAttribute(Style + "name", namn),
            new XAttribute(Style + "family", "table-cell"),
            new XAttribute(Style + "parent-style-name", "Default"));
        if (datastil is not null)
            stil.Add(new XAttribute(Style + "data-style-name", datastil));

        var cellegenskaper = new XElement(Style + "table-cell-properties");
        if (f.Fyllning is { } fyllning)
            cellegenskaper.Add(new XAttribute(Fo + "background-color", Hex(fyllning)));
        if (f.Radbryt)
            cellegenskaper.Add(new XAttribute(Fo + "wrap-option", "wrap"));
        // Ramarna ligger i cellens egenskaper, inte i stycket.
        foreach (var (sida, k) in new[] { ("top", f.Överkant), ("bottom", f.Underkant),
                                          ("left", f.Vänsterkant), ("right", f.Högerkant) })
            if (k is not null)
                cellegenskaper.Add(new XAttribute(Fo + $"border-{sida}", KantText(k)));
        // When the alignment is set, text-align-source "fix" accompanies the paragraph alignment
        // below.
        if (f.Justering != Justering.Standard)
            cellegenskaper.Add(new XAttribute(Style + "text-align-source", "fix"));
        // Property elements are added only when they carry attributes, so a format that changes
        // nothing gets a bare style.
        if (cellegenskaper.HasAttributes) stil.Add(cellegenskaper);

        if (f.Justering != Justering.Standard)
            stil.Add(new XElement(Style + "paragraph-properties",
                new XAttribute(Fo + "text-align",
                    f.Justering == Justering.Vänster ? "start"
                    : f.Justering == Justering.Centrerad ? "center" : "end")));

        var textegenskaper = new XElement(Style + "text-properties");
        if (f.Storlek is { } storlek)
            textegenskaper.Add(new XAttribute(Fo + "font-size",
                $"{storlek.ToString("0.##", CultureInfo.InvariantCulture)}pt"));
        string? typsnitt = f.Typsnitt;
        if (typsnitt is not null)
            textegenskaper.Add(new XAttribute(Fo + "font-family", typsnitt));
        if (f.Fet)
            textegenskaper.Add(new XAttribute(Fo + "font-weight", "bold"));
        if (f.Kursiv)
            textegenskaper.Add(new XAttribute(Fo + "font-style", "italic"));
        if (f.Understruken)
            textegenskaper.Add(new XAttribute(Style + "text-underline-style", "solid"),
                               new XAttribute(Style + "text-underline-width", "auto"),
                               new XAttribute(Style + "text-underline-color", "font-color"));
        if (f.Textfärg is { } färg)
            textegenskaper.Add(new XAttribute(Fo + "color", Hex(färg)));
        if (textegenskaper.HasAttributes) stil.Add(textegenskaper);

        return stil;
    }

    /// <summary>ARGB utan alfa till "#rrggbb".</summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("x6", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------------
    //  Talformat: Excels formatkod → ODF-data-stil.
    //  Stöd för vanliga former (#, 0, decimaler, %, E+, textaffix) samt datum och tid.
    // ---------------------------------------------------------------------

    internal static XElement SkapaDatastil(string namn, string kod)
    {
        // Creates the root element in the number namespace, named as the caller asked.
        XElement Stil(string typ) =>
            new(Number + typ, new XAttribute(Style + "name", namn));

        // Only the first section of the code is converted: for "0.00;-0.00" that is "0.00".
        string del = Talformat.DelaSektioner(kod)[0];

        // The plain text code "@" becomes a text style holding only the cell content.
        if (kod == "@")
            return Stil("text-style").Also(s => s.Add(new XElement(Number + "text-content")));

        if (Talformat.ÄrDatumkod(del))
        {
            // "hh:mm:ss" and "mm:ss" give a time style; "yyyy-mm-dd" gives a date style.
            var stil = Stil(!del.Contains('y') && !del.Contains('d') && TidUtanDatum(del)
                ? "time-style" : "date-style");
            void skrivDel(string d)
            {
                // A token of two or more letters means the long style for the year, day and time
                // parts. Years need four letters: "yy" stays short and "yyyy" is long.
                var t = d.Length >= 2;
                var element = d[0] switch
                {
                    'y' => new XElement(Number + "year",
                        t && d.Length >= 4 ? new XAttribute(Number + "style", "long") : null),
                    'M' => new XElement(Number + "month",
                        d.Length >= 3 ? new XAttribute(Number + "textual", "true") : null,
                        d.Length == 2 || d.Length >= 4 ? new XAttribute(Number + "style", "long") : null),
                    'd' => d.Length >= 3
                        ? new XElement(Number + "day-of-week",
                            d.Length >= 4 ? new XAttribute(Number + "style", "long") : null)
                        : new XElement(Number + "day",
                            t ? new XAttribute(Number + "style", "long") : null),
                    'h' => new XElement(Number + "hours",
                        t ? new XAttribute(Number + "style", "long") : null),
                    'm' => new XElement(Number + "minutes",
                        t ? new XAttribute(Number + "style", "long") : null),
                    's' => new XElement(Number + "seconds",
                        t ? new XAttribute(Number + "style", "long") : null),
                    _ => new XElement(Number + "text", d),
                };
                stil.Add(element);
            }

            // Literal runs become number:text; everything else becomes a date or time element.
            foreach (var (tx, text) in DatumTokens(del))
            {
                if (text) stil.Add(new XElement(Number + "text", tx));
                else skrivDel(tx);
            }
            return stil;
        }

        // Nummer
        bool procent = false, vetenskaplig = false;
        int decimaler = 0, heltal = 0, minDecimaler = 0;
        bool tusental = false, literal = false;
        var prefix = new System.Text.StringBuilder();
        var suffix = new System.Text.StringBuilder();
        // Tracks where the scan is: before the digits (text goes to the prefix), inside them, or
        // after them (text goes to the suffix).
        bool iSiffror = false, efterSiffror = false, harDecimal = false;

        for (int i = 0; i < del.Length; i++)
        {
            char c = del[i];
            // A quote toggles literal mode and ends the digit part, so quoted text after the
            // digits goes to the suffix.
            if (c == '"') { literal = !literal; efterSiffror |= iSiffror; iSiffror = false; continue; }
            var mål = efterSiffror ? suffix : prefix;
            if (literal) { mål.Append(c); continue; }
            // A backslash copies the next character as literal text and ends the digit part.
            if (c == '\\' && i + 1 < del.Length)
            {
                (efterSiffror || iSiffror ? suffix : prefix).Append(del[++i]);
                efterSiffror |= iSiffror;
                iSiffror = false;
                continue;
            }
            // Bracketed parts such as colors or locale tags are skipped; an unclosed bracket stops
            // the scan.
            if (c == '[')
            {
                int slut = del.IndexOf(']', i);
                if (slut < 0) break;
                i = slut;
                continue;
            }
            // '*' and '_' consume the next character; '_' leaves a single space in its place.
            if (c is '*' or '_')
            {
                i++;
                if (c == '_') (efterSiffror || iSiffror ? suffix : prefix).Append(' ');
                continue;
            }
            // Digit characters after the suffix has begun are ignored. For "#,##0.00" the scan
            // gives grouping, one integer zero, 2 decimals and 2 minimum decimals.
            if (c is '#' or '0' or ',' || (c == '.' && !efterSiffror))
            {
                if (efterSiffror) continue;
                iSiffror = true;
                if (c == '.') harDecimal = true;
                else if (c == ',') tusental = true;
                else if (harDecimal) { decimaler++; minDecimaler += c == '0' ? 1 : 0; }
                else if (c == '0') heltal++;
                continue;
            }
            if (iSiffror) { efterSiffror = true; iSiffror = false; }
            // For "0.00E+00", the 'E' after the digits turns on scientific notation and its sign
            // and exponent zeros are skipped. The result has 2 decimals and 1 integer digit.
            if (c == '%')
                procent = true;
            else if (c is 'E' or 'e' && i + 1 < del.Length && del[i + 1] is '+' or '-')
            {
                vetenskaplig = true;
                i++;
                while (i + 1 < del.Length && del[i + 1] == '0') i++;
            }
            else
                (efterSiffror ? suffix : prefix).Append(c);
        }

        // A '%' anywhere in the code makes this a percentage style with a "%" text after the
        // number: "0.0%" gives 1 decimal followed by "%".
        var num = Stil(procent ? "percentage-style" : "number-style");
        if (prefix.Length > 0)
            num.Add(new XElement(Number + "text", prefix.ToString()));
        num.Add(vetenskaplig
            ? new XElement(Number + "scientific-number",
                new XAttribute(Number + "decimal-places", decimaler),
                new XAttribute(Number + "min-integer-digits", Math.Max(1, heltal)),
                new XAttribute(Number + "min-exponent-digits", 2))
            : new XElement(Number + "number",
                new XAttribute(Number + "decimal-places", decimaler),
                new XAttribute(Number + "min-decimal-places", minDecimaler),
                new XAttribute(Number + "min-integer-digits", heltal),
                tusental ? new XAttribute(Number + "grouping", "true") : null));
        if (procent)
            num.Add(new XElement(Number + "text", "%"));
        if (suffix.Length > 0)
            num.Add(new XElement(Number + "text", suffix.ToString()));
        return num;
    }

    private static bool TidUtanDatum(string kod) =>
        !kod.Contains('y') && !kod.Contains('d') && (kod.Contains('h') || kod.Contains('s'));

    private static List<(string Text, bool Literal)> DatumTokens(string kod)
    {
        var raw = new List<(string Text, bool Literal)>();
        bool nyligenTimme = false;
        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            // Quoted text runs to the next quote, or to the end of the code when there is none,
            // and becomes one literal token.
            if (c == '"')
            {
                int slut = kod.IndexOf('"', i + 1);
                if (slut < 0) slut = kod.Length;
                raw.Add((kod[(i + 1)..slut], true));
                i = slut;
                continue;
            }
            if (c == '\\' && i + 1 < kod.Length) { raw.Add((kod[++i].ToString(), true)); continue; }
            char gemen = char.ToLowerInvariant(c);
            // Characters other than y, m, d, h and s are literal. Runs of one of these letters in
            // either case become a single lowercase token, so "YYYY" becomes "yyyy".
            if (gemen is not ('y' or 'm' or 'd' or 'h' or 's'))
            {
                raw.Add((c.ToString(), true));
                continue;
            }
            int antal = 1;
            while (i + antal < kod.Length && char.ToLowerInvariant(kod[i + antal]) == gemen) antal++;
            string token = new(gemen, antal);
            // "m" är minuter efter timmar eller före sekunder, annars månad.
            if (gemen == 'm' && !nyligenTimme
                && !(antal <= 2 && kod[(i + antal)..].TrimStart(':', ' ').StartsWith('s')))
                token = new('M', antal);
            nyligenTimme = gemen == 'h';
            raw.Add((token, false));
            i += antal - 1;
        }

        var slutliga = new List<(string Text, bool Literal)>();
        // Adjacent literals are merged, so ", " becomes one number:text element instead of two.
        foreach (var t in raw)
        {
            if (t.Literal && slutliga.Count > 0 && slutliga[^1].Literal)
                slutliga[^1] = (slutliga[^1].Text + t.Text, true);
            else
                slutliga.Add(t);
        }
        return slutliga;
    }

    /// <summary>
    /// Runs the action on the value and returns that same value, so an element can be built and
    /// filled in one expression.
    /// </summary>
    private static T Also<T>(this T x, Action<T> gör) { gör(x); return x; }
}
