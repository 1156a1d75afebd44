/*
 * Renders a Textdokument to PDF bytes with QuestPDF, using one page template for the whole
 * document. Skapa sets the page size, margins, colour and header/footer, then walks the paragraphs
 * in order. A run of paragraphs that makes up a table goes to Tabellen, which groups them by cell
 * and lays each cell out through Stycke; other paragraphs go straight to Stycke. Stycke works out
 * spacing, indent and list markers, and Text applies the run formatting. The available width in
 * points is passed down to each paragraph so that images can be scaled to fit.
 */
using LannoLio.Skriv.Modell;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace LannoLio.Skriv.Filer;

/// <summary>Exporterar ett textdokument till PDF via QuestPDF.</summary>
public static class PdfExport
{
    private const float CellmarginalX = 5.4f;
    private const float CellmarginalY = 2.25f;

    /// <summary>
    /// QuestPDF settings are global, and this runs once before the class is first used. With the
    /// two flags off, missing glyphs or font families do not throw.
    /// </summary>
    static PdfExport()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    public static void Spara(Textdokument dok, string sökväg) => File.WriteAllBytes(sökväg, Skapa(dok));

    public static byte[] Skapa(Textdokument dok) => Document.Create(d => d.Page(p =>
    {
        // When DöljPåFörstaSidan is set, SkipOnce leaves the header or footer off the first page
        // only.
        IContainer HoppaFörsta(IContainer c) => dok.Sidnumrering.DöljPåFörstaSidan ? c.SkipOnce() : c;

        var f = dok.Sidformat;
        p.Size((float)f.Bredd, (float)f.Höjd, Unit.Centimetre);
        p.MarginLeft((float)f.Vänster, Unit.Centimetre);
        p.MarginRight((float)f.Höger, Unit.Centimetre);
        // Converts the text width from centimetres to points. For example, 16 cm gives 16 / 2.54 *
        // 72 ≈ 453.5 pt.
        var textbredd = f.Textbredd / 2.54 * 72;
        p.DefaultTextStyle(t => t.FontFamily(Typsnitt).FontSize(11));
        if (dok.Tema.Sidfärg is { } sidfärg) p.PageColor(Hex(sidfärg));

        HoppaFörsta(p.Header()).Height((float)f.Överst, Unit.Centimetre).AlignMiddle()
            .Element(c => Sidtext(c, dok.Sidhuvud, dok.Sidnumrering));
        p.Content().Column(kolumn =>
        {
            for (var i = 0; i < dok.Stycken.Count; i++)
            {
                // The first paragraph never gets a break, so the output cannot start with a page
                // break.
                if (i > 0 && dok.Stycken[i].NySidaFöre) kolumn.Item().PageBreak();
                if (dok.Stycken[i].LinjeFöre)
                    kolumn.Item().PaddingVertical(6).LineHorizontal(0.75f).LineColor("#C9D1D9");
                // TabellVid gives the first and last paragraph index of a table. Setting i to slut
                // makes the loop's increment continue after the table.
                if (dok.TabellVid(i) is var (start, slut))
                {
                    Tabellen(kolumn.Item().PaddingBottom(3), dok, start, slut, textbredd);
                    i = slut;
                }
                else Stycke(kolumn, dok, i, textbredd);
            }
        });
        HoppaFörsta(p.Footer()).Height((float)f.Nederst, Unit.Centimetre).AlignMiddle()
            .Element(c => Sidtext(c, dok.Sidfot, dok.Sidnumrering));
    })).GeneratePdf();

    private static void Sidtext(IContainer c, Sidtext text, Sidnumrering numrering)
    {
        // An empty Sidtext adds no content, but the header or footer still keeps its fixed height.
        if (text.ÄrTom) return;
        c.Row(rad =>
        {
            // The numbers 0, 1 and 2 choose left, centre or right alignment. Each of the three
            // parts gets an equal share of the row.
            foreach (var (del, just) in new[] { (text.Vänster, 0), (text.Mitten, 1), (text.Höger, 2) })
                rad.RelativeItem().Text(t =>
                {
                    if (just == 1) t.AlignCenter();
                    else if (just == 2) t.AlignRight();
                    t.DefaultTextStyle(s => s.FontSize(9).FontColor("#66727F"));
                    // The capturing group keeps the placeholders as separate pieces. "Sida {sida}
                    // av {sidor}" splits into "Sida ", "{sida}", " av ", "{sidor}" and a trailing
                    // "", and empty pieces are skipped.
                    foreach (var bit in System.Text.RegularExpressions.Regex.Split(del, "(\\{sida\\}|\\{sidor\\})"))
                        if (bit == "{sida}")
                            t.CurrentPageNumber().Format(n => (n.GetValueOrDefault()
                                - (numrering.RäknaFörstaSidan ? 0 : 1)).ToString());
                        else if (bit == "{sidor}") t.TotalPages();
                        else if (bit.Length > 0) t.Span(bit);
                });
        });
    }

