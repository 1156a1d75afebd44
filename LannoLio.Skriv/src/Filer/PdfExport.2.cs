/*
 * Renders a Textdokument to PDF bytes with QuestPDF. Skapa builds one page template with size,
 * margins, header and footer, then walks the paragraph list. It sends each run of table paragraphs
 * to Tabellen and every other paragraph to Stycke. Tabellen groups consecutive paragraphs of the
 * same cell and calls Stycke for each one with the cell's usable width. Stycke works out spacing,
 * indentation and list markers, then hands the runs to Text, which applies alignment and character
 * formatting. Image data is converted once and cached per byte array.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Filer;

/// <summary>PDF-export via QuestPDF: sidformat med marginaler,
/// marginaljustering med elastiskt glappsutrymme, indrag och avstånd (FA4).</summary>
public static class PdfExport
{
    /// <summary>
    /// Passed to QuestPDF as a fallback list, so a missing family falls through to the next one; a
    /// run's own typeface is put in front of this list in Text.
    /// </summary>
    private static readonly string[] Typsnitt = ["Calibri", "Carlito", "Liberation Sans", "Arial", "DejaVu Sans"];
    private const float CellmarginalX = 5.4f; // Word-tabellens standard: 0,19 cm
    private const float CellmarginalY = 2.25f;
    /// <summary>
    /// Keyed by the byte array's reference, so a cached image lives only as long as its data array
    /// stays reachable.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], QuestPDF.Infrastructure.Image> Pdfbilder = [];

    static PdfExport()
    {
        // These settings are global and are set once, before any export; with the two throws
        // disabled, missing glyphs or fonts do not abort the export.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    public static void Spara(Textdokument dok, string sökväg) => File.WriteAllBytes(sökväg, Skapa(dok));

    public static byte[] Skapa(Textdokument dok) => Document.Create(doc => doc.Page(p =>
    {
        var sid = dok.Sidformat;
        p.Size(sid.Liggande ? PageSizes.A4.Landscape() : PageSizes.A4);
        p.MarginLeft((float)sid.Vänster, Unit.Centimetre);
        p.MarginRight((float)sid.Höger, Unit.Centimetre);
        // Converts the text width from centimetres to points, for example 16 cm / 2.54 * 72 ≈
        // 453.5 pt; Tabellen multiplies column shares by it.
        var textbredd = sid.Textbredd / 2.54 * 72; // punkter för tabellkolumnernas relativa bredder

        p.DefaultTextStyle(t => t.FontFamily(Typsnitt).FontSize(11));

        // SkipOnce leaves the header or footer off the first page only.
        IContainer Ensidig(IContainer c) => dok.Sidnumrering.DöljPåFörstaSidan ? c.SkipOnce() : c;
        // The header is as tall as the top margin, and its text is centred vertically within it.
        Ensidig(p.Header()).Height((float)sid.Överst, Unit.Centimetre).AlignMiddle().Element(c => Sidtext(c, dok.Sidhuvud, dok.Sidnumrering));

        p.Content().Column(kolumn =>
        {
            for (var i = 0; i < dok.Stycken.Count; i++)
            {
                // A break before the first paragraph is ignored, so the document never starts with
                // an empty page.
                if (i > 0 && dok.Stycken[i].NySidaFöre)
                    kolumn.Item().PageBreak();
                // Setting i to slut lets the loop's increment move to the first paragraph after
                // the table.
                if (dok.TabellVid(i) is var (start, slut))
                {
                    Tabellen(kolumn.Item().PaddingBottom(3), dok, start, slut, textbredd);
                    i = slut;
                    continue;
                }

                Stycke(kolumn, dok, i, textbredd);
            }
        });

        Ensidig(p.Footer()).Height((float)sid.Nederst, Unit.Centimetre).AlignMiddle().Element(c => Sidtext(c, dok.Sidfot, dok.Sidnumrering));
    })).GeneratePdf();

    private static void Sidtext(IContainer c, Sidtext text, Sidnumrering numrering)
    {
        // An empty header or footer leaves the container without content.
        if (text.ÄrTom)
            return;
        c.Row(rad =>
        {
            // Sidfältens vänster/mitten/höger i lika breda kolumner; annars skjuter ett långt högerfält in mittentexten.
            foreach (var (del, just) in (ReadOnlySpan<(string Text, int Just)>)
                [(text.Vänster, 0), (text.Mitten, 1), (text.Höger, 2)])
                rad.RelativeItem().Text(t =>
                {
                    if (just == 1) t.AlignCenter();
                    else if (just == 2) t.AlignRight();
                    t.DefaultTextStyle(s => s.FontSize(9).FontColor("#66727F"));
                    // Sidnumreringen följer formatet: räknas inte den första sidan dras den av från sidnumret (FO7)
                    var forsta = numrering.RäknaFörstaSidan ? 0 : 1;
                    // The capturing group keeps the placeholders in the result: "Sida {sida} av
                    // {sidor}" splits into "Sida ", "{sida}", " av ", "{sidor}", "", and empty
                    // pieces are skipped.
                    foreach (var bit in Regex.Split(del, @"(\{sida\}|\{sidor\})"))
                    {
                        if (bit == "{sida}")
                            t.CurrentPageNumber().Format(n => (n.GetValueOrDefault() - forsta).ToString());
                        else if (bit == "{sidor}")
                            t.TotalPages();
                        else if (bit.Length > 0)
                            t.Span(bit);
                    }
                });
        });
    }

    /// <summary>Sammanhängande celler i en tabell som ritas som ett QuestPDF-rutnät: kolumnbredden från modellen, ramarna alltid synliga, ett stycke per cell.</summary>
    private static void Tabellen(IContainer c, Textdokument dok, int start, int slut, double textbredd)
    {
        // The column layout comes from the table of the range's first cell.
        var tabell = dok.Stycken[start].Cell!.Tabell;
        c.Table(t =>
        {
            t.ColumnsDefinition(k =>
            {
                foreach (var bredd in tabell.Kolumnbredder)
                    k.RelativeColumn((float)bredd);
            });
            // The inner while loop advances i, so the for statement has no increment.
            for (var i = start; i <= slut;)
            {
                var plats = dok.Stycken[i].Cell!;
                var första = i;
                while (i <= slut && Cellplats.SammaCell(dok.Stycken[i].Cell, plats))
                    i++;
                var sista = i - 1;
                // The column index is clamped to the last column, and both horizontal paddings are
                // subtracted: a share of 0.25 × 453.5 pt − 10.8 gives about 102.6 pt.
                var bredd = tabell.Kolumnbredder[Math.Min(plats.Kolumn, tabell.Kolumner - 1)] * textbredd - 2 * CellmarginalX;
                // QuestPDF rows and columns count from 1, while the model counts from 0;
                // ShowEntire keeps a cell together on one page.
                t.Cell().Row((uint)plats.Rad + 1).Column((uint)Math.Min(plats.Kolumn, tabell.Kolumner - 1) + 1)
                    .Border(0.5f).BorderColor("#000000")
                    .PaddingHorizontal(CellmarginalX).PaddingVertical(CellmarginalY).ShowEntire()
                    .Column(k =>
                    {
                        for (var j = första; j <= sista; j++)
                            Stycke(k, dok, j, bredd);
                    });
            }
        });
    }

    private static void Stycke(ColumnDescriptor kolumn, Textdokument dok, int i, double tillgänglig)
    {
        var s = dok.Stycken[i];
        var info = Mallinfo.För(s.Mall);
        // A list item that follows one of the same list type gets no space above it.
        var fortsätter = i > 0 && s.Lista != Listtyp.Ingen && dok.Stycken[i - 1].Lista == s.Lista;
        // Between items of the same list, only 1.5 pt is left below instead of the style's space
        // after.
        var börjarNästa = s.Lista != Listtyp.Ingen && i + 1 < dok.Stycken.Count && dok.Stycken[i + 1].Lista == s.Lista;
        var tabellstartIFöre = s.Cell != null && (i == 0 || !Cellplats.SammaCell(dok.Stycken[i - 1].Cell, s.Cell));
        var tabellslutEfter = s.Cell != null && (i == dok.Stycken.Count - 1 || !Cellplats.SammaCell(dok.Stycken[i + 1].Cell, s.Cell));

        // Paragraphs inside a cell get no space above and none below the cell's last paragraph.
        // Nesting indents 36 pt per level for plain paragraphs and 18 pt per level for list items.
        var ram = kolumn.Item()
            .PaddingTop(i == 0 || fortsätter || tabellstartIFöre || s.Cell != null ? 0 : (float)s.Avstånd.FöreFör(info))
            .PaddingBottom(tabellslutEfter ? 0 : börjarNästa ? 1.5f : (float)s.Avstånd.EfterFör(info))
            .PaddingLeft((float)info.Indrag * 0.75f + (s.Lista == Listtyp.Ingen ? 36f : 18f) * s.Nivå);
        // En rubrik hålls ihop med början av texten efter; annars kunde en rubrik kvarstå längst ned på en sida med brödtexten högst upp på nästa.
        if (s.Mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3)
            ram = ram.EnsureSpace(60);
        // Mirrors the left padding, plus 18 pt for a list's marker column: list level 1 with no
        // style indent in 453.5 pt leaves 417.5 pt.
        var maxBredd = tillgänglig - info.Indrag * 0.75 - (s.Lista == Listtyp.Ingen ? 36 * s.Nivå : 18 * (s.Nivå + 1));

        // Innehållsförteckningsraden: texten och sidnumret i högermarginalen
        if (s.Innehåll is { Nivå: > 0} rad)
        {
            // Each contents level beyond the first indents another 18 pt, and the page number sits
            // in a fixed 36 pt column on the right.
            ram.PaddingLeft((rad.Nivå - 1) * 18f).Row(avsnitt =>
            {
                Text(avsnitt.RelativeItem(), s, info, maxBredd);
                avsnitt.ConstantItem(36).AlignRight().Text(rad.Sida.ToString(CultureInfo.InvariantCulture)).FontSize((float)info.Storlek);
            });
            return;
        }

        if (s.Lista == Listtyp.Ingen)
        {
            Text(ram, s, info, maxBredd);
            return;
        }
        ram.Row(rad =>
        {
            // Bullets vary with the level; numbered items use Listnummer followed by a dot.
            var tecken = s.Lista == Listtyp.Punkt ? Textdokument.Punkttecken(s.Nivå) : $"{dok.Listnummer(i)}.";
            rad.ConstantItem(18f).Text(tecken).FontSize((float)info.Storlek).FontColor(Hex(info.Färg));
            Text(rad.RelativeItem(), s, info, maxBredd);
        });
    }

    private static void Text(IContainer c, Stycke s, Mallinfo info, double maxBredd) => c.Text(t =>
    {
        switch (s.Justering)
        {
            case Styckejustering.Centrerad: t.AlignCenter(); break;
            case Styckejustering.Höger: t.AlignRight(); break;
            case Styckejustering.Marginaler: t.Justify(); break; // elastiskt glappsutrymme — FA4
            default: t.AlignLeft(); break;
        }
        t.DefaultTextStyle(x =>
        {
            x = x
                .FontSize((float)info.Storlek)
                .FontColor(Hex(info.Färg));
            // A factor of 1 keeps QuestPDF's default line height; otherwise it is scaled by 1.22,
            // so 1.5 becomes 1.83.
            if (s.Avstånd.Rad != 1)
                x = x.LineHeight((float)(s.Avstånd.Rad * 1.22));
            if (info.Fet) x = x.Bold();
            if (info.Kursiv) x = x.Italic();
            return x;
        });

        // A single space gives the empty line a font height.
        if (s.Längd == 0)
        {
            // Tomt stycke: en tom rad, men stycket får höjd enligt sin radavstånds- och avståndsinställning (F2)
            t.Span(" ");
            return;
        }
        foreach (var bit in s.Bitar)
        {
            if (bit.Bild is { } bild)
            {
                // Images are only ever shrunk: a 600-wide image with 400 available scales by
                // 0.667, and its height scales by the same factor.
                var skala = Math.Min(1, maxBredd / bild.Bredd);
                t.Element(e => e.Width((float)(bild.Bredd * skala)).Height((float)(bild.Höjd * skala))
                    .Image(Pdfbild(bild)).FitArea(),
                    TextInjectedElementAlignment.AboveBaseline);
                continue;
            }
            var f = bit.Format;
            // Tabs become four spaces.
            var span = f.Länk is { } mål
                ? t.Hyperlink(bit.Text.Replace("\t", "    "), mål).Underline()
                : t.Span(bit.Text.Replace("\t", "    "));
            // The default link colour applies only when the run has no colour of its own.
            if (f.Länk != null && f.Färg == null)
                span = span.FontColor(Hex(0xFF0563C1)); // Word-länkens standardfärg
            if (f.Storlek is { } storlek)
                span = span.FontSize((float)storlek);
            if (f.Färg is { } färg)
                span = span.FontColor(Hex(färg));
            if (f.Fet) span = span.Bold();
            if (f.Kursiv) span = span.Italic();
            if (f.Understruken) span = span.Underline();
            if (f.Genomstruken) span = span.Strikethrough();
            if (f.Överstrykning is { } markering)
                span = span.BackgroundColor(Hex(markering));
            // The run's typeface is tried first, then the standard chain.
            if (f.Typsnitt is { } typsnitt)
                span = span.FontFamily([typsnitt, .. Typsnitt]);
        }
    });

    /// <summary>Bilddatat omvandlas en gång till en QuestPDF-bild, som återanvänds så länge datat finns kvar.</summary>
    private static Image Pdfbild(Bild bild) => Pdfbilder.GetValue(bild.Data, Image.FromBinaryData);

    /// <summary>
    /// Drops the alpha byte: 0xFF0563C1 becomes "#0563C1".
    /// </summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
}
