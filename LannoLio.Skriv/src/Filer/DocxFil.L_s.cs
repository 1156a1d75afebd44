/*
 * Converts a .docx package into a Textdokument. It first walks the whole body once to tie each run
 * to the innermost comment range that is open around it. It then turns the body's paragraphs,
 * table rows and content-control blocks into Stycke values. Header, footer, page numbering and
 * page format come from the body's last section, and comments are attached only where their marked
 * position can be found. TolkaSidtext splits one header or footer paragraph into left, centre and
 * right text, while LäsSidformat and LäsAvstånd convert twips and 240ths of a line into
 * centimetres and line multiples. Warnings go into a set, so each distinct message is reported
 * once.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using V = DocumentFormat.OpenXml.Wordprocessing;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace LannoLio.Skriv.Filer;

public static partial class DocxFil
{

    public static Inläsning Läs(string sökväg)
    {
        var varningar = new HashSet<string>();
        // Keys are runs; values are "w" plus the comment number, the same form built for each
        // Comment below, so the two sides match as strings.
        var kommentarAv = new Dictionary<Run, string>();
        // Opened read-only, and the using disposes the package when Läs returns.
        using var dok = WordprocessingDocument.Open(sökväg, false);
        var huvud = dok.MainDocumentPart ?? throw new InvalidDataException("Filen innehåller inget dokument.");
        var body = huvud.Document?.Body ?? throw new InvalidDataException("Filen innehåller inget dokument.");
        // Holds the ids of ranges that have started but not yet ended. Descendants walks
        // depth-first, so starts, ends and runs are met in reading order.
        var kommentarIDriven = new List<string>();
        foreach (var e in body.Descendants())
        {
            if (e is CommentRangeStart start)
            {
                if (start.Id?.Value is {} id)
                    kommentarIDriven.Add(id);
                continue;
            }
            if (e is CommentRangeEnd ände)
            {
                if (ände.Id?.Value is {} id)
                    kommentarIDriven.Remove(id);
                continue;
            }
            if (e is not Run körning)
                continue;
            // A run takes the most recently opened id, so with nested ranges the inner comment
            // wins. The run holding the comment reference mark itself is never mapped.
            if (kommentarIDriven.Count > 0
                && !körning.Elements<CommentReference>().Any())
                kommentarAv[körning] = $"w{kommentarIDriven[^1]}";
        }
        // Style elements without an id are left out of the dictionary.
        var stilar = huvud.StyleDefinitionsPart?.Styles?.Elements<V.Style>()
            .Where(s => s.StyleId?.Value is not null)
            .ToDictionary(s => s.StyleId!.Value!, s => s) ?? [];
        var numrering = huvud.NumberingDefinitionsPart?.Numbering;

        var stycken = new List<Stycke>();
        // Slår upp stilar, listor, bilder och länkar mot paketets delar.
        var läsare = new Läsare
        {
            huvud = huvud, kommentarAv = kommentarAv, stilar = stilar, numrering = numrering,
            varningar = varningar,
        };
        foreach (var element in body.ChildElements)
        {
            // Only direct children of the body are visited, and kinds other than these three are
            // passed over. A content-control block contributes every paragraph nested anywhere
            // inside it. Läsare.Kommentar lets LäsStycken look up each run's comment id in the map
            // built above.
            if (element is Paragraph p)
                stycken.AddRange(LäsStycken(p, läsare.MallFörStil, läsare.ListtypFörStil, läsare.ListtypFörNumrering,
                    läsare.LäsBild, varningar, läsare.LänkAdress, läsare.Kommentar));
            else if (element is Table tabell)
                LäsTabell(tabell, stycken, läsare.MallFörStil, läsare.ListtypFörStil, läsare.ListtypFörNumrering,
                    läsare.LäsBild, varningar, läsare.LänkAdress, läsare.Kommentar);
            else if (element is SdtBlock sdt) // innehållsförteckningen ligger i ett inbyggt block
                foreach (var inre in sdt.Descendants<Paragraph>())
                    stycken.AddRange(LäsStycken(inre, läsare.MallFörStil, läsare.ListtypFörStil, läsare.ListtypFörNumrering,
                        läsare.LäsBild, varningar, läsare.LänkAdress, läsare.Kommentar));
        }

        // det sista stycket placeras inte i en tabellcell som stängs av ett stycke efter
        if (stycken.Count > 0 && stycken[^1].Cell is not null)
            stycken.Add(Stycke.Tomt);

        // dokumentets sista sektion: sidhuvud, sidfot, sidnumrering och sidformat
        var sektion = body.Elements<SectionProperties>().LastOrDefault();
        // A body with nothing readable still yields one empty paragraph.
        var dokument = new Textdokument(stycken.Count == 0 ? [Stycke.Tomt] : [.. stycken])
        {
            Sidhuvud = SidtextFör<HeaderReference, HeaderPart>(d => d.Header),
            Sidfot = SidtextFör<FooterReference, FooterPart>(d => d.Footer),
        };
        var titelsida = sektion?.GetFirstChild<TitlePage>();
        // A titlePg element without a val counts as on; only an explicit false turns it off.
        var egenFörstaSida = titelsida is not null && (titelsida.Val is null || titelsida.Val.Value);
        var startnummer = sektion?.GetFirstChild<PageNumberType>()?.Start?.Value;
        // A missing start value compares unequal to 0, so this flag is false only when numbering
        // explicitly starts at 0.
        dokument = dokument with
        {
            Sidnumrering = new Sidnumrering(egenFörstaSida, startnummer != 0),
            Sidformat = LäsSidformat(sektion),
        };

        var kommentarer = huvud.WordprocessingCommentsPart?.Comments;
        if (kommentarer is not null)
        {
            var lista = new List<Kommentar>();
            foreach (var kommentar in kommentarer.Elements<Comment>())
            {
                if (kommentar.Id?.Value is not {} nummer)
                    continue;
                var id = $"w{nummer}";
                // Comments for which KommentarensText finds no position are dropped.
                if (dokument.KommentarensText(id) is not {} läge)
                    continue;
                var (från, till) = läge;
                var text = string.Join("\n", kommentar.Elements<Paragraph>().Select(x => x.InnerText)).Trim();
                // The text is cut from the start paragraph using the end index. Object replacement
                // characters are removed, and the result is capped at 160 characters.
                var markerat = dokument.Stycken[från.Stycke].Text[från.Index..till.Index]
                    .Replace("\uFFFC", "").Trim();
                // The stored date is read as UTC and shown in local time; a missing date becomes
                // the time of reading.
                var tid = kommentar.Date?.Value is {} datum
                    ? new DateTimeOffset(DateTime.SpecifyKind(datum, DateTimeKind.Utc)).ToLocalTime()
                    : DateTimeOffset.Now;
                lista.Add(new Kommentar(id, text, kommentar.Author?.Value ?? "", tid,
                    markerat.Length > 160 ? markerat[..160] : markerat));
            }
            // Kommentarer is replaced only when the package has a comments part.
            dokument = dokument with { Kommentarer = [.. lista] };
        }
        return new Inläsning(dokument, varningar.ToList());

        // Sidhuvudet eller sidfoten som gäller för sidorna i allmänhet.
        Sidtext SidtextFör<TRef, TDel>(Func<TDel, OpenXmlElement?> rot)
            where TRef : HeaderFooterReferenceType where TDel : OpenXmlPart
        {
            TRef? referens = sektion?.Elements<TRef>()
                .FirstOrDefault(r => r.Type is null || r.Type.Value == HeaderFooterValues.Default);
            if (referens?.Id?.Value is not { } id)
                return Sidtext.Tom;
            try
            {
                return huvud.GetPartById(id) is TDel del && rot(del) is { } element
                    ? TolkaSidtext(element)
                    : Sidtext.Tom;
            }
            catch (ArgumentOutOfRangeException)
            {
                return Sidtext.Tom;
            }
        }
    }

    private static Sidtext TolkaSidtext(OpenXmlElement rot)
    {
        // Only the first paragraph with text or a field is read; later paragraphs are ignored.
        var stycke = rot.Descendants<Paragraph>().FirstOrDefault(x => x.InnerText.Length > 0
            || x.Descendants<SimpleField>().Any() || x.Descendants<FieldCode>().Any());
        bool ITabbar(OpenXmlElement t) => t.Parent is Tabs;
        if (stycke is null)
            return Sidtext.Tom;
        var skrev = new StringBuilder();
        // True between a field's separate and end marks, where the cached displayed result sits.
        // That result is skipped so the cleaned instruction stands in for it.
        var markering = false;
        foreach (var element in stycke.Descendants())
            switch (element)
            {
                case SimpleField fält:
                    skrev.Append(Fältplatshållare(fält.Instruction?.Value));
                    break;
                case FieldCode field:
                    skrev.Append(Fältplatshållare(field.Text));
                    break;
                case FieldChar typ:
                    if (typ.FieldCharType?.Value == FieldCharValues.Separate)
                        markering = true;
                    else if (typ.FieldCharType?.Value == FieldCharValues.End)
                        markering = false;
                    break;
                // Text inside a simple field is its cached result, so it is skipped for the same
                // reason.
                case Text text when !markering && !text.Ancestors<SimpleField>().Any():
                    skrev.Append(text.Text);
                    break;
                // Tab characters whose parent is a tab-stop list are not content.
                case TabChar when !ITabbar(element):
                    skrev.Append('\t');
                    break;
            }

        // Tabs split the line into sides, for example "Title\tPage\t3\tx" becomes ("Title",
        // "Page", "3 x").
        var delar = skrev.ToString().Split('\t');
        if (delar.Length >= 3)
            return new Sidtext(delar[0], delar[1], string.Join(" ", delar.Skip(2)));
        if (delar.Length == 2)
            return new Sidtext(delar[0], delar[1], "");
        // Text without tabs is placed by the paragraph's alignment, and falls back to the left.
        var justering = stycke.ParagraphProperties?.Justification?.Val?.Value;
        if (justering == JustificationValues.Center)
            return new Sidtext("", delar[0], "");
        if (justering == JustificationValues.Right || justering == JustificationValues.End)
            return new Sidtext("", "", delar[0]);
        return new Sidtext(delar[0], "", "");
    }

    /// <summary>
    /// Spaces are removed and the name lower-cased, so "Heading 2" matches heading2. Headings 4 to
    /// 6 fold into Rubrik3, and null or unknown names give Normal.
    /// </summary>
    private static Formatmall MallAvNamn(string? namn) => namn?.Replace(" ", "").ToLowerInvariant() switch
    {
        "title" or "titel" => Formatmall.Titel,
        "heading1" or "rubrik1" => Formatmall.Rubrik1,
        "heading2" or "rubrik2" => Formatmall.Rubrik2,
        "heading3" or "heading4" or "heading5" or "heading6"
            or "rubrik3" or "rubrik4" => Formatmall.Rubrik3,
        "quote" or "citat" or "quotations" or "blockquotation" or "intensequote" => Formatmall.Citat,
        _ => Formatmall.Normal,
    };

    private static Sidformat LäsSidformat(SectionProperties? sektion)
    {
        // There are 1440 twips per inch and 2.54 cm per inch, so 1417 twips gives 2.4994, which
        // rounds to 2.5. Missing or zero values take the default.
        double Cm(double? twips, double standard) =>
            twips is {} värde and > 0 ? Math.Round(värde / 1440.0 * 2.54, 2) : standard;
        var storlek = sektion?.GetFirstChild<PageSize>();
        var marginaler = sektion?.GetFirstChild<PageMargin>();
        // Landscape is taken from the orient attribute or, failing that, from width exceeding
        // height.
        var liggande = storlek?.Orient?.Value == PageOrientationValues.Landscape ||
            storlek?.Width?.Value is {} b && storlek?.Height?.Value is {} h && b > h;
        // Paper size is matched on unrounded centimetres; an A4 width of 11906 twips gives about
        // 21.0 cm.
        var papper = Sidformat.Närmast(storlek?.Width?.Value is {} w ? w / 1440.0 * 2.54 : null,
                                       storlek?.Height?.Value is {} höjd ? höjd / 1440.0 * 2.54 : null);
        var sidformat = new Sidformat(liggande,
            Cm(marginaler?.Top?.Value, 2.5), Cm(marginaler?.Bottom?.Value, 2.5),
            Cm(marginaler?.Left?.Value, 2.5), Cm(marginaler?.Right?.Value, 2.5)) { Papper = papper };
        // An invalid result falls back to the standard margins but keeps the orientation and paper
        // read here.
        return sidformat.ÄrGiltigt ? sidformat : Sidformat.Standard with { Liggande = liggande, Papper = papper };
    }
    private static Styckeavstånd LäsAvstånd(SpacingBetweenLines? sp, Mallinfo info)
    {
        // bara en egen avvikelse från mallens avstånd följer med
        double? Egen(double? v, double mallens) =>
            v is {} c && Math.Abs(c - mallens) > 0.01 ? c : null;
        if (sp is null)
            return Styckeavstånd.Standard;
        var rad = 1.0;
        // Line spacing is read only for the auto rule, where the value is in 240ths of a line.
        // Exact and at-least rules leave single spacing.
        if (sp.LineRule is null || sp.LineRule.Value == LineSpacingRuleValues.Auto)
            if (double.TryParse(sp.Line?.Value, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var linje) && linje > 0)
            {
                // For example, 276 gives 1.15, and 259 gives 1.08, which is then set to 1.
                rad = Math.Round(linje / 240.0, 2);
                if (rad is >= 1.07 and <= 1.09) rad = 1; // 1,08 räknas som enkelt radavstånd
                rad = Math.Clamp(rad, 0.5, 5);
            }
        return new Styckeavstånd(rad, Egen(TwipsTillPunkter(sp.Before?.Value), info.Före),
                                 Egen(TwipsTillPunkter(sp.After?.Value), info.Efter));
    }

    /// <summary>Innehållsförteckningens nivå för en formatmall, eller null.</summary>
    private static int? Innehållsnivå(string stilId)
    {
        // Returns 0 for the contents heading itself.
        if (stilId.Equals("TOCHeading", StringComparison.OrdinalIgnoreCase) ||
            stilId.StartsWith("Innehllsfrteckningsrubrik", StringComparison.OrdinalIgnoreCase))
            return 0;
        // "TOC2" gives 2 and "TOC5" is capped at 3. A bare "TOC" fails to parse and yields null.
        foreach (var pre in (string[])["TOC", "Innehll"])
            if (stilId.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(stilId[pre.Length..], out var n) && n is >= 1 and <= 9)
                return Math.Min(n, 3);
        return null;
    }
}
