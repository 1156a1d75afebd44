/*
 * Builds a Word paragraph from a model paragraph. SkrivStycke first fills a ParagraphProperties
 * element in a fixed order, then adds runs while wrapping them in comment ranges and hyperlinks. It
 * shares list ids, the previous list type and an image counter across calls, so paragraphs must be
 * written in document order. Small matcher classes each hold one value and compare items against
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace LannoLio.Skriv.Filer;

public static partial class DocxFil
{
    private sealed partial class StyckeSkrivare
    {
        // Skrivningens tillstånd, satt av Skriv: dokumentet, paketets delar och tabeller, och det
        // som delas mellan stycken (listornas id, föregående listtyp, bildnumret).
        public Textdokument dok = null!;
        public MainDocumentPart huvud = null!;
        public List<NumberingInstance> nummer = null!;
        public Dictionary<byte[], string> bilddelar = null!;
        public Dictionary<string, string?> länkar = null!;
        public Dictionary<string, int> kommentarnr = null!;
        public int textbredd;
        public int? punktlista;
        public int? numreradLista;
        public Modell.Listtyp föregående = Modell.Listtyp.Ingen;
        public uint bildnr;

        /// <summary>En ny listinstans för den abstrakta numreringen (0 punkt, 1 numrerad).</summary>
        private int NyLista(int abstraktId) => SkapaOmstart(nummer, abstraktId);
        private int KommentarNr(string id) => KommentarsnumretFör(kommentarnr, id);
        private string BildrelationFör(Modell.Bild bild) => SkapaBildrelation(huvud, bilddelar, bild);
        private string? LänkrelationFör(string url) => SkapaHyperlänkrelation(huvud, länkar, url);

        /// <summary>
        /// förstICell and sistICell zero the space before the first paragraph and after the last
        /// paragraph in a table cell, so cell padding alone sets the gap.
        /// </summary>
        internal Paragraph SkrivStycke(Modell.Stycke s, bool förstICell, bool sistICell)
        {
            // Properties are appended in the element order that the WordprocessingML schema
            // requires, so moving a block can give a file Word refuses to open.
            var b = new ParagraphProperties();
            if (s.Innehåll != null)
            {
                // A contents entry gets its style from its level, so level 0 gets the heading
                // style and level 2 gets "TOC2". This takes priority over Mall.
                b.Append(new ParagraphStyleId { Val = s.Innehåll.Nivå == 0
                    ? "TOCHeading" : "TOC" + s.Innehåll.Nivå });
            }
            else if (s.Mall != 0)
            {
                b.Append(new ParagraphStyleId { Val = Mallar[s.Mall].Item1 });
            }
            if (s.NySidaFöre) b.Append(new PageBreakBefore());
            if (s.Lista != Modell.Listtyp.Ingen)
            {
                int numId;
                // Every bullet paragraph shares one id for the whole document. A numbered
                // paragraph keeps the current id only while the previous paragraph was also
                // numbered, so any other paragraph in between restarts the numbering under a new
                // id.
                if (s.Lista == Modell.Listtyp.Punkt)
                    numId = punktlista ??= NyLista(0);
                else if (föregående == Modell.Listtyp.Numrerad && numreradLista != null)
                    numId = numreradLista.Value;
                else
                    numId = (numreradLista = NyLista(1)).Value;
                b.Append(new NumberingProperties(
                    new NumberingLevelReference { Val = s.Nivå },
                    new NumberingId { Val = numId }));
            }
            if (s.LinjeFöre)
                b.Append(new ParagraphBorders(new W.TopBorder
                {
                    Val = BorderValues.Single,
                    Size = 6,
                    Space = 6,
                    Color = "C9D1D9"
                }));
            // Contents entries below the heading get a right tab at the full text width with a dot
            // leader, and the page number is placed on that tab.
            if (s.Innehåll is { Nivå: > 0 })
            {
                b.Append(new Tabs(new TabStop
                {
                    Val = TabStopValues.Right,
                    Leader = TabStopLeaderCharValues.Dot,
                    Position = textbredd
                }));
            }
            // The spacing element is written only when something differs from the style defaults.
            // A null Före or Efter leaves that side to the style.
            if (förstICell || sistICell || s.Avstånd != Modell.Styckeavstånd.Standard)
            {
                var avstånd = new SpacingBetweenLines();
                if (förstICell) avstånd.Before = "0";
                else if (s.Avstånd.Före is { } f) avstånd.Before = Twips(f);
                if (sistICell) avstånd.After = "0";
                else if (s.Avstånd.Efter is { } e) avstånd.After = Twips(e);
                if (s.Avstånd.Rad != 1)
                {
                    // Line spacing is counted in 240ths of a line with the Auto rule, so Rad 1.5
                    // gives 360.
                    avstånd.Line = ((int)Math.Round(s.Avstånd.Rad * 240))
                        .ToString(CultureInfo.InvariantCulture);
                    avstånd.LineRule = LineSpacingRuleValues.Auto;
                }
                b.Append(avstånd);
            }
            // A plain paragraph is indented 720 twips per level, so Nivå 2 gives 1440. This case
            // and the next one never both apply, because one needs Innehåll to be null and the
            // other needs it set.
            if (s.Lista == Modell.Listtyp.Ingen && s.Innehåll == null && s.Nivå > 0)
            {
                b.Append(new Indentation { Left = (720 * s.Nivå).ToString(CultureInfo.InvariantCulture) });
            }
            if (s.Innehåll is { Nivå: > 1 } i)
            {
                // Contents entries are indented 360 twips for each level below 1, so level 3 gives
                // 720.
                b.Append(new Indentation
                {
                    Left = ((int)(360.0 * (i.Nivå - 1))).ToString(CultureInfo.InvariantCulture)
                });
            }
            if (s.Justering != Modell.Styckejustering.Vänster)
            {
                b.Append(new Justification
                {
                    Val = s.Justering switch
                    {
                        Modell.Styckejustering.Centrerad => JustificationValues.Center,
                        Modell.Styckejustering.Höger => JustificationValues.Right,
                        _ => JustificationValues.Both
                    }
                });
            }
            // This is updated for every paragraph, including paragraphs without a list, which is
            // what breaks numbering continuity in the list code above.
            föregående = s.Lista;
            var p = new Paragraph(b);
            Hyperlink? länk = null;
            string? öppen = null;
            foreach (var bit in s.Bitar)
            {
                // When the comment changes between bits, the open range is closed. A new range
                // opens only if the comment id exists in dok.Kommentarer, and runs for unknown ids
                // stay outside any range.
                if (bit.Format.Kommentar != öppen)
                {
                    var kid = bit.Format.Kommentar;
                    Stäng(p);
                    if (kid != null && dok.Kommentarer.Any(k => k.Id == kid))
                    {
                        p.Append(new CommentRangeStart { Id = KommentarNr(kid).ToString(CultureInfo.InvariantCulture) });
                        öppen = kid;
                        // The link is reset so a hyperlink never crosses a comment range boundary.
                        länk = null;
                    }
                }
                var bild = bit.Bild;
                var run = bild == null
                    ? Run(bit)
                    : Bildrun(bit, BildrelationFör(bild), ++bildnr);
                if (bit.Format.Länk is { } url && LänkrelationFör(url) is { } relId)
                {
                    // Consecutive runs share one Hyperlink while the value from LänkrelationFör
                    // stays the same. A run without a link ends the grouping.
                    if (länk?.Id?.Value != relId)
                    {
                        p.Append(länk = new Hyperlink { Id = relId, History = true });
                    }
                    länk.Append(run);
                }
                else
                {
                    länk = null;
                    p.Append(run);
                }
            }
            // This closes a range that was still open at the last bit, so that it ends before the
            // page number run.
            Stäng(p);
            if (s.Innehåll is { Nivå: > 0 } rad)
            {
                p.Append(new Run(new TabChar()), new Run(new Text(rad.Sida.ToString(CultureInfo.InvariantCulture))));
            }
            return p;

            void Stäng(Paragraph p)
            {
                // This adds the range end and the reference run, then clears both the open comment
                // and the current link.
                if (öppen == null) return;
                var nr = KommentarNr(öppen).ToString(CultureInfo.InvariantCulture);
                p.Append(new CommentRangeEnd { Id = nr }, new Run(new CommentReference { Id = nr }));
                öppen = null;
                länk = null;
            }
        }
    }

    /// <summary>
    /// Holds one comment id and matches comments whose Id equals it.
    /// </summary>
    private sealed class KommentarSökning
    {
        public string? kid;

        internal bool Matchar(Modell.Kommentar k)
        {
            return k.Id == kid;
        }
    }

    private sealed class KommentarIdSökning
    {
        public string? id;

        internal bool Matchar(Modell.Kommentar x)
        {
            return x.Id == id;
        }
    }

    /// <summary>
    /// Matches image tuples by Nummer only, ignoring Sida and Namn.
    /// </summary>
    private sealed class BildnummerSökning
    {
        public uint ö;

        internal bool Matchar((string Sida, uint Nummer, string Namn) x)
        {
            return x.Nummer == ö;
        }
    }

    private sealed class Breddomräkning
    {
        public int textbredd;

        /// <summary>
        /// This turns a fraction of the text width into twips by rounding, so 0.25 with a textbredd
        /// of 9360 gives 2340.
        /// </summary>
        internal int TillTwips(double b)
        {
            return (int)Math.Round(b * textbredd);
        }
    }
}
