/*
 * Turns one OpenXML paragraph into one or more editor paragraphs, produced lazily. Style, list,
 * level, alignment, spacing, page-break-before and top border are resolved once from the paragraph
 * properties. The runs are then walked in order, and their text and images are appended with each
 * run's format. A page break inside a run yields the paragraph built so far and starts a fresh one
 * with the same layout. Table-of-contents styles are post-processed on the last piece only.
 */
namespace LannoLio.Skriv.Filer;

using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;

public static partial class DocxFil
{
    /// <summary>
    /// Läser ett stycke ur dokumentet som en lat sekvens av <see cref="Stycke"/>:
    /// en sidbrytning inne i stycket delar det i flera.
    /// <paramref name="varningar"/> fylls på först när sekvensen itereras.
    /// </summary>
    private static IEnumerable<Stycke> LäsStycken(
        Paragraph p,
        Func<string?, int, Formatmall> mallFör,
        Func<string?, Listtyp?> listaFörStil,
        Func<int, Listtyp> listtyp,
        Func<Drawing, Bild?> läsBild,
        HashSet<string> varningar,
        Func<string, string?> länkFör,
        Func<Run, string?>? kommentarFör = null)
    {
        var pp = p.ParagraphProperties;
        var stilId = pp?.ParagraphStyleId?.Val?.Value;

        Formatmall mall = mallFör(stilId, 0);
        // An explicit numbering id of 0 means "no list" and overrides any list the style would
        // give; only a missing id falls back to the style.
        Listtyp lista = pp?.NumberingProperties?.NumberingId?.Val?.Value is { } ni
            ? (ni != 0 ? listtyp(ni) : Listtyp.Ingen)
            : listaFörStil(stilId) ?? Listtyp.Ingen;
        // Without a list, the level comes from the left (or start) indent, and only for the Normal
        // template: each 720 units of indent count as one level, so "1080" gives 1.5, which rounds
        // away from zero to 2.
        int nivå = lista == Listtyp.Ingen
            ? int.TryParse(pp?.Indentation?.Left?.Value ?? pp?.Indentation?.Start?.Value, out var indrag)
              && mall == Formatmall.Normal
                ? (int)Math.Round(indrag / 720.0, MidpointRounding.AwayFromZero)
                : 0
            : pp?.NumberingProperties?.NumberingLevelReference?.Val?.Value ?? 0;
        // Keeps levels from numbering or large indents in the 0–8 range.
        nivå = Math.Clamp(nivå, 0, Stycke.MaxNivå);

        // The switch value itself is not matched; each arm tests the value in its guard, so null
        // and any unlisted value fall through to left.
        Styckejustering justering = pp?.Justification?.Val?.Value switch
        {
            _ when pp?.Justification?.Val?.Value == JustificationValues.Center
                => Styckejustering.Centrerad,
            _ when pp?.Justification?.Val?.Value == JustificationValues.Right
                || pp?.Justification?.Val?.Value == JustificationValues.End
                => Styckejustering.Höger,
            _ when pp?.Justification?.Val?.Value == JustificationValues.Both
                || pp?.Justification?.Val?.Value == JustificationValues.Distribute
                => Styckejustering.Marginaler,
            _ => Styckejustering.Vänster,
        };

        var avstånd = LäsAvstånd(pp?.SpacingBetweenLines, Mallinfo.För(mall));
        // A page-break-before element with no value counts as on.
        bool nySida = pp?.PageBreakBefore is { } sidbrytning
            && (sidbrytning.Val?.Value ?? true);
        var stycke = new Stycke
        {
            Mall = mall,
            Justering = justering,
            Lista = lista,
            Nivå = nivå,
            Avstånd = avstånd,
            NySidaFöre = nySida,
            LinjeFöre = pp?.ParagraphBorders?.TopBorder?.Val?.Value is { } linje
                && linje != BorderValues.Nil && linje != BorderValues.None,
        };

        double pt = Mallinfo.För(mall).Storlek;

        foreach (var run in p.Descendants<Run>())
        {
            // Borttaget men ännu inte förkastat – visas inte.
            if (run.Ancestors<DeletedRun>().Any())
                continue;
            // The warning text is the same for every run, so the set holds it once however many
            // VML pictures occur.
            if (run.Descendants<Picture>().Any(vml => vml.HasChildren))        // VML
                varningar.Add(
                    "Dokumentet innehåller bilder i ett äldre format (VML). "
                    + "De visas inte och följer inte med om du sparar.");

            var format = Format(run.RunProperties, pt);
            // Inside a hyperlink whose relationship id resolves, the run gets the link and loses
            // underline, and one specific colour is dropped so the link keeps no explicit colour.
            if (run.Ancestors<Hyperlink>().FirstOrDefault()?.Id?.Value is { } rId
                && länkFör(rId) is { } länk)
                format = format with { Länk = länk, Färg = format.Färg == Teckenformat.Länkfärg
                    ? (uint?)null : format.Färg, Understruken = false };
            if (kommentarFör?.Invoke(run) is { } kommentar)
                format = format with { Kommentar = kommentar };

            // StringBuilder för att undvika O(stycke²)-allokering
            var sb = new StringBuilder();

            // Flushes buffered text as one insertion with this run's format; it must run before a
            // yield or an image insert so that content stays in document order.
            void Tömm()
            {
                if (sb.Length > 0)
                {
                    stycke = stycke.Infoga(stycke.Längd, sb.ToString(), format);
                    sb.Clear();
                }
            }

            foreach (var el in run.ChildElements)
            {
                switch (el)
                {
                    case Text t: sb.Append(t.Text); break;
                    case TabChar: sb.Append('\t'); break;
                    // This guarded case must come before the plain Break case below, or page
                    // breaks would become newlines.
                    case DocumentFormat.OpenXml.Wordprocessing.Break br
                        when br.Type?.Value == BreakValues.Page:
                        Tömm();
                        yield return stycke;
                        // The continuation copies layout but always starts on a new page and does
                        // not carry over the top-border flag.
                        stycke = new Stycke
                        {
                            Mall = mall,
                            Justering = justering,
                            Lista = lista,
                            Nivå = nivå,
                            Avstånd = avstånd,
                            NySidaFöre = true,
                        };
                        break;
                    case DocumentFormat.OpenXml.Wordprocessing.Break:
                    case CarriageReturn: sb.Append('\n'); break;
                    case NoBreakHyphen: sb.Append('-'); break;
                    case Drawing d:
                        if (läsBild(d) is { } bild)
                        {
                            Tömm();
                            stycke = stycke.InfogaBild(stycke.Längd, bild, format);
                        }
                        break;
                    // Only Choice branches are searched, and only the first drawing found is used.
                    case AlternateContent ac:
                        Drawing? artd = ac.Elements<AlternateContentChoice>()
                            .SelectMany(val => val.Descendants<Drawing>())
                            .FirstOrDefault();
                        if (artd is { } artDrawing && läsBild(artDrawing) is { } artBild)
                        {
                            Tömm();
                            stycke = stycke.InfogaBild(stycke.Längd, artBild, format);
                        }
                        break;
                }
            }

            Tömm();
        }

        // För innehållsförteckningar: gör om "\t<sida>" i slutet till sidsiffran.
        if (stilId is not null && Innehållsnivå(stilId) is { } innehållsnivå)
        {
            int sida = 0;
            // Example: "Intro\t12" gives t = 5, n = 12, the page becomes 12 and the text is cut to
            // "Intro".
            int t = stycke.Text.LastIndexOf('\t');
            // Level 0 entries never take a page number and keep their text whole.
            if (innehållsnivå > 0 && t >= 0
                && int.TryParse(stycke.Text[(t + 1)..].Trim(), out int n))
            {
                sida = n;
                stycke = stycke.TaBort(t, stycke.Längd);
            }
            // Table-of-contents lines are always shown with the Normal template at level 0,
            // whatever style or indent they had.
            stycke = stycke with { Innehåll = new Innehållsrad(innehållsnivå, sida),
                Mall = Formatmall.Normal, Nivå = 0 };
        }

        // Always yields the final piece, even an empty one, so a paragraph with no runs still
        // produces one paragraph.
        yield return stycke;
    }
}
