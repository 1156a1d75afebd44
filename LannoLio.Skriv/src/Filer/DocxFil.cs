/*
 * Converts a Textdokument into a Word .docx package through the Open XML SDK. The path overload
 * opens a file and hands it to the stream overload. That overload builds the main part in order:
 * styles, then the body paragraph by paragraph, with each run of table paragraphs written as one
 * table. It then adds a section element with header and footer references, page size, margins and
 * page numbering, followed by an optional page background, a comments part and the numbering
 * definitions. Sidtextstycke builds the single paragraph used in the header and footer.
 */
using System.Globalization;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using D = DocumentFormat.OpenXml;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DR = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace LannoLio.Skriv.Filer;

/// <summary>Skriver ett <see cref="Textdokument"/> som ett Word-dokument (.docx) med OOXML.</summary>
public static partial class DocxFil
{
    /// <summary>1 punkt = 12 700 EMU (Word-måttenheten).</summary>
    private const long EmuPerPunkt = 12_700;

    public static void Skriv(Textdokument dok, string sökväg)
    {
        // File.Create truncates an existing file. The inner call disposes its package before this
        // stream closes, so every part is written first.
        using var ut = File.Create(sökväg);
        Skriv(dok, ut);
    }

    public static void Skriv(Textdokument dok, Stream ström)
    {
        // The package writes its parts into the stream when it is disposed at the end of this
        // method.
        using var paket = WordprocessingDocument.Create(ström, WordprocessingDocumentType.Document);
        var huvud = paket.AddMainDocumentPart();

        SkrivFormatmallar(huvud.AddNewPart<StyleDefinitionsPart>(), dok.Tema);

        // Numreringsdefinitioner — fylls i sist, när listornas instanser är kända.
        var numreringsdel = huvud.AddNewPart<NumberingDefinitionsPart>();
        var nummer = new List<NumberingInstance>();

        // The Bild.SammaData comparer decides when two byte-array keys count as the same entry,
        // instead of reference equality.
        var bilddelar = new Dictionary<byte[], string>(Bild.SammaData);
        var bildnr = 0u;
        var länkar = new Dictionary<string, string?>(); // URL → relation-id (null: ogiltig adress)

        var kropp = new Body();
        var sida = dok.Sidformat;
        // This width is shared by tables and by the tab stops of the header and footer, so they
        // match the area between the margins.
        var textbredd = Cm(sida.Textbredd);

        // Kommentarerna i dokumentet: kommentarens id → sekventiellt Word-id.
        var kommentarnr = new Dictionary<string, int>();
        // Skriver stycke för stycke och håller listornas id, föregående listtyp och bildnumret.
        var skrivare = new StyckeSkrivare
        {
            dok = dok, huvud = huvud, nummer = nummer, bilddelar = bilddelar, länkar = länkar,
            kommentarnr = kommentarnr, textbredd = textbredd,
        };

        // Stycke för stycke. Stycken som hör till en tabell skrivs tillsammans som en <w:tbl>.
        for (var i = 0; i < dok.Stycken.Count; i++)
        {
            // A paragraph starts a table only if it has a cell and TabellVid returns a start and
            // end index for it.
            if (dok.Stycken[i].Cell is { } cellref &&
                dok.TabellVid(i) is (var början, var slutet))
            {
                kropp.Append(Tabellxml(dok, början, slutet, skrivare.SkrivStycke, textbredd));
                // Setting i to the table's last index makes the loop's i++ resume after the table,
                // so no cell paragraph is written twice. For example, a table over 3..7 continues
                // at 8.
                i = slutet;
                skrivare.föregående = Listtyp.Ingen;
                continue;
            }
            // SkrivStycke is used for ordinary paragraphs here and is also passed as a delegate to
            // Tabellxml.
            kropp.Append(skrivare.SkrivStycke(dok.Stycken[i], false, false));
        }

        // Sektionen med sidhuvud, sidfot, sidformat och sidnumrering.
        var sektionsmark = new SectionProperties();
        // The header part exists only when there is header text. GetIdOfPart gives the
        // relationship id that ties the reference to that part.
        if (!dok.Sidhuvud.ÄrTom)
        {
            var sidhuvud = huvud.AddNewPart<HeaderPart>();
            sidhuvud.Header = new W.Header(
                Sidtextstycke(dok.Sidhuvud, textbredd));
            sektionsmark.Append(new HeaderReference
            {
                Type = W.HeaderFooterValues.Default,
                Id = huvud.GetIdOfPart(sidhuvud),
            });
        }
        if (!dok.Sidfot.ÄrTom)
        {
            var sidfot = huvud.AddNewPart<FooterPart>();
            sidfot.Footer = new W.Footer(
                Sidtextstycke(dok.Sidfot, textbredd));
            sektionsmark.Append(new FooterReference
            {
                Type = W.HeaderFooterValues.Default,
                Id = huvud.GetIdOfPart(sidfot),
            });
        }
        var numrering = dok.Sidnumrering;
        // An empty first-page header and footer only take effect together with the TitlePage
        // element appended further down.
        if (numrering.DöljPåFörstaSidan)
        {
            var tomtSidhuvud = huvud.AddNewPart<HeaderPart>();
            tomtSidhuvud.Header = new W.Header(new W.Paragraph());
            var tomSidfot = huvud.AddNewPart<FooterPart>();
            tomSidfot.Footer = new W.Footer(new W.Paragraph());
            sektionsmark.Append(new HeaderReference
            {
                Type = W.HeaderFooterValues.First,
                Id = huvud.GetIdOfPart(tomtSidhuvud),
            }, new FooterReference
            {
                Type = W.HeaderFooterValues.First,
                Id = huvud.GetIdOfPart(tomSidfot),
            });
        }
        // The schema fixes the child order of a section: header and footer references first, then
        // page size, margins, page number type and title page. That is why the elements are
        // appended in this sequence.
        sektionsmark.Append(
            new PageSize
            {
                Width = (uint)Cm(sida.Bredd),
                Height = (uint)Cm(sida.Höjd),
                Orient = sida.Liggande ? PageOrientationValues.Landscape : null,
            },
            new PageMargin
            {
                Top = Cm(sida.Överst),
                Bottom = Cm(sida.Nederst),
                Left = (uint)Cm(sida.Vänster),
                Right = (uint)Cm(sida.Höger),
                Header = (uint)Cm(sida.Överst / 2),
                Footer = (uint)Cm(sida.Nederst / 2),
                Gutter = 0,
            });
        // Starting at 0 gives the first page the number 0, so the second page shows 1.
        if (!numrering.RäknaFörstaSidan)
            sektionsmark.Append(new PageNumberType { Start = 0 });
        if (numrering.DöljPåFörstaSidan)
            sektionsmark.Append(new TitlePage());

        // The section element must be the body's last child, so it is appended after all
        // paragraphs and tables.
        kropp.Append(sektionsmark);
        huvud.Document = new W.Document(kropp);

        // Sidfärgen som dokumentbakgrund, med inställningen som visar den.
        if (dok.Tema.Sidfärg is { } sidfärg)
        {
            // The background must come before the body, hence PrependChild. The settings flag is
            // what makes Word display it.
            huvud.Document.PrependChild(new W.DocumentBackground { Color = Hex(sidfärg) });
            var inställningar = huvud.AddNewPart<DocumentSettingsPart>();
            inställningar.Settings = new W.Settings(new W.DisplayBackgroundShape());
        }

        // Kommentarerna (word/comments.xml) med dokumentets sekventiella kommentar-id.
        if (kommentarnr.Count > 0)
        {
            var kommentarer = new W.Comments();
            foreach (var (id, wordid) in kommentarnr)
            {
                // First throws if no comment has this id.
                var kommentar = dok.Kommentarer.First(k => k.Id == id);
                var upphovsman = kommentar.Av.Length > 0 ? kommentar.Av : "LannoLio";
                // Initials are the first letters of at most three words. For example, "Anna Maria
                // Berg Ek" gives "AMB".
                var initialer = string.Concat(upphovsman.Split(' ',
                        StringSplitOptions.RemoveEmptyEntries)
                    .Select(o => o[0]).Take(3));
                var k = new W.Comment
                {
                    Id = wordid.ToString(CultureInfo.InvariantCulture),
                    Author = upphovsman,
                    Initials = initialer,
                    Date = kommentar.När.UtcDateTime,
                };
                // Line endings are normalised first so that \r\n and \r both split. Each line
                // becomes its own paragraph, and Preserve keeps leading and trailing spaces.
                foreach (var styckerad in kommentar.Text.ReplaceLineEndings("\n").Split('\n'))
                    k.Append(new W.Paragraph(new W.Run(
                        new W.Text(styckerad) { Space = D.SpaceProcessingModeValues.Preserve })));
                kommentarer.Append(k);
            }
            huvud.AddNewPart<WordprocessingCommentsPart>().Comments = kommentarer;
        }

        // Numreringsdefinitionerna fylls i sist: punktlistan, nummerlistan och listornas instanser.
        numreringsdel.Numbering = new W.Numbering(
            Abstrakt(0, W.NumberFormatValues.Bullet, "•"),
            Abstrakt(1, W.NumberFormatValues.Decimal, "%1.")
        );
        // The schema requires abstract definitions before list instances, so the instances are
        // appended after them.
        foreach (var n in nummer)
            numreringsdel.Numbering.Append(n);
    }