    private static void Tabellen(IContainer c, Textdokument dok, int start, int slut, double textbredd)
    {
        var tabell = dok.Stycken[start].Cell!.Tabell;
        // The table style decides which of the four borders every cell gets.
        var (över, under, vänster, höger) = Tabellutseende.Kanter(tabell.Stil);
        c.Table(t =>
        {
            t.ColumnsDefinition(k => { foreach (var s in tabell.Kolumnbredder) k.RelativeColumn((float)s); });
            for (var i = start; i <= slut; )
            {
                var cell = dok.Stycken[i].Cell!;
                var första = i;
                while (i <= slut && Cellplats.SammaCell(dok.Stycken[i].Cell, cell)) i++;
                var sista = i - 1;
                // The column is clamped to the last column, so a cell with too high an index still
                // lands in the table.
                var kol = Math.Min(cell.Kolumn, tabell.Kolumner - 1);
                // Cells covered by another cell's span are skipped. i has already advanced, so the
                // loop cannot stall here.
                if (tabell.ÄrTäckt(cell.Rad, kol)) continue;
                var spann = tabell.SpannVid(cell.Rad, kol);
                var kolSpann = Math.Min(spann?.Kolumner ?? 1, tabell.Kolumner - kol);
                var radSpann = spann?.Rader ?? 1;
                // Kolumnbredder are multiplied by the text width, minus both cell paddings. Two
                // columns of 0.5 with a 453.5 pt text width give 226.75 − 10.8 ≈ 216 pt for one
                // cell.
                var bredd = tabell.Kolumnbredder.Skip(kol).Take(kolSpann).Sum() * textbredd - CellmarginalX * 2;
                // QuestPDF rows and columns start at 1, while Rad and Kolumn start at 0.
                var ruta = t.Cell().Row((uint)(cell.Rad + 1)).Column((uint)(kol + 1));
                if (kolSpann > 1) ruta.ColumnSpan((uint)kolSpann);
                if (radSpann > 1) ruta.RowSpan((uint)radSpann);
                IContainer innehåll = ruta;
                if (Tabellutseende.Fyllning(tabell, cell.Rad, kol) is { } fyllning)
                    innehåll = innehåll.Background("#" + (fyllning & 0xFFFFFF).ToString("X6"));
                if (över) innehåll = innehåll.BorderTop(0.5f);
                if (under) innehåll = innehåll.BorderBottom(0.5f);
                if (vänster) innehåll = innehåll.BorderLeft(0.5f);
                if (höger) innehåll = innehåll.BorderRight(0.5f);
                innehåll.BorderColor("#000000").PaddingHorizontal(CellmarginalX)
                    .PaddingVertical(CellmarginalY).ShowEntire().Column(k =>
                    {
                        for (var j = första; j <= sista; j++) Stycke(k, dok, j, bredd);
                    });
            }
        });
    }

