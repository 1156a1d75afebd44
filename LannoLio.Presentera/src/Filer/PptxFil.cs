/*
 * Reads and writes PowerPoint presentations (.pptx). The Open XML SDK keeps the package, its parts
 * and their relationships; the XML inside each part is read and written with LINQ to XML, as
 * OdpFil does. Writing gives one master with one blank layout and a theme made from the deck's
 * theme, and each slide with its background, shapes, text boxes, pictures and notes; role colours
 * and fonts are written as explicit values. Reading scales the slide size onto the 1280×720
 * canvas, follows placeholders to their layout and master for position and text style, shows the
 * master's and layout's own decoration under the slide's shapes, and turns each text body into a
 * text box through Filhjälp.Textruta. Content that cannot be shown adds a deduplicated warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using LannoLio.Presentera.Modell;

namespace LannoLio.Presentera.Filer;

/// <summary>
/// PowerPoint-presentation (.pptx), läsning och skrivning. Bildspelets 1280 × 720 punkter blir
/// 16:9-bilder på 13,333 × 7,5 tum.
/// </summary>
internal static class PptxFil
{
    /// <summary>
    /// Every element name in both writing and reading is built from these three namespaces. Rot
    /// declares them on each part's root as the a, r and p prefixes, so the saved XML uses those
    /// short prefixes.
    /// </summary>
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>EMU (1/914400 tum) per skärmpunkt (1/96 tum).</summary>
    private const long Emu = 9525;
    /// <summary>
    /// Points become EMU by multiplying by 9525 and rounding to a whole number. The 1280 × 720
    /// canvas therefore gives 12192000 × 6858000 EMU, which is 13.333 × 7.5 inches at 914400 EMU
    /// per inch, and an inset of 10 points gives 95250.
    /// </summary>
    private static long E(double punkter) => (long)Math.Round(punkter * Emu);

    // ------------------------------------------------------------
    // Skrivning
    // ------------------------------------------------------------

    public static byte[] Skriv(Bildspel spel)
    {
        // The theme supplies both the colour and font scheme written into the theme part and the
        // fallback fills and text styles that each object resolves against.
        Tema tema = Teman.Hämta(spel.Tema);
        using MemoryStream ut = new();
        // The package is written into ut only when this using block disposes the document, so it
        // must close before the zip step below reopens the same stream.
        using (PresentationDocument dok = PresentationDocument.Create(ut, PresentationDocumentType.Presentation))
        {
            // Relationship ids are local to each part. The ids chosen here must match the r:id
            // values written later: master rId1 and notes master rId3 from the presentation,
            // layout rId1 from the master.
            PresentationPart pp = dok.AddPresentationPart();
            SlideMasterPart mp = pp.AddNewPart<SlideMasterPart>("rId1");
            ThemePart tp = mp.AddNewPart<ThemePart>("rId2");
            Fyll(tp, Temadel(tema));
            // The presentation part also relates to the same theme part, under rId2, so one theme
            // part serves both the master and the presentation.
            pp.AddPart(tp, "rId2");
            SlideLayoutPart lp = mp.AddNewPart<SlideLayoutPart>("rId1");
            // The layout points back to its master under its own rId1, so the master and the
            // layout reference each other.
            lp.AddPart(mp, "rId1");
            // The single layout is blank and marked preserve. It has an empty shape tree and keeps
            // the master's colour map through masterClrMapping.
            Fyll(lp, Rot("sldLayout", new XAttribute("type", "blank"), new XAttribute("preserve", "1"),
                new XElement(P + "cSld", new XAttribute("name", "Tom"), TomtTräd()),
                new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
            // The master's background is bgRef idx 1001, which refers to the first entry of the
            // theme's background fill list. That entry fills with phClr, which here becomes bg1,
            // which the colour map sends to lt1, the deck's background colour. Master and layout
            // ids lie in the format's range starting at 2147483648, and they must differ from each
            // other.
            Fyll(mp, Rot("sldMaster",
                new XElement(P + "cSld",
                    new XElement(P + "bg", new XElement(P + "bgRef", new XAttribute("idx", "1001"), Schemafärg("bg1"))),
                    TomtTräd()),
                Färgkarta(),
                new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId",
                    new XAttribute("id", "2147483649"), new XAttribute(R + "id", "rId1")))));
            // The notes master gets its own copy of the theme part. Its body placeholder sits at
            // 0.75 × 4.75 inches and is 6 × 4.5 inches large, inside a notes page of 7.5 × 10
            // inches (6858000 × 9144000 EMU) set on the presentation.
            NotesMasterPart np = pp.AddNewPart<NotesMasterPart>("rId3");
            Fyll(np.AddNewPart<ThemePart>("rId1"), Temadel(tema));
            Fyll(np, Rot("notesMaster",
                new XElement(P + "cSld", TomtTräd(Anteckningar(2, null, new XElement(A + "xfrm",
                    new XElement(A + "off", new XAttribute("x", 685800), new XAttribute("y", 4343400)),
                    new XElement(A + "ext", new XAttribute("cx", 5486400), new XAttribute("cy", 4114800)))))),
                Färgkarta()));

            // Slide ids are collected while the slides are written and are added to the
            // presentation root once the loop has finished.
            XElement bildlista = new(P + "sldIdLst");
            for (int i = 0; i < spel.Bilder.Count; i++)
            {
                JsonObject bild = spel.Bild(i);
                // Slide relationship ids start at rId10, so they stay clear of the rId1, rId2 and
                // rId3 the presentation part already uses for the master, theme and notes master.
                string rid = "rId" + (10 + i);
                SlidePart sp = pp.AddNewPart<SlidePart>(rid);
                // Every slide uses the one blank layout under its own rId1.
                sp.AddPart(lp, "rId1");
                List<XElement> former = new();
                // Shape id 1 belongs to the tree's group properties written by TomtTräd, so shape
                // ids start at 2. An object that Objekt skips still uses up its number, which
                // leaves a gap but keeps every id unique.
                int nr = 1;
                foreach (JsonObject o in Bildspel.Objekt(bild).OfType<JsonObject>())
                    if (Objekt(o, tema, sp, ++nr) is XElement x) former.Add(x);
                // The slide's background is always written as an explicit solid colour, followed
                // by an empty effect list as the background properties lay out. The master's theme
                // background therefore never shows through.
                Fyll(sp, Rot("sld",
                    new XElement(P + "cSld",
                        new XElement(P + "bg", new XElement(P + "bgPr", Fyllning(Teman.Bakgrund(bild, tema)), new XElement(A + "effectLst"))),
                        TomtTräd(former)),
                    new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
                string anteckningar = J.Str(bild, "notes");
                // Notes that are empty or only whitespace produce no notes part at all.
                if (anteckningar.Trim().Length > 0)
                {
                    // The notes slide is related both to the notes master and back to its own
                    // slide. Both relationships get generated ids.
                    NotesSlidePart nsp = sp.AddNewPart<NotesSlidePart>();
                    nsp.AddPart(np);
                    nsp.AddPart(sp);
                    // The notes body placeholder is written without a transform, so its position
                    // and size come from the matching placeholder on the notes master.
                    Fyll(nsp, Rot("notes", new XElement(P + "cSld", TomtTräd(Anteckningar(2, anteckningar, null))),
                        new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
                }
                // Slide ids start at 256, the lowest value the format allows for slide ids, and
                // they rise by one per slide.
                bildlista.Add(new XElement(P + "sldId", new XAttribute("id", 256 + i), new XAttribute(R + "id", rid)));
            }
            // The children follow the schema order: master list, notes master list, slide list,
            // slide size, notes size. The slide size converts the canvas dimensions through E.
            Fyll(pp, Rot("presentation",
                new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId",
                    new XAttribute("id", "2147483648"), new XAttribute(R + "id", "rId1"))),
                new XElement(P + "notesMasterIdLst", new XElement(P + "notesMasterId", new XAttribute(R + "id", "rId3"))),
                bildlista,
                new XElement(P + "sldSz", new XAttribute("cx", E(Bildspel.Bredd)), new XAttribute("cy", E(Bildspel.Höjd))),
                new XElement(P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000))));
        }

        // Presentationsfil lägger bildspelet i en egen del (lannolio/bildspel.json). Ett paket får
        // bara ha delar av kända slag, så JSON får en innehållstyp här.
        using (ZipArchive zip = new(ut, ZipArchiveMode.Update, leaveOpen: true))
        {
            const string typer = "[Content_Types].xml";
            // [Content_Types].xml is parsed as a document so that an element can be added in the
            // namespace its root already uses.
            XDocument innehåll = XDocument.Load(new MemoryStream(Filhjälp.LäsDel(zip, typer)!));
            XNamespace ct = innehåll.Root!.Name.Namespace;
            // The Default entry maps the json extension for the whole package, so any part ending
            // in .json is accepted without a per-part Override.
            innehåll.Root.AddFirst(new XElement(ct + "Default", new XAttribute("Extension", "json"), new XAttribute("ContentType", "application/json")));
            // A zip entry cannot be rewritten in place, so the old entry is deleted and a new one
            // is written under the same name. ToString leaves the XML declaration out, so it is
            // put back in front.
            zip.GetEntry(typer)!.Delete();
            Filhjälp.SkrivDel(zip, typer, innehåll.Declaration + innehåll.ToString(SaveOptions.DisableFormatting));
        }
        // By this point the zip block has closed and written its central directory into ut, and
        // leaveOpen kept ut usable for ToArray.
        return ut.ToArray();
    }

    /// <summary>
    /// FileMode.Create replaces any earlier content of the part. The document is saved as
    /// standalone UTF-8 without indentation, so no whitespace is added between elements.
    /// </summary>
    private static void Fyll(OpenXmlPart del, XElement rot)
    {
        using Stream s = del.GetStream(FileMode.Create, FileAccess.Write);
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), rot).Save(s, SaveOptions.DisableFormatting);
    }

    /// <summary>En dels rot med de tre namnrymderna som prefix.</summary>
    private static XElement Rot(string namn, params object[] innehåll) => new(P + namn,
        new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName), new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "p", P.NamespaceName), innehåll);

    /// <summary>
    /// The tree's first two children are the group's own non-visual properties (id 1, empty name)
    /// and a transform with every offset and extent set to zero. The shapes passed in follow them
    /// in drawing order.
    /// </summary>
    private static XElement TomtTräd(params object[] former) => new(P + "spTree",
        new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
            new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
        new XElement(P + "grpSpPr", new XElement(A + "xfrm",
            new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)),
            new XElement(A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0)))),
        former);

    /// <summary>
    /// The map sends background 1 and 2 to the light colours and text 1 and 2 to the dark ones, and
    /// the accents and links to themselves. Temadel stores the background in lt1 and the text
    /// colour in dk1, and the reader's Färg resolves scheme names with the same pairing.
    /// </summary>
    private static XElement Färgkarta() => new(P + "clrMap",
        new[] { ("bg1", "lt1"), ("tx1", "dk1"), ("bg2", "lt2"), ("tx2", "dk2"), ("accent1", "accent1"), ("accent2", "accent2"),
            ("accent3", "accent3"), ("accent4", "accent4"), ("accent5", "accent5"), ("accent6", "accent6"),
            ("hlink", "hlink"), ("folHlink", "folHlink") }.Select(p => new XAttribute(p.Item1, p.Item2)));

    private static XElement Schemafärg(string namn) => new(A + "schemeClr", new XAttribute("val", namn));
    /// <summary>
    /// Colours are written without alpha, because Filhjälp.Rgb keeps only the low 24 bits. For
    /// example, 0xFF112233 is written as val "112233".
    /// </summary>
    private static XElement Rgb(uint argb) => new(A + "srgbClr", new XAttribute("val", Filhjälp.Rgb(argb)));
    private static XElement Fyllning(uint argb) => new(A + "solidFill", Rgb(argb));

    /// <summary>Temat med bildspelets färger och typsnitt, så att PowerPoint visar samma tema.</summary>
    private static XElement Temadel(Tema tema)
    {
        // The theme's colours and fonts are built from small local helpers: Färg makes one named
        // colour entry, and Typsnitt sets only the first typeface of the deck's font list as the
        // Latin font, leaving East Asian and complex-script fonts empty.
        XElement Färg(string namn, uint argb) => new(A + namn, Rgb(argb));
        XElement Typsnitt(string namn) => new(A + namn, new XElement(A + "latin", new XAttribute("typeface", Teman.FörstaTypsnitt(tema.Typsnitt))),
            new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", "")));
        // Each list in the format scheme is built as three copies of the same style, the three
        // style entries a theme carries in each list. Platsfärg fills with phClr, so whatever
        // refers to a style supplies the colour. The line width 6350 EMU is half a point.
        XElement Tre(string namn, Func<XElement> stil) => new(A + namn, stil(), stil(), stil());
        XElement Platsfärg() => new(A + "solidFill", Schemafärg("phClr"));
        // Accent1 and both link colours follow the deck's theme, while accents 2 to 6 are fixed
        // values. The theme name is used for the theme and for all three schemes.
        return new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName), new XAttribute("name", tema.Namn),
            new XElement(A + "themeElements",
                new XElement(A + "clrScheme", new XAttribute("name", tema.Namn),
                    Färg("dk1", tema.Text), Färg("lt1", tema.Bakgrund), Färg("dk2", tema.Dämpad), Färg("lt2", tema.Band),
                    Färg("accent1", tema.Accent), Färg("accent2", 0xFF38BDF8), Färg("accent3", 0xFF2F8F5B),
                    Färg("accent4", 0xFFFACC15), Färg("accent5", 0xFFC2410C), Färg("accent6", 0xFF7A4E9E),
                    Färg("hlink", tema.Accent), Färg("folHlink", tema.Dämpad)),
                new XElement(A + "fontScheme", new XAttribute("name", tema.Namn), Typsnitt("majorFont"), Typsnitt("minorFont")),
                new XElement(A + "fmtScheme", new XAttribute("name", tema.Namn),
                    Tre("fillStyleLst", Platsfärg),
                    Tre("lnStyleLst", () => new XElement(A + "ln", new XAttribute("w", 6350), Platsfärg())),
                    Tre("effectStyleLst", () => new XElement(A + "effectStyle", new XElement(A + "effectLst"))),
                    Tre("bgFillStyleLst", Platsfärg))));
    }

    /// <summary>Anteckningarnas platshållare: en rad per stycke.</summary>
    private static XElement Anteckningar(int id, string? text, XElement? xfrm) => new(P + "sp",
        new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", "Anteckningar")),
            new XElement(P + "cNvSpPr", new XElement(A + "spLocks", new XAttribute("noGrp", 1))),
            new XElement(P + "nvPr", new XElement(P + "ph", new XAttribute("type", "body"), new XAttribute("idx", 1)))),
        new XElement(P + "spPr", xfrm, xfrm is null ? null : new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))),
        new XElement(P + "txBody", new XElement(A + "bodyPr"), new XElement(A + "lstStyle"),
            (text ?? "").ReplaceLineEndings("\n").Split('\n').Select(rad => new XElement(A + "p",
                rad.Length == 0 ? null : new XElement(A + "r", new XElement(A + "rPr", new XAttribute("lang", "sv-SE")), new XElement(A + "t", rad))))));

    /// <summary>
    /// Width and height are held to at least one point before conversion, so a zero or missing size
    /// still gives an extent of 9525 EMU.
    /// </summary>
    private static XElement Xfrm(JsonObject o)
    {
        XElement x = new(A + "xfrm",
            new XElement(A + "off", new XAttribute("x", E(J.Tal(o, "x"))), new XAttribute("y", E(J.Tal(o, "y")))),
            new XElement(A + "ext", new XAttribute("cx", E(Math.Max(1, J.Tal(o, "w", 100)))), new XAttribute("cy", E(Math.Max(1, J.Tal(o, "h", 50))))));
        // Both the model and DrawingML turn clockwise about the box's centre, in 1/60000 degree.
        double rot = J.Tal(o, "rot");
        // Rotation is first brought into the range 0–360: -90 becomes (-90 % 360 + 360) % 360 =
        // 270, which is written as 16200000. A rotation of zero leaves the attribute out.
        if (rot != 0) x.Add(new XAttribute("rot", (long)Math.Round((rot % 360 + 360) % 360 * 60000)));
        return x;
    }

    /// <summary>
    /// Adjustment guides passed in go into avLst, which changes the preset shape's geometry, such
    /// as a rounded rectangle's corner size.
    /// </summary>
    private static XElement Geometri(string form, params object[] justering) =>
        new(A + "prstGeom", new XAttribute("prst", form), new XElement(A + "avLst", justering));

    /// <summary>Ett objekt på bilden som form, bild eller textruta; <c>null</c> för det som inte kan skrivas.</summary>
    private static XElement? Objekt(JsonObject o, Tema tema, SlidePart sp, int id)
    {
        // Each shape's non-visual block carries its id and a name made from a kind word and that
        // id, such as "Form 3" or "Bild 4", followed by the kind-specific properties and an empty
        // nvPr.
        XElement Namn(string ram, string namn, params object[] egenskaper) => new(P + ram,
            new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"{namn} {id}")), egenskaper, new XElement(P + "nvPr"));
        switch (J.Str(o, "t"))
        {
            case "shape":
            {
                // For example, a 200 × 100 box with radius 20 gives 20 / 100 × 100000 = 20000. A
                // radius of 80 would give 80000, which is capped at 50000, a half-circle end.
                double w = Math.Max(1, J.Tal(o, "w", 100)), h = Math.Max(1, J.Tal(o, "h", 50)), radie = J.Tal(o, "radius");
                // A rounded rectangle's corner is a share (in 1/100000) of the shorter side, at most half.
                XElement geometri = J.Str(o, "shape") == "ellipse" ? Geometri("ellipse")
                    : radie > 0 ? Geometri("roundRect", new XElement(A + "gd", new XAttribute("name", "adj"),
                        new XAttribute("fmla", "val " + (long)Math.Min(50000, Math.Round(radie / Math.Min(w, h) * 100000)))))
                    : Geometri("rect");
                // Shapes are written with their fill and an explicit noFill outline, so no theme
                // line style draws a border.
                return new XElement(P + "sp", Namn("nvSpPr", "Form", new XElement(P + "cNvSpPr")),
                    new XElement(P + "spPr", Xfrm(o), geometri, Fyllning(Teman.Fyllnad(o, tema)), new XElement(A + "ln", new XElement(A + "noFill"))));
            }
            case "image":
            {
                // Only images held as base64 data addresses can be embedded. Any other source
                // drops the object from the slide.
                if (Filhjälp.FrånDataAdress(J.Str(o, "src")) is not { } data) return null;
                // The image part's content type is the MIME type taken from the data address, and
                // its bytes are the decoded payload.
                ImagePart bild = sp.AddImagePart(data.Mime);
                using (MemoryStream ms = new(data.Data)) bild.FeedData(ms);
                // The renderer fills the box and crops the overflow evenly; srcRect does the same.
                var (l, t, r, b) = Filhjälp.Beskärning(Filhjälp.Mått(data.Data), J.Tal(o, "w", 100), J.Tal(o, "h", 50));
                // Only sides with a positive share get an attribute, in 1/100000 of the image. A
                // 1600 × 900 image in a square box crops 0.21875 from left and right, written as
                // l="21875" and r="21875".
                XElement beskärning = new(A + "srcRect");
                foreach (var (namn, andel) in new[] { ("l", l), ("t", t), ("r", r), ("b", b) })
                    if (andel > 0) beskärning.Add(new XAttribute(namn, (long)Math.Round(andel * 100000)));
                // The aspect-ratio lock keeps PowerPoint from distorting the picture when it is
                // resized. The cropped picture is then stretched to fill the whole box.
                return new XElement(P + "pic",
                    Namn("nvPicPr", "Bild", new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", 1)))),
                    new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", sp.GetIdOfPart(bild))),
                        beskärning, new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    new XElement(P + "spPr", Xfrm(o), Geometri("rect")));
            }
            case "text":
            {
                // Text size is held to at least 6 points. Any alignment other than center or
                // right, including justify, is written as left.
                double fs = Math.Max(6, J.Tal(o, "fs", 32));
                bool fet = J.Sant(o, "bold"), kursiv = J.Sant(o, "italic");
                string algn = J.Str(o, "align") switch { "center" => "ctr", "right" => "r", _ => "l" };
                // Run properties: the box's own size, colour and font, with the run's own marks.
                XElement Tecken(string namn, bool f, bool k, bool u)
                {
                    // sz is in hundredths of a typographic point, and canvas points are 1/96 inch,
                    // so the factor is 0.75 × 100 = 75. A size of 32 is written as 2400, which is
                    // 24 pt.
                    XElement rPr = new(A + namn, new XAttribute("lang", "sv-SE"), new XAttribute("sz", (long)Math.Round(fs * 75)));
                    if (f) rPr.Add(new XAttribute("b", 1));
                    if (k) rPr.Add(new XAttribute("i", 1));
                    if (u) rPr.Add(new XAttribute("u", "sng"));
                    // Every run carries an explicit fill and Latin font, placed after the flag
                    // attributes in the order run properties expect.
                    rPr.Add(Fyllning(Teman.Textfärg(o, tema)),
                        new XElement(A + "latin", new XAttribute("typeface", Teman.FörstaTypsnitt(Teman.Typsnitt(o, tema)))));
                    return rPr;
                }
                // The insets are 10 points at the sides and 6 at top and bottom. Top anchoring
                // with noAutofit keeps PowerPoint from moving the text or shrinking it to fit.
                XElement kropp = new(P + "txBody",
                    new XElement(A + "bodyPr", new XAttribute("wrap", "square"), new XAttribute("lIns", E(10)), new XAttribute("tIns", E(6)),
                        new XAttribute("rIns", E(10)), new XAttribute("bIns", E(6)), new XAttribute("anchor", "t"), new XElement(A + "noAutofit")),
                    new XElement(A + "lstStyle"));
                // Stycken always returns at least one paragraph, so the text body is never left
                // without an a:p.
                foreach (Textstycke st in Filhjälp.Stycken(o))
                {
                    XElement pPr = new(A + "pPr", new XAttribute("algn", algn));
                    // A list paragraph gets a left margin of 1.2 × the font size and the same
                    // negative indent, so the bullet hangs in the margin. At size 32 this is 38.4
                    // points, or 365760 EMU. A non-list paragraph gets buNone, so no bullet is
                    // inherited.
                    if (st.Punkt)
                        pPr.Add(new XAttribute("marL", E(fs * 1.2)), new XAttribute("indent", -E(fs * 1.2)), st.Nummer is null
                            ? new object[] { new XElement(A + "buFont", new XAttribute("typeface", "Arial")), new XElement(A + "buChar", new XAttribute("char", "•")) }
                            : new XElement(A + "buAutoNum", new XAttribute("type", "arabicPeriod")));
                    else pPr.Add(new XElement(A + "buNone"));
                    XElement p = new(A + "p", pPr);
                    foreach (Textbit bit in st.Bitar)
                    {
                        // A newline inside a run becomes an a:br, and empty pieces make no run.
                        // The text "a\nb" becomes run a, a break and run b, and "\n" alone becomes
                        // a single break.
                        string[] rader = bit.Text.Split('\n');
                        for (int j = 0; j < rader.Length; j++)
                        {
                            // Box-wide bold and italic are combined with each run's own marks.
                            // Breaks never carry underline.
                            if (j > 0) p.Add(new XElement(A + "br", Tecken("rPr", fet || bit.Fet, kursiv || bit.Kursiv, false)));
                            if (rader[j].Length > 0)
                                p.Add(new XElement(A + "r", Tecken("rPr", fet || bit.Fet, kursiv || bit.Kursiv, bit.Understruken), new XElement(A + "t", rader[j])));
                        }
                    }
                    // The end-of-paragraph properties come last in the paragraph. They give an
                    // empty paragraph, or a line after a trailing break, the box's size, colour
                    // and font.
                    p.Add(Tecken("endParaRPr", fet, kursiv, false));
                    kropp.Add(p);
                }
                // txBox marks the shape as a text box, and noFill leaves its background
                // transparent.
                return new XElement(P + "sp", Namn("nvSpPr", "Text", new XElement(P + "cNvSpPr", new XAttribute("txBox", 1))),
                    new XElement(P + "spPr", Xfrm(o), Geometri("rect"), new XElement(A + "noFill")), kropp);
            }
        }
        // Any other object type, or a missing type, writes nothing.
        return null;
    }

    // ------------------------------------------------------------
    // Läsning
    // ------------------------------------------------------------

    public static Presentationsinläsning Läs(byte[] data)
    {
        using PresentationDocument dok = PresentationDocument.Open(new MemoryStream(data), false);
        // A package without a presentation part is rejected before any reading starts.
        PresentationPart pp = dok.PresentationPart ?? throw new InvalidDataException("Filen innehåller ingen PowerPoint-presentation.");
        Läsare läsare = new(pp);
        // Warnings come out as a list sorted by ordinal comparison, each message once.
        return new Presentationsinläsning(läsare.Läs(), [.. läsare.Varningar]);
    }

    /// <summary>
    /// Positions are mapped from EMU to canvas points as Ax + EMU·Bx; a group composes its own
    /// child coordinate system onto its parent's.
    /// </summary>
    private readonly record struct Omräkning(double Ax, double Bx, double Ay, double By);

    /// <summary>
    /// One reader instance serves one file, and its state depends on call order. Läs sets the scale
    /// before any slide is read. For each slide, LäsBild sets the current layout, master and theme
    /// colours before walking the shape trees, because Färg, Mall and LäsText read them.
    /// </summary>
    private sealed class Läsare(PresentationPart pp)
    {
        /// <summary>
        /// A set keeps each warning only once, however many shapes raise it.
        /// </summary>
        public readonly SortedSet<string> Varningar = new(StringComparer.Ordinal);
        /// <summary>
        /// Parts are parsed once and then reused. Layouts and masters shared by many slides are
        /// therefore read only once, and repeated lookups return the same elements.
        /// </summary>
        private readonly Dictionary<OpenXmlPart, XElement> _xml = new();
        /// <summary>
        /// The theme colours are replaced for each slide from that slide's master theme, keyed by
        /// scheme names such as dk1 and accent1.
        /// </summary>
        private Dictionary<string, uint> _färger = new();
        /// <summary>
        /// Calibri is used for both heading and body font whenever the theme names none.
        /// </summary>
        private string _rubriktypsnitt = "Calibri", _brödtypsnitt = "Calibri";
        private XElement? _layout, _huvud;
        /// <summary>Punkter per EMU; for a 16:9 slide of 13.333 in, 1/9525.</summary>
        private double _skala = 1.0 / Emu;

        /// <summary>
        /// The cache is filled on first access and holds the root element of each part's XML.
        /// </summary>
        private XElement Xml(OpenXmlPart del)
        {
            if (!_xml.TryGetValue(del, out XElement? rot))
            {
                using Stream s = del.GetStream(FileMode.Open, FileAccess.Read);
                // Whitespace is kept: a run of only a space between two runs is text.
                _xml[del] = rot = XDocument.Load(s, LoadOptions.PreserveWhitespace).Root!;
            }
            return rot;
        }

        public Bildspel Läs()
        {
            XElement pres = Xml(pp);
            XElement? storlek = pres.Element(P + "sldSz");
            // A missing slide size is read as 12192000 × 6858000 EMU, the 16:9 size.
            double cx = (double?)storlek?.Attribute("cx") ?? 12192000, cy = (double?)storlek?.Attribute("cy") ?? 6858000;
            // The smaller of the two scales fits the whole slide onto the canvas. A 4:3 slide of
            // 9144000 × 6858000 gives min(1280/9144000, 720/6858000) = 1/9525. That makes it 960
            // points wide, centred with an offset of (1280 − 960) / 2 = 160 and no vertical
            // offset.
            _skala = Math.Min(Bildspel.Bredd / cx, Bildspel.Höjd / cy);
            // The slide is scaled to fit and centred on the canvas.
            Omräkning bas = new((Bildspel.Bredd - cx * _skala) / 2, _skala, (Bildspel.Höjd - cy * _skala) / 2, _skala);
            // The width-to-height ratio may differ from 16/9 ≈ 1.778 by up to 0.02 before the
            // warning. A 16:10 slide at 1.6 raises it.
            if (Math.Abs(cx / cy - 16.0 / 9) > 0.02)
                Varningar.Add("Presentationen har inte formatet 16:9. Bilderna visas i mitten med en kant runt om.");
            JsonArray bilder = new();
            // Slides are read in the order of the presentation's slide list. A file with no slide
            // list reaches the exception below.
            foreach (XElement id in pres.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? [])
            {
                // A slide that fails to read for any reason other than running out of memory
                // becomes a blank slide. The slide count and order are kept, and one shared
                // warning is added.
                try { bilder.Add(LäsBild((SlidePart)pp.GetPartById((string)id.Attribute(R + "id")!), bas)); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Varningar.Add("En eller flera bilder kunde inte läsas och är tomma.");
                    bilder.Add(Layouter.NyBild("blank"));
                }
            }
            if (bilder.Count == 0) throw new InvalidDataException("Presentationen innehåller inga bilder.");
            // Read slides carry explicit colours on each item, so the deck is given a fixed theme
            // name and format version 1.
            return new Bildspel(new JsonObject { ["v"] = 1, ["theme"] = "fjord", ["slides"] = bilder });
        }

        private JsonObject LäsBild(SlidePart sp, Omräkning bas)
        {
            // The layout, master and master theme are looked up again for each slide, since
            // different slides may use different masters. A missing layout also leaves the master
            // and theme unread.
            SlideLayoutPart? lp = sp.SlideLayoutPart;
            SlideMasterPart? mp = lp?.SlideMasterPart;
            XElement sld = Xml(sp);
            _layout = lp is null ? null : Xml(lp);
            _huvud = mp is null ? null : Xml(mp);
            LäsTema(mp?.ThemePart);
            JsonArray rutor = new();
            // The defaults are a white background, empty notes and the blank layout. The items
            // array is filled in drawing order, with earlier items lying underneath.
            JsonObject bild = new() { ["id"] = J.NyttId(), ["layout"] = "blank", ["bg"] = "#ffffff", ["notes"] = "", ["items"] = rutor };

            // The slide's own background wins over the layout's and the master's.
            foreach (var (rot, del) in new (XElement? Rot, OpenXmlPart? Del)[] { (sld, sp), (_layout, lp), (_huvud, mp) })
            {
                // The first of slide, layout and master that has a background element decides, and
                // the loop stops there even when that background gives no usable colour, as with a
                // noFill.
                if (rot?.Element(P + "cSld")?.Element(P + "bg") is not XElement bg) continue;
                if (bg.Element(P + "bgPr") is XElement bgPr)
                {
                    // A background picture becomes a full-canvas image item added first, so it
                    // lies under every shape. If the picture cannot be shown, the fill colour of
                    // the same properties is tried.
                    if (bgPr.Element(A + "blipFill") is XElement blip && BildSomData(blip, del!) is string data)
                        rutor.Add(new JsonObject { ["id"] = J.NyttId(), ["t"] = "image", ["x"] = 0, ["y"] = 0, ["w"] = Bildspel.Bredd, ["h"] = Bildspel.Höjd, ["src"] = data });
                    else if (Fyllfärg(bgPr) is uint f) bild["bg"] = Teman.Hex(f);
                }
                else if (Färg(bg.Element(P + "bgRef")) is uint f) bild["bg"] = Teman.Hex(f);
                break;
            }
            // Decoration on the master and the layout lies under the slide's own shapes.
            bool visaHuvud = !Av(sld.Attribute("showMasterSp"));
            // A slide with showMasterSp off hides both the master and the layout decoration, while
            // a layout with it off hides only the master. The master is read first, then the
            // layout, then the slide, which keeps that stacking.
            if (visaHuvud && !Av(_layout?.Attribute("showMasterSp")) && _huvud is not null) LäsTräd(Träd(_huvud), mp!, rutor, true, bas);
            if (visaHuvud && _layout is not null) LäsTräd(Träd(_layout), lp!, rutor, true, bas);
            LäsTräd(Träd(sld), sp, rutor, false, bas);

            // The notes paragraphs are joined with newlines, and breaks inside a paragraph also
            // become newlines. Elements with no text child, such as paragraph properties, add
            // nothing.
            if (sp.NotesSlidePart is NotesSlidePart nsp)
                // The notes are the body placeholder's text, and that of plain text boxes on the
                // notes page (some programs write the notes so).
                bild["notes"] = string.Join("\n", Xml(nsp).Descendants(P + "sp")
                    .Where(s => Platshållare(s) is not XElement ph || (string?)ph.Attribute("type") == "body")
                    .SelectMany(s => s.Descendants(A + "p"))
                    .Select(p => string.Concat(p.Elements().Select(e => e.Name.LocalName == "br" ? "\n" : e.Element(A + "t")?.Value))))
                    .Trim();
            // Transitions and animation timing are not read; their presence only adds a warning.
            if (sld.Element(P + "transition") != null || sld.Element(P + "timing") != null)
                Varningar.Add("Övergångar och animationer följer inte med.");
            return bild;
        }

        /// <summary>
        /// Only an explicit "0" or "false" counts as off, so a missing attribute means shown.
        /// </summary>
        private static bool Av(XAttribute? a) => (string?)a is "0" or "false";
        /// <summary>
        /// A missing tree is replaced by an empty one, so callers loop over nothing instead of
        /// handling null.
        /// </summary>
        private static XElement Träd(XElement rot) => rot.Element(P + "cSld")?.Element(P + "spTree") ?? new XElement(P + "spTree");
        /// <summary>
        /// The non-visual block is found as the first child whose name starts with "nv", which
        /// covers shapes, pictures and frames alike.
        /// </summary>
        private static XElement? Platshållare(XElement e) => e.Elements().FirstOrDefault(c => c.Name.LocalName.StartsWith("nv"))?.Element(P + "nvPr")?.Element(P + "ph");
        /// <summary>A placeholder without a type is a content placeholder; titles and bodies match their kin.</summary>
        private static string Slag(XElement ph) => ((string?)ph.Attribute("type") ?? "obj") switch
        {
            "ctrTitle" => "title",
            "subTitle" or "obj" => "body",
            var t => t
        };

        private void LäsTema(ThemePart? tp)
        {
            // The colours are cleared before the null check, so a slide whose master has no theme
            // does not reuse the previous slide's colours.
            _färger = new();
            if (tp is null) return;
            XElement tema = Xml(tp);
            // Only the first colour scheme is read, and each of its children is stored under its
            // own element name.
            foreach (XElement f in tema.Descendants(A + "clrScheme").FirstOrDefault()?.Elements() ?? [])
                if (Färg(f) is uint färg) _färger[f.Name.LocalName] = färg;
            _rubriktypsnitt = (string?)tema.Descendants(A + "majorFont").FirstOrDefault()?.Element(A + "latin")?.Attribute("typeface") ?? "Calibri";
            _brödtypsnitt = (string?)tema.Descendants(A + "minorFont").FirstOrDefault()?.Element(A + "latin")?.Attribute("typeface") ?? "Calibri";
        }

        /// <summary>Färgen i ett element som bär en färg (solidFill, fillRef, bgRef, gs …), med ljushetsändringar.</summary>
        private uint? Färg(XElement? bärare)
        {
            // Only the first of the four supported colour kinds is taken. A colour written in
            // another form, such as HSL, gives null.
            XElement? c = bärare?.Elements().FirstOrDefault(e => e.Name.Namespace == A
                && e.Name.LocalName is "srgbClr" or "schemeClr" or "sysClr" or "prstClr");
            if (c is null) return null;
            // System colours use their last-known RGB value, and only the preset names white and
            // black are recognised. A scheme name missing from the theme gives null.
            uint? färg = c.Name.LocalName switch
            {
                "srgbClr" => Teman.Färg("#" + (string?)c.Attribute("val")),
                "sysClr" => Teman.Färg("#" + (string?)c.Attribute("lastClr")),
                "prstClr" => (string?)c.Attribute("val") switch { "white" => 0xFFFFFFFF, "black" => 0xFF000000, _ => null },
                // The usual colour map: text 1/2 are the dark colours, background 1/2 the light ones.
                _ => _färger.TryGetValue((string?)c.Attribute("val") switch
                {
                    "tx1" or "phClr" => "dk1", "bg1" => "lt1", "tx2" => "dk2", "bg2" => "lt2", var namn => namn ?? ""
                }, out uint f) ? f : null
            };
            // lumMod and lumOff are in 1/100000, so val="75000" scales the lightness by 0.75. The
            // conversion runs only when one of them differs from no change.
            double mod = ((double?)c.Element(A + "lumMod")?.Attribute("val") ?? 100000) / 100000;
            double tillägg = ((double?)c.Element(A + "lumOff")?.Attribute("val") ?? 0) / 100000;
            return färg is uint v && (mod != 1 || tillägg != 0) ? Ljushet(v, mod, tillägg) : färg;
        }

        /// <summary>lumMod/lumOff: the colour's HSL lightness times mod plus the addition.</summary>
        private static uint Ljushet(uint argb, double mod, double tillägg)
        {
            // The colour is converted to HSL: lightness is the mean of the largest and smallest
            // channel, and hue and saturation stay 0 for a grey.
            double r = (argb >> 16 & 0xFF) / 255.0, g = (argb >> 8 & 0xFF) / 255.0, b = (argb & 0xFF) / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), l = (max + min) / 2, h = 0, s = 0;
            if (max != min)
            {
                double d = max - min;
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                h = (max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4) / 6;
            }
            // Only the lightness changes, and it is clamped to 0–1. Pure red (l = 0.5, s = 1) with
            // lumMod 0.5 gets l = 0.25, so q = 0.5 and p = 0, and the result is 0xFF800000.
            l = Math.Clamp(l * mod + tillägg, 0, 1);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            // Del turns a hue offset back into one channel value, shifting offsets that fall
            // outside 0–1 back into range.
            double Del(double t)
            {
                t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
                return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            }
            uint K(double v) => (uint)Math.Round(v * 255);
            // A grey is rebuilt with the same value in all three channels, and the alpha is always
            // set to full.
            return s == 0 ? 0xFF000000 | K(l) << 16 | K(l) << 8 | K(l)
                : 0xFF000000 | K(Del(h + 1.0 / 3)) << 16 | K(Del(h)) << 8 | K(Del(h - 1.0 / 3));
        }

        /// <summary>A solid fill's colour; a gradient shows its first stop, a pattern its foreground.</summary>
        private uint? Fyllfärg(XElement? egenskaper)
        {
            // The first fill-kind child decides. noFill, picture fills and group fills give no
            // colour, so a shape with them produces no shape item.
            XElement? fyll = egenskaper?.Elements().FirstOrDefault(c => c.Name.LocalName is "noFill" or "solidFill" or "gradFill" or "pattFill" or "blipFill" or "grpFill");
            switch (fyll?.Name.LocalName)
            {
                case "solidFill": return Färg(fyll);
                case "gradFill":
                    Varningar.Add("Färgtoningar visas med en färg.");
                    // A gradient uses the colour of its first stop and adds a warning.
                    return Färg(fyll.Descendants(A + "gs").FirstOrDefault());
                case "pattFill": return Färg(fyll.Element(A + "fgClr"));
                default: return null;
            }
        }

        /// <summary>
        /// Theme font references resolve to the theme's body or heading Latin font, and no font at
        /// all means the body font. Any other reference passes through unchanged.
        /// </summary>
        private string Typsnitt(string? namn) => namn switch
        {
            null or "+mn-lt" => _brödtypsnitt,
            "+mj-lt" => _rubriktypsnitt,
            _ => namn
        };

        /// <summary>Ett inbäddat bildformat som kan visas, som data-adress; annars en varning.</summary>
        private string? BildSomData(XElement blipFill, OpenXmlPart del)
        {
            // Only embedded pictures in the five formats the data address supports are read. A
            // missing reference or any other format adds the warning and gives null.
            string? rid = (string?)blipFill.Element(A + "blip")?.Attribute(R + "embed");
            if (rid is not null && del.GetPartById(rid) is ImagePart bild
                && bild.ContentType is "image/png" or "image/jpeg" or "image/gif" or "image/bmp" or "image/webp")
            {
                using Stream s = bild.GetStream(FileMode.Open, FileAccess.Read);
                using MemoryStream ms = new();
                s.CopyTo(ms);
                // The part's whole byte stream becomes a base64 data address labelled with its
                // content type.
                return Filhjälp.TillDataAdress(bild.ContentType, ms.ToArray());
            }
            Varningar.Add("Några bilder har ett format som inte kan visas (t.ex. SVG, EMF eller WMF) och är inte med.");
            return null;
        }

        /// <summary>
        /// The offset goes through the full mapping (A + EMU·B), and the extent only through the
        /// scale. Missing values count as 0, width and height are at least 1, everything is rounded
        /// to 0.1, and rotation is turned into degrees in the range 0–360. At the 16:9 base
        /// mapping, an offset of 914400 EMU gives 96.0.
        /// </summary>
        private static (double X, double Y, double B, double H, double Rot) Läge(XElement xfrm, Omräkning o)
        {
            XElement? off = xfrm.Element(A + "off"), ext = xfrm.Element(A + "ext");
            double x = o.Ax + ((double?)off?.Attribute("x") ?? 0) * o.Bx, y = o.Ay + ((double?)off?.Attribute("y") ?? 0) * o.By;
            double w = ((double?)ext?.Attribute("cx") ?? 0) * o.Bx, h = ((double?)ext?.Attribute("cy") ?? 0) * o.By;
            double rot = ((double?)xfrm.Attribute("rot") ?? 0) / 60000;
            return (Math.Round(x, 1), Math.Round(y, 1), Math.Round(Math.Max(1, w), 1), Math.Round(Math.Max(1, h), 1),
                Math.Round((rot % 360 + 360) % 360, 1));
        }

        /// <param name="dekor">True för huvudbilden och layouten: platshållarna där visas inte på bilden.</param>
        private void LäsTräd(XElement träd, OpenXmlPart del, JsonArray ut, bool dekor, Omräkning omr)
        {
            // Only direct children are walked here; groups and alternate content recurse with
            // their own mapping.
            foreach (XElement e in träd.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "sp" or "pic":
                    {
                        XElement? ph = Platshållare(e);
                        // Placeholders on the master and layout are prompts, not content, so they
                        // are skipped. On the slide, slide-number, date, footer and header
                        // placeholders are skipped as well.
                        if (ph is not null && (dekor || (string?)ph.Attribute("type") is "sldNum" or "dt" or "ftr" or "hdr")) continue;
                        // A placeholder takes what it lacks from the layout's (by index, then kind)
                        // and then the master's (by kind) placeholder.
                        List<XElement> kedja = [e];
                        if (ph is not null)
                        {
                            // The layout is searched by index first and then by kind. The master
                            // is then searched by the kind of the layout's match, or of the
                            // slide's own placeholder when the layout has none.
                            XElement? iLayout = Mall(_layout, ph, medIndex: true);
                            if (iLayout is not null) kedja.Add(iLayout);
                            // Mall only returns shapes that have a placeholder, so the layout
                            // match always has one.
                            if (Mall(_huvud, iLayout is null ? ph : Platshållare(iLayout)!, medIndex: false) is XElement iHuvud) kedja.Add(iHuvud);
                        }
                        // A shape with no transform anywhere in its chain has no position and is
                        // left out entirely.
                        if (kedja.Select(k => k.Element(P + "spPr")?.Element(A + "xfrm")).FirstOrDefault(x => x != null) is not XElement xfrm) continue;
                        var läge = Läge(xfrm, omr);
                        // A picture becomes a positioned image item when its format can be shown.
                        // Otherwise it is dropped, with BildSomData's warning.
                        if (e.Name.LocalName == "pic")
                        {
                            if (e.Element(P + "blipFill") is XElement blip && BildSomData(blip, del) is string data)
                            {
                                JsonObject bild = new() { ["id"] = J.NyttId(), ["t"] = "image", ["x"] = läge.X, ["y"] = läge.Y, ["w"] = läge.B, ["h"] = läge.H, ["src"] = data };
                                if (läge.Rot != 0) bild["rot"] = läge.Rot;
                                ut.Add(bild);
                            }
                            continue;
                        }
                        // The fill is added before the text, so the shape's colour lies under its
                        // own text box.
                        LäsForm(e, kedja, läge, ut);
                        if (LäsText(kedja, ph, läge) is JsonObject text) ut.Add(text);
                        break;
                    }
                    case "grpSp":
                    {
                        // The group's child box (chOff/chExt) is stretched onto its own box (off/ext).
                        XElement? x = e.Element(P + "grpSpPr")?.Element(A + "xfrm");
                        // Missing group transform values read as 0, and a zero child extent leaves
                        // the scale at 1.
                        double V(string del, string namn) => (double?)x?.Element(A + del)?.Attribute(namn) ?? 0;
                        // For example, a group box at offset 1000 with width 2000 and a child box
                        // at 0 with width 4000 gives kx = 0.5. A child at 4000 then lands at 1000
                        // + 4000 × 0.5 = 3000 EMU in the parent's space, which the parent mapping
                        // then turns into points.
                        double kx = V("chExt", "cx") > 0 ? V("ext", "cx") / V("chExt", "cx") : 1;
                        double ky = V("chExt", "cy") > 0 ? V("ext", "cy") / V("chExt", "cy") : 1;
                        LäsTräd(e, del, ut, dekor, new Omräkning(omr.Ax + omr.Bx * (V("off", "x") - V("chOff", "x") * kx), omr.Bx * kx,
                            omr.Ay + omr.By * (V("off", "y") - V("chOff", "y") * ky), omr.By * ky));
                        break;
                    }
                    case "graphicFrame":
                        // Tables and other frames, such as charts and embedded objects, are not
                        // read; each only adds a warning.
                        Varningar.Add(e.Descendants(A + "tbl").Any()
                            ? "Tabeller är inte med (de kan inte visas i Presentera än)."
                            : "Diagram och inbäddade objekt är inte med (de kan inte visas i Presentera än).");
                        break;
                    case "cxnSp":
                        Varningar.Add("Linjer, pilar och ritade former är inte med.");
                        break;
                    // For alternate content, the last Fallback child is read as a tree, matched by
                    // local name, and the Choice branches are ignored.
                    case "AlternateContent":
                        if (e.Elements().LastOrDefault(c => c.Name.LocalName == "Fallback") is XElement reserv)
                            LäsTräd(reserv, del, ut, dekor, omr);
                        break;
                }

            }
        }

        // A filled shape becomes a shape item under its text.
        private void LäsForm(XElement e, List<XElement> kedja, (double X, double Y, double B, double H, double Rot) läge, JsonArray ut)
        {
            // The first spPr in the chain that names any fill decides. An explicit noFill there
            // therefore means no shape, even when the layout has a fill.
            XElement? spPr = kedja.Select(k => k.Element(P + "spPr")).FirstOrDefault(s => s?.Elements().Any(c => c.Name.LocalName.EndsWith("Fill")) == true);
            uint? fyllning = spPr is not null ? Fyllfärg(spPr)
                : e.Element(P + "style")?.Element(A + "fillRef") is XElement fr && (int?)fr.Attribute("idx") > 0 ? Färg(fr) : null;
            if (fyllning is not uint färg) return;
            XElement? geometri = kedja.Select(k => k.Element(P + "spPr")?.Element(A + "prstGeom")).FirstOrDefault(g => g != null);
            // Custom geometry has no preset, so it reads as "custom" and is drawn as a rectangle
            // with a warning.
            string form = (string?)geometri?.Attribute("prst") ?? "custom";
            JsonObject o = new() { ["id"] = J.NyttId(), ["t"] = "shape", ["shape"] = form == "ellipse" ? "ellipse" : "rect",
                ["x"] = läge.X, ["y"] = läge.Y, ["w"] = läge.B, ["h"] = läge.H, ["fill"] = Teman.Hex(färg) };
            if (form == "roundRect")
            {
                string? fmla = (string?)geometri!.Descendants(A + "gd").FirstOrDefault()?.Attribute("fmla");
                // The guide formula "val 20000" is parsed to 20000. Without a guide, 16667 is
                // used, the format's default for a rounded rectangle.
                double adj = fmla is not null && double.TryParse(fmla.Replace("val", "").Trim(), CultureInfo.InvariantCulture, out double v) ? v : 16667;
                // For example, a 200 × 100 box with adj 20000 gives a radius of 100 × 0.2 = 20,
                // the inverse of the writer's formula.
                o["radius"] = Math.Round(Math.Min(läge.B, läge.H) * adj / 100000, 1);
            }
            else if (form is not ("rect" or "ellipse"))
                Varningar.Add("Några former (t.ex. pilar, stjärnor och egna former) visas som rektanglar.");
            if (läge.Rot != 0) o["rot"] = läge.Rot;
            ut.Add(o);
        }

        private static XElement? Mall(XElement? rot, XElement ph, bool medIndex)
        {
            if (rot is null) return null;
            // All placeholder shapes and pictures in the tree are collected, including those
            // inside groups.
            var alla = Träd(rot).Descendants().Where(s => s.Name == P + "sp" || s.Name == P + "pic")
                .Select(s => (Form: s, Ph: Platshållare(s))).Where(t => t.Ph is not null).ToList();
            string? index = (string?)ph.Attribute("idx");
            // When no index match is found, FirstOrDefault returns an empty tuple whose Form is
            // null, so the search falls back to matching by kind.
            return (medIndex && index is not null ? alla.FirstOrDefault(t => (string?)t.Ph!.Attribute("idx") == index).Form : null)
                ?? alla.FirstOrDefault(t => Slag(t.Ph!) == Slag(ph)).Form;
        }

        /// <summary>En form med text som textruta, med stil från platshållarna och huvudbildens textstilar.</summary>
        private JsonObject? LäsText(List<XElement> kedja, XElement? ph, (double, double, double, double, double) läge)
        {
            // Only the slide's own text becomes text. The layout's and master's bodies supply only
            // styles and anchoring.
            if (kedja[0].Element(P + "txBody") is not XElement kropp) return null;
            // The master's text styles are chosen by kind: otherStyle for shapes that are not
            // placeholders, titleStyle for titles and bodyStyle for every other placeholder.
            XElement? stilar = _huvud?.Element(P + "txStyles")?.Element(P + (ph is null ? "otherStyle" : Slag(ph) == "title" ? "titleStyle" : "bodyStyle"));
            // The presentation's default text style is consulted last, after every other level.
            XElement? förval = Xml(pp).Element(P + "defaultTextStyle");
            List<XElement> kroppar = kedja.Select(k => k.Element(P + "txBody")).OfType<XElement>().ToList();
            // A shrunk text body (normAutofit fontScale) draws its text at that share of its size.
            double skala = ((double?)kropp.Element(A + "bodyPr")?.Element(A + "normAutofit")?.Attribute("fontScale") ?? 100000) / 100000;
            // The shape style's font colour is used only when no run or level gives a colour.
            uint? stilfärg = Färg(kedja[0].Element(P + "style")?.Element(A + "fontRef"));
            // One typographic point is 12700 EMU, so at the 16:9 scale of 1/9525 one point becomes
            // 1.333 canvas points. The 4:3 case above has the same scale.
            double punkterPerPt = 914400 * _skala / 72;

            List<LästStycke> stycken = new();
            foreach (XElement p in kropp.Elements(A + "p"))
            {
                XElement? pPr = p.Element(A + "pPr");
                // The paragraph level is stored from 0, while the style elements are named from 1,
                // so a missing lvl reads the lvl1pPr styles.
                string nivå = $"lvl{((int?)pPr?.Attribute("lvl") ?? 0) + 1}pPr";
                // Paragraph settings are searched from nearest to farthest: the paragraph's own
                // pPr, then the list styles of slide, layout and master, then the master's text
                // style, then the presentation default. Missing levels are dropped.
                List<XElement> nivåer = [.. new[] { pPr }.Concat(kroppar.Select(k => k.Element(A + "lstStyle")?.Element(A + nivå)))
                    .Append(stilar?.Element(A + nivå)).Append(förval?.Element(A + nivå)).OfType<XElement>()];
                // The nearest alignment found wins. Justified, distributed or absent alignment
                // reads as left.
                string justering = nivåer.Select(n => (string?)n.Attribute("algn")).FirstOrDefault(v => v != null) switch
                {
                    "ctr" => "center",
                    "r" => "right",
                    _ => "left"
                };
                // The nearest level that has any bullet element decides, so a buNone on the
                // paragraph turns off a bullet from the master.
                string? punkt = nivåer.SelectMany(n => n.Elements())
                    .FirstOrDefault(c => c.Name.LocalName is "buNone" or "buChar" or "buAutoNum" or "buBlip")?.Name.LocalName;
                List<XElement> standard = [.. nivåer.Select(n => n.Element(A + "defRPr")).OfType<XElement>()];
                List<LästBit> bitar = new();
                foreach (XElement r in p.Elements())
                {
                    // A break becomes a newline run with no size, colour or font. Textruta leaves
                    // such runs out of the shared style and writes them as a br.
                    if (r.Name.LocalName == "br") { bitar.Add(new LästBit("\n", false, false, false, 0, 0, "")); continue; }
                    // Fields, such as a slide number or date, are read as their cached text.
                    // Paragraph and end-of-paragraph properties are skipped.
                    if (r.Name.LocalName is not ("r" or "fld")) continue;
                    // Each run property is looked up in the run's own properties first and then in
                    // the levels' default run properties, in the same order as above.
                    List<XElement> rPr = [.. new[] { r.Element(A + "rPr") }.OfType<XElement>().Concat(standard)];
                    string? Värde(string namn) => rPr.Select(x => (string?)x.Attribute(namn)).FirstOrDefault(v => v != null);
                    // sz is in hundredths of a point, and a missing size counts as 18 pt. For
                    // example, sz 2400 gives 24 pt, which is 32.0 canvas points at the 16:9 scale,
                    // before any font scale.
                    double storlek = double.TryParse(Värde("sz"), CultureInfo.InvariantCulture, out double sz) ? sz / 100 : 18;
                    // Underline counts for any value other than "none". The colour falls back from
                    // the run and level defaults to the style colour, then to the theme's dk1,
                    // then to black.
                    bitar.Add(new LästBit(r.Element(A + "t")?.Value ?? "",
                        Värde("b") is "1" or "true", Värde("i") is "1" or "true", Värde("u") is string u && u != "none",
                        Math.Round(storlek * skala * punkterPerPt, 1),
                        rPr.Select(x => Färg(x.Element(A + "solidFill"))).FirstOrDefault(f => f != null) ?? stilfärg
                            ?? (_färger.TryGetValue("dk1", out uint t) ? t : 0xFF000000),
                        Typsnitt(rPr.Select(x => (string?)x.Element(A + "latin")?.Attribute("typeface")).FirstOrDefault(v => v != null))));
                }
                // Picture bullets are read as plain bullets, and only automatic numbering marks a
                // paragraph as numbered.
                stycken.Add(new LästStycke(bitar, punkt is "buChar" or "buAutoNum" or "buBlip", punkt == "buAutoNum", justering));
            }
            // The first body in the chain that sets an anchor decides. Centre and bottom anchoring
            // let Textruta move a shorter text down.
            string förankring = kroppar.Select(k => (string?)k.Element(A + "bodyPr")?.Attribute("anchor")).FirstOrDefault(v => v != null) switch
            {
                "ctr" => "mitten",
                "b" => "botten",
                _ => "topp"
            };
            // Null comes back when the box holds no visible text, so an empty placeholder adds no
            // text item.
            return Filhjälp.Textruta(stycken, läge, förankring, Varningar);
        }
    }
}