    /// <summary>Sidtexten som ett stycke — vänster, mitten och höger åtskilda med tabbstopp;
    /// {sida} och {sidor} blir fälten PAGE och NUMPAGES.</summary>
    private static W.Paragraph Sidtextstycke(Sidtext text, int textbredd)
    {
        // The centre stop is at half the text width and the right stop at the full width. For
        // example, a width of 9000 gives stops at 4500 and 9000.
        var cstycke = new W.Paragraph(
            new W.ParagraphProperties(new W.Tabs(
                new W.TabStop
                {
                    Val = W.TabStopValues.Center,
                    Position = textbredd / 2,
                },
                new W.TabStop
                {
                    Val = W.TabStopValues.Right,
                    Position = textbredd,
                }))
        );
        var delar = new[] { text.Vänster, text.Mitten, text.Höger };
        for (var d = 0; d < delar.Length; d++)
        {
            // A tab comes before the middle and right parts even when a part is empty, so each
            // text stays in its own column.
            if (d > 0)
                cstycke.Append(new W.Run(new W.TabChar()));
            var text2 = delar[d];
            while (text2.Length > 0)
            {
                var sidpos = text2.IndexOf("{sida}", StringComparison.Ordinal);
                var sidorpos = text2.IndexOf("{sidor}", StringComparison.Ordinal);
                // Takes whichever placeholder comes first, or -1 when there is neither.
                var pos = sidpos >= 0 && sidorpos >= 0
                    ? Math.Min(sidpos, sidorpos)
                    : (sidpos < 0 ? sidorpos : sidpos);
                if (pos < 0)
                {
                    cstycke.Append(new W.Run(
                        new W.Text(text2) { Space = D.SpaceProcessingModeValues.Preserve }));
                    // With no placeholder left, the rest of the text is written as one run and the
                    // part is done.
                    break;
                }
                if (pos > 0)
                    cstycke.Append(new W.Run(
                        new W.Text(text2[..pos]) { Space = D.SpaceProcessingModeValues.Preserve }));
                var sida = pos == sidpos;
                // Word shows the cached result "1" until it updates the field.
                cstycke.Append(new W.SimpleField(
                    new W.Run(new W.Text("1")))
                {
                    Instruction = (sida ? " PAGE " : " NUMPAGES "),
                });
                // Skips the placeholder, 6 characters for {sida} and 7 for {sidor}. For example,
                // "Sida {sida} av {sidor}" yields the text "Sida ", a PAGE field, the text " av "
                // and a NUMPAGES field.
                text2 = text2[(pos + (sida ? 6 : 7))..];
            }
        }
        return cstycke;
    }
}
