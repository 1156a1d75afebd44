/*
 * Tests Skriv's file formats by building documents, saving them with Skrivfil.Spara into a
 * temporary folder and reading them back with Skrivfil.Läs. The read-back paragraphs, styles,
 * lists, table cells, comments, links, images and page format are compared with the original. The
 * rich document is built through Redigerare the way the editor builds it, and later assertions
 * rely on its paragraph indices. Paragraph 0 is the heading, 1 and 2 are the list items, and 3
 * holds the comment, link and image. The .docx output is also checked against the Open XML schema,
 * and the PDF export is checked by counting page objects.
 */
using System.Text.RegularExpressions;
using LannoLio.Skriv.Filer;
using LannoLio.Skriv.Mallar;
using LannoLio.Skriv.Modell;
using Xunit;

namespace LannoLio.Skriv.Tests;

/// Skrivs filer: .docx, .odt och .txt sparade och lästa igen genom Skrivfil, och PDF-exporten.
public sealed class FilTester : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh uniquely named temporary
    /// directory.
    /// </summary>
    private readonly string _mapp = Directory.CreateTempSubdirectory("skrivtest").FullName;

    /// <summary>
    /// The recursive delete removes every saved file with the folder after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_mapp, true);

    /// <summary>
    /// Uses one file name per extension, so repeated calls with the same extension overwrite the
    /// previous file.
    /// </summary>
    private Textdokument Runt(Textdokument dok, string ändelse)
    {
        var fil = Path.Combine(_mapp, "dok" + ändelse);
        Skrivfil.Spara(dok, fil);
        return Skrivfil.Läs(fil).Dokument;
    }

    /// En bild på 1 × 1 bildpunkt (PNG).
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// Ett dokument byggt som i programmet: rubrik, lista, kommentar, länk, bild, en tabell med
    /// sammanfogade celler och summarad, på A5-papper.
    private static Textdokument RiktDokument()
    {
        var red = new Redigerare();
        red.Skriv("Rapport");
        // SättMall after typing applies to the current paragraph, so "Rapport" becomes paragraph 0
        // in Rubrik1 and the next paragraph is reset to Normal.
        red.SättMall(Formatmall.Rubrik1);
        red.NyttStycke();
        red.SättMall(Formatmall.Normal);
        red.SättLista(Listtyp.Punkt);
        red.Skriv("Första punkten");
        red.NyttStycke();
        red.Skriv("Andra punkten");
        red.NyttStycke();
        red.NyttStycke(); // ett tomt liststycke avslutar listan
        red.Skriv("Läs detta noga. ");
        // Selects the first four characters of paragraph 3, "Läs ", which the comment is attached
        // to. The round-trip test expects the same range back from KommentarensText.
        red.Markera(new Position(3, 0), new Position(3, 4));
        Assert.NotNull(red.NyKommentar("Stämmer det?", "Anna Berg"));
        // Moving to the end without extending the selection lets the link follow the sentence
        // instead of replacing the commented text.
        red.FlyttaTill(red.Dokument.Slutet, false);
        red.SättLänk("http://127.0.0.1/sida", "länken");
        red.Skriv(" ");
        // The image goes into the same paragraph as the link, which the test finds as runs of
        // paragraph 3.
        red.InfogaBild(Bild.Läs(Png)!);
        red.FlyttaTill(red.Dokument.Slutet, false);
        red.NyttStycke();
        // Three rows of two cells. The loop fills them in reading order, and TillCell moves on
        // after each entry.
        red.InfogaTabell(3, 2);
        foreach (var text in new[] { "Rubrik", "", "Äpplen", "12", "Päron", "30" })
        {
            // An empty entry is typed as a single space, so each of the six cells gets a Skriv
            // call before TillCell.
            red.Skriv(text.Length > 0 ? text : " ");
            red.TillCell(false);
        }
        // Rubrikraden sammanfogas över båda kolumnerna; summaraden räknar ihop kolumnen med tal.
        var rubrik = red.Dokument.Stycken.FindIndex(s => s.Cell is not null);
        // The first cell paragraph is the header row's first cell. Selecting from it to the start
        // of the next paragraph covers both header cells, which the test expects back as
        // Cellspann(0, 0, 1, 2).
        red.Markera(new Position(rubrik, 0), new Position(rubrik + 1, 0));
        red.SammanfogaCeller();
        // The sum row adds up the number column, 12 + 30 = 42, and the round-trip test reads 42
        // from the last cell.
        Assert.True(red.LäggTillSummarad());
        // Only the paper is changed from the standard format; the test expects 14.8 × 21.0 back,
        // A5 in centimetres.
        red.SättSidformat(Sidformat.Standard with { Papper = Pappersstorlek.A5 });
        return red.Dokument;
    }

    [Fact]
    public void Mallarna_överlever_docx_och_odt()
    {
        foreach (var mall in new[] { Skrivmallar.CV(), Skrivmallar.PersonligtBrev(), Skrivmallar.Brev(),
                     Skrivmallar.Mötesprotokoll(), Skrivmallar.Inbjudan() })
            foreach (var ändelse in new[] { ".docx", ".odt" })
            {
                var läst = Runt(mall, ändelse);
                // Paragraphs are compared as tuples of text, style, list, alignment and cell
                // position, so character formatting is not covered by this test.
                Assert.Equal(mall.Stycken.Select(s => (s.Text, s.Mall, s.Lista, s.Justering, s.Cell?.Rad, s.Cell?.Kolumn)),
                    läst.Stycken.Select(s => (s.Text, s.Mall, s.Lista, s.Justering, s.Cell?.Rad, s.Cell?.Kolumn)));
                Assert.Equal(mall.Sidfot, läst.Sidfot);
            }
    }

    [Fact]
    public void Rikt_dokument_överlever_docx_och_odt()
    {
        var dok = RiktDokument();
        foreach (var ändelse in new[] { ".docx", ".odt" })
        {
            var läst = Runt(dok, ändelse);
            Assert.Equal(dok.Stycken.Select(s => s.Text), läst.Stycken.Select(s => s.Text));
            Assert.Equal(Formatmall.Rubrik1, läst.Stycken[0].Mall);
            // Paragraphs 1 and 2 are the bullet items. The second NyttStycke removed the list from
            // the empty paragraph rather than adding another one, so the commented sentence is
            // paragraph 3.
            Assert.Equal([Listtyp.Punkt, Listtyp.Punkt], läst.Stycken.Skip(1).Take(2).Select(s => s.Lista));

            var kommentar = Assert.Single(läst.Kommentarer);
            Assert.Equal(("Stämmer det?", "Anna Berg"), (kommentar.Text, kommentar.Av));
            Assert.Equal((new Position(3, 0), new Position(3, 4)), läst.KommentarensText(kommentar.Id));

            var bitar = läst.Stycken[3].Bitar;
            Assert.Contains(bitar, b => b.Text == "länken" && b.Format.Länk == "http://127.0.0.1/sida");
            // The image bytes must come back identical, and exactly one run in the paragraph may
            // carry an image.
            Assert.Equal(Png, Assert.Single(bitar, b => b.Bild is not null).Bild!.Data);

            var celler = läst.Stycken.Where(s => s.Cell is not null).ToList();
            var tabell = celler[0].Cell!.Tabell;
            Assert.Equal([new Cellspann(0, 0, 1, 2)], tabell.Sammanfogade);
            Assert.Equal("42", celler.Last().Text);
            Assert.Equal(Pappersstorlek.A5, läst.Sidformat.Papper);
            Assert.Equal((14.8, 21.0), (läst.Sidformat.Bredd, läst.Sidformat.Höjd));
        }

        // En länk som fortsätter efter en bild hamnar inte före bilden.
        var red = new Redigerare();
        // A fresh editor builds one paragraph: link text, then an image, then more link text with
        // the same target.
        red.SättLänk("http://127.0.0.1/sida", "före");
        red.InfogaBild(Bild.Läs(Png)!);
        red.FlyttaTill(red.Dokument.Slutet, false);
        red.SättLänk("http://127.0.0.1/sida", "efter");
        // U+FFFC stands for the image in paragraph text. The .odt reader must keep the second link
        // run after the image, not merge it before.
        Assert.Equal("före\uFFFCefter", Runt(red.Dokument, ".odt").Stycken[0].Text);

        // Understruken text med en överstrykning utan namn i Word följer schemats ordning.
        red.Markera(new Position(0, 0), new Position(0, 4));
        // Underline and a strikethrough value on "före" put both properties on the same run, so
        // the validator reports them if they are written out of schema order.
        red.Formatera(f => f with { Understruken = true, Överstrykning = 0xFF123456 });
        var docx = Path.Combine(_mapp, "ordning.docx");
        Skrivfil.Spara(red.Dokument, docx);
        using var paket = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(docx, false);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(paket));
    }

    [Fact]
    public void Textfilen_behåller_texten()
    {
        // Three lines with a tab, Swedish letters and €, which lies outside Latin-1. The .txt
        // round trip must keep all of them and give back three paragraphs.
        var dok = Textdokument.AvText("Hej på dig\n\tmed tabb\nåäö €");
        Assert.Equal(dok.AllText, Runt(dok, ".txt").AllText);
        Assert.Equal(3, Runt(dok, ".txt").Stycken.Count);
    }

    [Fact]
    public void Pdf_får_en_sida_per_sidbrytning()
    {
        // The rich document yields one PDF page before the break, so the page break plus "Sista
        // sidan" should give exactly two.
        var red = new Redigerare(RiktDokument());
        red.FlyttaTill(red.Dokument.Slutet, false);
        red.Sidbrytning();
        red.Skriv("Sista sidan");
        // Latin1 maps every byte to one char, so the binary PDF can be searched with a regex
        // without decoding failures.
        var pdf = System.Text.Encoding.Latin1.GetString(PdfExport.Skapa(red.Dokument));
        Assert.StartsWith("%PDF", pdf);
        // \b after Page keeps /Type /Pages, the page tree node, out of the count.
        Assert.Equal(2, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
    }
}
