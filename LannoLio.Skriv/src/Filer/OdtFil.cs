/*
 * Converts between the in-memory text document and an OpenDocument Text zip package, in both
 * directions. Export builds content.xml first, because building it fills the picture table through
 * a callback. Only then are the pictures, the manifest listing them, styles.xml and content.xml
 * written into the archive. Formatting becomes named template styles plus cached automatic styles
 * (P, T, table and cell styles), so equal formats share one style. Import resolves every style
 * through its parent chain, walks the body block by block into a flat paragraph list with cell
 * positions, and collects warnings for content it drops or flattens. Page size, margins, headers,
 * footers and first-page numbering are mapped so that an exported file reads back to the same
 * values.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Filer;

/// <summary>OpenDocument Text (.odt): export och import. Fält och inre tabeller slätas ut vid inläsningen.</summary>
public static class OdtFil
{
    /// <summary>
    /// Written uncompressed as the archive's first entry, and used again as the media type of the
    /// package root in the manifest.
    /// </summary>
    public const string Mimetyp = "application/vnd.oasis.opendocument.text";
    /// <summary>
    /// XML namespaces of the ODF vocabularies; every element and attribute name in both directions
    /// is built from these, so a wrong URI makes import find nothing.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>Mallarnas interna namn och visningsnamn i ODT.</summary>
    private static readonly Dictionary<Formatmall, (string Namn, string Visas)> Mallar = new()
    {
        [Formatmall.Normal] = ("Text_20_body", "Text body"),
        [Formatmall.Titel] = ("Title", "Title"),
        [Formatmall.Rubrik1] = ("Heading_20_1", "Heading 1"),
        [Formatmall.Rubrik2] = ("Heading_20_2", "Heading 2"),
        [Formatmall.Rubrik3] = ("Heading_20_3", "Heading 3"),
        [Formatmall.Citat] = ("Quotations", "Quotations"),
    };

    /// <summary>Sidtextens höjd med luft runt.</summary>
    private const double Sidtextrad = 0.45; // cm

    /// <summary>
    /// Name of the extra master page used when headers and footers are hidden on page one; export
    /// writes it in styles.xml and points the first block's style at it from content.xml, so both
    /// parts must use the same string.
    /// </summary>
    private const string FörstaSidan = "Första_20_sidan";

    /// <summary>
    /// Returned fresh on each call and attached to the root of both styles.xml and content.xml, so
    /// the serializer writes these short prefixes instead of generating its own.
    /// </summary>
    private static XAttribute[] Namnrymder() =>
    [
        new XAttribute(XNamespace.Xmlns + "office", Office),
        new XAttribute(XNamespace.Xmlns + "style", Style),
        new XAttribute(XNamespace.Xmlns + "text", Text),
        new XAttribute(XNamespace.Xmlns + "fo", Fo),
        new XAttribute(XNamespace.Xmlns + "svg", Svg),
        new XAttribute(XNamespace.Xmlns + "draw", Draw),
        new XAttribute(XNamespace.Xmlns + "table", Table),
        new XAttribute(XNamespace.Xmlns + "xlink", Xlink),
        new XAttribute(XNamespace.Xmlns + "dc", Dc),
        new XAttribute(Office + "version", "1.2"),
    ];

    /// <summary>
    /// Returns null when there is no header or footer; LINQ to XML ignores null content, so the
    /// page layout then has no such child. The gap between header text and body is half the page
    /// margin minus Sidtextrad, at least 0.1 cm: a 2.5 cm top margin gives 1.25 − 0.45 = 0.8 cm.
    /// Together with the halved page margin in Sidlayout, import adds this back up to 2.5 cm.
    /// </summary>
    private static XElement Sidtextstil(string namn, bool finns, double marginal) =>
        !finns ? null : new XElement(Style + namn,
            new XElement(Style + "header-footer-properties",
                new XAttribute(Fo + "min-height", "0cm"),
                new XAttribute(Fo + (namn == "header-style" ? "margin-bottom" : "margin-top"),
                    Cm(Math.Max(0.1, marginal / 2 - Sidtextrad)))));

    // --- Export ---

    public static void Skriv(Textdokument dok, string sökväg)
    {
        // The archive is disposed before the file stream at the end of the method, so the zip
        // directory is written before the file closes.
        using var fil = File.Create(sökväg);
        using var zip = new ZipArchive(fil, ZipArchiveMode.Create);

        // mimetype måste läggas först och vara okomprimerad
        using (var skriv = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
            skriv.Write(Mimetyp);

        // Picture data mapped to its archive path; the Bild.SammaData comparer lets several
        // occurrences of the same bytes share one file, and insertion order fixes the numbering.
        var bilder = new Dictionary<byte[], (string Filnamn, Bild Bild)>(Bild.SammaData);
        // Content must be built before anything else is written here, because this callback fills
        // the picture table that the picture entries and the manifest are made from.
        var innehållet = Innehållet(dok, bild =>
        {
            // The first occurrence of some bytes gets the next number, so the third distinct
            // picture becomes Pictures/bild3 with its own extension; later equal data returns the
            // stored path.
            if (!bilder.TryGetValue(bild.Data, out var post))
                bilder[bild.Data] = post = ($"Pictures/bild{bilder.Count + 1}.{bild.Ändelse}", bild);
            return post.Filnamn;
        });
        // Picture entries are stored without compression, and each distinct data array is written
        // once.
        foreach (var (filnamn, bild) in bilder.Values)
        {
            using var ström = zip.CreateEntry(filnamn, CompressionLevel.NoCompression).Open();
            ström.Write(bild.Data);
        }

        // Serializes an XML document into a new compressed archive entry, without a byte-order
        // mark.
        static void SkrivXml(ZipArchive zip, string namn, XDocument dok)
        {
            using var ström = zip.CreateEntry(namn, CompressionLevel.Optimal).Open();
            using var skriv = XmlWriter.Create(ström, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            dok.Save(skriv);
        }

        // The manifest lists the package root with the ODT media type, the two XML parts, and
        // every picture entry with its own media type.
        SkrivXml(zip, "META-INF/manifest.xml", new XDocument(
            new XElement(Manifest + "manifest",
                new XAttribute(XNamespace.Xmlns + "manifest", Manifest),
                new XAttribute(Manifest + "version", "1.2"),
                new XElement(Manifest + "file-entry",
                    new XAttribute(Manifest + "full-path", "/"),
                    new XAttribute(Manifest + "version", "1.2"),
                    new XAttribute(Manifest + "media-type", Mimetyp)),
                new XElement(Manifest + "file-entry",
                    new XAttribute(Manifest + "full-path", "content.xml"),
                    new XAttribute(Manifest + "media-type", "text/xml")),
                new XElement(Manifest + "file-entry",
                    new XAttribute(Manifest + "full-path", "styles.xml"),
                    new XAttribute(Manifest + "media-type", "text/xml")),
                bilder.Values.Select(b => new XElement(Manifest + "file-entry",
                    new XAttribute(Manifest + "full-path", b.Filnamn),
                    new XAttribute(Manifest + "media-type", b.Bild.Mimetyp))))));

        SkrivXml(zip, "styles.xml", Stilfilen(dok));
        SkrivXml(zip, "content.xml", innehållet);
    }

    /// <summary>
    /// Formats points with at most two decimals and a dot separator whatever the current culture:
    /// 11 gives "11pt", 10.25 gives "10.25pt".
    /// </summary>
    static string Pt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// Drops the alpha byte and writes the RGB part as six lowercase hex digits: 0xFF336699 becomes
    /// "#336699".
    /// </summary>
    static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("x6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the nine level styles of a bullet or numbered list. Each label aligns to a tab at the
    /// indent, with a hanging first line of −0.635 cm: level 1 (n = 0) sits at 0.635 cm and level 3
    /// at 1.905 cm, so the label starts 0.635 cm left of the text. Numbered levels use digits
    /// followed by a dot; bullet levels take their symbol from Textdokument.Punkttecken.
    /// </summary>
    static IEnumerable<XElement> Listnivåer(bool nummer) => Enumerable.Range(0, 9).Select(n =>
    {
        var inrykning = Cm(0.635 * (n + 1));
        var avstånd = new XElement(Style + "list-level-properties",
            new XAttribute(Text + "list-level-position-and-space-mode", "label-alignment"),
            new XElement(Style + "list-level-label-alignment",
                new XAttribute(Text + "label-followed-by", "listtab"),
                new XAttribute(Text + "list-tab-stop-position", inrykning),
                new XAttribute(Fo + "text-indent", "-0.635cm"),
                new XAttribute(Fo + "margin-left", inrykning)));
        return nummer
            ? new XElement(Text + "list-level-style-number",
                new XAttribute(Text + "level", n + 1), new XAttribute(Style + "num-format", "1"),
                new XAttribute(Style + "num-suffix", "."), avstånd)
            : new XElement(Text + "list-level-style-bullet",
                new XAttribute(Text + "level", n + 1),
                new XAttribute(Text + "bullet-char", Textdokument.Punkttecken(n)), avstånd);
    });

    /// <summary>
    /// Formats centimetres with up to three decimals, independent of culture: 1.905 gives
    /// "1.905cm", 2 gives "2cm".
    /// </summary>
    static string Cm(double cm) => cm.ToString("0.###", CultureInfo.InvariantCulture) + "cm";

    /// <summary>
    /// Builds styles.xml: the default paragraph style, one named style per template, the contents
    /// and header/footer styles, the page layouts and the master pages.
    /// </summary>
    static XDocument Stilfilen(Textdokument dok)
    {
        var f = dok.Sidformat;
        var tema = dok.Tema;
        // Page layout with paper size and margins. When a header or footer exists, half of that
        // margin goes to the page, and the rest is shared by the header area and the gap written
        // by Sidtextstil.
        XElement Sidlayout(string namn, bool huvud, bool fot) => new(Style + "page-layout",
            new XAttribute(Style + "name", namn),
            new XElement(Style + "page-layout-properties",
                new XAttribute(Fo + "page-width", Cm(f.Bredd)),
                new XAttribute(Fo + "page-height", Cm(f.Höjd)),
                new XAttribute(Style + "print-orientation", f.Liggande ? "landscape" : "portrait"),
                new XAttribute(Fo + "margin-top", Cm(huvud ? f.Överst / 2 : f.Överst)),
                new XAttribute(Fo + "margin-bottom", Cm(fot ? f.Nederst / 2 : f.Nederst)),
                new XAttribute(Fo + "margin-left", Cm(f.Vänster)),
                new XAttribute(Fo + "margin-right", Cm(f.Höger)),
                tema.Sidfärg != null ? new XAttribute(Fo + "background-color", Hex(tema.Sidfärg.Value)) : null),
            Sidtextstil("header-style", huvud, f.Överst),
            Sidtextstil("footer-style", fot, f.Nederst));

        // The first font of the theme's body font list, or a fixed fallback when that yields none,
        // becomes the default font for every paragraph style.
        var brödtypsnitt = Dokumenttema.FörstaTypsnitt(tema.Brödtypsnitt) ?? "Calibri";
        var stilfil = new XElement(Office + "styles",
            new XElement(Style + "default-style",
                new XAttribute(Style + "family", "paragraph"),
                new XElement(Style + "text-properties",
                    new XAttribute(Style + "font-name", brödtypsnitt),
                    new XAttribute(Fo + "font-family", brödtypsnitt),
                    new XAttribute(Fo + "font-size", "11pt"),
                    new XAttribute(Fo + "language", "sv"), new XAttribute(Fo + "country", "SE"))),
            new XElement(Style + "style",
                new XAttribute(Style + "name", "Standard"), new XAttribute(Style + "family", "paragraph")));
        // Each template gets a named paragraph style from the Mallar table, with sizes, colours
        // and spacing from Mallinfo for the current theme; pressing Enter after any of them
        // continues in the body style.
        foreach (var (mall, (stilnamn, visas)) in Mallar)
        {
            var info = Mallinfo.För(mall, tema);
            var typsnitt = Dokumenttema.FörstaTypsnitt(info.Typsnitt);
            // The outline level is computed from the Formatmall value in the same way as in
            // Styckeelement, so heading styles and text:h elements agree; the template indent is
            // scaled by 0.75 into points.
            var stil = new XElement(Style + "style",
                new XAttribute(Style + "name", stilnamn), new XAttribute(Style + "display-name", visas),
                new XAttribute(Style + "family", "paragraph"),
                new XAttribute(Style + "parent-style-name", "Standard"),
                new XAttribute(Style + "next-style-name", "Text_20_body"),
                mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3
                    ? new XAttribute(Style + "default-outline-level", (int)mall - 2 + 1) : null,
                new XElement(Style + "paragraph-properties",
                    new XAttribute(Fo + "margin-top", Pt(info.Före)),
                    new XAttribute(Fo + "margin-bottom", Pt(info.Efter)),
                    info.Indrag > 0 ? new XAttribute(Fo + "margin-left", Pt(info.Indrag * 0.75)) : null),
                new XElement(Style + "text-properties",
                    new XAttribute(Fo + "font-size", Pt(info.Storlek)),
                    new XAttribute(Fo + "color", Hex(info.Färg)),
                    typsnitt != null ? new XAttribute(Fo + "font-family", typsnitt) : null,
                    typsnitt != null ? new XAttribute(Style + "font-name", typsnitt) : null,
                    info.Fet ? new XAttribute(Fo + "font-weight", "bold") : null,
                    info.Kursiv ? new XAttribute(Fo + "font-style", "italic") : null));
            stilfil.Add(stil);
        }
        // Innehållsförteckningens stilar; innehållsradens högertabb med punktledare står vid textens högerkant.
        stilfil.Add(new XElement(Style + "style",
            new XAttribute(Style + "name", "Contents_20_Heading"), new XAttribute(Style + "display-name", "Contents Heading"),
            new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Standard"),
            new XElement(Style + "paragraph-properties",
                new XAttribute(Fo + "margin-top", "0pt"), new XAttribute(Fo + "margin-bottom", "8pt")),
            new XElement(Style + "text-properties",
                new XAttribute(Fo + "font-size", "16pt"), new XAttribute(Fo + "font-weight", "bold"))));
        // Contents levels 1 to 3 are indented by 18 pt per step. The right tab is moved back by
        // the same amount in cm (18 pt = 0.635 cm), so the dotted leader ends at the same right
        // edge on every level: level 3 puts its tab at Textbredd − 1.27 cm.
        for (var nivå = 1; nivå <= 3; nivå++)
            stilfil.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", $"Contents_20_{nivå}"), new XAttribute(Style + "display-name", $"Contents {nivå}"),
                new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Standard"),
                new XElement(Style + "paragraph-properties",
                    new XAttribute(Fo + "margin-left", Pt((nivå - 1) * 18d)),
                    new XAttribute(Fo + "margin-top", "0pt"), new XAttribute(Fo + "margin-bottom", "4pt"),
                    new XElement(Style + "tab-stops", new XElement(Style + "tab-stop",
                        new XAttribute(Style + "position", Cm(f.Textbredd - (nivå - 1) * 18d / 72 * 2.54)),
                        new XAttribute(Style + "type", "right"),
                        new XAttribute(Style + "leader-style", "dotted"), new XAttribute(Style + "leader-text", "."))))));
        // Header and footer paragraphs get a centre tab at half the text width and a right tab at
        // the full width; Sidtextstycke separates its three parts with tabs that land on these
        // stops.
        foreach (var (namn, visas) in new[] { ("Header", "Header"), ("Footer", "Footer") })
            stilfil.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", namn), new XAttribute(Style + "display-name", visas),
                new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Standard"),
                new XElement(Style + "paragraph-properties",
                    new XElement(Style + "tab-stops",
                        new XElement(Style + "tab-stop",
                            new XAttribute(Style + "position", Cm(f.Textbredd / 2)), new XAttribute(Style + "type", "center")),
                        new XElement(Style + "tab-stop",
                            new XAttribute(Style + "position", Cm(f.Textbredd)), new XAttribute(Style + "type", "right")))),
                new XElement(Style + "text-properties",
                    new XAttribute(Fo + "font-size", "9pt"), new XAttribute(Fo + "color", "#666666"))));

        // A header or footer is only written when it has text, and that same choice halves the
        // page margin in Sidlayout.
        var huvud = !dok.Sidhuvud.ÄrTom;
        var fot = !dok.Sidfot.ÄrTom;
        var auto = new XElement(Office + "automatic-styles", Sidlayout("pm1", huvud, fot));
        var num = dok.Sidnumrering;
        // The Standard master page uses layout pm1 and holds the header and footer paragraphs.
        var huvudsidor = new XElement(Office + "master-styles",
            new XElement(Style + "master-page",
                new XAttribute(Style + "name", "Standard"), new XAttribute(Style + "page-layout-name", "pm1"),
                huvud ? new XElement(Style + "header", Sidtextstycke(dok.Sidhuvud, "Header", num)) : null,
                fot ? new XElement(Style + "footer", Sidtextstycke(dok.Sidfot, "Footer", num)) : null));
        if (num.DöljPåFörstaSidan)
        {
            // Första sidan får en egen sidmall utan sidhuvud och sidfot; dokumentets första block pekar på den.
            auto.Add(Sidlayout("pm2", false, false));
            // Its next-style-name returns to Standard, so only the page started by the first block
            // lacks header and footer.
            huvudsidor.Add(new XElement(Style + "master-page",
                new XAttribute(Style + "name", FörstaSidan), new XAttribute(Style + "display-name", "Första sidan"),
                new XAttribute(Style + "page-layout-name", "pm2"), new XAttribute(Style + "next-style-name", "Standard")));
        }
        return new XDocument(new XElement(Office + "document-styles", Namnrymder(), stilfil, auto, huvudsidor));
    }

    /// <summary>Sidhuvudets eller sidfotens rad: vänster, mitten och höger skiljs av tabbar mot stilens tabbstopp.</summary>
    static XElement Sidtextstycke(Sidtext t, string stil, Sidnumrering numrering)
    {
        // Splits on the two placeholders; the capture group keeps them in the result. "Sida {sida}
        // av {sidor}" splits into "Sida ", "{sida}", " av ", "{sidor}" and an empty string, and
        // only the placeholders become fields.
        IEnumerable<object> Rad(string text)
        {
            foreach (var del in System.Text.RegularExpressions.Regex.Split(text, @"(\{sida\}|\{sidor\})"))
                switch (del)
                {
                    case "{sida}":
                        // When the first page is not counted, page-adjust −1 makes the second page
                        // show 1; import reads this same attribute back into RäknaFörstaSidan.
                        yield return new XElement(Text + "page-number", new XAttribute(Text + "select-page", "current"),
                            numrering.RäknaFörstaSidan ? null : new XAttribute(Text + "page-adjust", -1), "1");
                        break;
                    case "{sidor}":
                        yield return new XElement(Text + "page-count", "1");
                        break;
                    default:
                        foreach (var nod in Textnoder(del)) yield return nod;
                        break;
                }
        }
        // Both tabs are always written, even around empty parts, so the right part stays on the
        // right tab stop; import splits the paragraph on these tabs again.
        return new XElement(Text + "p", new XAttribute(Text + "style-name", stil),
            Rad(t.Vänster), new XElement(Text + "tab"), Rad(t.Mitten), new XElement(Text + "tab"), Rad(t.Höger));
    }

    /// <summary>
    /// Builds content.xml. The local functions share the automatic-styles element and the style
    /// caches, so a style is added to auto the first time a format is met and reused afterwards;
    /// bildfil is called for each picture to get its archive path.
    /// </summary>
    static XDocument Innehållet(Textdokument dok, Func<Bild, string> bildfil)
    {
        // Stycke- och teckenformat blir automatiska stilar.
        var auto = new XElement(Office + "automatic-styles",
            new XElement(Text + "list-style", new XAttribute(Style + "name", "L1"), Listnivåer(false)),
            new XElement(Text + "list-style", new XAttribute(Style + "name", "L2"), Listnivåer(true)),
            new XElement(Style + "style",
                new XAttribute(Style + "name", "fr1"), new XAttribute(Style + "family", "graphic"),
                new XElement(Style + "graphic-properties",
                    new XAttribute(Style + "vertical-pos", "top"), new XAttribute(Style + "vertical-rel", "baseline"))));
        // Running counter for the frame names Bild1, Bild2 and so on across the whole document.
        int bildnr = 0;
        // Paragraph-style cache: equal combinations of template, alignment, page break, first or
        // last in cell, spacing, indent level and top rule share one automatic style, named P1, P2
        // and so on.
        var styckestilar = new Dictionary<(Formatmall, Styckejustering, bool, bool, bool, Styckeavstånd, int, bool), string>();
        // Character-style cache keyed by the whole format record, with names running T1, T2 and so
        // on.
        var textstilar = new Dictionary<Teckenformat, string>();
        // Counter for the table names Tabell1, Tabell2 and so on, which also prefix their column
        // and cell styles.
        int tabellnr = 0;

        // Returns the style name for a paragraph. Contents lines use the fixed contents styles. A
        // plain left-aligned paragraph with standard spacing, no indent, no page break or rule,
        // and not at a cell edge, uses its template style directly; anything else gets a cached
        // automatic style whose parent is the template.
        string Styckestilen(Stycke s, bool förstICell, bool sistICell)
        {
            if (s.Innehåll is { } rad) return rad.Nivå == 0 ? "Contents_20_Heading" : $"Contents_20_{rad.Nivå}";
            // List items carry their depth in the list nesting, so the indent level only counts
            // outside lists.
            var nivå = s.Lista == Listtyp.Ingen ? s.Nivå : 0;
            if (s.Justering == Styckejustering.Vänster && !s.NySidaFöre && !s.LinjeFöre
                && !förstICell && !sistICell && s.Avstånd == Styckeavstånd.Standard && nivå == 0)
                return Mallar[s.Mall].Namn;
            var nyckel = (s.Mall, s.Justering, s.NySidaFöre, förstICell, sistICell, s.Avstånd, nivå, Linje: s.LinjeFöre);
            if (styckestilar.TryGetValue(nyckel, out var namn)) return namn;
            // Names are numbered from the cache size, which stays unique because entries are only
            // ever added.
            namn = $"P{styckestilar.Count + 1}";
            styckestilar[nyckel] = namn;
            // Right alignment is written as "end" and Marginaler as "justify". A paragraph first
            // or last in a cell gets a zero top or bottom margin instead of its spacing; a line
            // height of 1.15 becomes "115%"; indent level 2 becomes margin-left 2.54 cm.
            auto.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", namn), new XAttribute(Style + "family", "paragraph"),
                new XAttribute(Style + "parent-style-name", Mallar[s.Mall].Namn),
                new XElement(Style + "paragraph-properties",
                    s.Justering == Styckejustering.Vänster ? null
                        : new XAttribute(Fo + "text-align", s.Justering == Styckejustering.Centrerad ? "center"
                            : s.Justering == Styckejustering.Höger ? "end" : "justify"),
                    s.NySidaFöre ? new XAttribute(Fo + "break-before", "page") : null,
                    s.LinjeFöre ? new XAttribute(Fo + "border-top", "0.5pt solid #c9d1d9") : null,
                    s.LinjeFöre ? new XAttribute(Fo + "padding-top", "0.2cm") : null,
                    förstICell ? new XAttribute(Fo + "margin-top", "0cm")
                        : (s.Avstånd.Före is { } f ? new XAttribute(Fo + "margin-top", Pt(f)) : null),
                    sistICell ? new XAttribute(Fo + "margin-bottom", "0cm")
                        : (s.Avstånd.Efter is { } e ? new XAttribute(Fo + "margin-bottom", Pt(e)) : null),
                    s.Avstånd.Rad != 1 ? new XAttribute(Fo + "line-height", (Math.Round(s.Avstånd.Rad * 100)).ToString(CultureInfo.InvariantCulture) + "%") : null,
                    nivå > 0 ? new XAttribute(Fo + "margin-left", Cm(1.27 * nivå)) : null)));
            return namn;
        }

        // Returns null for the standard format, and the caller then writes the text without a
        // span.
        string Textstilen(Teckenformat f)
        {
            if (f == Teckenformat.Standard) return null;
            if (textstilar.TryGetValue(f, out var namn)) return namn;
            namn = $"T{textstilar.Count + 1}";
            textstilar[f] = namn;
            // Only properties that are set get written, so the span inherits everything else from
            // the paragraph style. Underline is always solid in the font colour, and the highlight
            // is written as background colour, which import reads back as highlight.
            auto.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", namn), new XAttribute(Style + "family", "text"),
                new XElement(Style + "text-properties",
                    f.Fet ? new XAttribute(Fo + "font-weight", "bold") : null,
                    f.Kursiv ? new XAttribute(Fo + "font-style", "italic") : null,
                    f.Understruken ? new XAttribute(Style + "text-underline-style", "solid") : null,
                    f.Understruken ? new XAttribute(Style + "text-underline-width", "auto") : null,
                    f.Understruken ? new XAttribute(Style + "text-underline-color", "font-color") : null,
                    f.Genomstruken ? new XAttribute(Style + "text-line-through-style", "solid") : null,
                    f.Färg != null ? new XAttribute(Fo + "color", Hex(f.Färg.Value)) : null,
                    f.Storlek is { } s ? new XAttribute(Fo + "font-size", Pt(s)) : null,
                    f.Typsnitt != null ? new XAttribute(Fo + "font-family", f.Typsnitt) : null,
                    f.Typsnitt != null ? new XAttribute(Style + "font-name", f.Typsnitt) : null,
                    f.Överstrykning != null ? new XAttribute(Fo + "background-color", Hex(f.Överstrykning.Value)) : null)));
            return namn;
        }

        // Turns one paragraph into text:p or text:h. It walks the runs in order, opening and
        // closing comment ranges as the comment id changes, grouping adjacent runs with the same
        // link into one text:a, and wrapping formatted text in spans.
        XElement Styckeelement(Stycke s, bool förstICell, bool sistICell)
        {
            var tag = s.Mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3;
            var ramen = new XElement(Text + (tag ? "h" : "p"),
                new XAttribute(Text + "style-name", Styckestilen(s, förstICell, sistICell)),
                tag ? new XAttribute(Text + "outline-level", (int)s.Mall - 2 + 1) : null);
            // The open link element and the id of the open comment range; both carry over from run
            // to run within this paragraph.
            XElement länk = null;
            string öppen = null;
            foreach (var bit in s.Bitar)
            {
                // A change of comment id first closes the open range; a range never reaches past
                // this paragraph, because StängKommentar runs again after the loop.
                if (bit.Format.Kommentar != öppen)
                {
                    StängKommentar();
                    // Only ids found in the document's comment list open a range; the annotation
                    // holds author, UTC time and text, and marks where the range starts.
                    if (bit.Format.Kommentar is { } id && dok.Kommentarer.FirstOrDefault(k => k.Id == id) is { } kom)
                    {
                        // Varje rad i kommentarens text blir ett eget odt-stycke.
                        ramen.Add(new XElement(Office + "annotation",
                            new XAttribute(Office + "name", id),
                            new XElement(Dc + "creator", kom.Av),
                            new XElement(Dc + "date", kom.När.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                            kom.Text.ReplaceLineEndings("\n").Split('\n')
                                .Select(rad => new XElement(Text + "p", rad))));
                        öppen = id;
                        // The annotation now sits between runs, so a following link must start a
                        // new text:a instead of continuing the old one.
                        länk = null;
                    }
                }
                // A picture becomes a frame sized in points and anchored as a character, so it
                // moves with the text; it gets no text style, does not join a link and ends the open one.
                if (bit.Bild is { } bild)
                {
                    ramen.Add(new XElement(Draw + "frame",
                        new XAttribute(Draw + "style-name", "fr1"),
                        new XAttribute(Draw + "name", "Bild" + ++bildnr),
                        new XAttribute(Text + "anchor-type", "as-char"),
                        new XAttribute(Svg + "width", Pt(bild.Bredd)),
                        new XAttribute(Svg + "height", Pt(bild.Höjd)),
                        new XAttribute(Draw + "z-index", 0),
                        new XElement(Draw + "image",
                            new XAttribute(Xlink + "href", bildfil(bild)),
                            new XAttribute(Xlink + "type", "simple"),
                            new XAttribute(Xlink + "show", "embed"),
                            new XAttribute(Xlink + "actuate", "onLoad"))));
                    länk = null;
                    continue;
                }
                var noder = Textnoder(bit.Text);
                XElement behållare;
                // Consecutive runs with the same target go into one text:a; a different target, or
                // a run without a link, ends it.
                if (bit.Format.Länk is { } länk2)
                {
                    if ((string)länk?.Attribute(Xlink + "href") != länk2)
                        ramen.Add(länk = new XElement(Text + "a", new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "href", länk2)));
                    behållare = länk;
                }
                else
                {
                    länk = null;
                    behållare = ramen;
                }
                // Link and comment are removed from the key, so runs that differ only in these
                // share one text style.
                var ts = Textstilen(bit.Format with { Länk = null, Kommentar = null });
                behållare.Add(ts == null ? (object)noder : new XElement(Text + "span", new XAttribute(Text + "style-name", ts), noder));
            }
            StängKommentar();
            // Level 0 is the contents heading and gets no page number.
            if (s.Innehåll is { Nivå: > 0 } rad2)
                // Sidnumret står efter en tabb mot stilens högertabb.
                ramen.Add(new XElement(Text + "tab"), rad2.Sida.ToString(CultureInfo.InvariantCulture));
            return ramen;

            // Closes the open comment range with annotation-end and forgets the link, so nothing
            // after it is added to the old text:a.
            void StängKommentar()
            {
                if (öppen == null) return;
                ramen.Add(new XElement(Office + "annotation-end", new XAttribute(Office + "name", öppen)));
                öppen = null;
                länk = null;
            }
        }

        // Adds paragraphs to a container and rebuilds list nesting. stegar holds the open
        // text:list for each depth, index 0 being the top list. A non-list paragraph or a change
        // of list type ends the nesting. Example: a bullet at level 0 and then one at level 2 give
        // the top list, an item holding only a nested list, an item in that holding a third list,
        // and the paragraph there.
        void Blocken(XElement behållare, IReadOnlyList<Stycke> stycken, bool iCell = false)
        {
            var stegar = new List<XElement>();
            var typ = Listtyp.Ingen;

            for (var i = 0; i < stycken.Count; i++)
            {
                var s = stycken[i];
                // Only the first and last paragraph of a cell get the flags that zero their outer
                // margins.
                var ramen = Styckeelement(s, iCell && i == 0, iCell && i == stycken.Count - 1);
                if (s.Lista == Listtyp.Ingen)
                {
                    behållare.Add(ramen);
                    stegar.Clear();
                    typ = Listtyp.Ingen;
                    continue;
                }

                // Only the top list names a style (L1 for bullets, L2 for numbers); the inner
                // lists inherit it.
                if (stegar.Count == 0 || typ != s.Lista)
                {
                    stegar.Clear();
                    stegar.Add(new XElement(Text + "list", new XAttribute(Text + "style-name", s.Lista == Listtyp.Punkt ? "L1" : "L2")));
                    behållare.Add(stegar[0]);
                    typ = s.Lista;
                }
                while (stegar.Count > s.Nivå + 1) stegar.RemoveAt(stegar.Count - 1);
                // Going deeper needs one list-item per skipped level, because ODF nests a list
                // only inside a list item; going shallower was handled by trimming the stack just
                // before.
                while (stegar.Count < s.Nivå + 1)
                {
                    var mellan = new XElement(Text + "list");
                    stegar[^1].Add(new XElement(Text + "list-item", mellan));
                    stegar.Add(mellan);
                }
                stegar[^1].Add(new XElement(Text + "list-item", ramen));
            }
        }

        // Writes the table whose paragraphs run from start to slut inclusive. The table takes the
        // full text width. Each column gets an absolute width from its share of that width and a
        // relative width scaled to 65535: a share of 0.25 gives 16384*.
        XElement Tabellelement(int start, int slut)
        {
            var namn = $"Tabell{++tabellnr}";
            var tabell = dok.Stycken[start].Cell!.Tabell;
            var bredd = dok.Sidformat.Textbredd;
            var kant = "0.5pt solid #000000";
            auto.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", namn), new XAttribute(Style + "family", "table"),
                new XElement(Style + "table-properties", new XAttribute(Style + "width", bredd.ToString(CultureInfo.InvariantCulture) + "cm"),
                    new XAttribute(Table + "align", "margins"))));
            for (var k = 0; k < tabell.Kolumner; k++)
                auto.Add(new XElement(Style + "style",
                    new XAttribute(Style + "name", $"{namn}.K{k + 1}"), new XAttribute(Style + "family", "table-column"),
                    new XElement(Style + "table-column-properties",
                        new XAttribute(Style + "column-width", (tabell.Kolumnbredder[k] * bredd).ToString("0.###", CultureInfo.InvariantCulture) + "cm"),
                        new XAttribute(Style + "rel-column-width", (Math.Round(tabell.Kolumnbredder[k] * 65535)).ToString() + "*"))));

            // The borders the table's look uses. Each cell draws its left and bottom edge, the
            // first row also its top and the last column its right edge, so neighbouring cells
            // never both draw a shared line.
            var (medÖver, medUnder, medVänster, medHöger) = Tabellutseende.Kanter(tabell.Stil);
            var cellstilar = new Dictionary<string, string>();
            // Cell styles are cached per combination of first row, last column and fill. A
            // first-row cell with fill 0xFFE0E0E0 gets the key "10FFE0E0E0"; without a fill the
            // colour part is empty.
            string Cellstil(bool överst, bool sist, uint? färg)
            {
                var nyckel = $"{(överst ? 1 : 0)}{(sist ? 1 : 0)}{färg:X8}";
                if (cellstilar.TryGetValue(nyckel, out var stil)) return stil;
                stil = $"{namn}.C{cellstilar.Count + 1}";
                // Kantlinjerna följer tabellens utseende; över- och högerkant bara i första raden respektive sista kolumnen.
                auto.Add(new XElement(Style + "style",
                    new XAttribute(Style + "name", stil), new XAttribute(Style + "family", "table-cell"),
                    new XElement(Style + "table-cell-properties",
                        new XAttribute(Fo + "padding-left", "0.19cm"), new XAttribute(Fo + "padding-right", "0.19cm"),
                        new XAttribute(Fo + "padding-top", "0.08cm"), new XAttribute(Fo + "padding-bottom", "0.08cm"),
                        new XAttribute(Fo + "border-left", medVänster ? kant : "none"),
                        new XAttribute(Fo + "border-bottom", medUnder ? kant : "none"),
                        new XAttribute(Fo + "border-top", överst && medÖver ? kant : "none"),
                        new XAttribute(Fo + "border-right", sist && medHöger ? kant : "none"),
                        färg != null ? new XAttribute(Fo + "background-color", Hex(färg.Value)) : null)));
                cellstilar[nyckel] = stil;
                return stil;
            }

            var resultat = new XElement(Table + "table",
                new XAttribute(Table + "name", namn), new XAttribute(Table + "style-name", namn));
            for (var k = 0; k < tabell.Kolumner; k++)
                resultat.Add(new XElement(Table + "table-column", new XAttribute(Table + "style-name", $"{namn}.K{k + 1}")));

            // Consecutive paragraphs with the same cell position form one cell. A new row starts
            // at column 0, and the first row is wrapped in table-header-rows when the table has a
            // header row.
            XElement rad = null;
            var i = start;
            while (i <= slut)
            {
                var plats = dok.Stycken[i].Cell;
                var ruta = new List<Stycke>();
                while (i <= slut && Cellplats.SammaCell(dok.Stycken[i].Cell, plats)) ruta.Add(dok.Stycken[i++]);
                if (plats.Kolumn == 0 || rad == null)
                {
                    rad = new XElement(Table + "table-row");
                    if (tabell.Rubrikrad && plats.Rad == 0) resultat.Add(new XElement(Table + "table-header-rows", rad));
                    else resultat.Add(rad);
                }
                // A position covered by a merged cell becomes an empty covered-table-cell, and the
                // paragraphs gathered for it are not written.
                if (tabell.ÄrTäckt(plats.Rad, plats.Kolumn)) { rad.Add(new XElement(Table + "covered-table-cell")); continue; }

                var spann = tabell.SpannVid(plats.Rad, plats.Kolumn);
                // A merged cell counts as last when its span reaches the last column, so it also
                // gets the right border.
                var sist = (spann?.SistaKolumn ?? plats.Kolumn) >= tabell.Kolumner - 1;
                var cell = new XElement(Table + "table-cell",
                    new XAttribute(Table + "style-name", Cellstil(plats.Rad == 0, sist, Tabellutseende.Fyllning(tabell, plats.Rad, plats.Kolumn))),
                    new XAttribute(Office + "value-type", "string"));
                if (spann is { } f)
                {
                    if (f.Kolumner > 1) cell.Add(new XAttribute(Table + "number-columns-spanned", f.Kolumner));
                    if (f.Rader > 1) cell.Add(new XAttribute(Table + "number-rows-spanned", f.Rader));
                }
                // Cell paragraphs go through the same list building as the body, with the first
                // and last flagged for zero margins.
                Blocken(cell, ruta, iCell: true);
                rad.Add(cell);
            }
            return resultat;
        }

        // The body alternates between tables, which TabellVid reports as a start and end index,
        // and runs of paragraphs outside any cell.
        var text = new XElement(Office + "text");
        for (int i = 0; i < dok.Stycken.Count;)
        {
            if (dok.TabellVid(i) is { } tabell)
            {
                var (start, slut) = tabell;
                text.Add(Tabellelement(start, slut));
                i = slut + 1;
            }
            else
            {
                // The run stops at the first paragraph that belongs to a cell, where the next pass
                // finds the table.
                var slut = i;
                while (slut < dok.Stycken.Count && dok.Stycken[slut].Cell == null) slut++;
                Blocken(text, [.. dok.Stycken.Skip(i).Take(slut - i)]);
                i = slut;
            }
        }
        if (dok.Sidnumrering.DöljPåFörstaSidan)
        {
            // Första blocket kan vara en tabell; sidmallen läggs då på dess tabellstil, annars på en kopia av styckets stil.
            var första = text.Elements().FirstOrDefault();
            if (första != null)
            {
                if (första.Name == Table + "table")
                {
                    // The table's own automatic style, which Tabellelement named after the table,
                    // gets the master-page name.
                    auto.Elements(Style + "style").First(e => (string)e.Attribute(Style + "name") == (string)första.Attribute(Table + "style-name"))
                        .Add(new XAttribute(Style + "master-page-name", FörstaSidan));
                }
                else
                {
                    // For a list, the style goes on the first paragraph or heading inside it.
                    var stycke = första.Name == Text + "list" ? första.Descendants()
                        .First(e => e.Name == Text + "p" || e.Name == Text + "h") : första;
                    var namn = (string)stycke.Attribute(Text + "style-name") ?? "Standard";
                    var befintlig = auto.Elements(Style + "style").FirstOrDefault(e => (string)e.Attribute(Style + "name") == namn
                        && (string)e.Attribute(Style + "family") == "paragraph");
                    // An automatic style is copied with all its properties and renamed Pförsta; a
                    // template style gets a new child style instead. Either way the paragraph
                    // keeps its look and starts the first-page master page.
                    var stil = befintlig != null ? new XElement(befintlig) : new XElement(Style + "style",
                        new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", namn));
                    stil.SetAttributeValue(Style + "name", "Pförsta");
                    stil.SetAttributeValue(Style + "master-page-name", FörstaSidan);
                    auto.Add(stil);
                    stycke.SetAttributeValue(Text + "style-name", "Pförsta");
                }
            }
        }
        return new XDocument(new XElement(Office + "document-content", Namnrymder(), auto, new XElement(Office + "body", text)));
    }

    /// <summary>Text som ODF-noder: tabbar, radbrytningar och upprepade blanksteg blir egna element.</summary>
    static IEnumerable<object> Textnoder(string text)
    {
        // Plain text collects in a buffer that is flushed before each special element. Because ODF
        // collapses runs of spaces, only a space following a non-space stays in the text; a
        // leading space and any further ones become text:s. "a  b" gives "a ", <text:s/> and "b";
        // "   x" gives <text:s text:c="3"/> and "x".
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\t' or '\n' || (c == ' ' && (i == 0 || text[i - 1] == ' ')))
            {
                // Inledande eller upprepade blanksteg blir text:s-element, annars slås de ihop.
                if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                if (c == '\t') yield return new XElement(Text + "tab");
                else if (c == '\n') yield return new XElement(Text + "line-break");
                else
                {
                    // Counts the whole run of spaces, then steps back one, so the loop's increment
                    // lands on the next non-space character.
                    var antal = 0;
                    while (i < text.Length && text[i] == ' ') { antal++; i++; }
                    i--;
                    yield return new XElement(Text + "s", antal > 1 ? new XAttribute(Text + "c", antal) : null);
                }
            }
            else sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    // --- Import ---

    public static Inläsning Läs(string sökväg)
    {
        // The archive stays open for the whole method, because Bilden reads picture entries from
        // it while the body is parsed.
        using var zip = ZipFile.OpenRead(sökväg);
        XDocument Del(string namn)
        {
            var post = zip.GetEntry(namn);
            // A missing part becomes a document with a single empty root, so later queries find no
            // elements instead of failing; whitespace is preserved because spaces in text matter.
            if (post == null) return new XDocument(new XElement("tom"));
            using var ström = post.Open();
            return XDocument.Load(ström, LoadOptions.PreserveWhitespace);
        }
        var innehåll = Del("content.xml");
        var stilfil = Del("styles.xml");

        // A set, so each warning is reported once however often the content occurs.
        var varningar = new HashSet<string>();
        // Namngivna stilar i stilfilen, automatiska stilar i innehållet; de senare gäller vid samma namn.
        var stilar = stilfil.Descendants(Style + "style").Concat(innehåll.Descendants(Style + "style"))
            .GroupBy(s => (string)s.Attribute(Style + "family") + "/" + (string)s.Attribute(Style + "name"))
            .ToDictionary(g => g.Key, g => g.Last());
        // List styles by name, where again a later definition in content.xml wins.
        var listor = stilfil.Descendants(Text + "list-style").Concat(innehåll.Descendants(Text + "list-style"))
            .GroupBy(l => (string)l.Attribute(Style + "name") ?? "")
            .ToDictionary(g => g.Key, g => g.Last());
        // Set by a paragraph with break-after page, and used by the next paragraph as a break
        // before it.
        var brytEfter = false;
        // Ids of the comment ranges open at the current point; text is tagged with the most
        // recently opened one.
        var öppnaKommentarer = new List<string>();
        var kommentarer = new List<Kommentar>();
        var stycken = new List<Stycke>();
        XElement huvudsida = null;

        // Yields a style and then its parents by parent-style-name, nearest first. The walk stops
        // at a missing style and after 20 steps, which also ends a loop of styles naming each
        // other.
        IEnumerable<XElement> Stilkedja(string familj, string namn)
        {
            for (var i = 0; namn != null && i < 20 && stilar.TryGetValue(familj + "/" + namn, out var s); i++)
            {
                yield return s;
                namn = (string)s.Attribute(Style + "parent-style-name");
            }
        }

        Formatmall Mallen(XElement p)
        {
            if (p.Name == Text + "h")
            {
                // A heading without an outline level counts as level 1; levels 3 and deeper all
                // become Rubrik3.
                var nivå = (int?)p.Attribute(Text + "outline-level") ?? 1;
                return nivå <= 1 ? Formatmall.Rubrik1 : nivå == 2 ? Formatmall.Rubrik2 : Formatmall.Rubrik3;
            }
            else
                foreach (var s in Stilkedja("paragraph", (string)p.Attribute(Text + "style-name")))
                {
                    // Names are compared with the encoded space decoded and lowercased, so
                    // "Heading_20_2" becomes "heading 2"; the first style in the chain that
                    // matches decides.
                    var namn = ((string)s.Attribute(Style + "name") ?? "").Replace("_20_", " ").ToLowerInvariant();
                    if (namn == "title") return Formatmall.Titel;
                    if (namn.StartsWith("heading ")) return namn.EndsWith('1') ? Formatmall.Rubrik1 : namn.EndsWith('2') ? Formatmall.Rubrik2 : Formatmall.Rubrik3;
                    if (namn is "quotations" or "quote") return Formatmall.Citat;
                }
            return Formatmall.Normal;
        }

        // The nearest text-align in the chain decides; "end" and "right" become Höger, and values
        // not listed, such as "start", count as left.
        Styckejustering Justeringen(XElement p)
        {
            foreach (var s in Stilkedja("paragraph", (string)p.Attribute(Text + "style-name")))
            {
                var justering = (string)s.Element(Style + "paragraph-properties")?.Attribute(Fo + "text-align");
                if (justering != null)
                    return justering == "center" ? Styckejustering.Centrerad
                        : justering is "end" or "right" ? Styckejustering.Höger
                        : justering == "justify" ? Styckejustering.Marginaler
                        : Styckejustering.Vänster;
            }
            return Styckejustering.Vänster;
        }

        // Applies a text style's chain onto an inherited format. The chain is reversed, so the top
        // parent is applied first and the named style last and can override it; attributes that
        // are absent leave the inherited value unchanged.
        Teckenformat Textstilen(string textstil, Teckenformat utgång)
        {
            var format = utgång;
            foreach (var s in Stilkedja("text", textstil).Reverse())
            {
                if (s.Element(Style + "text-properties") is not { } e) continue;
                // Numeric weights from 600 upward count as bold.
                if ((string)e.Attribute(Fo + "font-weight") is { } vikt)
                    format = format with { Fet = vikt == "bold" || vikt is "600" or "700" or "800" or "900" };
                if ((string)e.Attribute(Fo + "font-style") is { } stil)
                    format = format with { Kursiv = stil is "italic" or "oblique" };
                if ((string)e.Attribute(Style + "text-underline-style") is { } under)
                    format = format with { Understruken = under != "none" };
                if ((string)e.Attribute(Style + "text-line-through-style") is { } genom)
                    format = format with { Genomstruken = genom != "none" };
                // Only "#RRGGBB" colours are read, with full alpha added, so "#336699" becomes
                // 0xFF336699.
                if ((string)e.Attribute(Fo + "color") is { Length: 7 } färg && uint.TryParse(färg[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var färgen))
                    format = format with { Färg = 0xFF000000 | färgen };
                // Bakgrundsfärgen läses som överstrykning.
                if ((string)e.Attribute(Fo + "background-color") is { } bakgrund)
                    format = format with { Överstrykning = bakgrund.Length == 7 && uint.TryParse(bakgrund[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var bakgrundsfärg) ? 0xFF000000 | bakgrundsfärg : null };
                // Sizes are read only in points; any other unit leaves the inherited size
                // unchanged.
                if ((string)e.Attribute(Fo + "font-size") is { } storlek && storlek.EndsWith("pt")
                    && double.TryParse(storlek[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var pt))
                    format = format with { Storlek = pt };
                // The font name is preferred over the family. Quotes are trimmed, and a few
                // default font names count as no font, so the text follows the template.
                if (((string)e.Attribute(Style + "font-name") ?? (string)e.Attribute(Fo + "font-family")) is { } typsnitt)
                {
                    var namn = typsnitt.Trim('\'');
                    format = format with { Typsnitt = namn is "Calibri" or "Liberation Serif" or "Liberation Sans" ? null : namn };
                }
            }
            return format;
        }

        // Returns the nearest value of a paragraph property in the style chain, or null when no
        // style sets it.
        string Inställning(XElement p, string attribut)
        {
            foreach (var s in Stilkedja("paragraph", (string)p.Attribute(Text + "style-name")))
                if (s.Element(Style + "paragraph-properties")?.Attribute(Fo + attribut) is { } värde)
                    return värde.Value;
            return null;
        }

        // Radavståndet läses i procent; marginaler som avviker från mallens blir egna värden.
        Styckeavstånd Avståndet(XElement p, Formatmall mall)
        {
            // Spacing is compared with the template's values. A line height of 115% becomes 1.15,
            // limited to 0.5–5. A margin within 0.05 pt of the template counts as none, otherwise
            // it is rounded to 0.1 pt: with 12 pt in the template, 12.02 pt gives null and 18.04
            // pt gives 18.
            var info = Mallinfo.För(mall);
            var rad = 1d;
            if (Inställning(p, "line-height") is { } radhöjd && radhöjd.EndsWith('%')
                && double.TryParse(radhöjd[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var procent) && procent > 0)
                rad = Math.Clamp(Math.Round(procent / 100, 2), 0.5, 5);
            double? Normering(string värde, double mallen) =>
                Punkter(värde) is not { } pt || Math.Abs(pt - mallen) <= 0.05 ? null : Math.Round(pt, 1);
            return new Styckeavstånd(rad,
                Normering(Inställning(p, "margin-top"), info.Före), Normering(Inställning(p, "margin-bottom"), info.Efter));
        }

        // Reads an inline picture from a frame. It returns null and adds a warning for a frame
        // without an image, an image whose entry is not in the archive, or a format it cannot
        // measure.
        Bild Bilden(XElement ram)
        {
            if ((string)ram.Element(Draw + "image")?.Attribute(Xlink + "href") is not { } filnamn)
            {
                varningar.Add("Dokumentet innehåller ramar eller textrutor. De visas inte och följer inte med om du sparar.");
                return null;
            }
            // Hrefs such as "./Pictures/x.png" are trimmed to the entry name.
            if (zip.GetEntry(filnamn.TrimStart('.', '/')) is not { } post)
            {
                varningar.Add("Dokumentet innehåller länkade bilder (som inte finns i filen). De visas inte.");
                return null;
            }
            using var minne = new MemoryStream();
            using (var ström = post.Open()) ström.CopyTo(minne);
            var data = minne.ToArray();
            // Data that Bild.Storlek cannot measure is converted to PNG when possible and then
            // measured again.
            if (Bild.Storlek(data) == null && Bild.TillPng(data) is { } png) data = png;
            if (Bild.Storlek(data) is not { } mått)
            {
                varningar.Add("Dokumentet innehåller bilder i ett format som inte stöds (bara PNG, JPEG och GIF).");
                return null;
            }
            var (mimetyp, pixelBredd, pixelHöjd) = mått;
            // Only as-char anchoring or no anchor keeps the picture's place; any other anchor is
            // read as inline and adds a warning.
            if ((string)ram.Attribute(Text + "anchor-type") is not (null or "as-char"))
                varningar.Add("Dokumentet innehåller bilder som flyter fritt på sidan. De visas i nivå med texten.");
            // Ramens mått gäller; utan dem räknas pixlarna om till punkter.
            var bredd = Punkter((string)ram.Attribute(Svg + "width")) ?? pixelBredd * 0.75;
            // Pixels count as 0.75 pt each, so an image 400 pixels high with no frame height
            // becomes 300 pt.
            var höjd = Punkter((string)ram.Attribute(Svg + "height")) ?? pixelHöjd * 0.75;
            return new Bild(data, mimetyp, bredd, höjd);
        }

        // Reads one paragraph or heading into a Stycke: template, alignment, list type and level,
        // spacing, page break and top rule from the style chain, then the text runs. lista and
        // listnivå come from Block; outside lists the level comes from margin-left, where 2.54 cm
        // is 72 pt and 2.54 / 1.27 = 2 gives level 2, limited to 0–8.
        Stycke Styckeläsaren(XElement p, Listtyp lista, int listnivå = 0)
        {
            var mall = Mallen(p);
            // Utanför listor ger ett normalstyckes vänstermarginal indragsnivån, i steg om 1,27 cm.
            var nivå = lista == Listtyp.Ingen
                ? mall == Formatmall.Normal && Stilkedja("paragraph", (string)p.Attribute(Text + "style-name"))
                    .Select(s => (string)s.Element(Style + "paragraph-properties")?.Attribute(Fo + "margin-left"))
                    .FirstOrDefault(v => v != null) is { } avstånd && Punkter(avstånd) is { } pt
                        ? Math.Clamp((int)Math.Round(pt / 72 * 2.54 / 1.27, MidpointRounding.AwayFromZero), 0, Stycke.MaxNivå)
                    : 0
                : listnivå;
            var stycket = new Stycke
            {
                Mall = mall,
                Justering = Justeringen(p),
                Lista = lista,
                Nivå = nivå,
                Avstånd = Avståndet(p, mall),
            };
            // Sidbrytningen kommer från stilens break-before eller från föregående stycke break-after.
            stycket = stycket with
            {
                NySidaFöre = brytEfter || Inställning(p, "break-before") == "page",
                LinjeFöre = Inställning(p, "border-top") is { } kant && kant != "none",
            };
            // Read after NySidaFöre is set, so this paragraph's own break-after only affects the
            // next paragraph.
            brytEfter = Inställning(p, "break-after") == "page";

            // The template's font size, used to drop explicit sizes that equal it.
            var mallstorlek = Mallinfo.För(mall).Storlek;
            // Walks the nodes recursively with the format inherited so far, appending each piece
            // at the end of the paragraph and tagging it with the innermost open comment id. Spans
            // extend the format with their text style, links add their target, and other
            // text-namespace elements are entered as plain containers.
            void Innehållet(XElement e, Teckenformat format)
            {
                foreach (var nod in e.Nodes())
                {
                    if (nod is XText text)
                    {
                        // Line breaks in the XML source are dropped; real breaks come only from
                        // text:line-break.
                        var t = text.Value.Replace("\r", "").Replace("\n", "");
                        if (t.Length > 0) stycket = stycket.Infoga(stycket.Längd, t, Normalisera(format, mallstorlek) with { Kommentar = öppnaKommentarer is [.., var k] ? k : null });
                        continue;
                    }
                    if (nod is not XElement el) continue;
                    switch (el.Name.LocalName)
                    {
                        case "note": break; // Fotnoter hoppas över.
                        case "span": Innehållet(el, Textstilen((string)el.Attribute(Text + "style-name"), format)); break;
                        case "a": Innehållet(el, (string)el.Attribute(Xlink + "href") is { Length: > 0 } h1 ? format with { Länk = h1 } : format); break;
                        case "s": stycket = stycket.Infoga(stycket.Längd, new string(' ', Blanksteg(el)), Normalisera(format, mallstorlek) with { Kommentar = öppnaKommentarer is [.., var k] ? k : null }); break;
                        case "tab": stycket = stycket.Infoga(stycket.Längd, "\t", Normalisera(format, mallstorlek) with { Kommentar = öppnaKommentarer is [.., var k2] ? k2 : null }); break;
                        case "line-break": stycket = stycket.Infoga(stycket.Längd, "\n", Normalisera(format, mallstorlek) with { Kommentar = öppnaKommentarer is [.., var k3] ? k3 : null }); break;
                        case "frame":
                            if (Bilden(el) is { } bild) stycket = stycket.InfogaBild(stycket.Längd, bild, Normalisera(format, mallstorlek) with { Kommentar = öppnaKommentarer is [.., var k4] ? k4 : null });
                            break;
                        // An annotation opens a range under its name and records the comment. The
                        // date is read as UTC unless it states an offset and is stored in local
                        // time; a missing or unreadable date becomes the current time.
                        case "annotation" when el.Name.Namespace == Office:
                            // Varje stycke i kommentaren blir en egen rad i kommentarens text.
                            if ((string)el.Attribute(Office + "name") is { Length: > 0 } idOut)
                            {
                                öppnaKommentarer.Add(idOut);
                                kommentarer.Add(new Kommentar(idOut,
                                    string.Join("\n", el.Elements(Text + "p").Select(tp => tp.Value)).Trim(),
                                    (string)el.Element(Dc + "creator") ?? "",
                                    DateTimeOffset.TryParse((string)el.Element(Dc + "date"), CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeUniversal, out var datum) ? datum.ToLocalTime() : DateTimeOffset.Now,
                                    ""));
                            }
                            else varningar.Add("Dokumentet har kommentarer utan markerad text. De tas inte med.");
                            break;
                        case "annotation-end" when el.Name.Namespace == Office:
                            // The range closes at the annotation-end with the same name; an
                            // unknown name changes nothing.
                            öppnaKommentarer.Remove((string)el.Attribute(Office + "name") ?? "");
                            break;
                        default:
                            if (el.Name.Namespace == Text) Innehållet(el, format);  // fälten (sidnummer, datum) slätas ut: texten följer med
                            break;
                    }
                }
            }
            // Runs start from the standard format, not from the paragraph style's text properties.
            Innehållet(p, Teckenformat.Standard);
            // A paragraph whose style chain holds a "Contents …" style becomes a contents line.
            // "Contents Heading" gives level 0; "Contents 2" gives level 2 from the text after the
            // ninth character, limited to 1–3, and an unreadable suffix gives 1.
            if (Stilkedja("paragraph", (string)p.Attribute(Text + "style-name"))
                .Select(x => ((string)x.Attribute(Style + "name") ?? "").Replace("_20_", " "))
                .FirstOrDefault(n => n.StartsWith("Contents ", StringComparison.OrdinalIgnoreCase)) is { } stil)
            {
                // Sidnumret efter sista tabben hör till innehållsraden.
                var radnivå = stil.EndsWith("Heading", StringComparison.OrdinalIgnoreCase) ? 0
                    : int.TryParse(stil[9..], out var siffra) ? Math.Clamp(siffra, 1, 3) : 1;
                var sida = 0;
                // On levels 1 to 3, a number after the last tab is the page: "Inledning\t5" keeps
                // "Inledning" and page 5, and the tab is removed with the number. Without such a
                // number the page stays 0.
                if (radnivå > 0 && stycket.Text.LastIndexOf('\t') is var tab and >= 0
                    && int.TryParse(stycket.Text[(tab + 1)..].Trim(), out var pekat))
                {
                    sida = pekat;
                    stycket = stycket.TaBort(tab, stycket.Längd);
                }
                // Contents lines are stored with the plain template, standard spacing and no
                // indent, because export gives them their look through the contents styles.
                stycket = stycket with { Innehåll = new Innehållsrad(radnivå, sida), Mall = Formatmall.Normal, Avstånd = Styckeavstånd.Standard, Nivå = 0 };
            }

            return stycket;
        }

        // Only the definition for level 1 decides. A number level style with a num-format makes
        // the list numbered; anything else, including an unknown style, gives a bullet list.
        Listtyp Listtypen(XElement lista)
        {
            if ((string)lista.Attribute(Text + "style-name") is { } namn && listor.TryGetValue(namn, out var stil))
            {
                var första = stil.Elements().FirstOrDefault(e => (string)e.Attribute(Text + "level") == "1");
                return första?.Name.LocalName == "list-level-style-number" && !string.IsNullOrEmpty((string)första.Attribute(Style + "num-format"))
                    ? Listtyp.Numrerad : Listtyp.Punkt;
            }
            return Listtyp.Punkt;
        }

        // Reads a table into cell paragraphs, so each cell position gets at least one paragraph
        // tagged with its row and column. The Tabell record is first built with the column widths,
        // and it is replaced at the end once merges, fills and the header flag are known.
        void Tabellen(XElement tabell)
        {
            // A table directly after another gets an empty paragraph before it, so the previous
            // table's cells and these are kept apart by a paragraph without a cell.
            if (stycken.Count > 0 && stycken[^1].Cell != null) stycken.Add(Stycke.Tomt);
            var bredder = new List<double>();
            // Only columns of this table count, not those of nested tables, and repeats are
            // limited to 64.
            foreach (var k in tabell.Descendants(Table + "table-column").Where(k => k.Ancestors(Table + "table").First() == tabell))
            {
                var antal = Math.Clamp((int?)k.Attribute(Table + "number-columns-repeated") ?? 1, 1, 64);
                var egenskaper = Stilkedja("table-column", (string)k.Attribute(Table + "style-name")).FirstOrDefault()?.Element(Style + "table-column-properties");
                // Relative widths are preferred, then absolute widths in points; a column with
                // neither counts as 0.
                var bredd = (string)egenskaper?.Attribute(Style + "rel-column-width") is { } relativ
                    && double.TryParse(relativ.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out var värde)
                        ? värde
                        : Punkter((string)egenskaper?.Attribute(Style + "column-width")) ?? 0;
                for (var a = 0; a < antal; a++) bredder.Add(bredd);
            }
            // Row repeats are limited to 200 and cell repeats to 64, so a large repeat count
            // cannot produce a huge table.
            var rader = tabell.Descendants(Table + "table-row").Where(r => r.Ancestors(Table + "table").First() == tabell)
                .SelectMany(r => Enumerable.Repeat(r, Math.Clamp((int?)r.Attribute(Table + "number-rows-repeated") ?? 1, 1, 200))).ToList();
            if (rader.Count == 0) return;
            var inre = rader.Select(r => r.Elements().Where(c => c.Name == Table + "table-cell" || c.Name == Table + "covered-table-cell")
                .SelectMany(c => Enumerable.Repeat(c, Math.Min(Math.Max(1, (int?)c.Attribute(Table + "number-columns-repeated") ?? 1), 64))).ToList()).ToList();
            // The column count is the largest of the column definitions and the longest row, and
            // at least 1. The read widths are used only when there is one per column and all are
            // positive; otherwise the columns are even.
            var kolumner = Math.Max(1, Math.Max(bredder.Count, inre.Max(r => r.Count)));
            var t = bredder.Count == kolumner && bredder.All(b => b > 0) ? Tabell.Med(bredder) : Tabell.Jämn(kolumner);
            var start = stycken.Count;
            var täckningar = new List<Cellspann>();
            var färger = ImmutableDictionary.CreateBuilder<(int Rad, int Kolumn), uint>();
            for (var rad = 0; rad < inre.Count; rad++)
                for (var kolumn = 0; kolumn < kolumner; kolumn++)
                {
                    // Positions past the end of a short row, and covered cells, get no content, so
                    // they become one empty paragraph.
                    var cell = kolumn < inre[rad].Count ? inre[rad][kolumn] : null;
                    var före = stycken.Count;
                    if (cell?.Name == Table + "table-cell")
                    {
                        // Spans are cut at the table edge: a cell in column 3 of 4 that claims 3
                        // columns is cut to 2.
                        var spann = Math.Clamp((int?)cell.Attribute(Table + "number-columns-spanned") ?? 1, 1, kolumner - kolumn);
                        var radspann = Math.Clamp((int?)cell.Attribute(Table + "number-rows-spanned") ?? 1, 1, inre.Count - rad);
                        if (spann > 1 || radspann > 1) täckningar.Add(new Cellspann(rad, kolumn, radspann, spann));
                        // The nearest background colour in the cell style chain; only #RRGGBB is
                        // read, with full alpha added.
                        var fyllning = Stilkedja("table-cell", (string)cell.Attribute(Table + "style-name"))
                            .Select(st => (string)st.Element(Style + "table-cell-properties")?.Attribute(Fo + "background-color"))
                            .FirstOrDefault(v => v != null);
                        if (fyllning is { Length: 7 } && fyllning[0] == '#' && uint.TryParse(fyllning[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var fäg))
                            färger[(rad, kolumn)] = 0xFF000000 | fäg;
                    }
                    if (cell?.Name == Table + "table-cell")
                    {
                        if (cell.Descendants(Table + "table").Any())
                            varningar.Add("Dokumentet har tabeller i tabeller. De inre visas som vanlig text i cellen.");
                        // Nested tables are flattened, so each of their paragraphs and headings
                        // becomes a plain paragraph in this cell. Other children go through Block,
                        // so lists inside cells keep their nesting.
                        foreach (var e in cell.Elements())
                            if (e.Name == Table + "table") // inre tabeller slätas ut till text
                            {
                                foreach (var d in e.Descendants().Where(d => d.Name == Text + "p" || d.Name == Text + "h"))
                                    stycken.Add(Styckeläsaren(d, Listtyp.Ingen));
                            }
                            else Block(e, Listtyp.Ingen);
                    }
                    if (stycken.Count == före) stycken.Add(Stycke.Tomt);  // en tom cell tar också den en rad
                    // Every paragraph of the cell gets its position, and page breaks and
                    // before/after spacing are cleared inside cells.
                    for (var e = före; e < stycken.Count; e++)
                        stycken[e] = stycken[e] with { Cell = new Cellplats(t, rad, kolumn), NySidaFöre = false, Avstånd = stycken[e].Avstånd with { Före = null, Efter = null } };
                }
            // Cell positions hold the table record, and the record is immutable, so the final
            // version must be written into every cell paragraph of this table.
            t = t with { Sammanfogade = [.. täckningar], Cellfärger = färger.ToImmutable(), Rubrikrad = tabell.Elements(Table + "table-header-rows").Any() };
            for (var i = start; i < stycken.Count; i++)
                if (stycken[i].Cell is { } plats)
                    stycken[i] = stycken[i] with { Cell = plats with { Tabell = t } };
        }

        // Dispatches one body element. nivå is −1 outside lists and each list adds one, so the
        // first list's items get level 0 and depth stops at 8. Sections are entered transparently,
        // and other elements are skipped.
        void Block(XElement e, Listtyp lista, int nivå = -1)
        {
            switch (e.Name.LocalName)
            {
                case "p" or "h":
                    stycken.Add(Styckeläsaren(e, lista, Math.Max(0, nivå)));
                    break;
                case "list":
                    {
                        // En inre lista utan egen stil behåller den yttre listans typ.
                        var listtyp = nivå >= 0 && e.Attribute(Text + "style-name") == null
                            ? lista
                            : Listtypen(e);
                        // Each child of a list item, whether a paragraph or a nested list, is read
                        // at the new level.
                        foreach (var steg in e.Elements())
                            foreach (var innehållet in steg.Elements())
                                Block(innehållet, listtyp, Math.Min(nivå + 1, Stycke.MaxNivå));
                        break;
                    }
                case "table":
                    Tabellen(e);
                    break;
                case "section":
                    foreach (var innehållet in e.Elements()) Block(innehållet, lista, nivå);
                    break;
            }
        }

        // Only the first office:text is read, with its children in document order.
        foreach (var e in innehåll.Descendants(Office + "text").FirstOrDefault()?.Elements() ?? Enumerable.Empty<XElement>())
            Block(e, Listtyp.Ingen);
        // A page break before the first paragraph is dropped.
        if (stycken.Count > 0)
            stycken[0] = stycken[0] with { NySidaFöre = false };
        // En tabell sist i dokumentet följs av ett tomt stycke.
        if (stycken.Count > 0 && stycken[^1].Cell != null)
            stycken.Add(Stycke.Tomt);

        // The master page named Standard is preferred, otherwise the first one in the file;
        // header, footer, page size and numbering come from it.
        huvudsida = stilfil.Descendants(Style + "master-page").OrderByDescending(m => (string)m.Attribute(Style + "name") == "Standard").FirstOrDefault();
        // Any page-number field with page-adjust −1 means the first page is not counted, mirroring
        // export.
        var räknaFörsta = huvudsida == null || huvudsida.Descendants(Text + "page-number").All(n => (int?)n.Attribute(Text + "page-adjust") != -1);
        // Separate first-page header or footer elements count as hiding them on page one.
        var dölj = huvudsida?.Elements().Any(e => e.Name.LocalName is "header-first" or "footer-first") == true;
        if (!dölj && innehåll.Descendants(Office + "text").FirstOrDefault()?.Elements().FirstOrDefault() is { } första)
        {
            // Första blocket kan peka på en egen sidmall utan sidhuvud och sidfot, som vid exporten.
            var block = första.Name == Text + "list" ? första.Descendants().FirstOrDefault(e => e.Name == Text + "p" || e.Name == Text + "h") : första;
            var (familj, stilnamn) = block?.Name == Table + "table"
                ? ("table", (string)block.Attribute(Table + "style-name"))
                : ("paragraph", (string)block?.Attribute(Text + "style-name"));
            // The nearest master-page-name in the first block's style chain. It hides header and
            // footer only when that master page differs from the main one and has neither.
            var sidstil = Stilkedja(familj, stilnamn).Select(e => (string)e.Attribute(Style + "master-page-name")).FirstOrDefault(m => !string.IsNullOrEmpty(m));
            var sidmall = sidstil == null ? null : stilfil.Descendants(Style + "master-page").FirstOrDefault(m => (string)m.Attribute(Style + "name") == sidstil);
            dölj = sidmall != null && sidmall != huvudsida && sidmall.Element(Style + "header") == null && sidmall.Element(Style + "footer") == null;
        }

        // An empty body still yields one empty paragraph.
        var dokument = new Textdokument(ImmutableList.Create(stycken.Count != 0 ? stycken.ToArray() : [Stycke.Tomt]))
        {
            Sidhuvud = Sidtexten("header"),
            Sidfot = Sidtexten("footer"),
            Sidnumrering = new Sidnumrering(dölj, räknaFörsta),
            Sidformat = LäsSidformat(stilfil, huvudsida),
        };
        // Kommentarer utan markerad text i dokumentet följer inte med; övriga får sitt citat.
        var medCitat = new List<Kommentar>();
        // Comments whose range is not found in the read text are dropped. The quote is the covered
        // text without object replacement characters, trimmed and cut to 160 characters.
        foreach (var kommentar in kommentarer)
            if (dokument.KommentarensText(kommentar.Id) is { } område)
            {
                var (från, till) = område;
                var citat = dokument.Stycken[från.Stycke].Text.Substring(från.Index, till.Index - från.Index).Replace("\uFFFC", "").Trim();
                medCitat.Add(kommentar with { Citat = citat.Length > 160 ? citat[..160] : citat });
            }
        dokument = dokument with { Kommentarer = [.. medCitat] };
        return new Inläsning(dokument, [.. varningar]);

        // Reads the first paragraph of a header or footer back into three parts. The text is split
        // at each tab, spaces from text:s are restored, and page fields become {sida} and {sidor},
        // the placeholders that Sidtextstycke writes out again.
        Sidtext Sidtexten(string namn)
        {
            var element = huvudsida?.Element(Style + namn)?.Elements().FirstOrDefault(e => e.Name == Text + "p" || e.Name == Text + "h");
            if (element == null) return Sidtext.Tom;
            var delar = new List<StringBuilder> { new() };
            void Samla(XElement e)
            {
                foreach (var nod in e.Nodes())
                {
                    if (nod is XText text)
                        delar[^1].Append(text.Value.Replace("\r", "").Replace("\n", ""));
                    else if (nod is XElement el)
                        switch (el.Name.LocalName)
                        {
                            case "tab": delar.Add(new StringBuilder()); break;
                            case "s": delar[^1].Append(' ', Blanksteg(el)); break;
                            case "page-number": delar[^1].Append("{sida}"); break;
                            case "page-count": delar[^1].Append("{sidor}"); break;
                            default: Samla(el); break;
                        }
                }
            }
            Samla(element);
            var avsnitt = delar.Select(b => b.ToString()).ToList();
            // Three or more parts give left, middle, and the rest joined without tabs; two parts
            // give left and right.
            return avsnitt.Count switch
            {
                >= 3 => new Sidtext(avsnitt[0], avsnitt[1], string.Concat(avsnitt.Skip(2))),
                2 => new Sidtext(avsnitt[0], "", avsnitt[1]),
                // Utan tabbar avgör styckets justering var texten hamnar.
                _ => Justeringen(element) switch
                {
                    Styckejustering.Centrerad => new Sidtext("", avsnitt[0], ""),
                    Styckejustering.Höger => new Sidtext("", "", avsnitt[0]),
                    _ => new Sidtext(avsnitt[0], "", ""),
                },
            };
        }
    }

    /// <summary>
    /// Reads paper and margins from the layout of the main master page, or returns the standard
    /// format when there is none.
    /// </summary>
    private static Sidformat LäsSidformat(XDocument stilfil, XElement huvudsida)
    {
        // Sidmallens layout ger pappersstorlek och marginaler; pappret blir närmaste kända storlek.
        var namn = (string)huvudsida?.Attribute(Style + "page-layout-name");
        var layout = stilfil.Descendants(Style + "page-layout").FirstOrDefault(l => (string)l.Attribute(Style + "name") == namn);
        if (layout?.Element(Style + "page-layout-properties") is not { } e) return Sidformat.Standard;
        var bredd = Cm(e, "page-width");
        var höjd = Cm(e, "page-height");
        // A width greater than the height counts as landscape even without the orientation
        // attribute.
        var liggande = (string)e.Attribute(Style + "print-orientation") == "landscape" || bredd > höjd;
        // Sidhuvudets eller sidfotens höjd och avstånd räknas in i marginalen, som vid exporten.
        double Marginal(string sida, string stil, string mellan)
        {
            // A missing margin counts as 2.5 cm. When a header or footer is present, its height
            // (at least Sidtextrad) and its spacing are added, so 1.25 cm + 0.45 cm + 0.8 cm gives
            // back 2.5 cm.
            var p = Cm(e, "margin-" + sida) ?? 2.5;
            if (huvudsida?.Element(Style + (stil == "header-style" ? "header" : "footer")) != null
                && layout.Element(Style + stil)?.Element(Style + "header-footer-properties") is { } egenskaper)
                p += Math.Max(Sidtextrad, Cm(egenskaper, "min-height") ?? 0) + (Cm(egenskaper, mellan) ?? 0);
            return Math.Round(p, 2);
        }
        // The paper becomes the nearest known size; an invalid result falls back to the standard
        // format but keeps the orientation and paper.
        var papper = Sidformat.Närmast(bredd, höjd);
        var format = new Sidformat(liggande, Marginal("top", "header-style", "margin-bottom"), Marginal("bottom", "footer-style", "margin-top"),
            Math.Round(Cm(e, "margin-left") ?? 2.5, 2), Math.Round(Cm(e, "margin-right") ?? 2.5, 2)) { Papper = papper };
        return format.ÄrGiltigt ? format : Sidformat.Standard with { Liggande = liggande, Papper = papper };
    }

    /// <summary>
    /// Converts a length with a unit to points, taking the trailing letters as the unit: "2.54cm"
    /// gives 72, "0.5in" 36, "1pc" 12 and "16px" 12. Unknown units, empty input and strings ending
    /// in other characters, such as "115%", give null.
    /// </summary>
    private static double? Punkter(string längd)
    {
        if (string.IsNullOrEmpty(längd)) return null;
        var i = längd.Length;
        while (i > 0 && char.IsLetter(längd[i - 1])) i--;
        if (!double.TryParse(längd[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var tal)) return null;
        return längd[i..] switch { "pt" => tal, "cm" => tal / 2.54 * 72, "mm" => tal / 25.4 * 72, "in" or "inch" => tal * 72, "pc" => tal * 12, "px" => tal * 0.75, _ => null };
    }

    /// <summary>Antalet blanksteg i ett text:s-element, minst ett och högst tusen.</summary>
    private static int Blanksteg(XElement s) =>
        Math.Clamp((int?)s.Attribute(Text + "c") ?? 1, 1, 1000);

    /// <summary>Längden i ett fo-attribut omräknad till centimeter.</summary>
    private static double? Cm(XElement el, string attribut) =>
        Punkter((string)el?.Attribute(Fo + attribut)) is { } pt ? pt / 72 * 2.54 : null;

    /// <summary>En storlek lika med mallens tas bort, så att texten följer mallen.</summary>
    private static Teckenformat Normalisera(Teckenformat f, double mallstorlek) =>
        f.Storlek is { } storlek && Math.Abs(storlek - mallstorlek) < 0.01 ? f with { Storlek = null } : f;
}
