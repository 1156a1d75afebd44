/*
 * Converts a sheet's conditional formatting and list dropdowns between the Kalkyl model and a
 * ClosedXML worksheet. Skriv writes each Formatregel either as a colour scale or as a cell rule
 * with a style, and writes each Listregel as a list data validation. Läs does the reverse. It
 * turns every range address into an Område through TillOmråde and every rule through
 * LäsFormatregel or TolkaLista, and adds warnings to the caller's list for content it cannot read.
 * The model counts rows and columns from zero and ClosedXML counts from one, so Område adds one
 * and TillOmråde subtracts one.
 */
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Läser och skriver villkorsstyrd formatering och listrutor.
/// </summary>
internal static class ReglerXlsx
{
    /// <summary>
    /// Adds one to every coordinate, so a model area from (0,0) to (2,1) becomes rows 1–3 and
    /// columns 1–2 in ClosedXML.
    /// </summary>
    private static IXLRange Område(IXLWorksheet ark, Område o) =>
        ark.Range(o.Start.Rad + 1, o.Start.Kolumn + 1, o.Slut.Rad + 1, o.Slut.Kolumn + 1);

    /// <summary>
    /// Returns null when the range starts before row or column 1, starts past MaxKolumner, or ends
    /// before it starts once the end has been clamped.
    /// </summary>
    private static Område? TillOmråde(IXLRangeAddress a)
    {
        var r1 = a.FirstAddress.RowNumber - 1;
        var c1 = a.FirstAddress.ColumnNumber - 1;
        // Clamps the end so that a whole-column or whole-row range fits inside the model's grid.
        var r2 = Math.Min(a.LastAddress.RowNumber - 1, CellAdress.MaxRader - 1);
        var c2 = Math.Min(a.LastAddress.ColumnNumber - 1, CellAdress.MaxKolumner - 1);
        return r1 >= 0 && c1 >= 0 && c1 < CellAdress.MaxKolumner && r1 <= r2 && c1 <= c2
            ? new Område(new CellAdress(r1, c1), new CellAdress(r2, c2)) : null;
    }

    /// <summary>
    /// Sets the alpha byte to FF, so a stored 0x00RRGGBB value is written fully opaque.
    /// </summary>
    private static XLColor Färg(uint argb) => XLColor.FromArgb((int)(argb | 0xFF000000));

    public static void Skriv(IXLWorksheet ark, Kalkylblad blad)
    {
        foreach (var regel in blad.Formatregler)
        {
            var cf = Område(ark, regel.Område).AddConditionalFormat();
            if (regel.Villkor == Villkor.Färgskala)
            {
                // Omvänd swaps only the end colours. The midpoint stays at the 50th percentile.
                var (låg, hög) = regel.Omvänd ? (Formatregel.SkalaHög, Formatregel.SkalaLåg) : (Formatregel.SkalaLåg, Formatregel.SkalaHög);
                cf.ColorScale()
                    .LowestValue(Färg(låg))
                    .Midpoint(XLCFContentType.Percentile, 50, Färg(Formatregel.SkalaMitt))
                    .HighestValue(Färg(hög));
                // A colour scale has no Formatstil, so the style step below is skipped.
                continue;
            }

            // A non-numeric value makes the comparisons use 0, while LikaMed and InteLikaMed
            // compare against the quoted text instead. Any other Villkor, including
            // InnehållerText, becomes a contains-text rule.
            var tal = Formatregel.Tal(regel.Värde1);
            var stil = regel.Villkor switch
            {
                Villkor.StörreÄn => cf.WhenGreaterThan(tal ?? 0),
                Villkor.MindreÄn => cf.WhenLessThan(tal ?? 0),
                Villkor.StörreÄnEllerLikaMed => cf.WhenEqualOrGreaterThan(tal ?? 0),
                Villkor.MindreÄnEllerLikaMed => cf.WhenEqualOrLessThan(tal ?? 0),
                Villkor.Mellan => cf.WhenBetween(tal ?? 0, Formatregel.Tal(regel.Värde2) ?? 0),
                Villkor.LikaMed => tal is { } lika ? cf.WhenEquals(lika) : cf.WhenEquals(Citerad(regel.Värde1)),
                Villkor.InteLikaMed => tal is { } olika ? cf.WhenNotEquals(olika) : cf.WhenNotEquals(Citerad(regel.Värde1)),
                _ => cf.WhenContains(regel.Värde1),
            };
            // A rule without its own style gets Formatstil.Röd. Only the parts that are set are
            // written.
            var f = regel.Stil ?? Formatstil.Röd;
            if (f.Fyllning is { } fyllning) stil.Fill.SetBackgroundColor(Färg(fyllning));
            if (f.Textfärg is { } textfärg) stil.Font.SetFontColor(Färg(textfärg));
            if (f.Fet) stil.Font.SetBold();
        }

        foreach (var lr in blad.Listregler)
        {
            var dv = Område(ark, lr.Område).CreateDataValidation();
            // A Källa takes precedence. Otherwise the values become one quoted inline list, so Ja
            // and Nej are written as "Ja,Nej". The true argument turns on the in-cell dropdown.
            dv.List(lr.Källa ?? "\"" + string.Join(",", lr.Val) + "\"", true);
            dv.ErrorTitle = "Värdet finns inte i listan";
            dv.ErrorMessage = "Välj ett av värdena i listan.";
            dv.ShowErrorMessage = true;
        }
    }

