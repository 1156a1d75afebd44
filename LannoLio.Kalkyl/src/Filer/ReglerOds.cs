/*
 * Converts a workbook's conditional formatting and list validations to and from OpenDocument
 * spreadsheet XML. On write, Villkorsformat builds one calcext conditional-formats element per
 * sheet and asks a shared Regelstilar for the cell style each condition uses; that object's Stilar
 * can only emit the styles requested so far, so it has to be read after every sheet is written.
 * Valideringar builds the document's content-validations and returns, per sheet, which validation
 * name each cell gets. On read, LäsVillkorsformat turns calcext conditions back into Formatregel
 * objects, LäsValideringar collects validation definitions by name, and Listregler merges the
 * cells that use each name into Listregel ranges.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Villkorsstyrd formatering och värdelistor i OpenDocument (calcext resp. table:content-validation).
/// </summary>
internal static class ReglerOds
{
    /// <summary>
    /// Namespace of the calcext extension elements; unlike the other namespaces here it is public.
    /// </summary>
    public static readonly XNamespace Calcext = "urn:org:documentfoundation:names:experimental:calc:xmlns:calcext:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    /// <summary>
    /// Numbers and hex colours are formatted with the invariant culture, so the output does not
    /// depend on the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Ger villkorsreglernas cellstilar namn och skriver ut dem som stilelement.</summary>
    public sealed class Regelstilar
    {
        /// <summary>
        /// Styles that compare equal as dictionary keys share one name, so each distinct look is
        /// written only once.
        /// </summary>
        private readonly Dictionary<Formatstil, string> _namn = new();
        /// <summary>
        /// Names are handed out on first request as Regel1, Regel2 and so on. The count is read
        /// before the insert, so the first style becomes Regel1.
        /// </summary>
        public string Namn(Formatstil s) => _namn.TryGetValue(s, out var namn)
            ? namn
            : _namn[s] = $"Regel{_namn.Count + 1}";
        /// <summary>
        /// Each named style inherits from Default. XElement drops null content, so an unset fill,
        /// colour or bold leaves no attribute behind. A text-properties element is still written
        /// even when it ends up empty.
        /// </summary>
        public IEnumerable<XElement> Stilar() => _namn.Select(kv => new XElement(Style + "style",
            new XAttribute(Style + "name", kv.Value),
            new XAttribute(Style + "family", "table-cell"),
            new XAttribute(Style + "parent-style-name", "Default"),
            kv.Key.Fyllning is { } fylld
                ? new XElement(Style + "table-cell-properties",
                    new XAttribute(Fo + "background-color", Hex(fylld)))
                : null,
            new XElement(Style + "text-properties",
                kv.Key.Textfärg is { } färg ? new XAttribute(Fo + "color", Hex(färg)) : null,
                kv.Key.Fet ? new XAttribute(Fo + "font-weight", "bold") : null)));
    }

    /// <summary>
    /// Names made only of letters, digits and underscores are written bare; any other name is
    /// single-quoted with inner quotes doubled, e.g. O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Bladnamn(string namn) =>
        namn.All(c => char.IsLetterOrDigit(c) || c == '_') ? namn
            : "'" + namn.Replace("'", "''") + "'";

    /// <summary>
    /// The sheet prefix is written on both ends of the range, and the cell parts come from the
    /// addresses' string form.
    /// </summary>
    private static string Adress(string blad, Område o) =>
        $"{Bladnamn(blad)}.{o.Start}:{Bladnamn(blad)}.{o.Slut}";

    /// <summary>ODF skriver färger som <c>#rrggbb</c>, utan alfa.</summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("x6", Inv);

    // --- Skrivning ---------------------------------------------------------

    public static XElement? Villkorsformat(Kalkylblad blad, Regelstilar stilar)
    {
        // Null tells the caller to leave the element out for a sheet without rules.
        if (blad.Formatregler.Count == 0)
            return null;
        var villkorad = new XElement(
            Calcext + "conditional-formats");
        foreach (var r in blad.Formatregler)
        {
            var element = new XElement(Calcext + "conditional-format",
                new XAttribute(Calcext + "target-range-address", Adress(blad.Namn, r.Område)));
            // A colour scale always gets three entries: the minimum, the 50th percentile in the
            // middle colour, and the maximum.
            if (r.Villkor == Villkor.Färgskala)
            {
                // Utan omvänd: låga = rött, höga = grönt; med omvänd byts ändarna.
                uint låg = r.Omvänd ? Formatregel.SkalaHög : Formatregel.SkalaLåg, hög = r.Omvänd ? Formatregel.SkalaLåg : Formatregel.SkalaHög;
                // Local helper that builds one scale entry; the value is ignored for minimum and
                // maximum, so "0" is written there.
                XElement Steg(string typ, string värde, uint färg) => new(Calcext + "color-scale-entry",
                    new XAttribute(Calcext + "value", värde),
                    new XAttribute(Calcext + "type", typ),
                    new XAttribute(Calcext + "color", Hex(färg)));
                element.Add(new XElement(Calcext + "color-scale",
                    Steg("minimum", "0", låg), Steg("percentile", "50", Formatregel.SkalaMitt),
                    Steg("maximum", "0", hög)));
            }
            else
            {
                // calcext-villkoren anger cellen med <, >, = och ett tal eller citerat värde.
                element.Add(new XElement(Calcext + "condition",
                    new XAttribute(Calcext + "apply-style-name", stilar.Namn(r.Stil ?? Formatstil.Röd)),
                    new XAttribute(Calcext + "value", Villkorstext(r)),
                    new XAttribute(Calcext + "base-cell-address",
                        $"{Bladnamn(blad.Namn)}.{r.Område.Start}")));
            }
            villkorad.Add(element);
        }
        return villkorad;
    }

    /// <summary>Ett tal skrivs som tal, inte som sträng. Text förblir strängar.</summary>
    private static string Konstant(string värde) =>
        Formatregel.Tal(värde) is { } tal
            ? tal.ToString("R", Inv)
            : "\"" + värde.Trim().Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Maps the rule to calcext value text, e.g. Mellan with 1 and 10 gives between(1,10). Konstant
    /// writes a value that Formatregel.Tal accepts as a number in round-trip "R" form, and anything
    /// else as a quoted string. Every unlisted condition, including InnehållerText, falls to
    /// contains-text, whose text is always quoted, even when it looks like a number.
    /// </summary>
    private static string Villkorstext(Formatregel r) => r.Villkor switch
    {
        Villkor.StörreÄn => ">" + Konstant(r.Värde1),
        Villkor.MindreÄn => "<" + Konstant(r.Värde1),
        Villkor.StörreÄnEllerLikaMed => ">=" + Konstant(r.Värde1),
        Villkor.MindreÄnEllerLikaMed => "<=" + Konstant(r.Värde1),
        Villkor.LikaMed => "=" + Konstant(r.Värde1),
        Villkor.InteLikaMed => "!=" + Konstant(r.Värde1),
        Villkor.Mellan => $"between({Konstant(r.Värde1)},{Konstant(r.Värde2)})",
        _ => "contains-text(\"" + r.Värde1.Replace("\"", "\"\"") + "\")",
    };

    /// <summary>Listor skrivs som vanliga valideringar; <paramref name="celler"/> anger vilken
    /// validering varje ruta får.</summary>
    public static XElement? Valideringar(Arbetsbok bok,
        out Dictionary<Kalkylblad, Dictionary<CellAdress, string>> celler)
    {
        // The out map starts empty on every call.
        celler = new();
        var validerat = new XElement(Table + "content-validations");
        // One counter across all sheets keeps val1, val2 … unique in the document, and it also
        // decides whether anything is returned.
        int räknare = 0;
        foreach (var blad in bok.Blad)
        {
            // The cap row is the last used row plus 1000. A sheet with no used range gives 0 +
            // 1000 = 1000.
            int sista = Math.Max(blad.AnväntOmråde()?.Slut.Rad ?? 0, 0) + 1000;
            foreach (var lista in blad.Listregler)
            {
                // Names are assigned in sheet order, then rule order.
                string namn = $"val{++räknare}";
                validerat.Add(new XElement(Table + "content-validation",
                    new XAttribute(Table + "name", namn),
                    new XAttribute(Table + "condition", "of:cell-content-is-in-list(" + Listtext(lista) + ")"),
                    new XAttribute(Table + "allow-empty-cell", "true"),
                    new XAttribute(Table + "display-list", "unsorted"),
                    new XAttribute(Table + "base-cell-address",
                        $"{Bladnamn(blad.Namn)}.{lista.Område.Start}"),
                    new XElement(Table + "error-message",
                        new XAttribute(Table + "display", "true"),
                        new XAttribute(Table + "message-type", "stop"),
                        new XAttribute(Table + "title", "Värdet finns inte i listan"))));
                // Valideringen anges per ruta; stora områden begränsas till 1000 rader under
                // det använda området.
                if (!celler.TryGetValue(blad, out var rutor))
                    celler[blad] = rutor = new();
                // Only the end row is clipped, to min(end, max(start, cap)). With a cap of 1049,
                // rows 0..1048575 become 0..1049. A range starting below the cap keeps just its
                // start row, e.g. rows 2000..5000 become 2000..2000.
                var o = lista.Område;
                var range = new Område(o.Start,
                    new CellAdress(Math.Min(o.Slut.Rad, Math.Max(o.Start.Rad, sista)), o.Slut.Kolumn));
                // A later rule over the same cell overwrites the earlier name, so each cell holds
                // exactly one validation.
                foreach (var a in range.Celler())
                    rutor[a] = namn;
            }
        }
        // Null when no sheet has a list rule.
        return räknare > 0 ? validerat : null;
    }

    /// <summary>Listan i valideringsvillkoret: citerade värden åtskilda med semikolon, eller ett
    /// område som <c>[$blad.$A$1:.$A$9]</c>.</summary>
    private static string Listtext(Listregel r)
    {
        // Without a source the values are written literally, e.g. "a";"b", with embedded quotes
        // doubled.
        if (r.Källa is null)
            return string.Join(";", r.Val.Select(v => "\"" + v.Replace("\"", "\"\"") + "\""));
        // Källan är ett cellområde, med eller utan bladnamn; odf skriver absoluta adresser
        // med dollartecken.
        static string Abs(CellAdress a) => "$" + CellAdress.KolumnNamn(a.Kolumn) + "$" + (a.Rad + 1);
        // Splits the source into an optional sheet name and a range. Rows are zero-based, hence
        // the +1 in Abs.
        Listregel.FörsökTolkaKälla(r.Källa, out var blad, out var o);
        // Without a sheet the address starts with a bare dot, meaning the current sheet; with
        // sheet Data and A1:A9 the result is [$Data.$A$1:.$A$9].
        string prefix = blad is null ? "" : "$" + Bladnamn(blad);
        return $"[{prefix}.{Abs(o.Start)}:.{Abs(o.Slut)}]";
    }

    // --- Läsning -----------------------------------------------------------

    /// <summary>"blad.A1:.D16", "blad.A1:D16" och "blad.A1" (en ruta) — citerade bladnamn och
    /// punktad slutruta hör till.</summary>
    private static (string? Blad, Område Område)? TolkaAdress(string text)
    {
        // Captured by Del. The first non-empty sheet name wins, so a sheet named on the end cell
        // is ignored.
        string? blad = null;
        CellAdress? Del(string del)
        {
            // LastIndexOf keeps dots inside a quoted sheet name. A leading dot (".A1") gives punkt
            // 0, meaning no sheet. With no dot at all, punkt is -1 and the whole part is parsed as
            // the cell.
            int punkt = del.LastIndexOf('.');
            if (punkt > 0)
            {
                var namn = del[..punkt].TrimStart('$');
                // Removes the outer quotes and undoes doubled quotes.
                if (namn.Length >= 2 && namn[0] == '\'' && namn[^1] == '\'')
                    namn = namn[1..^1].Replace("''", "'");
                if (namn.Length > 0 && blad is null)
                    blad = namn;
            }
            return CellAdress.FörsökTolka(del[(punkt + 1)..], out var a) ? a : null;
        }
        // Only the first two colon-separated parts are used; a single part gives a one-cell range.
        var delar = text.Trim().Split(':');
        if (Del(delar[0]) is not { } start)
            return null;
        var slut = delar.Length > 1 ? Del(delar[1]) : start;
        // Null if either end fails to parse as a cell.
        return slut is { } s ? (blad, new Område(start, s)) : null;
    }

    /// <summary>
    /// Every character except ASCII letters, digits, '-' and '.' becomes _hex_, e.g. "Regel 1"
    /// gives "Regel_20_1". LäsVillkorsformat uses this as a second lookup when a style name is not
    /// found as written.
    /// </summary>
    public static string Kodat(string namn) =>
        string.Concat(namn.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'
            ? c.ToString()
            : $"_{(int)c:x}_"));

    // Villkorsstyrda regler i bladet -------------------------------------

    /// <summary>Läser bladets villkorsstyrda formatering. Regler som inte kan tolkas ger en
    /// varning i <paramref name="varningar"/>.</summary>
    public static void LäsVillkorsformat(XElement tabell, Kalkylblad blad,
        Func<string, Cellformat?> stil, List<string> varningar)
    {
        // Rules are collected first and applied in one go at the end.
        var sparade = new List<Formatregel>();
        // Set when any part could not be turned into a rule, so the sheet gets one warning.
        bool förlorat = false;
        foreach (var villkorad in tabell.Elements(Calcext + "conditional-formats").Elements(Calcext + "conditional-format"))
        {
            // The target may hold several space-separated ranges. Unparseable ones are dropped,
            // and if none remain the element is skipped without a warning.
            var område = ((string?)villkorad.Attribute(Calcext + "target-range-address") ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(TolkaAdress).OfType<(string? Blad, Område Område)>().Select(x => x.Område).ToList();
            if (område.Count == 0)
                continue;
            // Each child is read once per target range, so one condition over two ranges yields
            // two rules.
            foreach (var del in villkorad.Elements())
            {
                // The first range that fails stops the range loop for this child, and reading goes
                // on with the next child.
                foreach (var o in område)
                    if (Regel(o) is { } regel)
                        sparade.Add(regel);
                    else
                        { förlorat = true; break; }

                // Declared after its use and captures the current child del.
                Formatregel? Regel(Område o)
                {
                    // Färgskalan: första och sista stegets färger avgör riktningen.
                    if (del.Name == Calcext + "color-scale")
                    {
                        var steg = del.Elements(Calcext + "color-scale-entry")
                            .Select(e => Färg((string?)e.Attribute(Calcext + "color")))
                            .ToList();
                        // The scale counts as reversed when its first colour is greener than its
                        // last, e.g. first #00ff00 (255) and last #ff0000 (−255). Fewer than two
                        // entries, or a colour that does not parse, gives not reversed. Middle
                        // entries and their thresholds are not kept.
                        bool omvänd = steg.Count >= 2
                                      && steg[0] is { } låg && steg[^1] is { } hög
                                      && Grönhet(låg) > Grönhet(hög);
                        return new Formatregel(o, Villkor.Färgskala, "", "", null) { Omvänd = omvänd };
                    }
                    // Any other child, such as a data bar or icon set, yields null and a warning.
                    if (del.Name != Calcext + "condition")
                        return null;
                    var namn = (string?)del.Attribute(Calcext + "apply-style-name") ?? "";
                    // The style is looked up as written, then in Kodat form, and
                    // Cellformat.Standard is the fallback.
                    var format = stil(namn) ?? stil(Kodat(namn)) ?? Cellformat.Standard;
                    Formatstil s = new(format.Textfärg, format.Fyllning, format.Fet);
                    return TolkaVillkor((string?)del.Attribute(Calcext + "value") ?? "", o, s);
                }
            }
        }
        if (förlorat)
            varningar.Add($"Bladet \"{blad.Namn}\" har villkorsstyrd formatering som Kalkyl inte kan visa "
                          + "(t.ex. datastaplar, ikoner eller regler med formler). Den tas bort om du sparar.");
        // Existing rules are replaced only when at least one rule was read.
        if (sparade.Count > 0)
            blad.SättFormatregler(sparade);
    }

    /// <summary>
    /// Accepts only seven-character text such as #rrggbb (the first character is not checked) and
    /// forces full alpha.
    /// </summary>
    private static uint? Färg(string? hex) =>
        hex is { Length: 7 } && uint.TryParse(hex[1..], NumberStyles.HexNumber, Inv, out var rgb)
            ? 0xFF000000 | rgb : null;

    /// <summary>Grön kanal minus röd kanal — ett större värde betyder en grönare färg.</summary>
    private static int Grönhet(uint argb) =>
        ((int)(argb >> 8) & 0xFF) - ((int)(argb >> 16) & 0xFF);

    /// <summary>Tolkar ett calcext-villkor till en regel; okända former ger null.</summary>
    private static Formatregel? TolkaVillkor(string v, Område o, Formatstil s)
    {
        // Surrounding blanks are removed, so the prefix tests below see the operator first.
        v = v.Trim();
        // between(a,b) och contains-text("…") är egna former; <, > och = är tecknet först och
        // värdet efter.
        if (v.StartsWith("between(") && v.EndsWith(')'))
        {
            // Drops "between(" and the closing parenthesis. Both arguments must unquote, or the
            // rule is lost.
            var delar = DelaArgument(v[8..^1]);
            return delar.Count == 2 && Avcitera(delar[0]) is { } a && Avcitera(delar[1]) is { } b
                ? new Formatregel(o, Villkor.Mellan, a, b, s) : null;
        }
        if (v.StartsWith("contains-text(") && v.EndsWith(')'))
            return Avcitera(v[14..^1]) is { } text
                ? new Formatregel(o, Villkor.InnehållerText, text, "", s) : null;
        // Two-character operators are tested before single ones, so ">=5" is not read as ">" with
        // "=5". Both "!=" and "<>" mean not equal.
        if (v.StartsWith(">=")) return för(Villkor.StörreÄnEllerLikaMed, v[2..]);
        if (v.StartsWith("<=")) return för(Villkor.MindreÄnEllerLikaMed, v[2..]);
        if (v.StartsWith("!=")) return för(Villkor.InteLikaMed, v[2..]);
        if (v.StartsWith("<>")) return för(Villkor.InteLikaMed, v[2..]);
        if (v.StartsWith('>')) return för(Villkor.StörreÄn, v[1..]);
        if (v.StartsWith('<')) return för(Villkor.MindreÄn, v[1..]);
        if (v.StartsWith('=')) return för(Villkor.LikaMed, v[1..]);
        return null;

        // Builds a rule from the operand; it returns null when the operand is neither quoted text
        // nor a number.
        Formatregel? för(Villkor villkor, string rest) =>
            Avcitera(rest) is { } värde ? new Formatregel(o, villkor, värde, "", s) : null;
    }

    /// <summary>
    /// Splits on commas or semicolons outside double quotes. A doubled quote toggles twice, so the
    /// text stays open. Quotes are kept, and empty input gives one empty part.
    /// </summary>
    private static List<string> DelaArgument(string text)
    {
        var delar = new List<string>();
        var del = new System.Text.StringBuilder();
        bool i_text = false;
        foreach (var c in text)
        {
            if (c == '"') i_text = !i_text;
            if (!i_text && c is ',' or ';') { delar.Add(del.ToString()); del.Clear(); continue; }
            del.Append(c);
        }
        delar.Add(del.ToString());
        return delar;
    }

    /// <summary>
    /// A quoted value is unquoted, with doubled quotes collapsed. A bare number is parsed
    /// invariantly and rewritten in Swedish form, e.g. "2.5" becomes "2,5". Anything else, such as
    /// a formula or a cell reference, returns null.
    /// </summary>
    internal static string? Avcitera(string t)
    {
        t = t.Trim();
        if (t.Length >= 2 && t[0] == '"' && t[^1] == '"')
            return t[1..^1].Replace("\"\"", "\"");
        return double.TryParse(t, NumberStyles.Float, Inv, out var tal)
            ? tal.ToString(System.Globalization.CultureInfo.GetCultureInfo("sv-SE"))
            : null;
    }

    // Datavalideringar --------------------------------------------------

    /// <summary>Validering → (värden, källa). Värden finns bara för en hopskriven vallista — de
    /// hämtas i läsningen via <see cref="Listregler"/>, som vet rutorna.</summary>
    public static Dictionary<string, (IReadOnlyList<string> Val, string? Källa)> LäsValideringar(
        XDocument innehåll)
    {
        // Keyed by validation name; a repeated name overwrites the earlier entry.
        var funna = new Dictionary<string, (IReadOnlyList<string> Val, string? Källa)>();
        foreach (var validering in innehåll.Descendants(Table + "content-validation"))
        {
            var namn = (string?)validering.Attribute(Table + "name");
            var villkor = (string?)validering.Attribute(Table + "condition") ?? "";
            // Searching rather than prefix-matching accepts the function with or without a
            // namespace prefix such as "of:".
            int börjar = villkor.IndexOf("cell-content-is-in-list(", StringComparison.Ordinal);
            if (namn is null || börjar < 0 || !villkor.EndsWith(')'))
                continue;
            // 24 is the length of "cell-content-is-in-list(". The trailing ")" is dropped too.
            string innehåll2 = villkor[(börjar + 24)..^1].Trim();
            if (innehåll2.StartsWith('[') && innehåll2.EndsWith(']')
                && TolkaAdress(innehåll2[1..^1]) is { } adress)
            {
                var (blad, o) = adress;
                // A range source is rewritten as sheet!$A$1:$B$2, with the sheet quoted by the
                // same rule as Bladnamn. Its value list is left empty.
                string prefix = blad is null ? ""
                    : (blad.All(c => char.IsLetterOrDigit(c) || c == '_') ? blad : "'" + blad.Replace("'", "''") + "'") + "!";
                funna[namn] = (Array.Empty<string>(),
                    $"{prefix}$" + CellAdress.KolumnNamn(o.Start.Kolumn) + "$" + (o.Start.Rad + 1)
                    + ":$" + CellAdress.KolumnNamn(o.Slut.Kolumn) + "$" + (o.Slut.Rad + 1));
                continue;
            }
            // Otherwise only quoted items are kept; unquoted parts such as numbers or formulas are
            // dropped, and with none left the validation is not recorded.
            var val = DelaArgument(innehåll2)
                .Select(d => d.Trim())
                .Where(d => d.Length >= 2 && d[0] == '"' && d[^1] == '"')
                .Select(d => d[1..^1].Replace("\"\"", "\""))
                .ToList();
            if (val.Count > 0)
                funna[namn] = (val, null);
        }
        return funna;
    }

    /// <summary>Bygger listregler av rutornas valideringsnamn: områden med samma validering och
    /// samma kolumner slås ihop radvis till sammanhängande områden, en Listregel per område.</summary>
    public static List<Listregel> Listregler(
        Dictionary<string, (IReadOnlyList<string> Val, string? Källa)> valideringar,
        List<(string Namn, Område Område)> rutor)
    {
        var sparade = new List<Listregel>();
        // Cells whose name has no recorded validation are dropped before grouping.
        foreach (var grupp in rutor.Where(r => valideringar.ContainsKey(r.Namn)).GroupBy(r => r.Namn))
        {
            var (val, källa) = valideringar[grupp.Key];
            Område? pågående = null;
            // Sorting by column span and then start row puts row-adjacent pieces next to each
            // other.
            foreach (var o in grupp.Select(r => r.Område).OrderBy(o => o.Start.Kolumn)
                                   .ThenBy(o => o.Slut.Kolumn).ThenBy(o => o.Start.Rad))
            {
                // A piece is merged when it has the same columns and starts at most one row below
                // the current end; rows 0–2 plus rows 3–5 give rows 0–5, while a gap starts a new
                // rule.
                if (pågående is { } p && p.Start.Kolumn == o.Start.Kolumn
                    && p.Slut.Kolumn == o.Slut.Kolumn && o.Start.Rad <= p.Slut.Rad + 1)
                    pågående = new Område(p.Start, new CellAdress(Math.Max(p.Slut.Rad, o.Slut.Rad), p.Slut.Kolumn));
                else
                {
                    if (pågående is { } q)
                        sparade.Add(new Listregel(q, val, källa));
                    pågående = o;
                }
            }
            // The last open range of the group is flushed here.
            if (pågående is { } slut)
                sparade.Add(new Listregel(slut, val, källa));
        }
        return sparade;
    }
}
