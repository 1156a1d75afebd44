/*
 * Writes a `Textdokument` as an OpenDocument Text ZIP package and reads such a package back into
 * one. `Skriv` builds content.xml through `Innehållet` first, because its image callback fills the
 * list of pictures that the manifest must name; it then writes the mimetype entry, the pictures,
 * the manifest, styles.xml from `Stilfilen` and content.xml. `Läs` merges the style definitions of
 * both XML parts into lookup tables and walks the body recursively into one flat list of `Stycke`,
 * where table cells are marked with a `Cellplats`. From the main master page it then derives the
 * header, footer, page numbering and page format. Both directions share the namespace objects, the
 * template table `Mallar`, `Punkter` for length parsing and `Textnoder`/`Blanksteg` for the ODF
 * whitespace elements.
 */
namespace LannoLio.Skriv.Filer;

using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LannoLio.Skriv.Modell;

/// <summary>
/// Textdokument i OpenDocument Text (ODT): stycken med mallen, styckejusteringen och teckenformatet som automatiska
/// stilar, punkt- och numrerade listor, tabeller, sidhuvud och sidfot med fält för sida/sidor, sidlayout med marginaler
/// och "första sidan" i en egen sidmall. Bilder ligger som ramar (draw:frame) i textraden. Läsaren klarar det som skrivs
/// här och, i mån av rimlighet, sådant som skrivits med andra program.
/// </summary>
public static class OdtFil
{
    /// <summary>
    /// Written both as the uncompressed mimetype entry and as the media type of the root "/" entry
    /// in the manifest.
    /// </summary>
    public const string Mimetyp = "application/vnd.oasis.opendocument.text";

    /// <summary>Sidhuvudets och sidfotens minsta höjd i cm, som räknas in i sidmarginalen.</summary>
    private const double Sidtextrad = 0.45;

    /// <summary>
    /// Namespace objects used to build element and attribute names with the + operator, when
    /// writing and when querying on read.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    /// <summary>
    /// Used for the href of embedded images and of text:a links.
    /// </summary>
    private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";

    /// <summary>Namnet på sidmallen för första sidan.</summary>
    private const string FörstaSidan = "Första_20_sidan";

    /// <summary>
    /// Maps each template to its internal ODF style name (a space is encoded as _20_) and its
    /// display name. `Stilfilen` writes one paragraph style per entry, and `Styckestil` uses the
    /// ODF name either directly or as the parent of an automatic style, so a `Formatmall` missing
    /// here makes the indexer throw. On read, `Mall` recognises templates by normalised names along
    /// the style chain, not by this table.
    /// </summary>
    private static readonly Dictionary<Formatmall, (string ODF, string Visning)> Mallar = new()
    {
        [Formatmall.Normal] = ("Text_20_body", "Text body"),
        [Formatmall.Titel] = ("Title", "Title"),
        [Formatmall.Rubrik1] = ("Heading_20_1", "Heading 1"),
        [Formatmall.Rubrik2] = ("Heading_20_2", "Heading 2"),
        [Formatmall.Rubrik3] = ("Heading_20_3", "Heading 3"),
        [Formatmall.Citat] = ("Quotations", "Quotations"),
    };

    /// <summary>
    /// Builds a new set of prefix declarations each time it is called; it is used once for the
    /// styles root and once for the content root, so both parts carry the same prefixes and
    /// office:version 1.2.
    /// </summary>
    private static XAttribute[] Namnrymder() => new[]
    {
        new XAttribute(XNamespace.Xmlns + "office", Office),
        new XAttribute(XNamespace.Xmlns + "style", Style),
        new XAttribute(XNamespace.Xmlns + "text", Text),
        new XAttribute(XNamespace.Xmlns + "fo", Fo),
        new XAttribute(XNamespace.Xmlns + "svg", Svg),
        new XAttribute(XNamespace.Xmlns + "draw", Draw),
        new XAttribute(XNamespace.Xmlns + "table", Table),
        new XAttribute(XNamespace.Xmlns + "xlink", Xlink),
        new XAttribute(Office + "version", "1.2"),
    };