    /// <summary>Citerar en text som formeln &quot;ord&quot; kräver i Excel och LibreOffice.</summary>
    private static string Citerad(string text) => "\"" + text.Trim().Replace("\"", "\"\"") + "\"";

    public static void Läs(IXLWorksheet ark, Kalkylblad blad, List<string> varningar)
    {
        var regler = new List<Formatregel>();
        var blandat = false;
        foreach (var cf in ark.ConditionalFormats)
        {
            Formatregel? regel = null;
            // Each range of a format becomes its own Formatregel. When one range cannot be read,
            // the rest of that format is skipped.
            foreach (var område in cf.Ranges.Select(r => r.RangeAddress).Select(TillOmråde))
            {
                if (område is not { } o)
                    continue;
                regel = LäsFormatregel(cf, o);
                if (regel is null)
                    break;
                regler.Add(regel);
            }

            // A null regel also covers a format whose ranges all fail TillOmråde. However many
            // formats fail, only one warning is added.
            if (regel is null) blandat = true;
        }

        if (blandat)
            varningar.Add($"Bladet \"{blad.Namn}\" har villkorsstyrd formatering som Kalkyl inte kan visa (t.ex. datastaplar, ikoner eller regler med formler). Den tas bort om du sparar.");
        // When nothing was read, the sheet's existing rules stay as they are.
        if (regler.Count > 0)
            blad.SättFormatregler(regler);

        var listor = new List<Listregel>();
        foreach (var dv in ark.DataValidations)
        {
            // Validations other than lists are ignored without a warning.
            if (dv.AllowedValues != XLAllowedValues.List)
                continue;
            // Removes the leading '=', so =$A$1:$A$5 becomes $A$1:$A$5, and a quoted list keeps
            // its quotes.
            var källa = (dv.Value ?? dv.MinValue ?? "").Trim().TrimStart('=');
            foreach (var område in dv.Ranges.Select(r => r.RangeAddress).Select(TillOmråde))
            {
                if (område is { } o && TolkaLista(o, källa) is { } lista)
                {
                    listor.Add(lista);
                    continue;
                }

                // Ranges that TillOmråde rejects are skipped silently. A source that cannot be
                // read adds one warning for each validation.
                if (område is not null)
                {
                    varningar.Add($"Bladet \"{blad.Namn}\" har listrutor som hämtar värden på ett sätt som Kalkyl inte kan läsa (t.ex. ett namngivet område). De tas bort om du sparar.");
                    break;
                }
            }
        }

        if (listor.Count > 0)
            blad.SättListregler(listor);
    }