    private static void Stycke(QuestPDF.Fluent.ColumnDescriptor kolumn, Textdokument dok, int i, double tillgänglig)
    {
        var s = dok.Stycken[i];
        var info = Mallinfo.För(s.Mall, dok.Tema);
        // A paragraph that continues the same list type as the one before gets no top spacing. If
        // the next paragraph continues the list, only 1.5 pt goes below.
        var sammaList = i > 0 && s.Lista != Listtyp.Ingen && dok.Stycken[i - 1].Lista == s.Lista;
        var nästaList = s.Lista != Listtyp.Ingen && i + 1 < dok.Stycken.Count
                        && dok.Stycken[i + 1].Lista == s.Lista;
        // förstICell and slut mark the first and last paragraph in a cell. The last one gets no bottom
        // spacing.
        var förstICell = s.Cell != null && (i == 0 || !Cellplats.SammaCell(dok.Stycken[i - 1].Cell, s.Cell));
        var slut = s.Cell != null && (i == dok.Stycken.Count - 1
                   || !Cellplats.SammaCell(dok.Stycken[i + 1].Cell, s.Cell));
        // The left indent is Indrag × 0.75 plus 36 pt per level, or 18 pt per level in a list.
        var ruta = kolumn.Item().PaddingTop(i == 0 || sammaList || förstICell || s.Cell != null ? 0 : (float)s.Avstånd.FöreFör(info))
            .PaddingBottom(slut ? 0 : nästaList ? 1.5f : (float)s.Avstånd.EfterFör(info))
            .PaddingLeft((float)info.Indrag * 0.75f + (s.Lista == Listtyp.Ingen ? 36 : 18) * s.Nivå);
        // EnsureSpace(60) moves a heading to the next page when less than 60 pt remain.
        if (s.Mall is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3)
            ruta = ruta.EnsureSpace(60);
        // A list paragraph also loses the 18 pt marker column. For example, a 453.5 pt width with
        // a bullet at level 1 and no Indrag leaves 453.5 − 36 = 417.5 pt for images.
        var maxBredd = tillgänglig - info.Indrag * 0.75
                       - (s.Lista == Listtyp.Ingen ? 36 * s.Nivå : 18 * (s.Nivå + 1));
        // When Innehåll has a level, the text is set with a right-aligned page number in a 36 pt
        // column, indented 18 pt per level beyond the first.
        if (s.Innehåll is { Nivå: > 0 } inre)
        {
            ruta.PaddingLeft((float)((inre.Nivå - 1) * 18))
                .Row(rad =>
                {
                    Text(rad.RelativeItem(), s, info, maxBredd);
                    rad.ConstantItem(36).AlignRight().Text(inre.Sida.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .FontSize((float)info.Storlek);
                });
        }
        else if (s.Lista == Listtyp.Ingen) Text(ruta, s, info, maxBredd);
        else ruta.Row(rad =>
        {
            // Bullets take their character from the level. Numbered items get Listnummer followed
            // by a period.
            var prefix = s.Lista == Listtyp.Punkt ? Textdokument.Punkttecken(s.Nivå) : $"{dok.Listnummer(i)}.";
            rad.ConstantItem(18).Text(prefix).FontSize((float)info.Storlek).FontColor(Hex(info.Färg));
            Text(rad.RelativeItem(), s, info, maxBredd);
        });
    }

    private static void Text(IContainer c, Stycke s, Mallinfo info, double maxBredd)
    {
        c.Text(t =>
        {
            switch (s.Justering)
            {
                case Styckejustering.Centrerad: t.AlignCenter(); break;
                case Styckejustering.Höger: t.AlignRight(); break;
                case Styckejustering.Marginaler: t.Justify(); break;
                default: t.AlignLeft(); break;
            }
            t.DefaultTextStyle(x =>
            {
                x = x.FontSize((float)info.Storlek).FontColor(Hex(info.Färg));
                // The line height is set only when the spacing is not 1. For example, 1.5 becomes
                // 1.5 × 1.22 = 1.83.
                if (s.Avstånd.Rad != 1) x = x.LineHeight((float)(s.Avstånd.Rad * 1.22));
                // The theme's comma-separated font list comes first, and the fixed fallback list
                // is appended after it.
                if (Dokumenttema.Typsnittslista(info.Typsnitt) is { } typ)
                    x = x.FontFamily([.. typ.Split(", "), .. Typsnitt]);
                if (info.Fet) x = x.Bold();
                if (info.Kursiv) x = x.Italic();
                return x;
            });
            // An empty paragraph gets a single space so it still takes up one line.
            if (s.Längd == 0) { t.Span(" "); return; }
            foreach (var bit in s.Bitar)
                if (bit.Bild is { } bild)
                {
                    // Images are only scaled down, never up. A 600 pt wide image with maxBredd
                    // 417.5 gets a scale of about 0.696, and its height is scaled the same way.
                    var skala = Math.Min(1, maxBredd / bild.Bredd);
                    t.Element(e => e.Width((float)(bild.Bredd * skala)).Height((float)(bild.Höjd * skala))
                        .Image(Pdfbild(bild)).FitArea());
                }
                else
                {
                    var form = bit.Format;
                    // Tabs are replaced by four spaces.
                    var span = form.Länk is { } länk
                        ? t.Hyperlink(bit.Text.Replace("\t", "    "), länk)
                        : t.Span(bit.Text.Replace("\t", "    "));
                    if (form.Länk != null)
                    {
                        span.Underline();
                        // A link gets its fixed colour only when the run has no colour of its own.
                        if (form.Färg == null) span.FontColor(Hex(Teckenformat.Länkfärg));
                    }
                    if (form.Storlek is { } st) span.FontSize((float)st);
                    if (form.Färg is { } färg) span.FontColor(Hex(färg));
                    if (form.Fet) span.Bold();
                    if (form.Kursiv) span.Italic();
                    if (form.Understruken) span.Underline();
                    if (form.Genomstruken) span.Strikethrough();
                    if (form.Överstrykning is { } över) span.BackgroundColor(Hex(över));
                    if (form.Typsnitt is { } ty) span.FontFamily([ty, .. Typsnitt]);
                }
        });
    }

    /// <summary>
    /// The fallback order appended after every chosen font family.
    /// </summary>
    private static readonly string[] Typsnitt = ["Calibri", "Carlito", "Liberation Sans", "Arial", "DejaVu Sans"];

    /// <summary>
    /// The table is keyed by the byte array reference, so the same image data is decoded once. An
    /// entry lasts only as long as its array is alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Image> Pdfbilder = new();

    private static Image Pdfbild(Bild bild) => Pdfbilder.GetValue(bild.Data, Image.FromBinaryData);

    /// <summary>
    /// Drops the alpha byte and formats the colour with the invariant culture.
    /// </summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture);
}