    /// <summary>
    /// File.Create replaces an existing file. The image dictionary must be complete before the
    /// manifest is written, which is why content.xml is built before anything else is written, even
    /// though it is saved last.
    /// </summary>
    public static void Skriv(Textdokument dok, string sökväg)
    {
        // The two using declarations are disposed in reverse order at the end of the method, so
        // the archive writes its central directory before the file stream closes.
        using var fil = File.Create(sökväg);
        using var zip = new ZipArchive(fil, ZipArchiveMode.Create);

        // mimetype först i filen (och okomprimerad), enligt ODF:s stadga — annars känns inte filen igen.
        using (var s = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
            s.Write(Mimetyp);

        // The key is the image bytes, compared by `Bild.SammaData`, so the same picture placed
        // several times is stored once. The number is the count plus one: the first distinct
        // picture becomes Pictures/bild1.<ending>, the second bild2, and so on.
        var bilder = new Dictionary<byte[], (string Sökväg, Bild Bild)>(Bild.SammaData); // Pictures/bildN.<form>, en eller flera gånger i texten
        // `Innehållet` calls this for every image it places and uses the returned package path as
        // the frame's xlink:href.
        XDocument innehåll = Innehållet(dok, bild =>
        {
            if (!bilder.TryGetValue(bild.Data, out var posten))
                bilder[bild.Data] = posten = ($"Pictures/bild{bilder.Count + 1}.{bild.Ändelse}", bild);
            return posten.Sökväg;
        });
        // Pictures are stored without compression, one entry per distinct image data.
        foreach (var (sökväg2, bild) in bilder.Values)
            using (var s = zip.CreateEntry(sökväg2, CompressionLevel.NoCompression).Open())
                s.Write(bild.Data);

        // The manifest lists the package root with the mimetype, the two XML parts and every
        // picture with its own media type.
        SkrivXml(zip, "META-INF/manifest.xml", new XDocument(new XElement(Manifest + "manifest",
            new XAttribute(XNamespace.Xmlns + "manifest", Manifest),
            new XAttribute(Manifest + "version", "1.2"),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "/"), new XAttribute(Manifest + "version", "1.2"), new XAttribute(Manifest + "media-type", Mimetyp)),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "content.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "styles.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
            bilder.Values.Select(b => new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", b.Sökväg), new XAttribute(Manifest + "media-type", b.Bild.Mimetyp)))))); // bilderna ska vara med i manifestet

        // The styles part depends only on the document's page format, header, footer and
        // numbering, not on the content built above.
        SkrivXml(zip, "styles.xml", Stilfilen(dok));
        SkrivXml(zip, "content.xml", innehåll);
    }

    /// <summary>
    /// XML parts, unlike the mimetype and the pictures, are compressed.
    /// </summary>
    private static void SkrivXml(ZipArchive zip, string namn, XDocument dok)
    {
        using var s = zip.CreateEntry(namn, CompressionLevel.Optimal).Open();
        // UTF8Encoding(false) keeps a byte-order mark out of the part.
        using var skrivare = System.Xml.XmlWriter.Create(s, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        dok.Save(skrivare);
    }

    /// <summary>Längden i punkt (1/72 inch).</summary>
    private static string Pt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// Masks off the top byte and writes the low 24 bits as six lowercase hex digits, so 0xFF336699
    /// becomes "#336699" whatever the alpha.
    /// </summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("x6", CultureInfo.InvariantCulture);

    /// <summary>En &lt;text:list-level-style&gt; för nivå 0–8: indraget ökar 0,635 cm per nivå.</summary>
    private static IEnumerable<XElement> Listnivåer(bool nummer) => Enumerable.Range(0, 9).Select(n =>
    {
        // Level n gets 0.635·(n+1) cm: level 0 is 0.635cm and level 8 is 5.715cm. The tab stop and
        // the left margin share this value, and the negative indent puts the label 0.635 cm left
        // of the text.
        string marginal = Cm(0.635 * (n + 1));
        XElement position = new(Style + "list-level-properties", new XAttribute(Text + "list-level-position-and-space-mode", "label-alignment"),
            new XElement(Style + "list-level-label-alignment",
                new XAttribute(Text + "label-followed-by", "listtab"),
                new XAttribute(Text + "list-tab-stop-position", marginal),
                new XAttribute(Fo + "text-indent", "-0.635cm"),
                new XAttribute(Fo + "margin-left", marginal)));
        // Numbered levels use arabic numbers followed by "."; bullet levels take their character
        // from `Textdokument.Punkttecken(n)`. ODF level numbers are 1-based, hence n + 1.
        return nummer
            ? (XElement)new(Text + "list-level-style-number", new XAttribute(Text + "level", n + 1), new XAttribute(Style + "num-format", "1"), new XAttribute(Style + "num-suffix", "."), position)
            : new(Text + "list-level-style-bullet", new XAttribute(Text + "level", n + 1), new XAttribute(Text + "bullet-char", Textdokument.Punkttecken(n)), position);
    });

    /// <summary>
    /// Invariant culture gives a decimal point, and up to three decimals are kept: 2.5 becomes
    /// "2.5cm" and 1.9049 becomes "1.905cm".
    /// </summary>
    private static string Cm(double cm) => cm.ToString("0.###", CultureInfo.InvariantCulture) + "cm";

    /// <summary>
    /// Stilfilen (styles.xml): standardstilen, mallstilarna, innehållsförteckningens och sidhuvudets/sidfotens stilar,
    /// sidlayouten (med marginaler) och sidmallarna med sidhuvud och sidfot — samt en egen sidmall för första sidan om den ska skiljas.
    /// </summary>
    private static XDocument Stilfilen(Textdokument dok)
    {
        Sidformat format = dok.Sidformat;
        // When a header exists, the page's top margin is halved and the other half is made up by
        // the header box and its gap (see `Om`). With Överst 2.5: page margin 1.25, gap 1.25/2...
        // more exactly 1.25 − 0.45 = 0.8, which `LäsSidformat` adds back as 1.25 + 0.45 + 0.8 =
        // 2.5. The bottom margin and the footer work the same way.
        XElement Sidlayout(string namn, bool huvud, bool fot) => new(Style + "page-layout", new XAttribute(Style + "name", namn),
            new XElement(Style + "page-layout-properties",
                new XAttribute(Fo + "page-width", Cm(format.Bredd)),
                new XAttribute(Fo + "page-height", Cm(format.Höjd)),
                new XAttribute(Style + "print-orientation", format.Liggande ? "landscape" : "portrait"),
                new XAttribute(Fo + "margin-top", Cm(huvud ? format.Överst / 2 : format.Överst)),
                new XAttribute(Fo + "margin-bottom", Cm(fot ? format.Nederst / 2 : format.Nederst)),
                new XAttribute(Fo + "margin-left", Cm(format.Vänster)),
                new XAttribute(Fo + "margin-right", Cm(format.Höger))),
            Om("header-style", huvud, format.Överst),
            Om("footer-style", fot, format.Nederst));

        // Gives null when there is no header or footer, and the XElement constructor skips null
        // content. The header's gap goes below it and the footer's above it, and the gap never
        // goes under 0.1 cm: Överst 1.0 gives 0.5 − 0.45 = 0.05, so 0.1cm is written.
        static XElement? Om(string namn, bool finns, double marginal) => finns
            ? new XElement(Style + namn, new XElement(Style + "header-footer-properties",
                new XAttribute(Fo + "min-height", "0cm"),
                new XAttribute(Fo + (namn == "header-style" ? "margin-bottom" : "margin-top"), Cm(Math.Max(0.1, marginal / 2 - Sidtextrad)))))
            : null;

        // The default paragraph style carries the base font, 11pt and Swedish language; "Standard"
        // is the parent of every named style written below.
        var stilar = new XElement(Office + "styles",
            new XElement(Style + "default-style", new XAttribute(Style + "family", "paragraph"),
                new XElement(Style + "text-properties",
                    new XAttribute(Style + "font-name", "Calibri"),
                    new XAttribute(Fo + "font-family", "Calibri"),
                    new XAttribute(Fo + "font-size", "11pt"),
                    new XAttribute(Fo + "language", "sv"),
                    new XAttribute(Fo + "country", "SE"))),
            new XElement(Style + "style", new XAttribute(Style + "name", "Standard"), new XAttribute(Style + "family", "paragraph")));

        // Spacing, indent, size, colour, weight and slant of each template come from
        // `Mallinfo.För`.
        foreach (var (mall, (odf, visning)) in Mallar)
        {
            Mallinfo info = Mallinfo.För(mall);
            // The outline level is the enum distance from `Rubrik1` plus one, giving 1 for
            // Rubrik1. The indent is scaled by 0.75 and written in points, and is left out when it
            // is zero or less; weight and slant attributes appear only when set.
            stilar.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", odf),
                new XAttribute(Style + "display-name", visning),
                new XAttribute(Style + "family", "paragraph"),
                new XAttribute(Style + "parent-style-name", "Standard"),
                new XAttribute(Style + "next-style-name", "Text_20_body"),
                mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3 ? new XAttribute(Style + "default-outline-level", (int)mall - (int)Formatmall.Rubrik1 + 1) : null,
                new XElement(Style + "paragraph-properties",
                    new XAttribute(Fo + "margin-top", Pt(info.Före)),
                    new XAttribute(Fo + "margin-bottom", Pt(info.Efter)),
                    info.Indrag > 0 ? new XAttribute(Fo + "margin-left", Pt(info.Indrag * 0.75)) : null),
                new XElement(Style + "text-properties",
                    new XAttribute(Fo + "font-size", Pt(info.Storlek)),
                    new XAttribute(Fo + "color", Hex(info.Färg)),
                    info.Fet ? new XAttribute(Fo + "font-weight", "bold") : null,
                    info.Kursiv ? new XAttribute(Fo + "font-style", "italic") : null)));
        }

        // Innehållsförteckningen: en rubrikstil och en stil per nivå, med sidnumret vid en högerställd tabb med punktutfyllnad.
        stilar.Add(new XElement(Style + "style", new XAttribute(Style + "name", "Contents_20_Heading"), new XAttribute(Style + "display-name", "Contents Heading"), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Standard"),
            new XElement(Style + "paragraph-properties", new XAttribute(Fo + "margin-top", "0pt"), new XAttribute(Fo + "margin-bottom", "8pt")),
            new XElement(Style + "text-properties", new XAttribute(Fo + "font-size", "16pt"), new XAttribute(Fo + "font-weight", "bold"))));
        // Level n is indented 18pt for each level after the first, and its right tab stop sits at
        // the text width minus that indent in cm (18pt is 0.635 cm). With Textbredd 16 this gives
        // 16cm, 15.365cm and 14.73cm, so indent plus tab position always equals the text width.
        for (int nivå = 1; nivå <= 3; nivå++)
            stilar.Add(new XElement(Style + "style", new XAttribute(Style + "name", $"Contents_20_{nivå}"), new XAttribute(Style + "display-name", $"Contents {nivå}"), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Standard"),
                new XElement(Style + "paragraph-properties",
                    new XAttribute(Fo + "margin-left", Pt((nivå - 1) * 18.0)),
                    new XAttribute(Fo + "margin-top", "0pt"),
                    new XAttribute(Fo + "margin-bottom", "4pt"),
                    new XElement(Style + "tab-stops", new XElement(Style + "tab-stop", new XAttribute(Style + "position", Cm(format.Textbredd - (nivå - 1) * 18.0 / 72 * 2.54)), new XAttribute(Style + "type", "right"), new XAttribute(Style + "leader-style", "dotted"), new XAttribute(Style + "leader-text", ".")))))); // sidnumret ska alltid stå i högerkanten

        // sidhuvud och sidfot: tabbar för mitten och högerkanten
        foreach (var (namn, visning) in new[] { ("Header", "Header"), ("Footer", "Footer") })
            stilar.Add(new XElement(Style + "style", new XAttribute(Style + "name", namn), new XAttribute(Style + "display-name", visning), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Standard"),
                new XElement(Style + "paragraph-properties", new XElement(Style + "tab-stops",
                    new XElement(Style + "tab-stop", new XAttribute(Style + "position", Cm(format.Textbredd / 2)), new XAttribute(Style + "type", "center")),
                    new XElement(Style + "tab-stop", new XAttribute(Style + "position", Cm(format.Textbredd)), new XAttribute(Style + "type", "right")))),
                new XElement(Style + "text-properties", new XAttribute(Fo + "font-size", "9pt"), new XAttribute(Fo + "color", "#666666"))));

        // Bara om sidhuvudet och sidfoten finns tar de upp plats av marginalen; första sidan får vid behov en egen sidmall utan dem.
        bool huvud = !dok.Sidhuvud.ÄrTom, fot = !dok.Sidfot.ÄrTom;
        // Page layout pm1 reserves header and footer space only for the parts that have text.
        var automatiskaStilar = new XElement(Office + "automatic-styles", Sidlayout("pm1", huvud, fot));
        Sidnumrering numrering = dok.Sidnumrering;
        // The Standard master page gets a header and a footer paragraph only when these are
        // non-empty, so the reader sees no header or footer element otherwise.
        var mallarnas = new XElement(Office + "master-styles", new XElement(Style + "master-page", new XAttribute(Style + "name", "Standard"), new XAttribute(Style + "page-layout-name", "pm1"),
            huvud ? new XElement(Style + "header", Sidtextstycke(dok.Sidhuvud, "Header", numrering)) : null,
            fot ? new XElement(Style + "footer", Sidtextstycke(dok.Sidfot, "Footer", numrering)) : null));
        // A second layout pm2 and the master page `FörstaSidan` are added; next-style-name sends
        // the following pages back to Standard. Nothing here assigns the page: `Innehållet`
        // attaches it to the first paragraph or table through master-page-name, and `Läs`
        // recognises exactly that pattern.
        if (numrering.DöljPåFörstaSidan)
        {
            // pm2 is built as if there were no header or footer, so the first page keeps the full
            // margins.
            automatiskaStilar.Add(Sidlayout("pm2", false, false));
            mallarnas.Add(new XElement(Style + "master-page", new XAttribute(Style + "name", FörstaSidan), new XAttribute(Style + "display-name", "Första sidan"), new XAttribute(Style + "page-layout-name", "pm2"), new XAttribute(Style + "next-style-name", "Standard")));
        }
        return new XDocument(new XElement(Office + "document-styles", Namnrymder(), stilar, automatiskaStilar, mallarnas));
    }

    /// <summary>
    /// Builds one paragraph laid out as left, tab, middle, tab, right; the Header and Footer styles
    /// put a centred stop at half and a right stop at the full text width. `LäsSidtext` splits on
    /// the same tabs when reading.
    /// </summary>
    private static XElement Sidtextstycke(Sidtext t, string stil, Sidnumrering numrering)
    {
        return new(Text + "p",
            new XAttribute(Text + "style-name", stil),
            Fält(t.Vänster),
            new XElement(Text + "tab"),
            Fält(t.Mitten),
            new XElement(Text + "tab"),
            Fält(t.Höger));

        // {sida} och {sidor} blir ODF-fält, resten vanlig text
        IEnumerable<object> Fält(string text)
        {
            // The capturing group keeps the delimiters in the result: "Sida {sida} av {sidor}"
            // splits into "Sida ", "{sida}", " av ", "{sidor}" and "". Empty pieces produce no
            // nodes in `Textnoder`.
            foreach (string del in Regex.Split(text, @"(\{sida\}|\{sidor\})"))
            {
                // When the first page is not counted, page-adjust −1 makes the second physical
                // page show 1. The "1" is the field's stored text.
                if (del == "{sida}")
                    yield return new XElement(Text + "page-number", new XAttribute(Text + "select-page", "current"), numrering.RäknaFörstaSidan ? null : new XAttribute(Text + "page-adjust", -1), "1");
                else if (del == "{sidor}")
                    yield return new XElement(Text + "page-count", "1");
                else
                    foreach (object nod in Textnoder(del))
                        yield return nod;
            }
        }
    }

    /// <summary>
    /// Builds content.xml. The local functions below share `auto` (the automatic styles), the style
    /// dictionaries and the counters, so style names are handed out in the order paragraphs, spans
    /// and tables are met. `bildfil` registers each image and returns its package path.
    /// </summary>
    private static XDocument Innehållet(Textdokument dok, Func<Bild, string> bildfil)
    {
        // L1 is the bullet list style and L2 the numbered one; fr1 is the single graphic style
        // shared by all image frames.
        var auto = new XElement(Office + "automatic-styles",
            new XElement(Text + "list-style", new XAttribute(Style + "name", "L1"), Listnivåer(false)),
            new XElement(Text + "list-style", new XAttribute(Style + "name", "L2"), Listnivåer(true)),
            new XElement(Style + "style", new XAttribute(Style + "name", "fr1"), new XAttribute(Style + "family", "graphic"),
                // Bilden vilar på grundlinjen i sin textrad (som ett stort tecken).
                new XElement(Style + "graphic-properties", new XAttribute(Style + "vertical-pos", "top"), new XAttribute(Style + "vertical-rel", "baseline"))));
        // Counts every placed image, duplicates included, so each frame gets a unique draw:name
        // Bild1, Bild2, and so on.
        int bildnr = 0;
        // Stycken med samma egenskaper delar en automatisk styckestil i stället för att få var sin.
        var styckestilar = new Dictionary<(Formatmall, Styckejustering, bool, bool, bool, Styckeavstånd, int), string>();
        // Keyed by the whole `Teckenformat` value, so equal formats share a T-style.
        var textstilar = new Dictionary<Teckenformat, string>(); // och likadant teckenstilarna
        // Gives Tabell1, Tabell2, and so on, which also prefix the column and cell style names.
        int tabellnr = 0;

        var text = new XElement(Office + "text");
        // The document is a flat list in which table cells are paragraphs with `Cell` set. Each
        // pass either emits a whole table or a run of ordinary paragraphs up to the next cell
        // paragraph.
        for (int i = 0; i < dok.Stycken.Count; i++)
        {
            // `TabellVid` gives the inclusive index range of a table starting at i. Setting i to
            // slut lets the loop increment continue after the table.
            if (dok.TabellVid(i) is (int start, int slut)) { text.Add(Tabell(start, slut)); i = slut; continue; }
            // Stycken utanför tabeller fram till nästa tabell
            int slutet = i;
            while (slutet < dok.Stycken.Count && dok.Stycken[slutet].Cell is null) slutet++;
            // The run is copied into a list so that `Stycken` can see its first and last index and
            // group list paragraphs.
            Stycken(text, [.. dok.Stycken.Skip(i).Take(slutet - i)]);
            // Minus one because the for loop increments i, landing on the first cell paragraph or
            // on the end.
            i = slutet - 1;
        }

        // Första sidan i en egen sidmall: det första stycket får en egen kopia av sin styckestil med master-page-name satt,
        // så att en stil som delas med andra stycken inte ger dem också första sidans sidmall.
        if (dok.Sidnumrering.DöljPåFörstaSidan)
            if (text.Elements().FirstOrDefault() is { } första)
            {
                // Each table has its own table style, so giving it the master page cannot affect
                // any other element.
                if (första.Name == Table + "table")
                    // En tabell först: dess egen tabellstil får sidmallnamnet.
                    auto.Elements(Style + "style").First(e => (string)e.Attribute(Style + "name") == (string)första.Attribute(Table + "style-name")).Add(new XAttribute(Style + "master-page-name", FörstaSidan));
                else
                {
                    // For a list, the page is attached through the first paragraph or heading
                    // inside it.
                    XElement styck = första.Name == Text + "list" ? första.Descendants().First(e => e.Name == Text + "p" || e.Name == Text + "h") : första;
                    string stilnamn = (string)styck.Attribute(Text + "style-name") ?? "Standard";
                    // Template styles such as Text_20_body live in styles.xml, not here, so they
                    // are not found. In that case a new automatic style is created with the
                    // template as parent.
                    XElement origStil = auto.Elements(Style + "style").FirstOrDefault(e => (string)e.Attribute(Style + "name") == stilnamn && (string)e.Attribute(Style + "family") == "paragraph");
                    // The XElement copy constructor makes a deep copy, so the original style stays
                    // unchanged for the other paragraphs that use it.
                    XElement nyStil = origStil is not null ? new(origStil) : new XElement(Style + "style", new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", stilnamn));
                    // "Pförsta" cannot collide with the P1, P2 names made by `Styckestil`.
                    nyStil.SetAttributeValue(Style + "name", "Pförsta"); nyStil.SetAttributeValue(Style + "master-page-name", FörstaSidan);
                    auto.Add(nyStil); styck.SetAttributeValue(Text + "style-name", "Pförsta");
                }
            }
        // Automatic styles come before the body, so every style referenced in the text is defined
        // in the same part.
        return new(new XElement(Office + "document-content", Namnrymder(), auto, new XElement(Office + "body", text)));

        // Table-of-contents rows always use the named Contents styles. A left-aligned paragraph
        // with no page break, no cell-edge adjustment, default spacing and no indent uses its
        // template directly. Everything else gets a shared automatic style.
        string Styckestil(Stycke s, bool förstICell, bool sistICell)
        {
            Innehållsrad? rad = s.Innehåll;
            if (rad is not null)
                return rad.Nivå == 0 ? "Contents_20_Heading" : $"Contents_20_{rad.Nivå}";
            // Indrag utanför listor syns som vänstermarginal.
            int textnivå = s.Lista == Listtyp.Ingen ? s.Nivå : 0;
            // Indentation of list paragraphs comes from the list style, so only paragraphs outside
            // lists use `Nivå` as an indent.
            if (s.Justering == Styckejustering.Vänster && !s.NySidaFöre && !förstICell && !sistICell && s.Avstånd == Styckeavstånd.Standard && textnivå == 0) return Mallar[s.Mall].ODF;
            // The tuple holds every property that affects the generated style, so paragraphs with
            // equal tuples get the same P-name.
            var nyckel = (s.Mall, s.Justering, s.NySidaFöre, förstICell, sistICell, s.Avstånd, textnivå);
            // An existing name is returned as is; only a new combination adds a style.
            if (styckestilar.TryGetValue(nyckel, out string? namn)) return namn;

            // Names are P1, P2, and so on, in the order the combinations are first met.
            namn = $"P{styckestilar.Count + 1}";
            // Worked values for the style built next: centred gives "center", Höger gives "end",
            // any other non-left alignment gives "justify". Rad 1.15 becomes line-height "115%".
            // An indent level of 2 becomes margin-left 2.54cm. Spacing that is null is left to the
            // template, and a cell's first and last paragraph override it with 0cm.
            styckestilar[nyckel] = namn;
            // Första och sista stycket i en cell får inget avstånd mot cellkanten.
            auto.Add(new XElement(Style + "style", new XAttribute(Style + "name", namn), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", Mallar[s.Mall].ODF),
                new XElement(Style + "paragraph-properties",
                    s.Justering == Styckejustering.Vänster ? null : new XAttribute(Fo + "text-align", s.Justering switch
                    {
                        Styckejustering.Centrerad => "center",
                        Styckejustering.Höger => "end",
                        _ => "justify",
                    }),
                    s.NySidaFöre ? new XAttribute(Fo + "break-before", "page") : null,
                    förstICell ? new XAttribute(Fo + "margin-top", "0cm") : s.Avstånd.Före is double före ? new XAttribute(Fo + "margin-top", Pt(före)) : null,
                    sistICell ? new XAttribute(Fo + "margin-bottom", "0cm") : s.Avstånd.Efter is double efter ? new XAttribute(Fo + "margin-bottom", Pt(efter)) : null,
                    s.Avstånd.Rad == 1 ? null : new XAttribute(Fo + "line-height", Math.Round(s.Avstånd.Rad * 100).ToString(CultureInfo.InvariantCulture) + "%"),
                    textnivå > 0 ? new XAttribute(Fo + "margin-left", Cm(1.27 * textnivå)) : null)));
            return namn;
        }

        // Returns null for the standard format, so the caller adds bare text without a span.
        // Otherwise it returns a shared T1, T2 style.
        string? Teckenstil(Teckenformat f)
        {
            if (f == Teckenformat.Standard) return null; // då blir det ren text
            if (textstilar.TryGetValue(f, out string? namn)) return namn;

            namn = $"T{textstilar.Count + 1}";
            textstilar[f] = namn;
            // Underline is written as three attributes and the font name both as fo:font-family
            // and style:font-name. Highlight goes into fo:background-color; `StilTeckenformat`
            // reads these same attributes back.
            auto.Add(new XElement(Style + "style", new XAttribute(Style + "name", namn), new XAttribute(Style + "family", "text"),
                new XElement(Style + "text-properties",
                    f.Fet ? new XAttribute(Fo + "font-weight", "bold") : null,
                    f.Kursiv ? new XAttribute(Fo + "font-style", "italic") : null,
                    f.Understruken ? new XAttribute(Style + "text-underline-style", "solid") : null,
                    f.Understruken ? new XAttribute(Style + "text-underline-width", "auto") : null,
                    f.Understruken ? new XAttribute(Style + "text-underline-color", "font-color") : null,
                    f.Genomstruken ? new XAttribute(Style + "text-line-through-style", "solid") : null,
                    f.Färg is uint färg ? new XAttribute(Fo + "color", Hex(färg)) : null,
                    f.Storlek is double stor ? new XAttribute(Fo + "font-size", Pt(stor)) : null,
                    f.Typsnitt is { } typsnitt ? new XAttribute(Fo + "font-family", typsnitt) : null,
                    f.Typsnitt is { } typsnitt2 ? new XAttribute(Style + "font-name", typsnitt2) : null,
                    f.Överstrykning is uint överstrykning ? new XAttribute(Fo + "background-color", Hex(överstrykning)) : null)));
            return namn;
        }

        // Ett stycke: text med teckenstilar, länkar som text:a och bilder som ramar med bildfilen i ZIP-paketet.
        XElement Stycket(Stycke s, bool förstICell, bool sistICell)
        {
            Formatmall mall = s.Mall;
            // Headings become text:h with an outline level counted from `Rubrik1`; all other
            // templates become text:p.
            bool rubrik = mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3;
            XElement styckt = new(Text + (rubrik ? "h" : "p"),
                new XAttribute(Text + "style-name", Styckestil(s, förstICell, sistICell)),
                rubrik ? new XAttribute(Text + "outline-level", (int)mall - (int)Formatmall.Rubrik1 + 1) : null);

            // Holds the text:a currently open at the end of the paragraph, so that consecutive
            // bits with the same address share one link element.
            XElement? länk = null;
            foreach (Textbit bit in s.Bitar)
                if (bit.Bild is Bild bild)
                {
                    // Each frame is anchored as a character in the line, sized in points from the
                    // `Bild`, and points to the package path returned by `bildfil`.
                    styckt.Add(new XElement(Draw + "frame",
                        new XAttribute(Draw + "style-name", "fr1"), new XAttribute(Draw + "name", $"Bild{++bildnr}"),
                        new XAttribute(Text + "anchor-type", "as-char"), // i styckets textrad, som ett tecken
                        new XAttribute(Svg + "width", Pt(bild.Bredd)), new XAttribute(Svg + "height", Pt(bild.Höjd)),
                        new XAttribute(Draw + "z-index", 0),
                        new XElement(Draw + "image",
                            new XAttribute(Xlink + "href", bildfil(bild)),
                            new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "show", "embed"), new XAttribute(Xlink + "actuate", "onLoad"))));
                    // An image ends the open link; text with the same address after it starts a
                    // new text:a.
                    länk = null;
                }
                else
                {
                    IEnumerable<object> noder = Textnoder(bit.Text);
                    XElement mål = Länkmål(bit.Format);
                    // The link is removed before the style lookup, so the address alone never
                    // creates a separate text style; the link is expressed by the text:a instead.
                    string? stil = Teckenstil(bit.Format with { Länk = null });
                    if (stil is not null)
                        mål.Add(new XElement(Text + "span", new XAttribute(Text + "style-name", stil), noder));
                    else
                        mål.Add(noder);
                }
            Innehållsrad? innehåll = s.Innehåll;
            // Rows with a level above 0 get a tab and their stored page number, which the right
            // tab stop of the Contents style pushes to the margin. The heading row (level 0) gets
            // no number. `Styck` strips the text after the last tab back into `Sida` on read.
            if (innehåll is not null && innehåll.Nivå > 0)
                styckt.Add(new XElement(Text + "tab"), innehåll.Sida.ToString(CultureInfo.InvariantCulture));
            return styckt;

            // Text med länk hamnar i en text:a, som delas av på varandra följande bitar med samma adress.
            XElement Länkmål(Teckenformat f)
            {
                // A bit without a link ends the open link and writes into the paragraph itself.
                if (f.Länk is null) { länk = null; return styckt; }
                // A new text:a is opened only when the address differs from the one currently
                // open.
                if ((string?)länk?.Attribute(Xlink + "href") != f.Länk)
                    styckt.Add(länk = new XElement(Text + "a", new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "href", f.Länk)));
                return länk!;
            }
        }

        // Stycken i följd — listor byggs som nästlade text:list efter styckenas nivå.
        void Stycken(XElement behållare, IReadOnlyList<Stycke> stycken, bool iCell = false)
        {
            // A stack of open text:list elements indexed by nesting depth; element 0 is the top
            // list that was added to the container.
            var listmängd = new List<XElement>();
            Listtyp sisteLista = Listtyp.Ingen;
            for (int index = 0; index < stycken.Count; index++)
            {
                Stycke stycket = stycken[index];
                // First and last are counted inside this run, which for a cell is the whole cell
                // content.
                XElement styckt = Stycket(stycket, iCell && index == 0, iCell && index == stycken.Count - 1);
                if (stycket.Lista == Listtyp.Ingen)
                {
                    behållare.Add(styckt);
                    // A paragraph outside a list closes every open level, so the next list
                    // paragraph starts a new list.
                    listmängd.Clear(); sisteLista = Listtyp.Ingen;
                }
                else
                {
                    // The open list continues only when the list type is the same; switching from
                    // bullets to numbers starts a new top-level list.
                    if (listmängd.Count > 0 && sisteLista == stycket.Lista) { }
                    else
                    {
                        // ny lista
                        listmängd.Clear();
                        listmängd.Add(new(Text + "list", new XAttribute(Text + "style-name", stycket.Lista == Listtyp.Punkt ? "L1" : "L2")));
                        behållare.Add(listmängd[0]);
                        sisteLista = stycket.Lista;
                    }
                    while (listmängd.Count > stycket.Nivå + 1) listmängd.RemoveAt(listmängd.Count - 1);
                    // ODF nests a sub-list inside a list item, so each missing level adds an item
                    // holding a new list. A first paragraph at Nivå 2 turns a stack of one into
                    // three; a later Nivå 0 paragraph trims the stack back to one.
                    while (listmängd.Count <= stycket.Nivå) { XElement under = new(Text + "list"); listmängd[^1].Add(new XElement(Text + "list-item", under)); listmängd.Add(under); }
                    // Every paragraph gets its own list item at the innermost open level.
                    listmängd[^1].Add(new XElement(Text + "list-item", styckt));
                }
            }
        }

        // Builds one table from the inclusive range of cell paragraphs; the column count and
        // widths come from the table object shared by the cells.
        XElement Tabell(int start, int slut)
        {
            var tabell = dok.Stycken[start].Cell!.Tabell;
            string namn = $"Tabell{++tabellnr}";
            double bredd = dok.Sidformat.Textbredd;
            string kant = "0.5pt solid #000000";
            auto.Add(new XElement(Style + "style", new XAttribute(Style + "name", namn), new XAttribute(Style + "family", "table"),
                new XElement(Style + "table-properties", new XAttribute(Style + "width", Cm(bredd)), new XAttribute(Table + "align", "margins"))));
            // Column width is the fraction times the text width; rel-column-width is the fraction
            // times 65535 with "*". A 0.25 column with Textbredd 16 gives "4cm" and "16384*".
            for (int kolumn = 0; kolumn < tabell.Kolumner; kolumn++)
                auto.Add(new XElement(Style + "style", new XAttribute(Style + "name", $"{namn}.K{kolumn + 1}"), new XAttribute(Style + "family", "table-column"),
                    new XElement(Style + "table-column-properties", new XAttribute(Style + "column-width", (tabell.Kolumnbredder[kolumn] * bredd).ToString("0.###", CultureInfo.InvariantCulture) + "cm"), new XAttribute(Style + "rel-column-width", Math.Round(tabell.Kolumnbredder[kolumn] * 65535) + "*"))));
            // Cellstilar: alla celler har vänster- och underkant, översta raden även överkant och sista kolumnen även högerkant.
            var cellstilar = new[] { (Platshörn: "A", Överst: true, Sista: false), (Platshörn: "B", Överst: true, Sista: true), (Platshörn: "C", Överst: false, Sista: false), (Platshörn: "D", Överst: false, Sista: true) };
            // Every cell draws its left and bottom border, the top row also its top and the last
            // column its right, so neighbouring cells do not both draw a shared edge.
            foreach (var (Platshörn, Överst, Sista) in cellstilar)
                auto.Add(new XElement(Style + "style", new XAttribute(Style + "name", $"{namn}.{Platshörn}"), new XAttribute(Style + "family", "table-cell"),
                    new XElement(Style + "table-cell-properties",
                        new XAttribute(Fo + "padding-left", "0.19cm"), new XAttribute(Fo + "padding-right", "0.19cm"), new XAttribute(Fo + "padding-top", "0.08cm"), new XAttribute(Fo + "padding-bottom", "0.08cm"),
                        new XAttribute(Fo + "border-left", kant), new XAttribute(Fo + "border-bottom", kant), new XAttribute(Fo + "border-top", Överst ? kant : "none"), new XAttribute(Fo + "border-right", Sista ? kant : "none"))));

            var el = new XElement(Table + "table", new XAttribute(Table + "name", namn), new XAttribute(Table + "style-name", namn));
            for (int kolumn = 0; kolumn < tabell.Kolumner; kolumn++) el.Add(new XElement(Table + "table-column", new XAttribute(Table + "style-name", $"{namn}.K{kolumn + 1}")));
            XElement? rad = null;
            // `platsen` advances inside the inner loop, which collects all consecutive paragraphs
            // belonging to the same cell.
            for (int platsen = start; platsen <= slut;)
            {
                Cellplats platshörn = dok.Stycken[platsen].Cell!;
                var stycken = new List<Stycke>();
                for (; platsen <= slut && Cellplats.SammaCell(dok.Stycken[platsen].Cell, platshörn); platsen++) stycken.Add(dok.Stycken[platsen]);
                // A new row starts at column 0, or at the very first cell if the table does not
                // begin at column 0.
                if (platshörn.Kolumn == 0 || rad is null) el.Add(rad = new XElement(Table + "table-row"));
                // Example: row 0 in the last column gets style B, and a cell below the top row
                // that is not in the last column gets C.
                string stilnamn = platshörn.Rad == 0 ? (platshörn.Kolumn == tabell.Kolumner - 1 ? "B" : "A") : (platshörn.Kolumn == tabell.Kolumner - 1 ? "D" : "C");
                var cell = new XElement(Table + "table-cell", new XAttribute(Table + "style-name", $"{namn}.{stilnamn}"), new XAttribute(Office + "value-type", "string"));
                // Cell contents go through the same `Stycken` as the body, with iCell set so that
                // the first and last paragraphs lose their spacing toward the cell edge.
                Stycken(cell, stycken, iCell: true);
                rad.Add(cell);
            }
            return el;
        }
    }

    /// <summary>
    /// ODF collapses whitespace in text, so tabs, line breaks, a leading space and every space
    /// after a space become elements. "a  b" gives "a ", then a text:s without a count, then "b":
    /// the first space stays as text because it follows a letter.
    /// </summary>
    private static IEnumerable<object> Textnoder(string text)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\t' or '\n' || (c == ' ' && (i == 0 || text[i - 1] == ' ')))
            {
                // tabulator, radbrytning och blanksteg i följd som egna element
                if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                if (c == '\t') yield return new XElement(Text + "tab");
                else if (c == '\n') yield return new XElement(Text + "line-break");
                else
                {
                    int antal = 0;
                    // Counts the whole run of spaces; the decrement undoes the overshoot, because
                    // the for loop increments i again.
                    while (i < text.Length && text[i] == ' ') { antal++; i++; }
                    i--;
                    // text:c is written only for two or more spaces; a missing count means one.
                    yield return new XElement(Text + "s", antal > 1 ? new XAttribute(Text + "c", antal) : null);
                }
            }
            else sb.Append(c);
        }
        // Flushes the text after the last special character.
        if (sb.Length > 0) yield return sb.ToString();
    }

    // ---------- läsning ----------

    public static Inläsning Läs(string sökväg)
    {
        // The archive stays open until the finally block, because `LäsBild` reads picture entries
        // while the body is parsed.
        ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(sökväg);
        try
        {
            // A missing part becomes a document with a single "tom" element, so every lookup finds
            // nothing and the result is one empty paragraph with default page settings.
            // PreserveWhitespace keeps the spaces inside text nodes.
            XDocument innehåll = Del("content.xml");
            XDocument stilfil = Del("styles.xml");
            // A set, so each warning is reported once however often it is met.
            var varningar = new HashSet<string>();
            // Keyed as "family/name". Styles from content.xml follow those from styles.xml in the
            // concatenation, and Last() makes them win on a duplicate key.
            Dictionary<string, XElement> stilar = stilfil.Descendants(Style + "style").Concat(innehåll.Descendants(Style + "style"))
                .GroupBy(s => (string)s.Attribute(Style + "family") + "/" + (string)s.Attribute(Style + "name"))
                .ToDictionary(g => g.Key, g => g.Last());
            // List styles are keyed by name alone; an unnamed list style gets the empty key.
            Dictionary<string, XElement> listor = stilfil.Descendants(Text + "list-style").Concat(innehåll.Descendants(Text + "list-style"))
                .GroupBy(l => (string?)l.Attribute(Style + "name") ?? "")
                .ToDictionary(g => g.Key, g => g.Last());
            // Carries a break-after of one paragraph over to the next paragraph's `NySidaFöre`.
            bool brytEfter = false;
            var stycken = new List<Stycke>();
            // Only the direct children of the first office:text are read; `LäsElement` descends
            // into lists, tables and sections from there.
            foreach (XElement e in innehåll.Descendants(Office + "text").FirstOrDefault()?.Elements() ?? Enumerable.Empty<XElement>())
                LäsElement(e, Listtyp.Ingen, -1);
            // A page break before the very first paragraph has no effect, so it is cleared.
            if (stycken.Count > 0)
                stycken[0] = stycken[0] with { NySidaFöre = false };
            // The document never ends inside a table: a final table is followed by an empty
            // ordinary paragraph.
            if (stycken.Count > 0 && stycken[^1].Cell is not null)
                stycken.Add(Stycke.Tomt);

            // Sorting on the boolean puts the master page named Standard first; otherwise the
            // first master page in document order is used, because the sort is stable.
            XElement? huvudsida = stilfil.Descendants(Style + "master-page").OrderByDescending(m => (string?)m.Attribute(Style + "name") == "Standard").FirstOrDefault();
            // The first page counts unless some page-number in the main master page has
            // page-adjust −1. Without a master page it counts.
            bool räknaFörsta = huvudsida?.Descendants(Text + "page-number").All(n => ((int?)n.Attribute(Text + "page-adjust") ?? 0) != -1) ?? true;
            // Separate first-page header or footer elements also count as a hidden first page.
            bool döljFörsta = huvudsida?.Elements().Any(e => e.Name.LocalName is "header-first" or "footer-first") ?? false;
            // Otherwise the code looks for the pattern `Innehållet` writes: the first body
            // element's style chain names its own master page.
            if (!döljFörsta && innehåll.Descendants(Office + "text").FirstOrDefault()?.Elements().FirstOrDefault() is { } första)
            {
                // Första stycket (eller tabellen) i en egen sidmall utan sidhuvud och sidfot räknas som dold numrering på första sidan.
                XElement? styck = första.Name == Text + "list" ? första.Descendants().FirstOrDefault(e => e.Name == Text + "p" || e.Name == Text + "h") : första;
                (string familj, string? namn) = styck?.Name == Table + "table"
                    ? ("table", (string?)styck.Attribute(Table + "style-name"))
                    : ("paragraph", (string?)styck?.Attribute(Text + "style-name"));
                // The first non-empty master-page-name in the style chain, nearest style first.
                string? sidstil = StilK(familj, namn).Select(e => (string?)e.Attribute(Style + "master-page-name")).FirstOrDefault(m => !string.IsNullOrEmpty(m));
                XElement? sida = sidstil is null ? null : stilfil.Descendants(Style + "master-page").FirstOrDefault(m => (string?)m.Attribute(Style + "name") == sidstil);
                // The first page counts as hidden only when it uses a different master page that
                // has neither a header nor a footer.
                döljFörsta = sida is not null && sida != huvudsida && sida.Element(Style + "header") is null && sida.Element(Style + "footer") is null;
            }

            // A document without readable paragraphs becomes one empty paragraph.
            ImmutableList<Stycke> lista = stycken.Count != 0 ? ImmutableList.Create(stycken.ToArray()) : ImmutableList.Create(Stycke.Tomt);
            return new Inläsning(new Textdokument(lista)
            {
                Sidhuvud = LäsSidtext("header"),
                Sidfot = LäsSidtext("footer"),
                Sidnumrering = new Sidnumrering(döljFörsta, räknaFörsta),
                Sidformat = LäsSidformat(stilfil, huvudsida),
            }, varningar.ToList());

            // Local functions declared after the return statement; the ones below read the shared
            // tables, the warning set, `stycken` and `brytEfter`.
            XDocument Del(string namn) => zip.GetEntry(namn) is { } post
                ? XDocument.Load(post.Open(), LoadOptions.PreserveWhitespace)
                : new XDocument(new XElement("tom"));

            // Stilen och dess föräldrar, närmast först.
            IEnumerable<XElement> StilK(string familj, string? namn)
            {
                // Follows parent-style-name until a name is missing or unknown. The limit of 20
                // steps ends the walk even if parents form a cycle.
                for (int i = 0; namn is not null && i < 20 && stilar.TryGetValue(familj + "/" + namn, out XElement? stil); i++)
                {
                    yield return stil;
                    namn = (string?)stil.Attribute(Style + "parent-style-name");
                }
            }

            // A text:h maps by outline level: missing or at most 1 gives Rubrik1, 2 gives Rubrik2,
            // and anything higher gives Rubrik3.
            Formatmall Mall(XElement p)
            {
                if (p.Name == Text + "h")
                    return ((int?)p.Attribute(Text + "outline-level") ?? 1) switch
                    {
                        <= 1 => Formatmall.Rubrik1,
                        2 => Formatmall.Rubrik2,
                        _ => Formatmall.Rubrik3,
                    };
                foreach (XElement stil in StilK("paragraph", (string?)p.Attribute(Text + "style-name")))
                {
                    // Names are normalised: "Heading_20_2" becomes "heading 2". The nearest style
                    // in the chain that matches decides.
                    string namn = ((string?)stil.Attribute(Style + "name") ?? "").Replace("_20_", " ").ToLowerInvariant();
                    if (namn is "title") return Formatmall.Titel;
                    // A heading-style name ending in something other than 1 or 2 gives Rubrik3.
                    if (namn.StartsWith("heading ")) return namn.EndsWith('1') ? Formatmall.Rubrik1 : namn.EndsWith('2') ? Formatmall.Rubrik2 : Formatmall.Rubrik3;
                    if (namn is "quotations" or "quote") return Formatmall.Citat;
                }
                // No recognised name anywhere in the chain gives Normal.
                return Formatmall.Normal;
            }

            Styckejustering Justering(XElement p)
            {
                // The nearest style with a text-align decides; values such as "start" or "left"
                // map to Vänster.
                foreach (XElement stil in StilK("paragraph", (string?)p.Attribute(Text + "style-name")))
                    if ((string?)stil.Element(Style + "paragraph-properties")?.Attribute(Fo + "text-align") is string linje)
                        return linje switch
                        {
                            "center" => Styckejustering.Centrerad,
                            "end" or "right" => Styckejustering.Höger,
                            "justify" => Styckejustering.Marginaler,
                            _ => Styckejustering.Vänster
                        };
                return Styckejustering.Vänster;
            }

            // Walks the text style chain from its farthest ancestor to the style itself, so nearer
            // styles override, starting from the format of the enclosing element. Only attributes
            // that are present change the result.
            Teckenformat StilTeckenformat(string? textstil, Teckenformat utgång)
            {
                Teckenformat f = utgång;
                foreach (XElement stil in StilK("text", textstil).Reverse())
                {
                    XElement? egenskaper = stil.Element(Style + "text-properties");
                    if (egenskaper is null) continue;
                    // Numeric weights of 600 and up count as bold; "normal" or "400" clear bold.
                    if ((string?)egenskaper.Attribute(Fo + "font-weight") is string vikt) f = f with { Fet = vikt is "bold" or "600" or "700" or "800" or "900" };
                    if ((string?)egenskaper.Attribute(Fo + "font-style") is string lutning) f = f with { Kursiv = lutning is "italic" or "oblique" };
                    if ((string?)egenskaper.Attribute(Style + "text-underline-style") is string understruken) f = f with { Understruken = understruken != "none" };
                    if ((string?)egenskaper.Attribute(Style + "text-line-through-style") is string genomstruken) f = f with { Genomstruken = genomstruken != "none" };
                    // Only "#rrggbb" is read, with alpha set to FF: "#336699" becomes 0xFF336699.
                    // Other forms leave the colour unchanged.
                    if ((string?)egenskaper.Attribute(Fo + "color") is { Length: 7 } hex && uint.TryParse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint färg)) f = f with { Färg = 0xFF000000 | färg };
                    // A background that is present but not "#rrggbb", such as "transparent",
                    // clears the highlight.
                    if ((string?)egenskaper.Attribute(Fo + "background-color") is string bakgrund) f = f with { Överstrykning = bakgrund is { Length: 7 } hex2 && uint.TryParse(hex2[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint mark) ? 0xFF000000 | mark : null };
                    // Only sizes in pt are read: "12pt" gives 12, while other units leave the size
                    // unchanged.
                    if ((string?)egenskaper.Attribute(Fo + "font-size") is string storlek && storlek.EndsWith("pt") && double.TryParse(storlek[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double pt)) f = f with { Storlek = pt };
                    // style:font-name is preferred over fo:font-family, surrounding single quotes
                    // are trimmed, and the three names listed in `NyTypnitt` map to null, which
                    // means the default font.
                    if (((string?)egenskaper.Attribute(Style + "font-name") ?? (string?)egenskaper.Attribute(Fo + "font-family")) is string typsnitt) f = f with { Typsnitt = NyTypnitt(typsnitt.Trim('\'')) };
                }
                return f;
                static string? NyTypnitt(string namn) => namn is "Calibri" or "Liberation Serif" or "Liberation Sans" ? null : namn;
            }

            // The value of a paragraph-properties attribute from the nearest style in the chain
            // that sets it, or null.
            string? StilEgenskap(XElement p, string attribut)
            {
                foreach (XElement stil in StilK("paragraph", (string?)p.Attribute(Text + "style-name")))
                    if ((string?)stil.Element(Style + "paragraph-properties")?.Attribute(Fo + attribut) is { } värde)
                        return värde;
                return null;
            }

            // line-height is read only as a percentage: "115%" gives 1.15, rounded to two decimals
            // and clamped to 0.5–5. Spacing within 0.05 pt of the template's becomes null and
            // means the template: 12.04 against 12 gives null, while 14.26 gives 14.3.
            Styckeavstånd Avstånd(XElement p, Formatmall mall)
            {
                Mallinfo mallens = Mallinfo.För(mall);
                double rad = 1;
                // Zero, negative, non-percentage or unparseable values keep the line spacing at 1.
                if (Egenskap("line-height") is string raden && raden.EndsWith('%') && double.TryParse(raden[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double procent) && procent > 0)
                    rad = Math.Clamp(Math.Round(procent / 100, 2), 0.5, 5);

                return new(rad, Jmf(Punkter(Egenskap("margin-top")), mallens.Före), Jmf(Punkter(Egenskap("margin-bottom")), mallens.Efter));

                string? Egenskap(string attribut) => StilK("paragraph", (string?)p.Attribute(Text + "style-name"))
                    .Select(s => (string?)s.Element(Style + "paragraph-properties")?.Attribute(Fo + attribut))
                    .FirstOrDefault(v => v is not null);

                // Avstånd som bara skiljer sig obetydligt från mallens räknas som mallens.
                static double? Jmf(double? v, double mallens) => v is double värde && Math.Abs(värde - mallens) > 0.05 ? Math.Round(värde, 1) : null;
            }

            // Reads an image frame into a `Bild`, or returns null with a warning. A frame without
            // draw:image is a text box; a relative href such as "./Pictures/x.png" loses its
            // leading dots and slashes before the package lookup.
            Bild? LäsBild(XElement ram)
            {
                string? fil = (string?)ram.Element(Draw + "image")?.Attribute(Xlink + "href");
                if (fil is null) { varningar.Add("Dokumentet innehåller ramar eller textrutor. De visas inte och följer inte med om du sparar."); return null; }
                if (zip.GetEntry(fil.TrimStart('.', '/')) is not { } post) { varningar.Add("Dokumentet innehåller länkade bilder (som inte finns i filen). De visas inte."); return null; }
                byte[] data;
                using (var ms = new MemoryStream()) { using (var s = post.Open()) s.CopyTo(ms); data = ms.ToArray(); }
                // `Bild.Storlek` gives the format and pixel size, or no match for data it cannot
                // recognise.
                if (Bild.Storlek(data) is not (string format, int pxB, int pxH))
                {
                    varningar.Add("Dokumentet innehåller bilder i ett format som inte stöds (bara PNG, JPEG och GIF).");
                    return null;
                }
                // A frame anchored any way other than as-char is still read, but it is placed in
                // the text line like the others.
                if ((string?)ram.Attribute(Text + "anchor-type") is not ("as-char" or null)) varningar.Add("Dokumentet innehåller bilder som flyter fritt på sidan. De visas i nivå med texten.");
                // Missing or unreadable svg sizes fall back to pixels × 0.75, the same px factor
                // `Punkter` uses: 200 px gives 150pt.
                double bredd = Punkter((string?)ram.Attribute(Svg + "width")) ?? pxB * 0.75, höjd = Punkter((string?)ram.Attribute(Svg + "height")) ?? pxH * 0.75;
                return new Bild(data, format, bredd, höjd);
            }

            // For Normal paragraphs outside lists, margin-left becomes an indent level of 1.27 cm,
            // rounded away from zero and clamped to 0–8. "2.54cm" is 72pt, which is 2.54 cm,
            // giving level 2; this matches the 1.27 cm per level the writer uses.
            Stycke Styck(XElement p, Listtyp lista, int listnivå = 0)
            {
                Formatmall mall = Mall(p);
                // vanliga stycken med vänsterindrag utanför listor får en nivå (1,27 cm per nivå)
                int nivå = lista == Listtyp.Ingen
                    ? (mall == Formatmall.Normal && StilEgenskap(p, "margin-left") is string indrag && Punkter(indrag) is double pt
                        ? Math.Clamp((int)Math.Round(pt / 72 * 2.54 / 1.27, MidpointRounding.AwayFromZero), 0, 8)
                        : 0)
                    : listnivå;
                // The page break comes from the previous paragraph's break-after or from this
                // paragraph's own break-before.
                Stycke s = new() { Mall = mall, Justering = Justering(p), Lista = lista, Nivå = nivå, Avstånd = Avstånd(p, mall), NySidaFöre = brytEfter || StilEgenskap(p, "break-before") == "page" };
                // Overwritten for every paragraph, including paragraphs inside cells, whose page
                // breaks `LäsTabell` later clears.
                brytEfter = StilEgenskap(p, "break-after") == "page";
                // Passed to `Normalisera`, so an explicit size equal to the template's does not
                // become a character format.
                double mallstorlek = Mallinfo.För(mall).Storlek;
                // `Fyll` appends to the captured `s`, so the text must be filled before the
                // contents check below reads `s.Text`.
                Fyll(p, Teckenformat.Standard);

                // Rader i en innehållsförteckning: nivån ur stilnamnet och sidnumret efter sista tabben.
                string? innehållsstil = StilK("paragraph", (string?)p.Attribute(Text + "style-name"))
                    .Select(x => ((string?)x.Attribute(Style + "name") ?? "").Replace("_20_", " "))
                    .FirstOrDefault(n => n.StartsWith("Contents ", StringComparison.OrdinalIgnoreCase));
                // Table-of-contents rows are detected by a style named "Contents …" in the chain.
                // "Contents Heading" gives level 0; "Contents 2" gives 2 because [9..] skips
                // "Contents ". A number that will not parse gives 1, and the level is clamped to
                // 1–3.
                if (innehållsstil is not null)
                {
                    int radnivå = innehållsstil.EndsWith("Heading", StringComparison.OrdinalIgnoreCase) ? 0 : int.TryParse(innehållsstil[9..], out int tal) ? Math.Clamp(tal, 1, 3) : 1;
                    int sida = 0;
                    // The page number is the text after the last tab. It is removed with the tab
                    // only when it parses; otherwise the text stays and `Sida` is 0.
                    int tabb = s.Text.LastIndexOf('\t');
                    if (radnivå > 0 && tabb >= 0 && int.TryParse(s.Text[(tabb + 1)..].Trim(), out int nummer))
                    {
                        sida = nummer;
                        s = s.TaBort(tabb, s.Längd);
                    }
                    // The row is reset to Normal, default spacing and no indent; its look comes
                    // from the Contents styles on write.
                    s = s with { Innehåll = new Innehållsrad(radnivå, sida), Mall = Formatmall.Normal, Avstånd = Styckeavstånd.Standard, Nivå = 0 };
                }
                return s;

                void Fyll(XElement e, Teckenformat format)
                {
                    foreach (XNode nod in e.Nodes())
                    {
                        if (nod is XText t)
                        {
                            // Line breaks inside text nodes are XML layout, not content; real
                            // breaks come from text:line-break.
                            string bit = t.Value.Replace("\r", "").Replace("\n", "");
                            if (bit.Length > 0) s = s.Infoga(s.Längd, bit, Normalisera(format, mallstorlek));
                        }
                        else if (nod is XElement el)
                        {
                            switch (el.Name.LocalName)
                            {
                                // Notes are skipped with their whole body, so note text does not
                                // enter the paragraph.
                                case "note":
                                    continue;
                                case "span":
                                    // A span's text style is applied on top of the format of its
                                    // parent.
                                    Fyll(el, StilTeckenformat((string?)el.Attribute(Text + "style-name"), format));
                                    continue;
                                case "a":
                                    // An empty or missing href leaves the text without a link.
                                    Fyll(el, (string?)el.Attribute(Xlink + "href") is { Length: > 0 } adress ? format with { Länk = adress } : format);
                                    continue;
                                case "s":
                                    s = s.Infoga(s.Längd, new string(' ', Blanksteg(el)), Normalisera(format, mallstorlek));
                                    continue;
                                case "tab":
                                    s = s.Infoga(s.Längd, "\t", Normalisera(format, mallstorlek));
                                    continue;
                                case "line-break":
                                    s = s.Infoga(s.Längd, "\n", Normalisera(format, mallstorlek));
                                    continue;
                                case "frame":
                                    if (LäsBild(el) is Bild bild)
                                        s = s.InfogaBild(s.Längd, bild, Normalisera(format, mallstorlek));
                                    continue;
                            }
                            // Other elements of the text namespace are descended into for their
                            // text with the current format; elements of other namespaces are
                            // dropped.
                            if (el.Name.Namespace == Text)
                                Fyll(el, format);
                        }
                    }
                }
            }

            // A list is numbered when its level-1 style is a number style with a non-empty
            // num-format. Everything else, including a style-name that is unknown or absent,
            // counts as a bullet list.
            Listtyp ListtypFör(XElement list)
            {
                if ((string?)list.Attribute(Text + "style-name") is string namn && listor.TryGetValue(namn, out XElement? stil))
                {
                    XElement? nivå1 = stil.Elements().FirstOrDefault(e => (string?)e.Attribute(Text + "level") == "1");
                    return nivå1?.Name.LocalName == "list-level-style-number" && (string?)nivå1.Attribute(Style + "num-format") is { Length: > 0 }
                        ? Listtyp.Numrerad
                        : Listtyp.Punkt;
                }
                return Listtyp.Punkt;
            }

            // Appends one paragraph per cell, row by row, each tagged with its `Cellplats`. When
            // the previous paragraph was a cell of another table, an empty paragraph is inserted
            // first, keeping the two cell runs apart in the flat list.
            void LäsTabell(XElement e)
            {
                if (stycken.Count > 0 && stycken[^1].Cell is not null)
                    stycken.Add(Stycke.Tomt);

                var bredder = new List<double>();
                // Only columns whose nearest table ancestor is this table are counted, so columns
                // of nested tables are left out. The repeat count is clamped to 1–64.
                foreach (XElement kolumn in e.Descendants(Table + "table-column").Where(k => k.Ancestors(Table + "table").First() == e))
                {
                    int antal = Math.Clamp((int?)kolumn.Attribute(Table + "number-columns-repeated") ?? 1, 1, 64);
                    XElement? egenskaper = StilK("table-column", (string?)kolumn.Attribute(Table + "style-name")).FirstOrDefault()?.Element(Style + "table-column-properties");
                    // rel-column-width is preferred, otherwise column-width in points, otherwise
                    // 0.
                    double bredd = (string?)egenskaper?.Attribute(Style + "rel-column-width") is string relativ && double.TryParse(relativ.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out double rel)
                        ? rel
                        : Punkter((string?)egenskaper?.Attribute(Style + "column-width")) ?? 0;
                    for (int i = 0; i < antal; i++) bredder.Add(bredd);
                }

                // Rows of nested tables are excluded; repeated rows are expanded up to 200 copies
                // each.
                List<XElement> rader = e.Descendants(Table + "table-row")
                    .Where(r => r.Ancestors(Table + "table").First() == e)
                    .SelectMany(r => Enumerable.Repeat(r, Math.Clamp((int?)r.Attribute(Table + "number-rows-repeated") ?? 1, 1, 200)))
                    .ToList();
                // A table without rows adds nothing, apart from any separating empty paragraph
                // already appended.
                if (rader.Count == 0) return;

                // Covered cells keep their positions, so columns stay aligned; repeated cells are
                // expanded up to 64 copies.
                List<List<XElement>> celler = rader.Select(r => r.Elements()
                    .Where(c => c.Name == Table + "table-cell" || c.Name == Table + "covered-table-cell")
                    .SelectMany(c => Enumerable.Repeat(c, Math.Min(Upprepade(c), 64)))
                    .ToList()).ToList();
                // The column count is the larger of the column definitions and the widest row, and
                // at least 1. Three definitions but a row of four cells gives four columns; since
                // the counts differ, the widths are made even.
                int kolumner = Math.Max(1, Math.Max(bredder.Count, celler.Max(r => r.Count)));
                Tabell tabell = bredder.Count != kolumner || !bredder.All(b => b > 0) ? Tabell.Jämn(kolumner) : Tabell.Med(bredder);

                for (int rad = 0; rad < celler.Count; rad++)
                    for (int kol = 0; kol < kolumner; kol++)
                    {
                        // Short rows are padded: a position without a cell becomes an empty cell.
                        XElement? cell = kol < celler[rad].Count ? celler[rad][kol] : null;
                        int först = stycken.Count;
                        // Covered cells and spanning cells are not merged back; each position
                        // becomes an ordinary cell.
                        if (cell?.Name == Table + "covered-table-cell" || (int?)cell?.Attribute(Table + "number-columns-spanned") > 1 || (int?)cell?.Attribute(Table + "number-rows-spanned") > 1)
                            varningar.Add("Dokumentet har sammanfogade tabellceller. De delas upp i vanliga celler.");
                        if (cell?.Name == Table + "table-cell")
                        {
                            // Paragraphs of a nested table are flattened into this cell as plain
                            // paragraphs outside any list.
                            if (cell.Descendants(Table + "table").Any())
                                varningar.Add("Dokumentet har tabeller i tabeller. De inre visas som vanlig text i cellen.");
                            foreach (XElement barn in cell.Elements())
                            {
                                if (barn.Name == Table + "table")
                                {
                                    foreach (XElement p in barn.Descendants().Where(d => d.Name == Text + "p" || d.Name == Text + "h"))
                                        stycken.Add(Styck(p, Listtyp.Ingen, 0));
                                    continue;
                                }
                                // Other cell children are read as at top level, so lists inside
                                // cells keep their list type and level.
                                LäsElement(barn, Listtyp.Ingen, -1);
                            }
                        }
                        // Every cell has at least one paragraph, so every grid position keeps its
                        // place in the flat list.
                        if (stycken.Count == först)
                            stycken.Add(Stycke.Tomt);
                        // All paragraphs read for this cell get its position; page breaks and
                        // spacing before and after are cleared inside cells.
                        for (int i = först; i < stycken.Count; i++)
                            stycken[i] = stycken[i] with { Cell = new Cellplats(tabell, rad, kol), NySidaFöre = false, Avstånd = stycken[i].Avstånd with { Före = null, Efter = null } };
                    }

                static int Upprepade(XElement c) => Math.Max(1, (int?)c.Attribute(Table + "number-columns-repeated") ?? 1);
            }

            // nivå −1 means outside any list. Each list adds one level, so items of a top list get
            // 0, capped at 8. A nested list without a style-name keeps the outer list type.
            // Elements other than paragraphs, headings, lists, tables and sections are skipped
            // together with their content.
            void LäsElement(XElement e, Listtyp lista, int nivå = -1)
            {
                switch (e.Name.LocalName)
                {
                    case "p" or "h":
                        stycken.Add(Styck(e, lista, Math.Max(0, nivå)));
                        break;
                    case "list":
                        Listtyp typ = nivå >= 0 && e.Attribute(Text + "style-name") is null ? lista : ListtypFör(e);
                        foreach (XElement post in e.Elements())
                            foreach (XElement barn in post.Elements())
                                LäsElement(barn, typ, Math.Min(nivå + 1, 8));
                        break;
                    case "table":
                        LäsTabell(e);
                        break;
                    case "section":
                        foreach (XElement barn in e.Elements())
                            LäsElement(barn, lista, nivå);
                        break;
                }
            }

            Sidtext LäsSidtext(string namn)
            {
                // Only the first paragraph or heading in the header or footer of the main master
                // page is read.
                XElement? p = huvudsida?.Element(Style + namn)?.Elements().FirstOrDefault(e => e.Name == Text + "p" || e.Name == Text + "h");
                if (p is null) return Sidtext.Tom;
                var delar = new List<StringBuilder> { new() };
                Samla(p);
                List<string> texter = delar.Select(b => b.ToString()).ToList();
                // Three or more tab-separated parts give left, middle and right; parts after the
                // third are joined into the right part without their tabs. "Rapport\t\t{sida}"
                // gives "Rapport", "" and "{sida}".
                if (texter.Count >= 3) return new Sidtext(texter[0], texter[1], string.Concat(texter.Skip(2)));
                // Two parts give left and right, leaving the middle empty.
                if (texter.Count == 2) return new Sidtext(texter[0], "", texter[1]);
                // A single part is placed by the paragraph's alignment.
                return Justering(p) switch
                {
                    Styckejustering.Centrerad => new Sidtext("", texter[0], ""),
                    Styckejustering.Höger => new Sidtext("", "", texter[0]),
                    _ => new Sidtext(texter[0], "", ""),
                };

                // Tabbarna delar texten i vänster, mitten och höger; sidfälten blir {sida} och {sidor}.
                void Samla(XElement e)
                {
                    foreach (XNode nod in e.Nodes())
                    {
                        if (nod is XText t)
                            delar[^1].Append(t.Value.Replace("\r", "").Replace("\n", ""));
                        else if (nod is XElement el)
                            switch (el.Name.LocalName)
                            {
                                // Each tab starts a new part; spaces, page-number and page-count
                                // fields become text or placeholders, and any other element is
                                // descended into.
                                case "tab": delar.Add(new StringBuilder()); break;
                                case "s": delar[^1].Append(' ', Blanksteg(el)); break;
                                case "page-number": delar[^1].Append("{sida}"); break;
                                case "page-count": delar[^1].Append("{sidor}"); break;
                                default: Samla(el); break;
                            }
                    }
                }
            }
        }
        finally
        {
            // The archive is closed whether reading succeeds or throws.
            zip.Dispose();
        }
    }

    /// <summary>
    /// Reads the layout named by the main master page; without one, or without its properties, the
    /// standard format is used.
    /// </summary>
    private static Sidformat LäsSidformat(XDocument stilfil, XElement? huvudsida)
    {
        string? namn = (string?)huvudsida?.Attribute(Style + "page-layout-name");
        XElement? layout = stilfil.Descendants(Style + "page-layout").FirstOrDefault(l => (string?)l.Attribute(Style + "name") == namn);
        XElement? egenskaper = layout?.Element(Style + "page-layout-properties");
        if (egenskaper is null) return Sidformat.Standard;

        double? bredd = Längd(egenskaper, "page-width"), höjd = Längd(egenskaper, "page-height");
        // Landscape when the orientation says so or when the width exceeds the height. Width and
        // height themselves are used only for this decision.
        bool liggande = (string?)egenskaper.Attribute(Style + "print-orientation") == "landscape" || bredd > höjd;
        double överst = Marginal("top", "header-style", "margin-bottom");
        double nederst = Marginal("bottom", "footer-style", "margin-top");
        // Left and right margins default to 2.5 cm and are rounded to two decimals.
        var format = new Sidformat(liggande, överst, nederst, Math.Round(Längd(egenskaper, "margin-left") ?? 2.5, 2), Math.Round(Längd(egenskaper, "margin-right") ?? 2.5, 2));
        // A format that fails `ÄrGiltigt` falls back to the standard one, keeping only the
        // orientation.
        return format.ÄrGiltigt ? format : Sidformat.Standard with { Liggande = liggande };

        // Sidans marginal i cm, med sidhuvudets/sidfotens höjd och avstånd inräknade när de finns.
        double Marginal(string sida, string stil, string mellan)
        {
            // With a header, its height (at least `Sidtextrad`) and its gap are added to the page
            // margin: 1.25 + 0.45 + 0.8 gives 2.5 cm, the value `Stilfilen` started from.
            double marginal = Längd(egenskaper, "margin-" + sida) ?? 2.5;
            if (huvudsida?.Element(Style + (stil == "header-style" ? "header" : "footer")) is not null
                && layout!.Element(Style + stil)?.Element(Style + "header-footer-properties") is XElement sidtext)
            {
                // A min-height at or below 0.45 cm, including the 0cm the writer uses, counts as
                // 0.45.
                double min = Längd(sidtext, "min-height") is double h && h > Sidtextrad ? h : Sidtextrad;
                marginal += min + (Längd(sidtext, mellan) ?? 0);
            }
            return Math.Round(marginal, 2);
        }

        // Converts a length attribute from points to cm, or returns null when it is missing or
        // unreadable.
        static double? Längd(XElement? el, string attribut) => Punkter((string?)el?.Attribute(Fo + attribut)) is double pt ? pt / 72 * 2.54 : null;
    }

    /// <summary>En ODF-längd (pt, cm, mm, in, pc, px) i punkt.</summary>
    private static double? Punkter(string? längd)
    {
        // The trailing letters are the unit: "2cm" gives about 56.69, "0.5in" gives 36 and "3pc"
        // gives 36. A number without a unit, an unknown unit, or "50%" (the % sign is not a
        // letter, so the parse fails) gives null.
        if (string.IsNullOrEmpty(längd)) return null;
        int slut = längd.Length;
        while (slut > 0 && char.IsLetter(längd[slut - 1])) slut--;
        if (!double.TryParse(längd[..slut], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return null;
        return längd[slut..] switch
        {
            "pt" => v,
            "cm" => v / 2.54 * 72,
            "mm" => v / 25.4 * 72,
            "in" or "inch" => v * 72,
            "pc" => v * 12,
            "px" => v * 0.75,
            _ => null,
        };
    }

    /// <summary>Det största antalet blanksteg som ett text:s-element räknas för.</summary>
    private const int MaxBlanksteg = 100_000;

    /// <summary>Antalet blanksteg i ett text:s-element (text:c, annars ett).</summary>
    private static int Blanksteg(XElement el) => Math.Clamp((int?)el.Attribute(Text + "c") ?? 1, 0, MaxBlanksteg);

    /// <summary>En teckenstorlek som är mallens egen räknas inte som eget teckenformat.</summary>
    private static Teckenformat Normalisera(Teckenformat f, double mallstorlek) =>
        f.Storlek is double storlek && Math.Abs(storlek - mallstorlek) < 0.01 ? f with { Storlek = null } : f;
}