    private static Formatregel? LäsFormatregel(IXLConditionalFormat cf, Område område)
    {
        // Reads value i (the keys count from 1) without its leading '=', or returns "" when it is
        // absent.
        string Värde(int i) => cf.Values.TryGetValue(i, out var f) ? (f.Value ?? "").TrimStart('=') : "";

        if (cf.ConditionalFormatType == XLConditionalFormatType.ColorScale)
        {
            var färger = cf.Colors.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
            // A scale counts as reversed when its first colour is greener than its last. Green
            // first (G−R = 255) and red last (−255) gives true. Both ends must be explicit
            // colours.
            var omvänd = färger.Count >= 2 && färger[0].ColorType == XLColorType.Color && färger[^1].ColorType == XLColorType.Color
                && färger[0].Color.G - färger[0].Color.R > färger[^1].Color.G - färger[^1].Color.R;
            return new Formatregel(område, Villkor.Färgskala, "", "", null) { Omvänd = omvänd };
        }

        var stil = Stil(cf.Style);
        // Value 1 is taken unquoted. If it is empty, the first stored value is used raw.
        if (cf.ConditionalFormatType == XLConditionalFormatType.ContainsText)
            return new Formatregel(område, Villkor.InnehållerText, Värde(1) is { Length: > 0 } text ? Okciterad(text)
                : cf.Values.Values.FirstOrDefault()?.Value ?? "", "", stil);
        // Data bars, icon sets and formula rules return null, and Läs then warns about them.
        if (cf.ConditionalFormatType != XLConditionalFormatType.CellIs)
            return null;
        // The value must be quoted text or an invariant number. A cell reference gives null.
        var v1 = Värdetext(Värde(1));
        if (v1 is null)
            return null;
        var villkor = cf.Operator switch
        {
            XLCFOperator.GreaterThan => Villkor.StörreÄn,
            XLCFOperator.LessThan => Villkor.MindreÄn,
            XLCFOperator.EqualOrGreaterThan => Villkor.StörreÄnEllerLikaMed,
            XLCFOperator.EqualOrLessThan => Villkor.MindreÄnEllerLikaMed,
            XLCFOperator.Equal => Villkor.LikaMed,
            XLCFOperator.NotEqual => Villkor.InteLikaMed,
            XLCFOperator.Between => Villkor.Mellan,
            _ => (Villkor?)null,
        };
        if (villkor is not { } v)
            return null;
        // Only Mellan reads a second value. The other conditions store "".
        var sista = v == Villkor.Mellan ? Värdetext(Värde(2)) : "";
        return sista is null ? null : new Formatregel(område, v, v1, sista, stil);
    }

    /// <summary>
    /// Removes the surrounding quotes and halves doubled quotes, so "a""b" becomes a"b.
    /// </summary>
    private static string Okciterad(string v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1].Replace("\"\"", "\"") : v;

    /// <summary>
    /// Opaque black text counts as no text colour. The fill is read only when a pattern is set,
    /// using the background colour first and then the pattern colour.
    /// </summary>
    private static Formatstil Stil(IXLStyle s) =>
        new(Färgvärde(s.Font.FontColor) is { } fc && fc != 0xFF000000 ? fc : null,
            s.Fill.PatternType != XLFillPatternValues.None ? Färgvärde(s.Fill.BackgroundColor) ?? Färgvärde(s.Fill.PatternColor) : null,
            s.Font.Bold);

    /// <summary>
    /// Splits a quoted list on commas, trims the parts and drops empty ones, so " a, ,b" gives [a,
    /// b]. Any other source must pass FörsökTolkaKälla.
    /// </summary>
    private static Listregel? TolkaLista(Område o, string källa)
    {
        if (källa.Length >= 2 && källa[0] == '"' && källa[^1] == '"')
            return new Listregel(o, källa[1..^1].Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList(), null);
        return Listregel.FörsökTolkaKälla(källa, out _, out _) ? new Listregel(o, Array.Empty<string>(), källa) : null;
    }

    /// <summary>Värdet som text: citerad text utan citattecken, annars talet skrivet på svenskt sätt.</summary>
    internal static string? Värdetext(string v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? Okciterad(v)
        : double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var tal) ? tal.ToString(CultureInfo.GetCultureInfo("sv-SE"))
        : null;

    /// <summary>
    /// Only explicit colours with a non-zero alpha give a value, and the alpha is forced to FF.
    /// Theme or indexed colours give null.
    /// </summary>
    internal static uint? Färgvärde(XLColor? c) => c is { ColorType: XLColorType.Color } xl && xl.Color.A > 0 ? (uint)(xl.Color.ToArgb() | unchecked((int)0xFF000000)) : null;
}
