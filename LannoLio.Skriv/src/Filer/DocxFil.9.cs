/*
 * Converts between Word .docx packages and the Textdokument model of paragraphs (Stycke) made of
 * text bits, using the OpenXML SDK in both directions. Writing builds the body first and shares
 * dictionaries between local functions for list numbering instances, image parts and hyperlink
 * relationships; it then adds the section properties and writes the numbering part last. Reading
 * walks the body's paragraphs, tables and content controls, resolves styles, list types, images
 * and links through local functions bound to the open package, and collects de-duplicated warnings
 * for content it simplifies. On reading, values the writer adds implicitly are dropped again: link
 * colour and underline, the Calibri default and spacing equal to the style's.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using A = DocumentFormat.OpenXml.Drawing;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using Style = DocumentFormat.OpenXml.Wordprocessing.Style;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;

namespace LannoLio.Skriv.Filer;

/// <summary>Läsning och skrivning av Word-filen (.docx) via OpenXML.</summary>
public static class DocxFil
{
    /// <summary>
    /// Word drawing sizes are in EMU, 12700 per point, so a picture 100 points wide gets an extent
    /// of 1,270,000; the reader divides by the same number.
    /// </summary>
    private const long EmuPerPunkt = 12700;

    // Färgen som Word ger länkar.
    private const uint Länkfärg = 0xFF0563C1;

    // Skrivning.

    public static void Skriv(Textdokument dok, string sökväg)
    {
        using FileStream ström = File.Create(sökväg);
        // The stream overload disposes its WordprocessingDocument before returning, so the package
        // is fully written into the stream before this FileStream closes. File.Create overwrites
        // an existing file.
        Skriv(dok, ström);
    }

    /// <summary>
    /// The body is built first and the numbering part filled last, because list instances are only
    /// created as the paragraphs that need them are met.
    /// </summary>
    public static void Skriv(Textdokument dok, Stream ström)
    {
        using WordprocessingDocument wp = WordprocessingDocument.Create(ström,
            WordprocessingDocumentType.Document);
        // Every part added below hangs off this main part, and its relationship ids are what
        // paragraphs, headers and images refer to.
        MainDocumentPart huvud = wp.AddMainDocumentPart();
        // The style definitions carry each Formatmall's font, size and spacing, so paragraphs
        // below only reference a style id and add what differs.
        SkrivFormatmallar(huvud.AddNewPart<StyleDefinitionsPart>());

        NumberingDefinitionsPart numPart = huvud.AddNewPart<NumberingDefinitionsPart>();
        // Filled by NyLista while paragraphs are written and appended after the abstract
        // definitions at the end, because numbering instances follow the abstract numberings in
        // the part.
        List<NumberingInstance> nummer = [];
        // Dokumentets bilder. Samma data läggs in en gång även när de syns på
        // flera ställen.
        Dictionary<byte[], string> bilddelar = new(Bild.SammaData);
        // Counts every placed picture, even when its image part is shared, and so gives each
        // drawing its own id and name.
        uint bildnr = 0;
        // Relationship id per link address; null is stored for an address that is not a valid URI,
        // so it is not tried again.
        Dictionary<string, string?> länkar = [];

        Body kropp = new();
        Sidformat sida = dok.Sidformat;
        // Text width in twips, used for the TOC dot-leader tab, the header and footer tab stops
        // and the scaling of table column widths.
        int textbredd = Cm(sida.Textbredd);
        // Cached numbering instance ids: all bullet paragraphs share one, while numbered
        // paragraphs get a new one whenever a run of numbered paragraphs is broken.
        int? punktlista = null;
        int? numreradLista = null;
        // List type of the last paragraph written, set inside Styckexml and reset after each
        // table.
        Listtyp föregående = Listtyp.Ingen;

        // En ny lista som börjar om från 1.
        int NyLista(int abstraktId)
        {
            // Ids start at 1 and follow creation order, so the third list created gets NumberID 3.
            int id = nummer.Count + 1;
            nummer.Add(new NumberingInstance(
                new AbstractNumId { Val = abstraktId },
                new LevelOverride(new StartOverrideNumberingValue { Val = 1 })
                {
                    // The start override on level 0 restarts counting at 1, although every
                    // numbered instance points to the same abstract numbering 1.
                    LevelIndex = 0
                })
            {
                NumberID = id
            });
            return id;
        }

        string Bildrelation(Bild bild)
        {
            // The image bytes are the key, compared with Bild.SammaData, so a picture used twice
            // gets one part and one relationship id.
            if (bilddelar.TryGetValue(bild.Data, out string? id))
            {
                return id;
            }
            // Any type other than jpeg and gif is stored as a PNG part.
            ImagePart del = huvud.AddImagePart(bild.Typ switch
            {
                "jpeg" => ImagePartType.Jpeg,
                "gif" => ImagePartType.Gif,
                _ => ImagePartType.Png
            });
            // The bytes are fed into the new part through a stream that is disposed right after.
            using (MemoryStream data = new(bild.Data))
            {
                del.FeedData(data);
            }
            // Caches the new part's relationship id under the same byte array and returns it.
            return bilddelar[bild.Data] = huvud.GetIdOfPart(del);
        }

        // Builds one w:p from a Stycke; förstICell and sistICell zero the space before or after,
        // so the first and last paragraph of a table cell sit against its edges. Paragraph
        // properties are appended in the order the WordprocessingML schema lists them, so moving
        // an append can produce a file Word rejects.
        Paragraph Styckexml(Stycke s, bool förstICell, bool sistICell)
        {
            ParagraphProperties pPr = new();

            // TOC rows use TOCHeading for level 0 and TOCn otherwise, e.g. level 2 becomes TOC2;
            // Innehållsnivå maps these ids back when reading.
            if (s.Innehåll is { } rad)
            {
                // Innehållsförteckningens rader får Words egna formatmallar.
                pPr.Append(new ParagraphStyleId
                {
                    Val = rad.Nivå == 0 ? "TOCHeading" : $"TOC{rad.Nivå}"
                });
            }
            else if (s.Mall != Formatmall.Normal)
            {
                // Normal is the default style and needs no reference; other templates use the id
                // from Mallar.
                pPr.Append(new ParagraphStyleId { Val = Mallar[s.Mall].Item1 });
            }

            if (s.NySidaFöre)
            {
                pPr.Append(new PageBreakBefore());
            }

            if (s.Lista != Listtyp.Ingen)
            {
                int num;
                // A numbered paragraph reuses the cached instance only right after another
                // numbered paragraph, otherwise a new one is created and cached: numbered, normal,
                // numbered gives two lists that each start at 1.
                if (s.Lista == Listtyp.Punkt)
                {
                    // Every bullet paragraph in the document shares the first bullet instance
                    // created.
                    num = punktlista ??= NyLista(0);
                }
                else
                {
                    // En numrerad lista fortsätter bara direkt efter en annan.
                    num = föregående == Listtyp.Numrerad
                        ? numreradLista ??= NyLista(1)
                        : (numreradLista = NyLista(1)).Value;
                }
                // Nivå is the list level 0 to 8, matching the nine levels Abstrakt defines.
                pPr.Append(new NumberingProperties(
                    new NumberingLevelReference { Val = s.Nivå },
                    new NumberingId { Val = num }));
            }

            // En innehållsförteckningsrad får en högerställd tabb med prickar
            // vid högra marginalen.
            if (s.Innehåll is { Nivå: > 0 })
            {
                // Right-aligned stop at the full text width, so the page number written after the
                // tab lines up at the right margin.
                pPr.Append(new Tabs(new TabStop
                {
                    Val = TabStopValues.Right,
                    Leader = TabStopLeaderCharValues.Dot,
                    Position = textbredd
                }));
            }

            Styckeavstånd avstånd = s.Avstånd;
            // Spacing is written only when a cell edge or a non-standard Styckeavstånd needs it;
            // otherwise the style's spacing applies.
            if (förstICell || sistICell || avstånd != Styckeavstånd.Standard)
            {
                SpacingBetweenLines sp = new();
                if (förstICell)
                {
                    sp.Before = "0";
                }
                else if (avstånd.Före is { } före)
                {
                    // Points to twips, e.g. 6 pt before becomes "120".
                    sp.Before = Twips(före);
                }
                if (sistICell)
                {
                    sp.After = "0";
                }
                else if (avstånd.Efter is { } efter)
                {
                    sp.After = Twips(efter);
                }
                // A factor of 1.5 becomes "360" and 1.15 becomes "276"; a factor of exactly 1 is
                // left to the style.
                if (avstånd.Rad != 1)
                {
                    // Radavståndet anges i 240-delar av rad.
                    sp.Line = ((int)Math.Round(avstånd.Rad * 240)).ToString(
                        CultureInfo.InvariantCulture);
                    sp.LineRule = LineSpacingRuleValues.Auto;
                }
                pPr.Append(sp);
            }

            // A plain paragraph's level becomes half an inch of left indent per level, e.g. level
            // 2 gives 1440 twips, and LäsStycke turns the indent back into a level. This condition
            // and the TOC one below exclude each other, so at most one Indentation is added.
            if (s.Lista == Listtyp.Ingen && s.Innehåll is null && s.Nivå > 0)
            {
                pPr.Append(new Indentation
                {
                    Left = (720 * s.Nivå).ToString(CultureInfo.InvariantCulture)
                });
            }

            // TOC rows from level 2 on are indented 360 twips per level beyond the first, so level
            // 3 gives 720.
            if (s.Innehåll is { Nivå: > 1 } nivåfärn)
            {
                pPr.Append(new Indentation
                {
                    Left = ((int)(360 * (nivåfärn.Nivå - 1)))
                        .ToString(CultureInfo.InvariantCulture)
                });
            }

            if (s.Justering != Styckejustering.Vänster)
            {
                // Any justification other than left, centred or right is written as justified
                // (Both).
                pPr.Append(new Justification
                {
                    Val = s.Justering switch
                    {
                        Styckejustering.Centrerad => JustificationValues.Center,
                        Styckejustering.Höger => JustificationValues.Right,
                        _ => JustificationValues.Both
                    }
                });
            }

            // Recorded before the runs are built, so the next paragraph's numbered-list choice
            // sees this paragraph's list type.
            föregående = s.Lista;
            Paragraph p = new(pPr);
            Hyperlink? länk = null;
            // Each bit becomes a text run or an inline picture; bits with a link address are
            // wrapped in w:hyperlink elements.
            foreach (Textbit bit in s.Bitar)
            {
                OpenXmlElement rel = bit.Bild is { } bild
                    ? Bildrun(bit, Bildrelation(bild), ++bildnr)
                    : Run(bit);

                // Följande bitar med samma länk hamnar i samma länkelement.
                string? adress = bit.Format.Länk;
                // An address Länk could not turn into a relationship falls through and is written
                // as a plain run with its formatting.
                if (adress is not null && Länk(adress) is { } rid)
                {
                    // A new link element starts only when the relationship id differs from the
                    // open one, so adjacent bits linking to one address share an element.
                    if (länk?.Id?.Value != rid)
                    {
                        p.Append(länk = new Hyperlink
                        {
                            Id = rid,
                            History = true
                        });
                    }
                    länk!.Append(rel);
                    continue;
                }

                // A bit without a link closes the open link, so a later bit with the same address
                // starts a new element.
                länk = null;
                p.Append(rel);
            }

            if (s.Innehåll is { Nivå: > 0 } innehåll)
            {
                // Sidnumret efter en tabb, som i Words innehållsförteckning.
                p.Append(new Run(new TabChar()), new Run(new Text(
                    innehåll.Sida.ToString(CultureInfo.InvariantCulture))));
            }
            return p;

            // Creates one external hyperlink relationship per distinct address; a string that is
            // not a valid URI gives null, which is cached as well.
            string? Länk(string adress)
            {
                if (länkar.TryGetValue(adress, out string? rid))
                {
                    return rid;
                }
                try
                {
                    // Relative addresses are accepted as well as absolute ones; the relationship
                    // is marked external.
                    rid = huvud.AddHyperlinkRelationship(new Uri(adress,
                        UriKind.RelativeOrAbsolute), true).Id;
                }
                catch (UriFormatException)
                {
                    rid = null;
                }
                return länkar[adress] = rid;
            }
        }

        // A paragraph with a Cell starts a table written over the range TabellVid returns, and the
        // loop resumes after its last paragraph.
        for (int i = 0; i < dok.Stycken.Count; i++)
        {
            // If TabellVid gives no range, the paragraph is written as an ordinary paragraph.
            if (dok.Stycken[i].Cell is not null && dok.TabellVid(i) is (int start, int slut))
            {
                kropp.Append(Tabellxml(dok, start, slut, Styckexml, textbredd));
                i = slut;
                // A numbered list never continues across a table.
                föregående = Listtyp.Ingen;
                continue;
            }
            kropp.Append(Styckexml(dok.Stycken[i], false, false));
        }

        // Header and footer references are appended before the page size and margins, matching the
        // schema order of sectPr children.
        SectionProperties sektion = new();
        // Header and footer parts are created only for a non-empty Sidtext, each referenced as the
        // default.
        if (!dok.Sidhuvud.ÄrTom)
        {
            HeaderPart del = huvud.AddNewPart<HeaderPart>();
            del.Header = new Header(Sidtextstycke(dok.Sidhuvud, textbredd));
            sektion.Append(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = huvud.GetIdOfPart(del)
            });
        }
        if (!dok.Sidfot.ÄrTom)
        {
            FooterPart del = huvud.AddNewPart<FooterPart>();
            del.Footer = new Footer(Sidtextstycke(dok.Sidfot, textbredd));
            sektion.Append(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = huvud.GetIdOfPart(del)
            });
        }

        // Första sidan får ett tomt sidhuvud och en tom sidfot när de inte ska synas där.
        Sidnumrering sidnr = dok.Sidnumrering;
        // With DöljPåFörstaSidan, empty first-page header and footer parts are referenced here,
        // and the TitlePage added below turns on those first-page variants.
        if (sidnr.DöljPåFörstaSidan)
        {
            HeaderPart huvudFörst = huvud.AddNewPart<HeaderPart>();
            huvudFörst.Header = new Header(new Paragraph());
            FooterPart fotFörst = huvud.AddNewPart<FooterPart>();
            fotFörst.Footer = new Footer(new Paragraph());
            sektion.Append(
                new HeaderReference
                { Type = HeaderFooterValues.First, Id = huvud.GetIdOfPart(huvudFörst) },
                new FooterReference
                { Type = HeaderFooterValues.First, Id = huvud.GetIdOfPart(fotFörst) });
        }

        // Sizes go through Cm into twips, so a 2.5 cm margin becomes 1417; the header and footer
        // sit at half the top and bottom margin, and Orient is only written for landscape.
        sektion.Append(
            new PageSize
            {
                Width = (uint)Cm(sida.Bredd),
                Height = (uint)Cm(sida.Höjd),
                Orient = sida.Liggande ? PageOrientationValues.Landscape : null
            },
            new PageMargin
            {
                Top = Cm(sida.Överst),
                Bottom = Cm(sida.Nederst),
                Left = (uint)Cm(sida.Vänster),
                Right = (uint)Cm(sida.Höger),
                Header = (uint)Cm(sida.Överst / 2),
                Footer = (uint)Cm(sida.Nederst / 2),
                Gutter = 0
            });
        if (!sidnr.RäknaFörstaSidan)
        {
            // Numreringen börjar på noll, så att sidan efter den första blir 1.
            sektion.Append(new PageNumberType { Start = 0 });
        }
        if (sidnr.DöljPåFörstaSidan)
        {
            sektion.Append(new TitlePage());
        }
        // The section properties are appended after every paragraph and table, so they are the
        // body's last child.
        kropp.Append(sektion);
        // The document element is set only once the body is complete.
        huvud.Document = new Document(kropp);

        // Abstract definition 0 holds the bullets and 1 the decimal numbering, the ids NyLista is
        // given; the instances are appended after them.
        numPart.Numbering = new Numbering(
            Abstrakt(0, NumberFormatValues.Bullet, "•"),
            Abstrakt(1, NumberFormatValues.Decimal, "%1."));
        foreach (NumberingInstance n in nummer)
        {
            numPart.Numbering.Append(n);
        }
    }

    /// <summary>
    /// Writes one header or footer paragraph: the three parts are separated by tabs at the centre
    /// and at the right edge of the text width, and each {sida} or {sidor} becomes a PAGE or
    /// NUMPAGES simple field. "Sida {sida} av {sidor}" gives the run "Sida ", a PAGE field, the run
    /// " av " and a NUMPAGES field.
    /// </summary>
    static Paragraph Sidtextstycke(Sidtext text, int textbredd)
    {
        // Vänster, mitten och höger skiljs åt med en centrerad och en
        // högerställd tabb; sidnumren blir fält.
        Paragraph p = new(new ParagraphProperties(
            new Tabs(new TabStop
            {
                Val = TabStopValues.Center,
                Position = textbredd / 2
            },
            new TabStop
            {
                Val = TabStopValues.Right,
                Position = textbredd
            })));
        string[] tre = [text.Vänster, text.Mitten, text.Höger];
        for (int i = 0; i < tre.Length; i++)
        {
            // A tab goes before the middle and the right part even when they are empty, so the
            // right text still lands at the right stop.
            if (i > 0)
            {
                p.Append(new Run(new TabChar()));
            }
            string del = tre[i];
            while (del.Length > 0)
            {
                // The earlier of the two placeholders is handled first; plats is -1 when neither
                // remains.
                int nr = del.IndexOf("{sida}", StringComparison.Ordinal);
                int an = del.IndexOf("{sidor}", StringComparison.Ordinal);
                int plats = nr < 0 ? an
                    : an < 0 ? nr
                    : Math.Min(nr, an);
                // No placeholder left, so the rest of the part is written as one run.
                if (plats < 0)
                {
                    p.Append(new Run(new Text(del)
                    { Space = SpaceProcessingModeValues.Preserve }));
                    break;
                }
                if (plats > 0)
                {
                    p.Append(new Run(new Text(del[..plats])
                    { Space = SpaceProcessingModeValues.Preserve }));
                }
                bool ärSida = plats == nr;
                // The field shows "1" until Word updates it; TolkaSidtext skips field results when
                // reading.
                p.Append(new SimpleField(
                    new Run(new Text("1")))
                { Instruction = ärSida ? " PAGE " : " NUMPAGES " });
                // Skips the placeholder: 6 characters for {sida}, 7 for {sidor}.
                del = del[(plats + (ärSida ? 6 : 7))..]; // "{sida}"/"{sidor}"
            }
        }
        return p;
    }

    /// <summary>
    /// Builds one w:r from a text bit; properties are appended in schema order, which is why the
    /// shading is held back and added after the underline.
    /// </summary>
    static Run Run(Textbit b)
    {
        RunProperties rPr = new();
        Teckenformat f = b.Format;
        if (f.Typsnitt is { } typsnitt)
        {
            rPr.Append(new RunFonts
            {
                Ascii = typsnitt,
                HighAnsi = typsnitt,
                ComplexScript = typsnitt
            });
        }
        if (f.Fet)
        {
            rPr.Append(new Bold());
        }
        if (f.Kursiv)
        {
            rPr.Append(new Italic());
        }
        if (f.Genomstruken)
        {
            rPr.Append(new Strike());
        }
        // An explicit colour wins; a link without one gets Länkfärg, which LäsStycke drops again
        // when it finds it on a link.
        if (f.Färg is { } färg)
        {
            rPr.Append(new Color { Val = Hex(färg) });
        }
        else if (f.Länk is not null)
        {
            rPr.Append(new Color { Val = Hex(Länkfärg) });
        }
        if (f.Storlek is { } storlek)
        {
            // Half-points: 11 pt becomes "22".
            rPr.Append(new FontSize { Val = Halvpunkter(storlek) });
        }
        Shading? skuggning = null;
        // A colour found in Teckenformat.Överstrykningsfärger is written as a named highlight; any
        // other becomes a clear shading with that fill, which Överstrykning reads back.
        if (f.Överstrykning is { } ö)
        {
            // Words egna överstrykningsfärger skrivs som sådana, andra som skuggning.
            string? namn = Teckenformat.Överstrykningsfärger
                .FirstOrDefault(x => x.Item2 == ö).Item3;
            if (namn is not null)
            {
                rPr.Append(new Highlight { Val = new HighlightColorValues(namn) });
            }
            else
            {
                skuggning = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Fill = Hex(ö),
                    Color = "auto"
                };
            }
        }
        // Link runs are always underlined; the reader clears Understruken on link runs, so the
        // underline does not return as the run's own format.
        if (f.Understruken || f.Länk is not null)
        {
            rPr.Append(new Underline { Val = UnderlineValues.Single });
        }
        if (skuggning is not null)
        {
            rPr.Append(skuggning);
        }

        Run run = new();
        // An empty rPr is left out.
        if (rPr.HasChildren)
        {
            run.Append(rPr);
        }
        // Tabbar och radbrytningar blir egna element.
        int start = 0;
        // The loop runs to i == Length to flush the last piece: "a\tb\n" gives Text "a", a tab,
        // Text "b" and a break.
        for (int i = 0; i <= b.Text.Length; i++)
        {
            if (i < b.Text.Length && b.Text[i] != '\t' && b.Text[i] != '\n')
            {
                continue;
            }
            if (i > start)
            {
                run.Append(new Text(b.Text[start..i])
                { Space = SpaceProcessingModeValues.Preserve });
            }
            if (i < b.Text.Length)
            {
                // A tab becomes w:tab and a newline w:br; the character itself is not written as
                // text.
                run.Append(b.Text[i] == '\t' ? new TabChar() : (OpenXmlElement)new Break());
            }
            start = i + 1;
        }
        return run;
    }

    /// <summary>
    /// Centimetres to twips at 1440 per inch, rounded: 17 cm becomes 9638.
    /// </summary>
    static int Cm(double cm) => (int)Math.Round(cm / 2.54 * 1440);

    /// <summary>
    /// Points to twips as a string, 20 per point.
    /// </summary>
    static string Twips(double punkter) => ((int)Math.Round(punkter * 20))
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the paragraphs from start to slut as one fixed-layout table with single borders; rows
    /// and cells open when a paragraph's Cellplats moves to another row or cell, so several
    /// paragraphs of one cell share a w:tc.
    /// </summary>
    static Table Tabellxml(Textdokument dok, int start, int slut,
        Func<Stycke, bool, bool, Paragraph> styckexml, int textbredd)
    {
        // Column widths from the first paragraph's table are multiplied by the text width, so 0.5
        // with a 9638-twip text width gives 4819 twips.
        int[] bredder = [.. dok.Stycken[start].Cell!.Tabell.Kolumnbredder
            .Select(b => (int)Math.Round(b * textbredd))];

        // The table width is the sum of the column widths; cell margins are 45 twips at top and
        // bottom and 108 at the sides.
        Table t = new(
            new TableProperties(
                new TableWidth
                {
                    Width = bredder.Sum().ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Dxa
                },
                new TableBorders(Kantlinje<TopBorder>(),
                    Kantlinje<LeftBorder>(), Kantlinje<BottomBorder>(),
                    Kantlinje<RightBorder>(), Kantlinje<InsideHorizontalBorder>(),
                    Kantlinje<InsideVerticalBorder>()),
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableCellMarginDefault(
                    new TopMargin { Width = "45", Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin { Width = 108, Type = TableWidthValues.Dxa },
                    new BottomMargin { Width = "45", Type = TableWidthUnitValues.Dxa },
                    new TableCellRightMargin { Width = 108, Type = TableWidthValues.Dxa })),
            new TableGrid(bredder.Select(b => new GridColumn
            {
                Width = b.ToString(CultureInfo.InvariantCulture)
            })));

        TableRow? rad = null;
        TableCell? cell = null;
        Cellplats? förra = null;
        for (int i = start; i <= slut; i++)
        {
            Stycke s = dok.Stycken[i];
            Cellplats plats = s.Cell!;
            // A new row starts at the first paragraph and whenever the row index changes.
            if (förra is null || plats.Rad != förra.Rad)
            {
                t.Append(rad = new TableRow());
            }
            // A new cell starts whenever Cellplats.SammaCell says this paragraph is not in the
            // previous one's cell.
            if (!Cellplats.SammaCell(plats, förra))
            {
                // A column index beyond the grid takes the last column's width.
                rad!.Append(cell = new TableCell(new TableCellProperties(
                    new TableCellWidth
                    {
                        Width = bredder[Math.Min(plats.Kolumn, bredder.Length - 1)]
                            .ToString(CultureInfo.InvariantCulture),
                        Type = TableWidthUnitValues.Dxa
                    })));
            }
            // Looks ahead to the next paragraph to learn whether this one ends the cell; i == slut
            // is tested first so the look-ahead never reads past the range.
            bool sistaICell = i == slut || !Cellplats.SammaCell(dok.Stycken[i + 1].Cell, plats);
            // A paragraph that opens a new cell is that cell's first, so it gets zero space
            // before.
            cell!.Append(styckexml(s, !Cellplats.SammaCell(plats, förra), sistaICell));
            förra = plats;
        }
        return t;
    }

    /// <summary>
    /// Builds an inline picture run with the size in EMU from the image's points, a blip that
    /// embeds the relationship id and a locked aspect ratio; nr gives the drawing id and a name
    /// such as "Bild 3".
    /// </summary>
    static Run Bildrun(Textbit b, string bildId, uint nr)
    {
        Bild bild = b.Bild!;
        long cx = (long)Math.Round(bild.Bredd * EmuPerPunkt);
        long cy = (long)Math.Round(bild.Höjd * EmuPerPunkt);
        string namn = $"Bild {nr}";
        A.Graphic gra = new(new A.GraphicData(new PIC.Picture(
            new PIC.NonVisualPictureProperties(
                new PIC.NonVisualDrawingProperties { Id = 0U, Name = namn + "." +
                    bild.Ändelse },
                new PIC.NonVisualPictureDrawingProperties()),
            new PIC.BlipFill(
                new A.Blip { Embed = bildId },
                new A.Stretch(new A.FillRectangle())),
            new PIC.ShapeProperties(
                new A.Transform2D(new A.Offset { X = 0L, Y = 0L },
                    new A.Extents { Cx = cx, Cy = cy }),
                new A.PresetGeometry(new A.AdjustValueList())
                { Preset = A.ShapeTypeValues.Rectangle })))
        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" });

        DW.Inline inline = new(
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.EffectExtent
            {
                LeftEdge = 0L,
                TopEdge = 0L,
                RightEdge = 0L,
                BottomEdge = 0L
            },
            new DW.DocProperties { Id = nr, Name = namn },
            new DW.NonVisualGraphicFrameDrawingProperties(
                new A.GraphicFrameLocks { NoChangeAspect = true }),
            gra)
        {
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U
        };

        return new Run(new Drawing(inline));
    }

    /// <summary>
    /// Points to half-points, rounded: 10.5 pt gives "21".
    /// </summary>
    static string Halvpunkter(double pt) => ((int)Math.Round(pt * 2))
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops the alpha byte and writes six upper-case hex digits, so 0xFF123456 gives "123456".
    /// </summary>
    static string Hex(uint argb) => (argb & 0xFFFFFF).ToString("X6",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// Defines levels 0 to 8, each starting at 1; bullets take their symbol from
    /// Textdokument.Punkttecken and numbers use their level's counter, so level 1 shows "%2.". Each
    /// level is indented 360 twips more, with a 360 hanging indent, so level 2 sits at 1080.
    /// </summary>
    static AbstractNum Abstrakt(int id, NumberFormatValues format, string text)
    {
        AbstractNum num = new() { AbstractNumberId = id };
        for (int nivå = 0; nivå <= 8; nivå++)
        {
            num.Append(new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = format },
                new LevelText
                {
                    Val = format == NumberFormatValues.Bullet
                        ? Textdokument.Punkttecken(nivå) : $"%{nivå + 1}."
                },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(new Indentation
                {
                    Left = (360 * (nivå + 1)).ToString(CultureInfo.InvariantCulture),
                    Hanging = "360"
                }))
            { LevelIndex = nivå });
        }
        return num;
    }

    /// <summary>
    /// Writes the document defaults (Calibri, 22 half-points or 11 pt, Swedish language) and one
    /// paragraph style per Mallar entry, with spacing, indent, weight, colour and size from
    /// Mallinfo.
    /// </summary>
    static void SkrivFormatmallar(StyleDefinitionsPart del)
    {
        Styles s = new(new DocDefaults(
            new RunPropertiesDefault(new RunPropertiesBaseStyle(
                new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri",
                    ComplexScript = "Calibri", EastAsia = "Calibri" },
                new FontSize { Val = "22" },
                new Languages { Val = "sv-SE" })),
            new ParagraphPropertiesDefault()));

        foreach (KeyValuePair<Formatmall, (string, string)> par in Mallar)
        {
            (Formatmall mall, (string id, string namn)) = par;
            // Mallinfo gives the same values LäsAvstånd and Format compare against when reading.
            Mallinfo info = Mallinfo.För(mall);
            // Only Normal is marked as the default paragraph style; the others are based on it and
            // are followed by it.
            Style stil = new()
            {
                Type = StyleValues.Paragraph,
                StyleId = id,
                Default = mall == Formatmall.Normal ? true : null
            };
            stil.Append(new StyleName { Val = namn });
            if (mall != Formatmall.Normal)
            {
                stil.Append(new BasedOn { Val = "Normal" },
                    new NextParagraphStyle { Val = "Normal" });
            }
            stil.Append(new PrimaryStyle());

            // Line "259" is in 240ths of a line, about 1.08, which LäsAvstånd reads back as single
            // spacing.
            stil.Append(new StyleParagraphProperties(new SpacingBetweenLines
            {
                Before = ((int)(info.Före * 20)).ToString(CultureInfo.InvariantCulture),
                After = ((int)(info.Efter * 20)).ToString(CultureInfo.InvariantCulture),
                Line = "259",
                LineRule = LineSpacingRuleValues.Auto
            }));
            if (info.Indrag > 0)
            {
                stil.GetFirstChild<StyleParagraphProperties>()!.Append(new Indentation
                {
                    Left = ((int)(info.Indrag * 15)).ToString(CultureInfo.InvariantCulture)
                });
            }
            // Headings keep with the next paragraph; KeepNext is prepended because it comes before
            // spacing in the properties. The outline level comes from the heading's enum value.
            if (mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3)
            {
                stil.GetFirstChild<StyleParagraphProperties>()!
                    .PrependChild(new KeepNext());
                // Rubrikernas dispositionsnivå, som innehållsförteckningen bygger på.
                stil.GetFirstChild<StyleParagraphProperties>()!.Append(
                    new OutlineLevel { Val = (int)mall - 2 });
            }

            StyleRunProperties teckenstil = new();
            if (info.Fet)
            {
                teckenstil.Append(new Bold());
            }
            if (info.Kursiv)
            {
                teckenstil.Append(new Italic());
            }
            teckenstil.Append(new Color { Val = Hex(info.Färg) },
                new FontSize { Val = Halvpunkter(info.Storlek) });
            stil.Append(teckenstil);
            s.Append(stil);
        }
        del.Styles = s;
    }

    // Läsning.

    public static Inläsning Läs(string sökväg)
    {
        using WordprocessingDocument wp = WordprocessingDocument.Open(sökväg, false);
        // A package without a main part or body is rejected with InvalidDataException.
        MainDocumentPart huvud = wp.MainDocumentPart
            ?? throw new InvalidDataException("Filen innehåller inget dokument.");
        Body kropp = huvud.Document?.Body
            ?? throw new InvalidDataException("Filen innehåller inget dokument.");

        // A set, so each warning appears once however often its case is met; it is returned as an
        // array.
        HashSet<string> varningar = [];
        // Styles by id; styles without an id are left out.
        Dictionary<string, Style> stilar = huvud.StyleDefinitionsPart?.Styles?
            .Elements<Style>().Where(s => s.StyleId?.Value is not null)
            .ToDictionary(s => s.StyleId!.Value!, s => s)
            ?? new Dictionary<string, Style>();
        Numbering? numrering = huvud.NumberingDefinitionsPart?.Numbering;

        // Resolves a style id to a Formatmall by the style's name, and while that gives Normal
        // follows BasedOn, at most ten steps, so a custom style based on "Heading1" becomes
        // Rubrik1. An id missing from the styles is matched by its own text.
        Formatmall MallFör(string? id, int djup = 0)
        {
            if (id is null || djup > 10 || !stilar.TryGetValue(id, out Style? stil))
            {
                return MallAvNamn(id);
            }
            Formatmall m = MallAvNamn(stil.StyleName?.Val?.Value ?? id);
            return m == Formatmall.Normal
                ? MallFör(stil.BasedOn?.Val?.Value, djup + 1)
                : m;
        }

        // Listtypen som en formatmall anger, om den anger någon.
        Listtyp? ListaFörStil(string? id)
        {
            // Only a numbering id set in the style's own paragraph properties counts; null means
            // the style sets no list.
            if (id is null || !stilar.TryGetValue(id, out Style? stil)
                || stil.StyleParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value
                    is not { } numId)
            {
                return null;
            }
            return ListtypFör(numId);
        }

        // Listtypen avgörs av formatet på listans första nivå.
        Listtyp ListtypFör(int numId)
        {
            // Finds the instance, its abstract numbering and that numbering's level 0; a level
            // without an index counts as 0.
            NumberingInstance? instans = numrering?.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID?.Value == numId);
            int? abstraktId = instans?.AbstractNumId?.Val?.Value;
            Level? nivå = numrering?.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId?.Value == abstraktId)?
                .Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == 0);
            // An unknown numbering id means no list.
            if (instans is null)
            {
                return Listtyp.Ingen;
            }
            // En nivå utan angivet format blir en punktlista.
            NumberFormatValues? format = nivå?.NumberingFormat?.Val?.Value;
            // None gives no list, any format other than bullet gives numbered, and bullet or a
            // missing format gives bullets.
            return format == NumberFormatValues.None ? Listtyp.Ingen
                : format is not null && format != NumberFormatValues.Bullet
                    ? Listtyp.Numrerad : Listtyp.Punkt;
        }

        // En bild som flyter på sidan visas i nivå med texten.
        Bild? LäsBild(Drawing d)
        {
            // A drawing needs both an extent and an embedded blip; otherwise it is skipped without
            // a warning.
            DW.Extent? storlek = d.Descendants<DW.Extent>().FirstOrDefault();
            string? rId = d.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value;
            if (rId is null || storlek is null)
            {
                return null;
            }
            // Anchored drawings are read like inline ones, only with a warning.
            if (d.Inline is null)
            {
                varningar.Add("Dokumentet innehåller bilder som flyter fritt på sidan. De visas i nivå med texten.");
            }
            try
            {
                // A relationship to anything other than an image part is ignored.
                if (huvud.GetPartById(rId) is not ImagePart del)
                {
                    return null;
                }
                using MemoryStream ström = new();
                using (Stream från = del.GetStream())
                {
                    från.CopyTo(ström);
                }
                byte[] data = ström.ToArray();
                // Bild.Storlek gives null for data it does not recognise, and such images are
                // dropped with a warning; its first item is passed on to Bild.
                if (Bild.Storlek(data) is not { } metaform)
                {
                    varningar.Add("Dokumentet innehåller bilder i ett format som inte stöds (bara PNG, JPEG och GIF).");
                    return null;
                }
                // The extent is in EMU; dividing by 12700 gives points, and a missing value gives
                // 0.
                return new Bild(data, metaform.Item1,
                    (storlek.Cx?.Value ?? 0) / 12700.0,
                    (storlek.Cy?.Value ?? 0) / 12700.0);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Trasig relation; stycket klarar sig utan bilden.
                return null;
            }
        }

        // The original string of the relationship's URI, or null when no relationship has that id.
        string? LänkFör(string? id) => huvud.HyperlinkRelationships
            .FirstOrDefault(h => h.Id == id)?.Uri.OriginalString;

        List<Stycke> stycken = [];
        // Only paragraphs, tables and content controls (SdtBlock) are read; other body children,
        // such as the section properties, are skipped here.
        foreach (OpenXmlElement barn in kropp.ChildElements)
        {
            switch (barn)
            {
                case Paragraph p:
                    stycken.AddRange(LäsStycke(p, MallFör, ListaFörStil, ListtypFör, LäsBild,
                        varningar, LänkFör));
                    break;
                case Table t:
                    LäsTabell(t);
                    break;
                case SdtBlock sdt:
                    // Every paragraph in a content control is read, including those inside its
                    // tables, so such tables become plain paragraphs.
                    foreach (Paragraph p in sdt.Descendants<Paragraph>())
                    {
                        stycken.AddRange(LäsStycke(p, MallFör, ListaFörStil, ListtypFör,
                            LäsBild, varningar, LänkFör));
                    }
                    break;
            }
        }

        // Dokumentet slutar inte i en tabell.
        if (stycken.Count > 0 && stycken[^1].Cell is not null)
        {
            // A trailing table is closed with an empty paragraph, the same separator LäsTabell
            // puts between tables.
            stycken.Add(Stycke.Tomt);
        }
        // The body's last section properties are used; SidtextFör and LäsSidformat read this
        // variable.
        SectionProperties? sektion = kropp.Elements<SectionProperties>().LastOrDefault();
        // An empty body gives a document with one empty paragraph.
        Textdokument dok = new(stycken.Count == 0
            ? [Stycke.Tomt] : stycken.ToImmutableList())
        {
            Sidhuvud = SidtextFör<HeaderReference, HeaderPart>(d => d.Header),
            Sidfot = SidtextFör<FooterReference, FooterPart>(d => d.Footer)
        };

        // TitlePage counts when present without val or with val true; Skriv writes it for
        // DöljPåFörstaSidan.
        bool förstDold = sektion?.GetFirstChild<TitlePage>() is { } f
            && (f.Val is null || f.Val.Value);
        // The first page counts unless numbering starts at 0; a missing PageNumberType or Start
        // gives null, which differs from 0, so the first page counts then.
        dok.Sidnumrering = new Sidnumrering(förstDold, sektion?
           .GetFirstChild<PageNumberType>()?.Start?.Value != 0);
        dok.Sidformat = LäsSidformat(sektion);

        return new Inläsning(dok, [.. varningar]);

        // Sidhuvudet eller sidfoten som gäller för sidorna i allmänhet.
        Sidtext SidtextFör<TRef, TDel>(Func<TDel, OpenXmlElement?> rot)
            where TRef : HeaderFooterReferenceType where TDel : OpenXmlPart
        {
            // Uses the first reference of the default type, or one without a type; first-page
            // references are passed over, so the empty first-page parts Skriv adds are not read.
            TRef? referens = sektion?.Elements<TRef>()
                .FirstOrDefault(r => r.Type is null || r.Type.Value == HeaderFooterValues.Default);
            if (referens?.Id?.Value is not { } id)
            {
                return Sidtext.Tom;
            }
            try
            {
                // An id GetPartById cannot resolve throws ArgumentOutOfRangeException, caught
                // below; a part of another type or with no content gives an empty Sidtext.
                return huvud.GetPartById(id) is TDel del && rot(del) is { } element
                    ? TolkaSidtext(element)
                    : Sidtext.Tom;
            }
            catch (ArgumentOutOfRangeException)
            {
                return Sidtext.Tom;
            }
        }

        // Varje cell blir ett eller flera stycken med sin plats i tabellen.
        void LäsTabell(Table t)
        {
            // Två tabeller i följd skiljs åt med ett tomt stycke.
            if (stycken.Count > 0 && stycken[^1].Cell is not null)
            {
                stycken.Add(Stycke.Tomt);
            }

            // Rows without cells are dropped.
            List<List<TableCell>> rader = [.. t.Elements<TableRow>()
                .Select(r => r.Elements<TableCell>().ToList()).Where(r => r.Count > 0)];
            if (rader.Count == 0)
            {
                return;
            }
            // Grid column widths in twips; a width that does not parse counts as 0.
            List<double> kolumnbredder = t.GetFirstChild<TableGrid>()?
                .Elements<GridColumn>()
                .Select(g => double.TryParse(g.Width?.Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out double w) ? w : 0).ToList() ?? [];
            // The column count is the larger of the grid's and the widest row's spanned columns: a
            // grid of 3 and a row of two cells spanning 2 each gives 4.
            int ncols = Math.Max(kolumnbredder.Count,
                rader.Max(r => r.Sum(Kolumnspann)));
            // Grid widths are kept only when they cover every column and are all positive;
            // otherwise the columns are made even.
            Tabell tabell = kolumnbredder.Count == ncols
                && kolumnbredder.All(w => w > 0)
                ? Tabell.Med(kolumnbredder)
                : Tabell.Jämn(ncols);

            // r and kol become each paragraph's Cellplats, so positions follow grid columns rather
            // than the cell elements' index.
            for (int r = 0; r < rader.Count; r++)
            {
                int kol = 0;
                foreach (TableCell c in rader[r])
                {
                    List<Stycke> innehåll = [];
                    // A vMerge without val, or with any val but restart, continues the cell above.
                    bool fortsättning = c.TableCellProperties?.VerticalMerge is { } vm
                        && vm.Val?.Value != MergedCellValues.Restart;
                    if (fortsättning || Kolumnspann(c) > 1)
                    {
                        varningar.Add("Dokumentet har sammanfogade tabellceller. De delas upp i vanliga celler.");
                    }
                    if (c.Descendants<Table>().Any())
                    {
                        varningar.Add("Dokumentet har tabeller i tabeller. De inre visas som vanlig text i cellen.");
                    }

                    // En lodrätt sammanfogad cells fortsättning blir tom.
                    if (!fortsättning)
                    {
                        foreach (Paragraph p in c.Descendants<Paragraph>())
                        {
                            innehåll.AddRange(LäsStycke(p, MallFör, ListaFörStil,
                                ListtypFör, LäsBild, varningar, LänkFör));
                        }
                    }

                    // A cell without paragraphs, or a continued merged cell, still gets one empty
                    // paragraph so every position has content.
                    if (innehåll.Count == 0)
                    {
                        innehåll.Add(Stycke.Tomt);
                    }
                    // A cell spanning k columns fills k positions but never goes past ncols; the
                    // first gets the content and the others one empty paragraph each.
                    for (int k = 0; k < Kolumnspann(c) && kol < ncols; k++, kol++)
                    {
                        // En vågrätt sammanfogad cells övriga kolumner blir tomma.
                        foreach (Stycke s in k == 0 ? innehåll : new List<Stycke> { Stycke.Tomt })
                        {
                            // Table paragraphs take no page break and no space before or after of
                            // their own; Tabellxml sets the cell-edge spacing when writing.
                            stycken.Add(s with
                            {
                                Cell = new Cellplats(tabell, r, kol),
                                NySidaFöre = false,
                                Avstånd = s.Avstånd with
                                {
                                    Före = null,
                                    Efter = null
                                }
                            });
                        }
                    }
                }

                // En kort rad fylls ut med tomma celler.
                while (kol < ncols)
                {
                    // Pads each row to full width, so every position 0 to ncols-1 exists in every
                    // row.
                    stycken.Add(Stycke.Tomt with { Cell = new Cellplats(tabell, r, kol) });
                    kol++;
                }
            }
        }
    }

    // Sidhuvudets eller sidfotens text, uppdelad i vänster, mitten och höger vid tabbarna.
    static Sidtext TolkaSidtext(OpenXmlElement rot)
    {
        // Reads the first paragraph with text or a field, turns page fields into {sida} and
        // {sidor} and splits the result at tabs into left, middle and right. With three or more
        // parts everything after the second tab is joined with spaces: "A\tB\tC\tD" gives "A", "B"
        // and "C D".
        Paragraph? p = rot.Descendants<Paragraph>()
            .FirstOrDefault(x => x.InnerText.Length > 0
                || x.Descendants<SimpleField>().Any()
                || x.Descendants<FieldCode>().Any());
        static bool iTabs(OpenXmlElement t) => t.Parent is Tabs;
        if (p is null)
        {
            return Sidtext.Tom;
        }
        StringBuilder rå = new();
        bool iFält = false;
        // In complex fields the code text becomes a placeholder and the shown result between the
        // separate and end marks is skipped; a simple field gives its placeholder from the
        // instruction and its inner text is skipped.
        foreach (OpenXmlElement barn in p.Descendants())
        {
            switch (barn)
            {
                case SimpleField fält:
                    rå.Append(Sidnummerkod(fält.Instruction?.Value));
                    break;
                case FieldCode kod:
                    rå.Append(Sidnummerkod(kod.Text));
                    break;
                case FieldChar bokstav
                    when bokstav.FieldCharType?.Value == FieldCharValues.Separate:
                    iFält = true;
                    break;
                case FieldChar bokstav
                    when bokstav.FieldCharType?.Value == FieldCharValues.End:
                    iFält = false;
                    break;
                case Text ord when !iFält
                    && !ord.Ancestors<SimpleField>().Any():  // utan fältens visade värde
                    rå.Append(ord.Text);
                    break;
                // A tab element directly under a Tabs element is not a tab character in the text.
                case TabChar when !iTabs(barn):
                    rå.Append('\t');
                    break;
            }
        }
        // With no tab the whole text is one part, placed by justification below.
        string[] delar = rå.ToString().Split('\t');
        if (delar.Length >= 3)
        {
            return new Sidtext(delar[0], delar[1],
                string.Join(" ", delar.Skip(2)));
        }
        if (delar.Length == 2)
        {
            return new Sidtext(delar[0], delar[1], "");
        }
        // Utan tabbar avgör styckets justering var texten hamnar.
        JustificationValues? just = p.ParagraphProperties?.Justification?.Val?.Value;
        // A single part is placed by the paragraph's justification: centred goes to the middle,
        // right or end to the right, anything else left.
        return just == JustificationValues.Center
            ? new Sidtext("", delar[0], "")
            : just == JustificationValues.Right
                || just == JustificationValues.End
                ? new Sidtext("", "", delar[0])
                : new Sidtext(delar[0], "", "");
    }

    /// <summary>
    /// Names are compared without spaces and in lower case, so "heading 1" and "Heading1" both give
    /// Rubrik1; headings 4 to 6 fold into Rubrik3, and unknown or null names give Normal.
    /// </summary>
    static Formatmall MallAvNamn(string? namn)
        => namn?.Replace(" ", "").ToLowerInvariant() switch
        {
            "title" or "titel" => Formatmall.Titel,
            "heading1" or "rubrik1" => Formatmall.Rubrik1,
            "heading2" or "rubrik2" => Formatmall.Rubrik2,
            "heading3" or "heading4" or "heading5" or "heading6"
                or "rubrik3" or "rubrik4" => Formatmall.Rubrik3,
            "quote" or "citat" or "quotations" or "blockquotation"
                or "intensequote" => Formatmall.Citat,
            _ => Formatmall.Normal
        };

    /// <summary>
    /// Reads the orientation and the four margins from the section; the page size itself only
    /// decides the orientation.
    /// </summary>
    static Sidformat LäsSidformat(SectionProperties? sektion)
    {
        PageSize? pageSize = sektion?.GetFirstChild<PageSize>();
        PageMargin? marginal = sektion?.GetFirstChild<PageMargin>();
        // Landscape when marked so, or when the width exceeds the height.
        bool liggande = pageSize?.Orient?.Value == PageOrientationValues.Landscape
            || pageSize?.Width?.Value is { } bredd && pageSize.Height?.Value is { } höjd
                && bredd > höjd;
        Sidformat val = new(liggande,
            Cm(marginal?.Top?.Value, 2.5),
            Cm(marginal?.Bottom?.Value, 2.5),
            Cm(marginal?.Left?.Value, 2.5),
            Cm(marginal?.Right?.Value, 2.5));
        // Margins that fail Sidformat.ÄrGiltigt give the standard format, keeping the orientation
        // read.
        return val.ÄrGiltigt ? val : Sidformat.Standard with { Liggande = liggande };

        // Twips to centimetres rounded to two decimals, so 1417 twips gives 2.5; missing, zero or
        // negative values give the 2.5 cm default.
        static double Cm(double? twips, double standard)
            => twips is { } v && v > 0 ? Math.Round(v / 1440 * 2.54, 2) : standard;
    }

    /// <summary>
    /// Reads line spacing and the space before and after; the last two are kept only when they
    /// differ from the style's by more than 0.01 pt, so 240 twips (12 pt) against a style value of
    /// 12 gives null.
    /// </summary>
    static Styckeavstånd LäsAvstånd(SpacingBetweenLines? sp, Mallinfo info)
    {
        // Bara avstånd som skiljer sig från mallens räknas som styckets egna.
        static double? Egen(double? v, double mallens)
            => v is { } v2 && Math.Abs(v2 - mallens) > 0.01 ? v2 : null;

        if (sp is null)
        {
            return Styckeavstånd.Standard;
        }
        // Stays 1 when the line value is missing, does not parse, is not positive or uses a rule
        // other than auto.
        double rad = 1;
        // Only auto spacing becomes a factor; exact or at-least spacing is read as single.
        if (sp.LineRule is null
            || sp.LineRule.Value == LineSpacingRuleValues.Auto)
        {
            if (double.TryParse(sp.Line?.Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out double r) && r > 0)
            {
                // Hos Word i 240-delar av rad; Words standard 1,08 räknas som enkelt.
                rad = Math.Round(r / 240, 2);
                // 259 / 240 rounds to 1.08, the value SkrivFormatmallar writes, and becomes 1; 360
                // gives 1.5. The factor is then held between 0.5 and 5.
                if (rad is >= 1.07 and <= 1.09)
                {
                    rad = 1;
                }
                rad = Math.Clamp(rad, 0.5, 5);
            }
        }
        return new Styckeavstånd(rad, Egen(Punkter(sp.Before?.Value), info.Före),
            Egen(Punkter(sp.After?.Value), info.Efter));
    }

    /// <summary>
    /// Reads one Word paragraph into one or more Stycken, since each page break starts a new one.
    /// As an iterator it reads nothing and adds no warning until enumerated, which the callers'
    /// AddRange does at once.
    /// </summary>
    static IEnumerable<Stycke> LäsStycke(Paragraph p, Func<string?, int, Formatmall> mallFör,
        Func<string?, Listtyp?> listaFörStil, Func<int, Listtyp> listtyp,
        Func<Drawing, Bild?> läsBild, HashSet<string> varningar, Func<string?, string?> länkFör)
    {
        ParagraphProperties? pPr = p.ParagraphProperties;
        string? stilId = pPr?.ParagraphStyleId?.Val?.Value;
        Formatmall mall = mallFör(stilId, 0);
        // A numbering id on the paragraph wins over the style's; an explicit 0 means no list even
        // if the style sets one.
        Listtyp lista = pPr?.NumberingProperties?.NumberingId?.Val?.Value is { } numId
            ? numId != 0 ? listtyp(numId) : Listtyp.Ingen
            : listaFörStil(stilId) ?? Listtyp.Ingen;

        int nivå;
        if (lista == Listtyp.Ingen)
        {
            // Indraget i halva tum blir nivån, i vanliga stycken.
            string? vänster = pPr?.Indentation?.Left?.Value ?? pPr?.Indentation?.Start?.Value;
            // Only Normal-style paragraphs turn their indent into a level: 1440 twips gives 2, and
            // 1080 (1.5) rounds away from zero to 2. A value that is not an integer gives 0.
            nivå = int.TryParse(vänster, out int indrag) && mall == Formatmall.Normal
                ? (int)Math.Round(indrag / 720.0, MidpointRounding.AwayFromZero)
                : 0;
        }
        else
        {
            nivå = pPr?.NumberingProperties?.NumberingLevelReference?.Val?.Value ?? 0;
        }
        // Levels are held to 0 to 8, the levels Abstrakt writes.
        nivå = Math.Clamp(nivå, 0, 8);

        JustificationValues? just = pPr?.Justification?.Val?.Value;
        Styckejustering justering = just == JustificationValues.Center
            ? Styckejustering.Centrerad
            : just == JustificationValues.Right || just == JustificationValues.End
                ? Styckejustering.Höger
                : just == JustificationValues.Both || just == JustificationValues.Distribute
                    ? Styckejustering.Justerad
                    : Styckejustering.Vänster;

        // Spacing is compared with the resolved style's values from Mallinfo.
        Styckeavstånd avstånd = LäsAvstånd(pPr?.SpacingBetweenLines, Mallinfo.För(mall));
        Stycke stycke = new()
        {
            Mall = mall,
            Justering = justering,
            Lista = lista,
            Nivå = nivå,
            Avstånd = avstånd,
            NySidaFöre = Påslagen(pPr?.PageBreakBefore)
        };
        // The style's font size, so a run repeating it gets no size of its own.
        double mallstorlek = Mallinfo.För(mall).Storlek;
        StringBuilder text = new();
        // The current run's format; Töm uses it whenever buffered text is flushed.
        Teckenformat format = Teckenformat.Standard;

        // Descendants also reaches runs inside hyperlinks, fields and other wrappers.
        foreach (Run r in p.Descendants<Run>())
        {
            // Borttagen text i spårade ändringar hoppas över.
            if (r.Ancestors<DeletedRun>().Any())
            {
                continue;
            }
            // A VML picture outside an AlternateContent fallback gives a warning and is not read.
            if (r.Descendants<Picture>().Any(bild => !bild.Ancestors<AlternateContentFallback>().Any()))
            {
                varningar.Add("Dokumentet innehåller bilder i ett äldre format (VML). De visas inte och följer inte med om du sparar.");
            }

            format = Format(r.RunProperties, mallstorlek);
            string? länkId = r.Ancestors<Hyperlink>().FirstOrDefault()?.Id?.Value;
            // An id that resolves to an address marks the run as a link; its colour is dropped
            // when it equals Länkfärg and its underline always, because Run adds both for links.
            if (länkId is not null && länkFör(länkId) is { } adress)
            {
                // Länkens egen färg och understrykning följer av länken.
                format = format with
                {
                    Länk = adress,
                    Färg = format.Färg != Länkfärg ? format.Färg : null,
                    Understruken = false
                };
            }

            foreach (OpenXmlElement del in r.ChildElements)
            {
                switch (del)
                {
                    case Text t:
                        text.Append(t.Text);
                        break;
                    case TabChar:
                        text.Append('\t');
                        break;
                    // The text so far is flushed and the finished paragraph yielded; a new one
                    // with the same properties and NySidaFöre set takes its place.
                    case Break brytning when brytning.Type?.Value == BreakValues.Page:
                        // En sidbrytning delar stycket i två.
                        Töm();
                        yield return stycke;
                        stycke = new Stycke
                        {
                            Mall = mall,
                            Justering = justering,
                            Lista = lista,
                            Nivå = nivå,
                            Avstånd = avstånd,
                            NySidaFöre = true
                        };
                        break;
                    // Other breaks and carriage returns become line breaks in the text.
                    case Break or CarriageReturn:
                        text.Append('\n');
                        break;
                    case NoBreakHyphen:
                        text.Append('-');
                        break;
                    // Text buffered before the picture is flushed first, so the image is inserted
                    // at its place, the paragraph's current end.
                    case Drawing ritning:
                        if (läsBild(ritning) is { } bild)
                        {
                            Töm();
                            stycke = stycke.InfogaBild(stycke.Längd, bild, format);
                        }
                        break;
                    case AlternateContent alternativ:
                        // Only the first drawing among the choices is read; the fallback is not.
                        if (alternativ.Elements<AlternateContentChoice>()
                                .SelectMany(c => c.Descendants<Drawing>())
                                .FirstOrDefault() is { } inre
                            && läsBild(inre) is { } inreBild)
                        {
                            Töm();
                            stycke = stycke.InfogaBild(stycke.Längd, inreBild, format);
                        }
                        break;
                }
            }
            // Flushed at the end of every run, so buffered text never takes the next run's format.
            Töm();
        }

        // Innehållsförteckningens rader: sidnumret efter sista tabben blir radens sida.
        if (stilId is not null && Innehållsnivå(stilId) is { } innehållsnivå)
        {
            // For a TOC style, a number after the last tab becomes the row's page, and the span
            // from that tab to the end is passed to TaBort; Styckexml writes a tab and the page
            // back. The heading row (level 0) keeps its text and page 0, and every TOC row becomes
            // Normal at level 0.
            int sida = 0;
            int tabb = stycke.Text.LastIndexOf('\t');
            if (innehållsnivå > 0 && tabb >= 0
                && int.TryParse(stycke.Text[(tabb + 1)..].Trim(), out int tal))
            {
                sida = tal;
                stycke = stycke.TaBort(tabb, stycke.Längd);
            }
            stycke = stycke with
            {
                Innehåll = new Innehållsrad(innehållsnivå, sida),
                Mall = Formatmall.Normal,
                Nivå = 0
            };
        }
        yield return stycke;

        // Inserts the buffered text at the paragraph's end with the current format and clears the
        // buffer; an empty buffer adds nothing.
        void Töm()
        {
            if (text.Length > 0)
            {
                stycke = stycke.Infoga(stycke.Längd, text.ToString(), format);
            }
            text.Clear();
        }
    }

    // Innehållsförteckningens nivå för Words formatmallar, engelska och svenska.
    static int? Innehållsnivå(string stilId)
    {
        // Maps a TOC style id to a level: the heading ids give 0, and a listed prefix followed by
        // 1 to 9 gives that number capped at 3, so "TOC5" gives 3. Anything else gives null and
        // the paragraph is no TOC row.
        if (stilId.Equals("TOCHeading", StringComparison.OrdinalIgnoreCase)
            || stilId.StartsWith("Innehllsfrteckningsrubrik", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        foreach (string prefix in new[] { "TOC", "Innehll" })
        {
            if (stilId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(stilId[prefix.Length..], out int nivå)
                && nivå >= 1 && nivå <= 9)
            {
                return Math.Min(nivå, 3);
            }
        }
        return null;
    }

    /// <summary>
    /// Turns run properties into a Teckenformat, leaving out what equals the defaults the writer
    /// sets, so reading a written file adds no formatting.
    /// </summary>
    static Teckenformat Format(RunProperties? rPr, double mallstorlek)
    {
        if (rPr is null)
        {
            return Teckenformat.Standard;
        }
        // FontSize is in half-points: "24" gives 12 pt.
        double? storlek = double.TryParse(rPr.FontSize?.Val?.Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double halvpunkter) ? halvpunkter / 2 : null;
        // Mallens egen storlek räknas inte som styckets.
        if (storlek is { } st && Math.Abs(st - mallstorlek) < 0.01)
        {
            storlek = null;
        }
        string? färg = rPr.Color?.Val?.Value;
        string? typsnitt = rPr.RunFonts?.Ascii?.Value;
        // A colour needs six hex digits and must not be black; it gets a fully opaque alpha, and
        // words such as "auto" give none. Calibri, the written default, gives no font.
        return new Teckenformat
        {
            Fet = Påslagen(rPr.Bold),
            Kursiv = Påslagen(rPr.Italic),
            Understruken = rPr.Underline?.Val is { } understrykning
                && understrykning.Value != UnderlineValues.None,
            Genomstruken = Påslagen(rPr.Strike) || Påslagen(rPr.DoubleStrike),
            Färg = färg is { Length: 6 } && färg != "000000"
                && uint.TryParse(färg, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out uint rgb)
                ? 0xFF000000 | rgb : null,
            Storlek = storlek,
            Typsnitt = typsnitt is not null && typsnitt != "Calibri" ? typsnitt : null,
            Överstrykning = Överstrykning(rPr)
        };
    }

    /// <summary>
    /// Reads a highlight or a coloured shading as Överstrykning: a named highlight maps to the
    /// entry whose name matches, and a shading fill of six hex digits other than white gives that
    /// colour.
    /// </summary>
    static uint? Överstrykning(RunProperties rPr)
    {
        if (rPr.Highlight?.Val?.Value is { } markering && markering != HighlightColorValues.None)
        {
            string namn = ((IEnumValue)markering).Value;
            uint färg = Teckenformat.Överstrykningsfärger
                .FirstOrDefault(x => x.Item3.Equals(namn, StringComparison.OrdinalIgnoreCase)).Item2;
            // With no matching name the lookup gives the tuple default, colour 0, and the first
            // entry's colour is used instead.
            return färg != 0 ? färg : Teckenformat.Överstrykningsfärger[0].Item2;
        }
        string? fyllning = rPr.Shading?.Fill?.Value;
        if (fyllning is { Length: 6 } && fyllning != "auto"
            && uint.TryParse(fyllning, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out uint rgb)
            && rgb != 0xFFFFFF)
        {
            return 0xFF000000 | rgb;
        }
        return null;
    }

    /// <summary>
    /// Style id and style name per Formatmall; Styckexml writes the id, and reading matches names
    /// or ids through MallAvNamn.
    /// </summary>
    static readonly Dictionary<Formatmall, (string, string)> Mallar = new()
    {
        [Formatmall.Normal] = ("Normal", "Normal"),
        [Formatmall.Titel] = ("Title", "Title"),
        [Formatmall.Rubrik1] = ("Heading1", "heading 1"),
        [Formatmall.Rubrik2] = ("Heading2", "heading 2"),
        [Formatmall.Rubrik3] = ("Heading3", "heading 3"),
        [Formatmall.Citat] = ("Quote", "Quote"),
    };

    /// <summary>
    /// A single border of size 4, in eighths of a point, so half a point, with automatic colour.
    /// </summary>
    static T Kantlinje<T>() where T : BorderType, new() => new()
    {
        Val = BorderValues.Single,
        Size = 4,
        Space = 0,
        Color = "auto"
    };

    /// <summary>
    /// The cell's gridSpan, never less than 1.
    /// </summary>
    static int Kolumnspann(TableCell c)
        => Math.Max(1, c.TableCellProperties?.GridSpan?.Val?.Value ?? 1);

    /// <summary>
    /// Looks at the instruction's first word: "PAGE \* MERGEFORMAT" gives {sida}, NUMPAGES and
    /// SECTIONPAGES give {sidor}, and any other field gives an empty string and disappears.
    /// </summary>
    static string Sidnummerkod(string? instr)
        => instr?.Trim().Split(' ')[0].ToUpperInvariant() switch
        {
            "PAGE" => "{sida}",
            "NUMPAGES" or "SECTIONPAGES" => "{sidor}",
            _ => ""
        };

    /// <summary>
    /// Twips to points; only integers parse, so "240" gives 12 and "240.5" gives null.
    /// </summary>
    static double? Punkter(string? twips) => double.TryParse(twips,
        NumberStyles.Integer, CultureInfo.InvariantCulture, out double v)
        ? v / 20 : null;

    /// <summary>
    /// An on/off element is on when present without val or with val true.
    /// </summary>
    static bool Påslagen(OnOffType? v) => v is not null && (v.Val is null || v.Val.Value);
}
