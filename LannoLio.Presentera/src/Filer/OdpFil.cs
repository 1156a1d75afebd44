/*
 * Reads an OpenDocument presentation zip: Läs loads content.xml and styles.xml and gives them to
 * Läsare, which indexes every style, list style and font face from both parts. Läsare.Läs then
 * derives a scale and centring offset from the first master page's layout, so every page fits on a
 * 1280×720 canvas, and converts each draw:page into a JSON slide holding a background, images,
 * shapes, text boxes and notes. Positions all pass through Läge and text runs through Bitar, and
 * every style lookup goes through Egenskap, which follows parent styles. Content that cannot be
 * shown adds a deduplicated warning, and only a missing content part or a file with no pages
 * throws. Skriv is the inverse: one page per slide with a background style, shapes, pictures under
 * Pictures/, text frames whose box-wide look sits in a paragraph style, and notes, with theme
 * colours written out. Its helpers turn screen points into ODF lengths, place rotated boxes, encode
 * whitespace and serialise XML parts into the zip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using LannoLio.Presentera.Modell;

namespace LannoLio.Presentera.Filer;

/// <summary>
/// OpenDocument-presentation (.odp), läsning och skrivning. Varje bild
/// blir en egen sida med fritt placerade rutor. Bildspelets mått räknas i
/// skärmpunkter (96 per tum).
/// </summary>
public static class OdpFil
{
    // ------------------------------------------------------------
    // Skrivning
    // ------------------------------------------------------------

    private const string Mimetyp = "application/vnd.oasis.opendocument.presentation";

    /// <summary>Skärmpunkter (96 per tum) som ODF-längd i tum.</summary>
    private static string Tum(double punkter) => (punkter / 96).ToString("0.####", CultureInfo.InvariantCulture) + "in";
    /// <summary>
    /// A screen point is 1/96 inch and a typographic point is 1/72 inch, so the factor is 0.75; for
    /// example 32 screen points are written as "24pt".
    /// </summary>
    private static string Pt(double punkter) => (punkter * 0.75).ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// Writes the size and then either a plain position or a rotation transform onto the element,
    /// and returns that same element so the call can be nested inside a constructor.
    /// </summary>
    private static XElement Placera(XElement e, JsonObject o)
    {
        // Width and height are floored at 1, so the ODF lengths written are never zero or
        // negative.
        double x = J.Tal(o, "x"), y = J.Tal(o, "y"),
            w = Math.Max(1, J.Tal(o, "w", 100)), h = Math.Max(1, J.Tal(o, "h", 50));
        e.Add(new XAttribute(Svg + "width", Tum(w)), new XAttribute(Svg + "height", Tum(h)));
        double rot = J.Tal(o, "rot");
        // Rotationen går runt rutans centrum: rektangeln roteras på plats
        // först och förskjuts sedan så att centrum hamnar där rutan började.
        if (rot == 0) e.Add(new XAttribute(Svg + "x", Tum(x)), new XAttribute(Svg + "y", Tum(y)));
        else
        {
            // Degrees become radians. The transform below writes -r because ODF rotates
            // counter-clockwise while the model's angle is clockwise, as Läge expects on reading.
            double r = rot * Math.PI / 180;
            // cx, cy is where the box centre lands after the box is rotated about its top-left
            // corner. For w=100, h=50 and rot=90: cx = 50·0 − 25·1 = −25 and cy = 50·1 + 25·0 =
            // 50.
            double cx = w / 2 * Math.Cos(r) - h / 2 * Math.Sin(r);
            double cy = w / 2 * Math.Sin(r) + h / 2 * Math.Cos(r);
            // The translation moves the rotated centre back onto the unrotated centre. Continuing
            // the example: dx = x+50+25 = x+75 and dy = y+25−50 = y−25, so the centre lands at
            // (x+50, y+25) as before.
            double dx = x + w / 2 - cx, dy = y + h / 2 - cy;
            // Rotate comes before translate. This is the order Läge matches on reading, so the
            // pair round-trips.
            e.Add(new XAttribute(Draw + "transform",
                string.Create(CultureInfo.InvariantCulture,
                    $"rotate ({-r:0.######}) translate ({Tum(dx)} {Tum(dy)})")));
        }
        return e;
    }

    /// <summary>En textrads innehåll med tabb- och blankstegskoder.</summary>
    private static List<object> TextnoderFör(string text)
    {
        // Holds a mixed sequence of XText nodes and text:s, text:tab and text:line-break elements
        // in document order.
        List<object> ut = new();
        StringBuilder sb = new();
        void Töm()
        {
            // Flushes the buffered plain characters as one text node. It must run before any
            // element is added, or the text would end up after that element.
            if (sb.Length > 0) { ut.Add(new XText(sb.ToString())); sb.Clear(); }
        }
        for (int i = 0; i < text.Length;)
        {
            char tecken = text[i];
            // A newline becomes a line break inside the same paragraph, not a new paragraph.
            if (tecken == '\n') { Töm(); ut.Add(new XElement(Text + "line-break")); i++; }
            else if (tecken == '\t') { Töm(); ut.Add(new XElement(Text + "tab")); i++; }
            else if (tecken != ' ') { sb.Append(tecken); i++; }
            else
            {
                // ODF slår ihop blanksteg, så bara ett blanksteg mellan ord
                // skrivs rakt in; övriga blanksteg, och alla i början och
                // slutet av raden, skrivs som text:s-koder.
                int start = i;
                while (i < text.Length && text[i] == ' ') i++;
                // Worked cases: "a   b" keeps one literal space and adds text:s with c=2; "  x"
                // starts with text:s c=2; a single trailing space becomes a bare text:s.
                int antal = i - start;
                if (start == 0 || i == text.Length)
                {
                    Töm();
                    // Leading and trailing runs are coded in full, because a literal space at
                    // either edge would be collapsed away.
                    ut.Add(Mellanslag(antal));
                }
                else
                {
                    // Inside a line the first space of a run stays literal text, and only the
                    // extra spaces are coded.
                    sb.Append(' ');
                    if (antal > 1) { Töm(); ut.Add(Mellanslag(antal - 1)); }
                }
            }

            // A run of exactly one space omits the c attribute; longer runs carry their count in
            // c.
            XElement Mellanslag(int antal) => antal == 1
                ? new XElement(Text + "s")
                : new XElement(Text + "s", new XAttribute(Text + "c", antal));
        }
        // The final flush is needed, or trailing characters after the last space, tab or break
        // would be lost.
        Töm();
        return ut;
    }

    /// <summary>
    /// These namespace objects build every qualified name that is read or written, so a wrong URI
    /// here makes all lookups in that namespace find nothing.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
    private static readonly XNamespace Pres = "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0";
    private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private static readonly XNamespace Meta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>
    /// Declaring the prefixes on a root element makes LINQ to XML use them instead of generating
    /// prefixes such as p1 and p2.
    /// </summary>
    private static XAttribute[] Namnrymder() => new[]
    {
        new XAttribute(XNamespace.Xmlns + "office", Office.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "style", Style.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "text", Text.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "draw", Draw.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "fo", Fo.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "svg", Svg.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "xlink", Xlink.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "presentation", Pres.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "meta", Meta.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName)
    };

    /// <summary>
    /// Builds one manifest file-entry. The version attribute "1.3" is added only when the flag is
    /// set.
    /// </summary>
    private static XElement Post(string sökväg, string typ, bool version = false)
    {
        XElement e = new(Manifest + "file-entry",
            new XAttribute(Manifest + "full-path", sökväg),
            new XAttribute(Manifest + "media-type", typ));
        if (version) e.Add(new XAttribute(Manifest + "version", "1.3"));
        return e;
    }

    /// <summary>
    /// Serialises the element as a UTF-8 document without a byte order mark and passes the bytes to
    /// Filhjälp.SkrivDel under the given name.
    /// </summary>
    private static void Del(ZipArchive zip, string namn, XElement rot)
    {
        using MemoryStream buffert = new();
        using (XmlWriter xml = XmlWriter.Create(buffert,
            new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            // The XmlWriter is disposed before ToArray is called. That flushes all output into the
            // buffer; reading it earlier could give a truncated part.
            new XDocument(new XDeclaration("1.0", "UTF-8", null), rot).Save(xml);
        }
        Filhjälp.SkrivDel(zip, namn, buffert.ToArray(), true);
    }

    /// <summary>
    /// Bildspelet som OpenDocument-presentation, det omvända mot <see cref="Läs"/>. Temats
    /// rollfärger och typsnitt skrivs som egna värden, så att filen ser likadan ut i andra program.
    /// </summary>
    public static byte[] Skriv(Bildspel spel)
    {
        Tema tema = Teman.Hämta(spel.Tema);
        List<XElement> stilar = new();
        SortedSet<string> textstilar = new(StringComparer.Ordinal);
        List<(string Namn, string Mime, byte[] Data)> bilder = new();
        XElement Stil(string namn, string familj, params object[] innehåll) => new(Style + "style",
            new XAttribute(Style + "name", namn), new XAttribute(Style + "family", familj), innehåll);
        // A box draws neither outline nor fill of its own unless it is a shape.
        XElement Grafik(params object[] innehåll) => new(Style + "graphic-properties",
            new XAttribute(Draw + "stroke", "none"), new XAttribute(Draw + "fill", "none"), innehåll);

        XElement presentation = new(Office + "presentation");
        int nr = 0;
        for (int i = 0; i < spel.Bilder.Count; i++)
        {
            JsonObject bild = spel.Bild(i);
            string dp = "dp" + (i + 1);
            stilar.Add(Stil(dp, "drawing-page", new XElement(Style + "drawing-page-properties",
                new XAttribute(Draw + "fill", "solid"),
                new XAttribute(Draw + "fill-color", Teman.Hex(Teman.Bakgrund(bild, tema))))));
            XElement sida = new(Draw + "page", new XAttribute(Draw + "name", "Bild " + (i + 1)),
                new XAttribute(Draw + "style-name", dp), new XAttribute(Draw + "master-page-name", "Standard"));
            foreach (JsonObject o in Bildspel.Objekt(bild).OfType<JsonObject>())
            {
                string gr = "gr" + ++nr;
                switch (J.Str(o, "t"))
                {
                    case "shape":
                    {
                        stilar.Add(Stil(gr, "graphic", new XElement(Style + "graphic-properties",
                            new XAttribute(Draw + "stroke", "none"), new XAttribute(Draw + "fill", "solid"),
                            new XAttribute(Draw + "fill-color", Teman.Hex(Teman.Fyllnad(o, tema))))));
                        bool ellips = J.Str(o, "shape") == "ellipse";
                        XElement form = new(Draw + (ellips ? "ellipse" : "rect"), new XAttribute(Draw + "style-name", gr));
                        if (!ellips && J.Tal(o, "radius") > 0) form.Add(new XAttribute(Draw + "corner-radius", Tum(J.Tal(o, "radius"))));
                        sida.Add(Placera(form, o));
                        break;
                    }
                    case "image":
                    {
                        // Only embedded data addresses can go into the package.
                        if (Filhjälp.FrånDataAdress(J.Str(o, "src")) is not { } data) break;
                        string namn = $"Pictures/bild{bilder.Count + 1}{Filhjälp.ÄndelseFörMime(data.Mime)}";
                        bilder.Add((namn, data.Mime, data.Data));
                        stilar.Add(Stil(gr, "graphic", Grafik()));
                        sida.Add(Placera(new XElement(Draw + "frame", new XAttribute(Draw + "style-name", gr),
                            new XElement(Draw + "image", new XAttribute(Xlink + "href", namn),
                                new XAttribute(Xlink + "type", "simple"), new XAttribute(Xlink + "show", "embed"),
                                new XAttribute(Xlink + "actuate", "onLoad"))), o));
                        break;
                    }
                    case "text":
                    {
                        // Size, colour, font, bold, italic and alignment hold for the whole box,
                        // in a paragraph style that every paragraph names; runs that differ get a
                        // span style of their own.
                        XElement textegenskaper = new(Style + "text-properties",
                            new XAttribute(Fo + "font-size", Pt(Math.Max(6, J.Tal(o, "fs", 32)))),
                            new XAttribute(Fo + "color", Teman.Hex(Teman.Textfärg(o, tema))),
                            new XAttribute(Fo + "font-family", Teman.FörstaTypsnitt(Teman.Typsnitt(o, tema))));
                        if (J.Sant(o, "bold")) textegenskaper.Add(new XAttribute(Fo + "font-weight", "bold"));
                        if (J.Sant(o, "italic")) textegenskaper.Add(new XAttribute(Fo + "font-style", "italic"));
                        stilar.Add(Stil(gr, "graphic",
                            Grafik(new XAttribute(Draw + "textarea-vertical-align", "top"),
                                new XAttribute(Draw + "auto-grow-height", "false"),
                                new XAttribute(Fo + "padding-left", Tum(10)), new XAttribute(Fo + "padding-right", Tum(10)),
                                new XAttribute(Fo + "padding-top", Tum(6)), new XAttribute(Fo + "padding-bottom", Tum(6)))));
                        string pstil = "P" + nr;
                        stilar.Add(Stil(pstil, "paragraph",
                            new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", J.Str(o, "align") switch
                            {
                                "center" => "center",
                                "right" => "end",
                                _ => "start"
                            })),
                            textegenskaper));
                        XElement låda = new(Draw + "text-box");
                        XElement? lista = null;
                        foreach (Textstycke st in Filhjälp.Stycken(o))
                        {
                            XElement p = new(Text + "p", new XAttribute(Text + "style-name", pstil));
                            foreach (Textbit bit in st.Bitar)
                            {
                                string märke = (bit.Fet ? "b" : "") + (bit.Kursiv ? "i" : "") + (bit.Understruken ? "u" : "");
                                if (märke == "") { p.Add(TextnoderFör(bit.Text)); continue; }
                                textstilar.Add("T" + märke);
                                p.Add(new XElement(Text + "span", new XAttribute(Text + "style-name", "T" + märke), TextnoderFör(bit.Text)));
                            }
                            if (!st.Punkt) { lista = null; låda.Add(p); continue; }
                            // Adjacent items of the same kind share one list; L2 is numbered.
                            string liststil = st.Nummer is null ? "L1" : "L2";
                            if ((string?)lista?.Attribute(Text + "style-name") != liststil)
                            {
                                lista = new XElement(Text + "list", new XAttribute(Text + "style-name", liststil));
                                låda.Add(lista);
                            }
                            lista!.Add(new XElement(Text + "list-item", p));
                        }
                        sida.Add(Placera(new XElement(Draw + "frame", new XAttribute(Draw + "style-name", gr), låda), o));
                        break;
                    }
                }
            }
            // Notes become one paragraph per line in the notes page's notes frame.
            string anteckningar = J.Str(bild, "notes");
            if (anteckningar.Trim().Length > 0)
                sida.Add(new XElement(Pres + "notes",
                    new XElement(Draw + "frame", new XAttribute(Pres + "class", "notes"), new XAttribute(Draw + "layer", "layout"),
                        new XAttribute(Svg + "x", "0.85in"), new XAttribute(Svg + "y", "5in"),
                        new XAttribute(Svg + "width", "6.8in"), new XAttribute(Svg + "height", "4.8in"),
                        new XElement(Draw + "text-box", anteckningar.ReplaceLineEndings("\n").Split('\n')
                            .Select(rad => new XElement(Text + "p", TextnoderFör(rad)))))));
            presentation.Add(sida);
        }

        foreach (string t in textstilar)
        {
            XElement egenskaper = new(Style + "text-properties");
            if (t.Contains('b')) egenskaper.Add(new XAttribute(Fo + "font-weight", "bold"));
            if (t.Contains('i')) egenskaper.Add(new XAttribute(Fo + "font-style", "italic"));
            if (t.Contains('u')) egenskaper.Add(new XAttribute(Style + "text-underline-style", "solid"),
                new XAttribute(Style + "text-underline-width", "auto"), new XAttribute(Style + "text-underline-color", "font-color"));
            stilar.Add(Stil(t, "text", egenskaper));
        }
        XElement Listnivå(string typ, params object[] egenskaper) => new(Text + typ, new XAttribute(Text + "level", 1), egenskaper,
            new XElement(Style + "list-level-properties", new XAttribute(Text + "min-label-width", "0.4in")));
        stilar.Add(new XElement(Text + "list-style", new XAttribute(Style + "name", "L1"),
            Listnivå("list-level-style-bullet", new XAttribute(Text + "bullet-char", "•"))));
        stilar.Add(new XElement(Text + "list-style", new XAttribute(Style + "name", "L2"),
            Listnivå("list-level-style-number", new XAttribute(Style + "num-format", "1"), new XAttribute(Style + "num-suffix", "."))));

        XAttribute Version() => new(Office + "version", "1.3");
        using MemoryStream ut = new();
        using (ZipArchive zip = new(ut, ZipArchiveMode.Create, leaveOpen: true))
        {
            // mimetype must come first and unpacked, so the file can be recognised by its start.
            Filhjälp.SkrivDel(zip, "mimetype", Mimetyp, packa: false);
            Del(zip, "META-INF/manifest.xml", new XElement(Manifest + "manifest",
                new XAttribute(XNamespace.Xmlns + "manifest", Manifest.NamespaceName),
                new XAttribute(Manifest + "version", "1.3"),
                Post("/", Mimetyp, version: true),
                Post("content.xml", "text/xml"), Post("styles.xml", "text/xml"), Post("meta.xml", "text/xml"),
                bilder.Select(b => Post(b.Namn, b.Mime)),
                // Presentationsfil adds this part after writing; every part must be listed.
                Post(Presentationsfil.Inbäddad, "application/json")));
            Del(zip, "content.xml", new XElement(Office + "document-content", Namnrymder(), Version(),
                new XElement(Office + "automatic-styles", stilar),
                new XElement(Office + "body", presentation)));
            Del(zip, "styles.xml", new XElement(Office + "document-styles", Namnrymder(), Version(),
                new XElement(Office + "styles"),
                new XElement(Office + "automatic-styles",
                    new XElement(Style + "page-layout", new XAttribute(Style + "name", "PM1"),
                        new XElement(Style + "page-layout-properties",
                            new XAttribute(Fo + "margin-top", "0in"), new XAttribute(Fo + "margin-bottom", "0in"),
                            new XAttribute(Fo + "margin-left", "0in"), new XAttribute(Fo + "margin-right", "0in"),
                            new XAttribute(Fo + "page-width", Tum(Bildspel.Bredd)), new XAttribute(Fo + "page-height", Tum(Bildspel.Höjd)),
                            new XAttribute(Style + "print-orientation", "landscape")))),
                new XElement(Office + "master-styles",
                    new XElement(Style + "master-page", new XAttribute(Style + "name", "Standard"),
                        new XAttribute(Style + "page-layout-name", "PM1")))));
            Del(zip, "meta.xml", new XElement(Office + "document-meta", Namnrymder(), Version(),
                new XElement(Office + "meta",
                    new XElement(Meta + "generator", "LannoLio Presentera"),
                    new XElement(Dc + "date", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)))));
            foreach (var b in bilder) Filhjälp.SkrivDel(zip, b.Namn, b.Data);
        }
        return ut.ToArray();
    }

    // ------------------------------------------------------------
    // Läsning
    // ------------------------------------------------------------

    public static Presentationsinläsning Läs(byte[] fil)
    {
        using ZipArchive zip = new(new MemoryStream(fil), ZipArchiveMode.Read);
        // content.xml is required. Without it the input is rejected as not being a presentation.
        byte[]? byteInnehåll = Filhjälp.LäsDel(zip, "content.xml");
        if (byteInnehåll == null) throw new InvalidDataException("Filen innehåller ingen OpenDocument-presentation.");
        XDocument innehåll = XDocument.Load(new MemoryStream(byteInnehåll));
        byte[]? byteStilfil = Filhjälp.LäsDel(zip, "styles.xml");
        // styles.xml is optional. When LäsDel returns null, an empty document-styles root is used,
        // so every later search in it finds nothing and the built-in defaults apply.
        XDocument stilfil = byteStilfil != null
            ? XDocument.Load(new MemoryStream(byteStilfil))
            : new XDocument(new XElement(Office + "document-styles"));
        Läsare läsare = new(zip, innehåll, stilfil);
        // Arguments run left to right, so läsare.Läs() finishes before Varningar is copied, and
        // the copy includes every warning from reading.
        return new Presentationsinläsning(läsare.Läs(), [.. läsare.Varningar]);
    }

    // Längd i tum ur ett ODF-mått.
    private static double? Längd(string? s)
    {
        if (s == null) return null;
        // Accepts an optional minus sign, digits and dots, and an optional unit. Exponents,
        // percentages and other units fail and give null.
        Match m = Regex.Match(s.Trim(), @"^(-?[0-9.]+)\s*(cm|mm|in|inch|pt|pc|px)?$");
        // Text such as "1.2.3" passes the pattern but fails TryParse, so it also gives null.
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v)) return null;
        // Worked examples: "2.54cm" gives 1, "18pt" gives 0.25 and "96px" gives 1 inch.
        return m.Groups[2].Value switch
        {
            "cm" => v / 2.54,
            "mm" => v / 25.4,
            "in" or "inch" => v,
            "pt" => v / 72,
            "pc" => v / 6,
            "px" => v / 96,
            _ => v   // utan enhet räknas värdet som tum
        };
    }

    /// <summary>
    /// Holds the package, both XML documents and the lookup tables built once in the constructor.
    /// Läs must run first, because it sets the scale and offsets that every position uses.
    /// </summary>
    private sealed class Läsare
    {
        private readonly ZipArchive _zip;
        private readonly XDocument _innehåll, _stilfil;
        /// <summary>
        /// The same style name may appear in different families, so the family is part of the key.
        /// A style without a family is stored under "".
        /// </summary>
        private readonly Dictionary<(string Familj, string Namn), XElement> _stilar = new();
        private readonly Dictionary<string, XElement> _standardstilar = new();
        private readonly Dictionary<string, XElement> _liststilar = new();
        private readonly Dictionary<string, string> _typsnitt = new();
        /// <summary>
        /// Ordinal SortedSet: the same warning added many times is kept once, and the list comes
        /// out in a stable order.
        /// </summary>
        public readonly SortedSet<string> Varningar = new(StringComparer.Ordinal);
        /// <summary>
        /// Until Läs runs, the scale is 96 (one inch to 96 screen points) and there is no offset.
        /// </summary>
        private double _skala = 96, _ox, _oy;
        // Högsta antal blanksteg som en text:s-kod läses som.
        private const int MestMellanslag = 10000;

        public Läsare(ZipArchive zip, XDocument innehåll, XDocument stilfil)
        {
            _zip = zip; _innehåll = innehåll; _stilfil = stilfil;
            // styles.xml is indexed before content.xml, so a style in content.xml with the same
            // family and name replaces the one from styles.xml.
            foreach (XDocument del in new[] { stilfil, innehåll })
            {
                foreach (XElement s in del.Descendants(Style + "style"))
                {
                    string? namn = (string?)s.Attribute(Style + "name");
                    if (namn != null) _stilar[((string?)s.Attribute(Style + "family") ?? "", namn)] = s;
                }
                foreach (XElement s in del.Descendants(Style + "default-style"))
                    _standardstilar[(string?)s.Attribute(Style + "family") ?? ""] = s;
                foreach (XElement l in del.Descendants(Text + "list-style"))
                {
                    string? namn = (string?)l.Attribute(Style + "name");
                    if (namn != null) _liststilar[namn] = l;
                }
                foreach (XElement f in del.Descendants(Style + "font-face"))
                {
                    string? namn = (string?)f.Attribute(Style + "name");
                    // Maps a font-face name to its svg:font-family with surrounding quotes
                    // removed, or to the name itself when that attribute is absent.
                    if (namn != null) _typsnitt[namn] = ((string?)f.Attribute(Svg + "font-family") ?? namn).Trim('\'', '"');
                }
            }
        }

        public Bildspel Läs()
        {
            // Only the first master page's layout sets the page size, and that size is used for
            // every page.
            List<XElement> huvudsidor = _stilfil.Descendants(Style + "master-page").ToList();
            string? layoutnamn = (string?)huvudsidor.FirstOrDefault()?.Attribute(Style + "page-layout-name");
            XElement? layout = _stilfil.Descendants(Style + "page-layout")
                .FirstOrDefault(l => (string?)l.Attribute(Style + "name") == layoutnamn)
                ?? _stilfil.Descendants(Style + "page-layout").FirstOrDefault();
            XElement? egenskaper = layout?.Element(Style + "page-layout-properties");
            // The fixed sizes are used when no layout or size attribute is present, or when the
            // length cannot be parsed.
            double bredd = OdpFil.Längd((string?)egenskaper?.Attribute(Fo + "page-width")) ?? 11.0236;
            double höjd = OdpFil.Längd((string?)egenskaper?.Attribute(Fo + "page-height")) ?? 6.2008;
            // Allt utritat omskalas och flyttas till mitten av skärmrutan.
            _skala = Math.Min(Bildspel.Bredd / bredd, Bildspel.Höjd / höjd);
            _ox = (Bildspel.Bredd - bredd * _skala) / 2;
            _oy = (Bildspel.Höjd - höjd * _skala) / 2;
            if (Math.Abs(bredd / höjd - 16.0 / 9) > 0.02)
                Varningar.Add("Presentationen har inte formatet 16:9. Bilderna visas i mitten med en kant runt om.");

            JsonArray bilder = new();
            // Pages are read in document order, so slide order follows the file.
            foreach (XElement sida in _innehåll.Descendants(Draw + "page"))
            {
                // A page that throws becomes a blank slide, so later slides keep their positions.
                // OutOfMemoryException is not caught.
                try { bilder.Add(LäsSida(sida, huvudsidor)); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Varningar.Add("En eller flera bilder kunde inte läsas och är tomma.");
                    bilder.Add(Layouter.NyBild("blank"));
                }
            }
            // A file whose pages are all absent throws here. Pages that failed to read still
            // count, because they were added as blank slides.
            if (bilder.Count == 0) throw new InvalidDataException("Presentationen innehåller inga bilder.");
            return new Bildspel(new JsonObject { ["v"] = 1, ["theme"] = "fjord", ["slides"] = bilder });
        }

        private JsonObject LäsSida(XElement sida, List<XElement> huvudsidor)
        {
            JsonArray rutor = new();
            JsonObject bild = new()
            {
                ["id"] = J.NyttId(),
                ["layout"] = "blank",
                ["bg"] = "#ffffff",
                ["notes"] = "",
                ["items"] = rutor
            };
            // The master page named by the page is used, or else the first master page.
            XElement? huvudsida = huvudsidor.FirstOrDefault(h => (string?)h.Attribute(Style + "name")
                == (string?)sida.Attribute(Draw + "master-page-name")) ?? huvudsidor.FirstOrDefault();
            // The page's own style is tried before the master's. The first style with a fill other
            // than none decides the background, and the break stops the loop.
            foreach (string? stilnamn in new[] { (string?)sida.Attribute(Draw + "style-name"),
                (string?)huvudsida?.Attribute(Draw + "style-name") })
            {
                if (stilnamn == null) continue;
                string? fyllning = Egenskap("drawing-page", stilnamn, "drawing-page-properties", Draw + "fill");
                if (fyllning != null && fyllning != "none")
                {
                    // A bitmap fill becomes the first item, so it lies under everything else. It
                    // spans the whole 1280×720 canvas without the offsets, so it also covers the
                    // border.
                    if (fyllning == "bitmap")
                    {
                        string? bildnamn = Egenskap("drawing-page", stilnamn, "drawing-page-properties",
                            Draw + "fill-image-name");
                        XElement? fyllningsbild = bildnamn == null ? null : _stilfil.Descendants(Draw + "fill-image")
                            .FirstOrDefault(f => (string?)f.Attribute(Draw + "name") == bildnamn);
                        string? data = BildSomData((string?)fyllningsbild?.Attribute(Xlink + "href"));
                        // When the image cannot be turned into data, the code falls through and
                        // uses the style's fill-color instead.
                        if (data != null)
                        {
                            rutor.Add(new JsonObject { ["id"] = J.NyttId(), ["t"] = "image", ["x"] = 0, ["y"] = 0,
                                ["w"] = Bildspel.Bredd, ["h"] = Bildspel.Höjd, ["src"] = data });
                            break;
                        }
                    }
                    string? fyllningsfärg = Egenskap("drawing-page", stilnamn, "drawing-page-properties", Draw + "fill-color");
                    if (fyllningsfärg != null) bild["bg"] = fyllningsfärg.ToLowerInvariant();
                    else if (fyllning == "gradient") Varningar.Add("Bakgrunder med färgtoning visas med en färg.");
                    break;
                }
            }
            // Dekorationen på huvudsidan först; sidans egna rutor ovanpå.
            if (huvudsida != null) LäsFormer(huvudsida, rutor, baraDekor: true);
            LäsFormer(sida, rutor, baraDekor: false);
            // Notes come only from frames with presentation:class "notes". Their paragraphs and
            // headings are joined with newlines and trimmed, and all formatting is dropped.
            XElement? anteckningar = sida.Element(Pres + "notes");
            if (anteckningar != null)
                bild["notes"] = string.Join("\n", anteckningar.Descendants(Draw + "frame")
                    .Where(f => (string?)f.Attribute(Pres + "class") == "notes")
                    .SelectMany(f => f.Descendants().Where(e => e.Name == Text + "p" || e.Name == Text + "h"))
                    .Select(p => string.Concat(Bitar(p, null, null).Select(b => b.Text)))).Trim();
            // Matches on local name in any namespace, so any element called animation, par or seq
            // anywhere in the page triggers the warning.
            if (sida.Descendants().Any(e => e.Name.LocalName is "animation" or "par" or "seq")
                || sida.Attribute(Pres + "transition-type") != null)
                Varningar.Add("Övergångar och animationer följer inte med.");
            return bild;
        }

        /// <param name="förälder">En sidas eller en grupps barn.</param>
        /// <param name="ut">Listan som rutorna och bilderna läggs till i.</param>
        /// <param name="baraDekor">True när huvudsidan läses: bara rutor utan
        /// presentation:class tas med, som dekor.</param>
        private void LäsFormer(XElement förälder, JsonArray ut, bool baraDekor)
        {
            // Only direct children are visited, and groups are read by recursion that keeps the
            // same flag, so shapes inside groups on a master page are also filtered.
            foreach (XElement e in förälder.Elements())
            {
                // Children outside the draw namespace, such as presentation:notes, are skipped
                // here.
                if (e.Name.Namespace != Draw) continue;
                string? klass = (string?)e.Attribute(Pres + "class");
                if (baraDekor && klass != null) continue;
                // Placeholders marked true are skipped on every page, not only on master pages.
                if ((string?)e.Attribute(Pres + "placeholder") == "true") continue; // tomma platshållare
                string? stilnamn = (string?)e.Attribute(Draw + "style-name");
                string? pstil = (string?)e.Attribute(Pres + "style-name");
                switch (e.Name.LocalName)
                {
                    case "g":
                        LäsFormer(e, ut, baraDekor);
                        break;
                    case "frame":
                    {
                        // Tries each draw:image child in order and keeps the first one that
                        // BildSomData can turn into a data address, so a later supported image can
                        // be used after an unsupported one.
                        string? angiven = e.Elements(Draw + "image").Select(b => BildSomData((string?)b.Attribute(Xlink + "href"))).FirstOrDefault(d => d != null);
                        if (angiven != null)
                        {
                            (double x, double y, double w, double h, double rot) = Läge(e);
                            JsonObject bild = new() { ["id"] = J.NyttId(), ["t"] = "image",
                                ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["src"] = angiven };
                            if (rot != 0) bild["rot"] = rot;
                            ut.Add(bild);
                        }
                        else if (e.Element(Draw + "text-box") is XElement låda)
                            LäsText(låda, e, stilnamn, pstil, "top", ut);
                        else if (e.Element(Draw + "image") != null)
                            Varningar.Add("Några bilder har ett format som inte kan visas (t.ex. SVG, EMF eller WMF) och är inte med.");
                        else if (e.Element(Draw + "object") != null || e.Element(Draw + "object-ole") != null)
                            Varningar.Add("Diagram och inbäddade objekt är inte med (de kan inte visas i Presentera än).");
                        else if (e.Descendants().Any(d => d.Name.LocalName is "table"))
                            Varningar.Add("Tabeller är inte med (de kan inte visas i Presentera än).");
                        break;
                    }
                    case "custom-shape":
                    case "rect":
                    case "ellipse":
                    case "circle":
                    {
                        // A custom shape's kind comes from its enhanced-geometry type, with
                        // "rectangle" when that is missing. rect, ellipse and circle use their
                        // element name.
                        string form = e.Name.LocalName == "custom-shape"
                            ? (string?)e.Element(Draw + "enhanced-geometry")?.Attribute(Draw + "type") ?? "rectangle"
                            : e.Name.LocalName;
                        // The "ooxml-" prefix is removed first, so "ooxml-roundRect" and
                        // "roundRect" both become "round-rectangle".
                        string närform = form.Replace("ooxml-", "") switch
                        {
                            "roundRect" => "round-rectangle",
                            "rect" => "rectangle",
                            var f => f
                        };
                        (double x, double y, double w, double h, double rot) = Läge(e);
                        // With no fill in the style chain the shape counts as solid. A fill of
                        // none or bitmap gives no shape item, but any text inside is still read
                        // further down.
                        string fyllning = Egenskap("graphic", stilnamn, "graphic-properties", Draw + "fill") ?? "solid";
                        if (fyllning is "solid" or "gradient")
                        {
                            // En färgtoning visas med sin startfärg.
                            string? fyllningsfärg = fyllning == "gradient"
                                ? Egenskap("graphic", stilnamn, "graphic-properties", Draw + "fill-gradient-name") is string gn
                                    && _stilfil.Descendants(Draw + "gradient").Concat(_innehåll.Descendants(Draw + "gradient"))
                                        .FirstOrDefault(g => (string?)g.Attribute(Draw + "name") == gn) is XElement toning
                                    ? (string?)toning.Attribute(Draw + "start-color") : null
                                : Egenskap("graphic", stilnamn, "graphic-properties", Draw + "fill-color");
                            JsonObject form1 = new() { ["id"] = J.NyttId(), ["t"] = "shape", ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
                                ["fill"] = (fyllningsfärg ?? "#729fcf").ToLowerInvariant() };
                            // Only two outlines exist in the model: ellipse for ellipse and
                            // circle, rect for everything else.
                            form1["shape"] = närform is "ellipse" or "circle" ? "ellipse" : "rect";
                            if (närform is "round-rectangle" or "round-square")
                                // Rundade hörn får en fast andel av formens
                                // kortaste sida.
                                form1["radius"] = Math.Round(Math.Min(w, h) * 0.15, 1);
                            else if (Längd((string?)e.Attribute(Draw + "corner-radius")) is double radie)
                                form1["radius"] = Math.Round(radie * _skala, 1);
                            else if (närform is not ("rectangle" or "rect" or "square" or "ellipse" or "circle"))
                                Varningar.Add("Några former (t.ex. pilar, stjärnor och egna former) visas som rektanglar.");
                            if (rot != 0) form1["rot"] = rot;
                            ut.Add(form1);
                        }
                        // Text written directly inside a shape becomes its own text box over the
                        // same area, anchored to the middle by default.
                        if (e.Elements().Any(c => c.Name == Text + "p" || c.Name == Text + "list"))
                            LäsText(e, e, stilnamn, pstil, "middle", ut);
                        break;
                    }
                    case "line":
                    case "path":
                    case "polygon":
                    case "connector":
                    case "polyline":
                        Varningar.Add("Linjer, pilar och ritade former är inte med.");
                        break;
                }
            }
        }

        // Läget i skärmpunkter, och rotationen i grader medurs. ODF anger
        // rotationen i radianer moturs ("rotate (0.2618)"), kring formens
        // övre vänstra hörn, följd av en förflyttning.
        private (double X, double Y, double W, double H, double Rot) Läge(XElement e)
        {
            // A missing or unreadable size counts as 1 inch before scaling.
            double w = (Längd((string?)e.Attribute(Svg + "width")) ?? 1) * _skala;
            double h = (Längd((string?)e.Attribute(Svg + "height")) ?? 1) * _skala;
            double x, y;
            double rot = 0;
            string? transform = (string?)e.Attribute(Draw + "transform");
            Match? r = transform == null ? null
                : Regex.Match(transform, @"rotate\s*\(\s*([-0-9.eE]+)\s*\)");
            if (r is not null && r.Success)
            {
                // The ODF radians are negated so the result turns clockwise.
                double vinkel = -double.Parse(r.Groups[1].Value, CultureInfo.InvariantCulture);
                // The translate values must be separated by whitespace. If no translate matches,
                // it counts as 0, 0.
                Match t = Regex.Match(transform!, @"translate\s*\(\s*([^ )]+)\s+([^ )]+)\s*\)");
                double tx = t.Success ? (Längd(t.Groups[1].Value) ?? 0) * _skala : 0;
                double ty = t.Success ? (Längd(t.Groups[2].Value) ?? 0) * _skala : 0;
                double cx = w / 2 * Math.Cos(vinkel) - h / 2 * Math.Sin(vinkel);
                double cy = w / 2 * Math.Sin(vinkel) + h / 2 * Math.Cos(vinkel);
                // This reverses Placera. With w=100, h=50 and a 90° turn: cx=−25, cy=50, tx=x0+75
                // and ty=y0−25, so x = x0+75−25−50 = x0 and y = y0−25+50−25 = y0.
                x = tx + cx - w / 2;
                y = ty + cy - h / 2;
                // Folds the angle into 0–360, so a transform of rotate(1.5708) gives about −90 and
                // is stored as 270.
                rot = Math.Round(((vinkel * 180 / Math.PI) % 360 + 360) % 360, 1);
            }
            else
            {
                x = (Längd((string?)e.Attribute(Svg + "x")) ?? 0) * _skala;
                y = (Längd((string?)e.Attribute(Svg + "y")) ?? 0) * _skala;
            }
            // The centring offsets are added only after scaling. Sizes are floored at 1 and
            // everything is rounded to one decimal.
            return (Math.Round(x + _ox, 1), Math.Round(y + _oy, 1),
                Math.Round(Math.Max(1, w), 1), Math.Round(Math.Max(1, h), 1), rot);
        }

        /// <summary>
        /// låda holds the paragraphs (a text box or the shape itself), and ram supplies the
        /// position and the frame's text-style-name.
        /// </summary>
        private void LäsText(XElement låda, XElement ram, string? grafikstil, string? presstil,
            string standardFörankring, JsonArray ut)
        {
            string? ramtext = (string?)ram.Attribute(Draw + "text-style-name");
            List<LästStycke> stycken = new();
            // Flattens nested lists into one paragraph list. A nested list keeps the outer list
            // style unless it names its own, list items keep the current flag, and a list header's
            // paragraphs count as not in a list.
            void LäsTextlista(XElement förälder, string? liststil, bool iLista)
            {
                foreach (XElement rad in förälder.Elements())
                {
                    if (rad.Name == Text + "p" || rad.Name == Text + "h")
                    {
                        string? stil = (string?)rad.Attribute(Text + "style-name");
                        // center maps to center, end and right map to right, and every other value
                        // (start, left, justify or none) gives left.
                        string justering = PEgenskap(stil, ramtext, grafikstil, presstil, "paragraph-properties", Fo + "text-align") switch
                        {
                            "center" => "center",
                            "end" or "right" => "right",
                            _ => "left"
                        };
                        // A paragraph is numbered when its list style has any
                        // list-level-style-number child, whatever its nesting level.
                        bool numrerad = iLista && liststil != null && _liststilar.TryGetValue(liststil, out XElement? l)
                            && l.Element(Text + "list-level-style-number") != null;
                        stycken.Add(new LästStycke(Bitar(rad, stil, (ramtext, grafikstil, presstil)), iLista, numrerad, justering));
                    }
                    else if (rad.Name == Text + "list")
                        LäsTextlista(rad, (string?)rad.Attribute(Text + "style-name") ?? liststil, true);
                    else if (rad.Name == Text + "list-item")
                        LäsTextlista(rad, liststil, iLista);
                    else if (rad.Name == Text + "list-header")
                        LäsTextlista(rad, liststil, false);
                }
            }
            // Top-level paragraphs start outside any list and with no list style.
            LäsTextlista(låda, null, false);

            // The anchor is searched in the graphic style, then the presentation style, then the
            // caller's default: "top" for frames and "middle" for shapes.
            string förankring = PEgenskap(null, null, grafikstil, presstil, "graphic-properties", Draw + "textarea-vertical-align")
                ?? standardFörankring;
            // Any anchor other than middle or bottom becomes "topp". The box is added only when
            // Filhjälp.Textruta returns a JsonObject.
            if (Filhjälp.Textruta(stycken, Läge(ram), förankring == "middle" ? "mitten" : förankring == "bottom" ? "botten" : "topp", Varningar) is JsonObject textruta)
                ut.Add(textruta);
        }

        /// <summary>
        /// Walks a paragraph's nodes in order and turns each text piece into a formatted run. When
        /// ram is null, as for notes, only span styles and family default styles apply.
        /// </summary>
        private List<LästBit> Bitar(XElement stycke, string? pstil, (string? Ramtext, string? Grafikstil, string? Presstil)? ram)
        {
            List<LästBit> ut = new();
            void Läs(XElement e, string? spanstil)
            {
                foreach (XNode barn in e.Nodes())
                {
                    if (barn is XText tt) LäggTillBit(tt.Value, spanstil);
                    else if (barn is XElement el)
                    {
                        // A span without its own style name inherits the enclosing span's style.
                        if (el.Name == Text + "span") Läs(el, (string?)el.Attribute(Text + "style-name") ?? spanstil);
                        else if (el.Name == Text + "s")
                            LäggTillBit(new string(' ', Math.Clamp(int.TryParse((string?)el.Attribute(Text + "c"), NumberStyles.None,
                                CultureInfo.InvariantCulture, out int n) ? n : 1, 1, MestMellanslag)), spanstil);
                        else if (el.Name == Text + "tab") LäggTillBit("\t", spanstil);
                        else if (el.Name == Text + "line-break") ut.Add(new LästBit("\n", false, false, false, 0, 0, ""));
                        else Läs(el, spanstil);
                    }
                }
            }
            void LäggTillBit(string text, string? spanstil)
            {
                // Spanstilen först, sedan stycket och ramen.
                string? Värde(XName namn) =>
                    (spanstil == null ? null : Egenskap("text", spanstil, "text-properties", namn))
                    ?? PEgenskap(pstil, ram?.Ramtext, ram?.Grafikstil, ram?.Presstil, "text-properties", namn);
                // Without a font size, 0.25 inch is used, which gives 24 at scale 96.
                double storlek = (Längd(Värde(Fo + "font-size")) ?? 0.25) * _skala;
                uint färg = Teman.Färg(Värde(Fo + "color")?.ToLowerInvariant()) ?? 0xff000000;
                // The font comes from fo:font-family, then from style:font-name looked up in the
                // font-face table, and last the fixed "Liberation Sans".
                string typsnitt = Värde(Fo + "font-family")
                    ?? (Värde(Style + "font-name") is string typnamn && _typsnitt.TryGetValue(typnamn, out string? t) ? t : null)
                    ?? "Liberation Sans";
                string? under = Värde(Style + "text-underline-style");
                // Bold means "bold" or a numeric weight of 600 to 900. "normal" and lower numbers
                // are not bold.
                ut.Add(new LästBit(text, Värde(Fo + "font-weight") is "bold" or "600" or "700" or "800" or "900",
                    Värde(Fo + "font-style") == "italic",
                    under != null && under != "none",
                    storlek, färg, typsnitt.Trim('\'', '"')));
            }
            Läs(stycke, null);
            return ut;
        }

        // Egenskap för styckestilen i den ordning ODF söker den i: det egna
        // stycket, ramens textstil och sist grafikstilen och
        // presentationsstilen. Ärvs från förälderstilen.
        private string? PEgenskap(string? pstil, string? ramtext, string? grafikstil, string? presstil,
            string del, XName namn) =>
            (pstil != null ? Egenskap("paragraph", pstil, del, namn) : null)
            ?? (ramtext != null ? Egenskap("paragraph", ramtext, del, namn) : null)
            ?? (grafikstil != null ? Egenskap("graphic", grafikstil, del, namn) : null)
            ?? Egenskap("presentation", presstil, del, namn) ?? Egenskap("graphic", null, del, namn);

        private string? Egenskap(string familj, string? stilnamn, string del, XName namn)
        {
            // Follows parent-style-name for at most 20 steps, which ends the search even if
            // parents form a loop. The walk stops when a name is not found in that family.
            for (int varv = 0; stilnamn != null && varv++ < 20
                && _stilar.TryGetValue((familj, stilnamn), out XElement? s); stilnamn = (string?)s.Attribute(Style + "parent-style-name"))
            {
                string? värde = (string?)s.Element(Style + del)?.Attribute(namn);
                if (värde != null) return värde;
            }
            // When the chain gives nothing, including when stilnamn is null, the family's default
            // style is used.
            return _standardstilar.TryGetValue(familj, out XElement? standard)
                ? (string?)standard.Element(Style + del)?.Attribute(namn) : null;
        }

        /// <summary>En bildfil i paketet som en dataadress.</summary>
        private string? BildSomData(string? href)
        {
            // Only files inside the package are read. Links containing "://" give null.
            if (href == null || href.Contains("://")) return null;
            // Removes every leading dot and slash, so "./Pictures/a.png" becomes "Pictures/a.png".
            href = href.TrimStart('.', '/');
            string? typ = Filhjälp.MimeFörÄndelse(href);
            // A null type from MimeFörÄndelse gives null, and callers then skip the image or warn.
            if (typ == null) return null;
            byte[]? data = Filhjälp.LäsDel(_zip, href);
            return data == null ? null : Filhjälp.TillDataAdress(typ, data);
        }
    }
}
