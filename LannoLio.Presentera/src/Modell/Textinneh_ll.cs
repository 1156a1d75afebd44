/*
 * Converts text box content between a small html subset and plain forms. Tolka scans the html with
 * the Token regex, keeps bold, italic and underline flags and a stack of open lists, and cuts the
 * text into Textstycke pieces made of styled Textbit runs, which TillRenText and TillRader then
 * read. FrånRader goes the other way: it splits plain lines, opens and closes ul or ol around
 * bullet and numbered lines, and lets RadTillHtml turn style marks into b, i and u tags, with Koda
 * escaping the text. Märkt escapes exactly the marks RadTillHtml reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LannoLio.Presentera.Modell;

/// <summary>
/// Innehållet i ett textrutefält lagras som en liten undermängd av html
/// (p, br, strong/b, em/i, u, ul, ol, li) så att stilen kan växla mitt i texten. Oformaterad text är
/// fortfarande giltig html – den visas då med den vanliga stilen.
/// </summary>
public static partial class Textinnehåll
{
    /// <summary>
    /// Tags outside the switch, such as span, are dropped while their inner text is kept.
    /// </summary>
    public static IReadOnlyList<Textstycke> Tolka(string html)
    {
        var ut = new List<Textstycke>();
        var bitar = new List<Textbit>();
        bool fet = false, kursiv = false, under = false;
        // En post per öppen ul/ol: om listan är numrerad och nästa nummer.
        var lister = new Stack<(bool Ordnad, int Nästa)>();
        int? aktivtNummer = null;
        bool aktivtIPunkt = false;
        // Adds a piece when runs are pending or inside a list item, so an empty li still gives an
        // empty bullet while an empty p gives nothing.
        void Avsluta()
        {
            if (bitar.Count > 0 || aktivtIPunkt) ut.Add(new Textstycke([.. bitar], aktivtIPunkt, aktivtNummer));
            bitar.Clear();
        }

        // Each match is either a tag, with group 1 the optional slash and group 2 the name, or a
        // text run in group 3; the pattern skips attributes.
        foreach (Match m in Token().Matches(html ?? ""))
        {
            if (m.Groups[3].Success)
            {
                // Blanktecken med radbrytning mellan taggar blir ingen egen bit i ett tomt stycke.
                var text = WebUtility.HtmlDecode(m.Groups[3].Value).Replace('\u00A0', ' ');
                // Example: a newline plus indentation between </p> and <p> is dropped when no runs
                // are pending, but a lone space is kept.
                if (text.Length > 0 && (bitar.Count > 0 || !string.IsNullOrWhiteSpace(text) || !text.Contains('\n')))
                    bitar.Add(new Textbit(text, fet, kursiv, under));
                continue;
            }
            bool stängning = m.Groups[1].Value == "/";
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "strong" or "b":
                    fet = !stängning;
                    break;
                case "em" or "i":
                    kursiv = !stängning;
                    break;
                case "u":
                    under = !stängning;
                    break;
                case "br":
                    bitar.Add(new Textbit("\n", fet, kursiv, under));
                    break;
                // En div öppnar ny rad när tidigare text inte avslutats med radbrytning – annars skulle Webbmotorns
                // vanliga "<div>rad 1</div><div>rad 2</div>" sammanfogas till en enda rad.
                case "h1" or "h2" or "h3" or "div" or "p":
                    // Inside a list item a p neither opens nor closes a piece, so
                    // "<li><p>a</p></li>" stays one bullet; an opening tag flushes only runs
                    // already pending.
                    if (stängning) { if (!aktivtIPunkt) Avsluta(); }
                    else if (!aktivtIPunkt && bitar.Count > 0) Avsluta();
                    break;
                case "ul" or "ol":
                    if (stängning) { if (lister.Count > 0) lister.Pop(); }
                    else
                    {
                        if (bitar.Count > 0) Avsluta();
                        // Numbering starts at 1 for every list that opens.
                        lister.Push((m.Groups[2].Value.Equals("ol", StringComparison.OrdinalIgnoreCase), 1));
                    }
                    break;
                case "li":
                    if (stängning) { Avsluta(); aktivtIPunkt = false; aktivtNummer = null; }
                    else
                    {
                        if (bitar.Count > 0) Avsluta();
                        aktivtIPunkt = true;
                        aktivtNummer = null;
                        // The counter lives on the stack top: popping it and pushing nasta + 1
                        // numbers the items 1, 2, 3, and a nested list pushes its own entry, so
                        // the outer count goes on after that list closes.
                        if (lister.Count > 0 && lister.Peek().Ordnad)
                        {
                            var (_, nasta) = lister.Pop();
                            aktivtNummer = nasta;
                            lister.Push((true, nasta + 1));
                        }
                    }
                    break;
            }
        }
        // Flushes trailing text that has no closing tag, so plain "abc" becomes one piece.
        Avsluta();
        return ut;
    }

    /// <summary>Ren text med blanksteg mellan stycken.</summary>
    public static string TillRenText(string html) => string.Join(" ", Tolka(html).Select(s => s.Text));

    /// <summary>En rad per stycke, med punkt eller nummer först och stilen markerad som *kursiv*, **fet** och __understruken__.</summary>
    /// <remarks>A br at the end of a paragraph adds no line of its own (as Bildritare draws it), so
    /// the empty paragraph FrånRader writes as &lt;p&gt;&lt;br&gt;&lt;/p&gt; reads back as one blank line.</remarks>
    public static string TillRader(string html) => string.Join("\n", Tolka(html).Select(s =>
        (s.Punkt ? (s.Nummer is { } n ? $"{n}. " : "• ") : "")
        + string.Concat(s.Bitar.Select(Märkt)).TrimEnd('\n')));

    /// <summary>
    /// Escapes *, backslash and the first of two underscores, then wraps the run in its marks; bold
    /// "a*b" gives **a\*b**.
    /// </summary>
    private static string Märkt(Textbit b)
    {
        var ut = new StringBuilder();
        for (int i = 0; i < b.Text.Length; i++)
        {
            char c = b.Text[i];
            if (c is '*' or '\\' || (c == '_' && i + 1 < b.Text.Length && b.Text[i + 1] == '_')) ut.Append('\\');
            ut.Append(c);
        }
        // Runs of only whitespace, such as a br's newline, get no marks and stay bare.
        if (ut.ToString().Trim().Length == 0) return ut.ToString();
        // The closing marks are the opening ones reversed: underline, bold and italic open as
        // __*** and close as ***__.
        var öppet = (b.Understruken ? "__" : "") + (b.Fet ? "**" : "") + (b.Kursiv ? "*" : "");
        return öppet + ut + new string(öppet.Reverse().ToArray());
    }

    /// <summary>
    /// Each toggle first flushes the pending text with the styles that were active for it.
    /// </summary>
    private static string RadTillHtml(string rad)
    {
        var sb = new StringBuilder();
        var bit = new StringBuilder();
        bool fet = false, kursiv = false, under = false;

        void Töm()
        {
            if (bit.Length == 0) return;
            var t = Koda(bit.ToString());
            // Tags nest b inside i inside u, so bold italic "x" gives <i><b>x</b></i>.
            if (fet) t = "<b>" + t + "</b>";
            if (kursiv) t = "<i>" + t + "</i>";
            if (under) t = "<u>" + t + "</u>";
            sb.Append(t);
            bit.Clear();
        }

        for (int i = 0; i < rad.Length; i++)
        {
            char c = rad[i];
            // A backslash copies the next character literally; a trailing backslash falls through
            // and is kept as text.
            if (c == '\\' && i + 1 < rad.Length) { bit.Append(rad[++i]); continue; }
            // The two-star check comes before the single star, so ** toggles bold and not italic
            // twice.
            if (c == '*' && i + 1 < rad.Length && rad[i + 1] == '*') { Töm(); fet = !fet; i++; continue; }
            if (c == '*') { Töm(); kursiv = !kursiv; continue; }
            if (c == '_' && i + 1 < rad.Length && rad[i + 1] == '_') { Töm(); under = !under; i++; continue; }
            bit.Append(c);
        }
        Töm();
        return sb.ToString();
    }

    /// <summary>Kodar tecken som har betydelse i html så att texten visas som den är.</summary>
    public static string Koda(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>Rader → innehåll för textfältet: rader som börjar med •, - eller * blir punktlista, "1. " blir
    /// numrerad lista och tom rad blir tomt stycke. **fet**, *kursiv* och __understruken__ tolkas.</summary>
    public static string FrånRader(string text)
    {
        // Holds the list tag currently open, or null outside a list.
        var ut = new StringBuilder();
        string? aktiv = null;
        foreach (var rad in text.ReplaceLineEndings("\n").Split('\n'))
        {
            string? lista = null; var texten = rad;
            // Only the prefix is removed and the number is not stored, so a numbered list is
            // numbered from 1 again when read back.
            if (rad.StartsWith("• ") || rad.StartsWith("- ") || rad.StartsWith("* ")) { lista = "ul"; texten = rad[2..]; }
            else { var nr = Regex.Match(rad, @"^\d+\.\s"); if (nr.Success) { lista = "ol"; texten = rad[nr.Length..]; } }
            // Example: "- a", "- b", "", "c" gives
            // <ul><li>a</li><li>b</li></ul><p><br></p><p>c</p>.
            if (lista != aktiv)
            {
                if (aktiv != null) ut.Append("</").Append(aktiv).Append('>');
                if (lista != null) ut.Append('<').Append(lista).Append('>');
                aktiv = lista;
            }
            var innehall = RadTillHtml(texten);
            if (lista != null) ut.Append("<li>").Append(innehall).Append("</li>");
            else ut.Append("<p>").Append(innehall.Length == 0 ? "<br>" : innehall).Append("</p>");
        }
        // Closes a list that is still open after the last line.
        if (aktiv != null) ut.Append("</").Append(aktiv).Append('>');
        return ut.ToString();
    }

    [GeneratedRegex(@"<(/?)([a-zA-Z0-9]+)[^>]*>|([^<]+)")]
    private static partial Regex Token();
}

/// <summary>
/// Text joins the runs without their styles and is what TillRenText uses.
/// </summary>
public sealed record Textstycke(IReadOnlyList<Textbit> Bitar, bool Punkt, int? Nummer) { public string Text => string.Concat(Bitar.Select(b => b.Text)); }
public sealed record Textbit(string Text, bool Fet, bool Kursiv, bool Understruken);
