/*
 * Converts a workbook between the browser's cloud JSON and the engine's Arbetsbok. Läs parses the
 * root, builds each Kalkylblad through LäsBlad and the Till* helpers, then makes sheet names
 * unique and recalculates. Skriv writes each sheet back through SkrivBlad and the Från* helpers,
 * pairing it by name with the previously saved JSON so that conditional rules the engine cannot
 * read, and chart ids, survive a round trip. Column widths, row heights and chart positions are
 * rescaled between browser points and engine units with the Webb* constants and the Webbmått
 * lookup. Miniatyr and Utdrag read computed cell values to build an HTML preview of the first
 * sheet and a search excerpt of at most 280 characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>Kalkylbladet i molnets JSON-form, så som webbläsaren sparar det.</summary>
/// <remarks>
/// Formatet anropsmotorn bygger på: varje cell är ett objekt med <c>f</c> (indata) och <c>s</c>
/// (format), som listor bär <c>ref</c> för ett cellintervall, och kolumn- och radmåtten är
/// indexerade - på molnet med <c>"2"</c>, i motorn med <c>2</c> - från och med 0.
/// </remarks>
public static class MolnKalkyl
{
    /// <summary>Förvald kolumnbredd i webbläsaren, i punkter.</summary>
    private const double WebbBredd = 96;
    /// <summary>Förvald radhöjd i webbläsaren, i punkter.</summary>
    private const double WebbHöjd = 26;
    /// <summary>Bredden i punkter på webbläsarens rubrikkolumn.</summary>
    private const double WebbRubrikBredd = 46;
    /// <summary>Höjden i punkter på webbläsarens rubrikrad.</summary>
    private const double WebbRubrikHöjd = 25;
    /// <summary>Diagrammets egen list i webbläsaren, utöver själva diagrammet.</summary>
    private const double WebbDiagramlist = 26;

    /// <summary>Läser arbetsboken ur molnets JSON, med dess indata och format.</summary>
    /// <param name="aktivt">Indexet av det aktiva bladet.</param>
    public static Arbetsbok Läs(string json, out int aktivt)
    {
        // Parse failures are rethrown as InvalidDataException with the JsonException as inner
        // exception, so callers only need to handle one exception type for unreadable input. The
        // literal JSON "null" parses to a null root and falls through to a single empty sheet.
        JsonNode? rot;
        try
        {
            rot = JsonNode.Parse(json);
        }
        catch (JsonException fel)
        {
            throw new InvalidDataException("Kalkylbladet från molnet gick inte att läsa.", fel);
        }
        // A missing or non-numeric "v" reads as 0 and is accepted. Only versions above 1 are
        // rejected.
        if (Heltal(rot?["v"]) > 1)
        {
            throw new InvalidDataException("Kalkylbladet är sparat i ett nyare format än den här versionen "
                + "av LannoLio förstår. Uppdatera LannoLio.");
        }

        aktivt = 0;
        var blad = new List<Kalkylblad>();
        if (rot?["sheets"] is JsonArray lista)
        {
            foreach (JsonNode? post in lista)
                if (post is JsonObject obj) blad.Add(LäsBlad(obj));
            // The active index is clamped to the sheets actually read. With 3 sheets, an "active"
            // of 7 becomes 2 and -1 becomes 0. Non-object entries in "sheets" are skipped and do
            // not count.
            aktivt = Math.Clamp(Heltal(rot!["active"]), 0, Math.Max(0, blad.Count - 1));
        }
        // Guarantees the book always has at least one sheet, even when "sheets" is missing, empty
        // or holds no objects.
        if (blad.Count == 0) blad.Add(new Kalkylblad());

        // Unika namn, så att parningen mot sparade blad i Skriv inte krockar med sig själv.
        var upptagna = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Kalkylblad b in blad)
        {
            string namn = b.Namn;
            // Comparison ignores case. Names "Blad1", "blad1", "Blad1" become "Blad1", "blad1
            // (2)", "Blad1 (3)". The suffix is always appended to the sheet's own name, and n
            // keeps counting until an unused name is found.
            for (int n = 2; !upptagna.Add(namn); n++) namn = $"{b.Namn} ({n})";
            b.Namn = namn;
        }

        var bok = new Arbetsbok(blad);
        // Recalculation runs once, after every sheet has been built and added to the book.
        bok.RäknaOmAllt();
        return bok;
    }

    private static Kalkylblad LäsBlad(JsonObject o)
    {
        string namn = Text(o["name"]).Trim();
        // An empty or whitespace-only name falls back to "Blad1". Any clash this causes is
        // resolved by the renaming loop in Läs.
        var blad = new Kalkylblad { Namn = namn.Length > 0 ? namn : "Blad1" };

        // Indata samlas och sätts i ett svep, efter att formaten lagts på.
        var indata = new List<(CellAdress, string)>();
        if (o["cells"] is JsonObject celler)
        {
            foreach (var (nyckel, innehåll) in celler)
            {
                // Entries whose value is not an object, whose key is not a cell address, or whose
                // address is out of range are dropped silently.
                if (innehåll is not JsonObject cell || !CellAdress.FörsökTolka(nyckel, out CellAdress adress) || !adress.ÄrGiltig)
                    continue;
                // Only formats that differ from the standard are stored, so an "s" object with no
                // recognized keys leaves the cell unformatted.
                if (cell["s"] is JsonObject format && TillFormat(format) is { ÄrStandard: false } f)
                    blad.SättFormat(adress, f);
                string fmla = Text(cell["f"]);
                // A cell with only "s" and no "f" keeps its format but gets no input.
                if (fmla.Length > 0) indata.Add((adress, fmla));
            }
        }
        if (indata.Count > 0) blad.SättFlera(indata, true);

        // Widths are scaled by 90/WebbBredd, so 192 browser points become 180 engine units.
        // Non-positive or non-numeric widths and column keys of 702 and above are ignored.
        if (o["colW"] is JsonObject colW)
            foreach (var (nyckel, mått) in colW)
                if (int.TryParse(nyckel, out int kol) && Decimaltal(mått) is var b && b > 0 && kol < CellAdress.MaxKolumner)
                    blad.SättKolumnbredd(kol, Math.Round(b * Kalkylblad.StandardBredd / WebbBredd));
        // Heights are scaled by 24/WebbHöjd, so 52 browser points become 48. Row keys of 1048576
        // and above are ignored.
        if (o["rowH"] is JsonObject rowH)
            foreach (var (nyckel, mått) in rowH)
                if (int.TryParse(nyckel, out int rad) && Decimaltal(mått) is var h && h > 0 && rad < CellAdress.MaxRader)
                    blad.SättRadhöjd(rad, Math.Round(h * Kalkylblad.StandardRadhöjd / WebbHöjd));

        if (o["merges"] is JsonArray sammanfogade)
        {
            var områden = new List<Område>();
            foreach (JsonNode? mr in sammanfogade)
                if (TolkaOmråde(Text(mr)) is { ÄrEnCell: false } om) områden.Add(om);
            if (områden.Count > 0) blad.SättSammanfogade(områden);
        }

        if (o["freeze"] is JsonObject fr)
        {
            // A missing or negative count reads as 0, meaning no frozen rows or columns.
            blad.LåstaRader = Math.Max(0, Heltal(fr["r"]));
            blad.LåstaKolumner = Math.Max(0, Heltal(fr["c"]));
        }

        if (o["cond"] is JsonArray cond)
        {
            // Rules with an unknown "op" or an invalid "ref" come back as null and are dropped
            // here. SkrivBlad later copies them unchanged from the saved sheet.
            var regler = cond.OfType<JsonObject>().Select(TillRegel).OfType<Formatregel>().ToList();
            if (regler.Count > 0) blad.SättFormatregler(regler);
        }

        if (o["lists"] is JsonArray lists)
        {
            var regler = new List<Listregel>();
            foreach (JsonObject li in lists.OfType<JsonObject>())
            {
                // A list without a valid range or without a "vals" array is skipped. Values go
                // through Text, so a number 1.5 in "vals" becomes "1,5". An empty "src" is stored
                // as null.
                if (TolkaOmråde(Text(li["ref"])) is not { } om) continue;
                if (li["vals"] is not JsonArray val) continue;
                string src = Text(li["src"]);
                regler.Add(new Listregel(om, val.Select(Text).ToList(),
                    src is { Length: > 0 } ? src : null));
            }
            if (regler.Count > 0) blad.SättListregler(regler);
        }

        if (o["hiddenRows"] is JsonArray hr)
            foreach (JsonNode? n in hr)
                if (Heltal(n) is int rad and >= 0 and < CellAdress.MaxRader) blad.SättDold(rad, true);
        if (o["hiddenCols"] is JsonArray hc)
            foreach (JsonNode? n in hc)
                if (Heltal(n) is int kol and >= 0 and < CellAdress.MaxKolumner) blad.SättKolumnDold(kol, true);

        // The filter is only set when its "ref" parses. Each column's allowed values become a set,
        // so duplicate strings collapse.
        if (o["filter"] is JsonObject fl && TolkaOmråde(Text(fl["ref"])) is { } filterOm)
        {
            var filter = new Autofilter(filterOm);
            if (fl["cols"] is JsonObject cols)
                foreach (var (nyckel, tillåtna) in cols)
                    if (int.TryParse(nyckel, out int kol) && tillåtna is JsonArray ta)
                        filter.Kolumnfilter[kol] = new HashSet<string>(ta.Select(Text));
            blad.Filter = filter;
        }

        if (o["charts"] is JsonArray charts)
        {
            // The lookup reads this sheet's own colW and rowH in browser points, which is what
            // chart x and y were measured against.
            var webb = new Webbmått(o);
            var diagrammen = new List<Diagram>();
            foreach (JsonObject d in charts.OfType<JsonObject>())
                if (TillDiagram(d, blad, webb) is { } diagram) diagrammen.Add(diagram);
            if (diagrammen.Count > 0) blad.SättDiagram(diagrammen);
        }
        return blad;
    }

    /// <summary>Bygger en regel av ett objekt ur webbläsarens cond-matris, eller <c>null</c>.</summary>
    private static Formatregel? TillRegel(JsonObject r)
    {
        // Without a valid range the rule is unreadable and returns null. A missing "st" gives no
        // colors and no bold.
        if (TolkaOmråde(Text(r["ref"])) is not { } om) return null;
        string v1 = Text(r["v1"]), v2 = Text(r["v2"]);
        JsonObject? stil = r["st"] as JsonObject;
        var stilen = new Formatstil(Färg(Text(stil?["color"])), Färg(Text(stil?["bg"])), Sant(stil?["b"]));
        return Text(r["op"]) switch
        {
            "gt" => new Formatregel(om, Villkor.StörreÄn, v1, "", stilen),
            "ge" => new Formatregel(om, Villkor.StörreÄnEllerLikaMed, v1, "", stilen),
            "lt" => new Formatregel(om, Villkor.MindreÄn, v1, "", stilen),
            "le" => new Formatregel(om, Villkor.MindreÄnEllerLikaMed, v1, "", stilen),
            "eq" => new Formatregel(om, Villkor.LikaMed, v1, "", stilen),
            "ne" => new Formatregel(om, Villkor.InteLikaMed, v1, "", stilen),
            "between" => new Formatregel(om, Villkor.Mellan, v1, v2, stilen),
            "neg" => new Formatregel(om, Villkor.MindreÄn, "0", "", stilen),
            "pos" => new Formatregel(om, Villkor.StörreÄn, "0", "", stilen),
            "text" => new Formatregel(om, Villkor.InnehållerText, v1, "", stilen),
            "scale" => new Formatregel(om, Villkor.Färgskala, "", "", null),
            "scalerev" => new Formatregel(om, Villkor.Färgskala, "", "", null) { Omvänd = true },
            _ => null
        };
    }

    /// <summary>Regeln åter i webbläsarens matrisform, så att formerna inte tappas.</summary>
    private static JsonObject? FrånRegel(Formatregel r)
    {
        // Conditions without a browser operator give null, and the rule is left out of the saved
        // "cond" array.
        string? op = r.Villkor switch
        {
            Villkor.StörreÄn => "gt",
            Villkor.StörreÄnEllerLikaMed => "ge",
            Villkor.MindreÄn => "lt",
            Villkor.MindreÄnEllerLikaMed => "le",
            Villkor.LikaMed => "eq",
            Villkor.InteLikaMed => "ne",
            Villkor.Mellan => "between",
            Villkor.InnehållerText => "text",
            Villkor.Färgskala => r.Omvänd ? "scalerev" : "scale",
            _ => null
        };
        if (op is null) return null;
        var o = new JsonObject
        {
            ["ref"] = $"{r.Område.Start}:{r.Område.Slut}",
            ["op"] = op,
            ["v1"] = r.Värde1,
            ["v2"] = r.Värde2
        };
        // Every rule except a color scale gets an "st" object. A rule without a style is written
        // with Formatstil.Röd, so reading it back yields that style explicitly.
        if (r.Villkor != Villkor.Färgskala)
        {
            var stil = new JsonObject();
            Formatstil s = r.Stil ?? Formatstil.Röd;
            if (s.Textfärg is uint tf) stil["color"] = Hex(tf);
            if (s.Fyllning is uint ff) stil["bg"] = Hex(ff);
            if (s.Fet) stil["b"] = true;
            o["st"] = stil;
        }
        return o;
    }

    /// <summary>Bygger ett diagram av ett objekt ur webbläsarens charts-matris, eller <c>null</c>.</summary>
    /// <remarks>
    /// Läget anges i webbläsarens punkter, räknat från bladets hörn med rubrikkolumnen och
    /// rubrikraden inräknade, och blir här till ankarcell och förskjutning i motorns mått.
    /// </remarks>
    private static Diagram? TillDiagram(JsonObject d, Kalkylblad blad, Webbmått webb)
    {
        // Any type other than the four named ones, including "col", becomes a Stapel chart, which
        // FrånDiagram writes back as "col".
        if (TolkaOmråde(Text(d["ref"])) is not { } data) return null;
        Diagramtyp typ = Text(d["type"]) switch
        {
            "bar" => Diagramtyp.LiggandeStapel,
            "line" => Diagramtyp.Linje,
            "pie" => Diagramtyp.Cirkel,
            "doughnut" => Diagramtyp.Ring,
            _ => Diagramtyp.Stapel
        };
        // Walks right column by column, subtracting browser widths until the remainder no longer
        // fills a column. For x = 300 with default widths: 300 - 46 = 254, then 158 after column
        // 0, then 62 after column 1, and 62 < 96 stops at column 2 with 62 points left. The loop
        // stops at 500 columns.
        double vx = Math.Max(0, Decimaltal(d["x"]) - WebbRubrikBredd);
        int kol = 0;
        for (; kol < 500 && vx >= webb.Bredd(kol); vx -= webb.Bredd(kol), kol++)
            ;
        double vy = Math.Max(0, Decimaltal(d["y"]) - WebbRubrikHöjd);
        int rad = 0;
        // Rows are walked the same way from y minus the header row height, and the loop stops at
        // 5000 rows.
        for (; rad < 5000 && vy >= webb.Höjd(rad); vy -= webb.Höjd(rad), rad++)
            ;
        return new Diagram
        {
            Typ = typ,
            Data = data,
            Rubrik = Text(d["title"]),
            Ankare = new CellAdress(rad, kol),
            FörskjutningX = Math.Round(vx * blad.Kolumnbredd(kol) / webb.Bredd(kol)),
            FörskjutningY = Math.Round(vy * blad.Radhöjd(rad) / webb.Höjd(rad)),
            Bredd = Math.Max(160, Decimaltal(d["w"]) is > 0 and var w ? w : 520),
            Höjd = Math.Max(120, (Decimaltal(d["h"]) is > 0 and var h ? h : 320) - WebbDiagramlist)
        };
    }

    /// <summary>Diagrammet åter i webbläsarens matrisform.</summary>
    /// <remarks>
    /// <c>id</c> återanvänds ur det tidigare sparade molndiagrammet med samma dataområde; finns
    /// inget sådant får diagrammet ett nytt.
    /// </remarks>
    private static JsonObject FrånDiagram(Diagram d, Kalkylblad blad, Webbmått webb, JsonObject? gammalt)
    {
        // Reverses TillDiagram by summing the header width and the browser widths of all columns
        // left of the anchor, then converting the offset back. Anchor column 2 with offset 58
        // gives 46 + 96 + 96 + 58 * 96 / 90 ≈ 299.9, which rounds to 300.
        double x = WebbRubrikBredd;
        for (int k = 0; k < d.Ankare.Kolumn; k++) x += webb.Bredd(k);
        x += d.FörskjutningX * webb.Bredd(d.Ankare.Kolumn) / blad.Kolumnbredd(d.Ankare.Kolumn);
        double y = WebbRubrikHöjd;
        for (int r = 0; r < d.Ankare.Rad; r++) y += webb.Höjd(r);
        y += d.FörskjutningY * webb.Höjd(d.Ankare.Rad) / blad.Radhöjd(d.Ankare.Rad);
        string typ = d.Typ switch
        {
            Diagramtyp.LiggandeStapel => "bar",
            Diagramtyp.Linje => "line",
            Diagramtyp.Cirkel => "pie",
            Diagramtyp.Ring => "doughnut",
            _ => "col"
        };
        return new JsonObject
        {
            ["id"] = Text(gammalt?["id"]) is { Length: > 0 } bevarat ? bevarat : "c" + d.Id.ToString("N")[..10],
            ["type"] = typ,
            ["title"] = d.Rubrik,
            ["ref"] = $"{d.Data.Start}:{d.Data.Slut}",
            ["x"] = Math.Round(x),
            ["y"] = Math.Round(y),
            ["w"] = Math.Round(d.Bredd),
            ["h"] = Math.Round(d.Höjd + WebbDiagramlist)
        };
    }

    private static Cellformat TillFormat(JsonObject s)
    {
        var f = new Cellformat
        {
            Fet = Sant(s["b"]),
            Kursiv = Sant(s["i"]),
            Understruken = Sant(s["u"]),
            Textfärg = Färg(Text(s["color"])),
            Fyllning = Färg(Text(s["bg"])),
            Justering = Text(s["al"]) switch
            {
                "l" => Justering.Vänster,
                "c" => Justering.Centrerad,
                "r" => Justering.Höger,
                _ => Justering.Standard
            },
            Talformat = TillTalformat(Text(s["fmt"]), s["dec"] is null ? null : Heltal(s["dec"])),
            Storlek = Decimaltal(s["fs"]) is > 0 and var fs ? fs : null,
            Radbryt = Sant(s["wrap"])
        };
        if (s["bd"] is JsonObject kanter)
        {
            // 1 är en tunn linje, 2 och mer en mellantjock linje i svart.
            static Kantlinje? Kant(JsonNode? n) => Heltal(n) switch
            {
                1 => Kantlinje.Tunn,
                >= 2 => new Kantlinje(Linjetyp.Mellan, 0xFF000000u),
                _ => null
            };
            f = f with { Överkant = Kant(kanter["t"]), Underkant = Kant(kanter["b"]), Vänsterkant = Kant(kanter["l"]), Högerkant = Kant(kanter["r"]) };
        }
        return f;
    }

    /// <summary>Webbläsarens talformat och antal decimaler som en formatkod i motorn.</summary>
    private static string TillTalformat(string fmt, int? dec)
    {
        // Appends up to ten zero decimals, so "num" without "dec" gives "#,##0.00", "pct" with dec
        // 1 gives "0.0%", and an unknown format with dec 3 gives "0.000". Without either, the
        // result is "General".
        static string D(int n) => n <= 0 ? "" : "." + new string('0', Math.Min(n, 10));
        return fmt switch
        {
            "num" => "#,##0" + D(dec ?? 2),
            "sek" => "#,##0" + D(dec ?? 2) + " \"kr\"",
            "pct" => "0" + D(dec ?? 0) + "%",
            "date" => "yyyy-mm-dd",
            "text" => "@",
            _ => dec is int n ? "0" + D(n) : "General"
        };
    }

    /// <summary>Skriver arbetsboken i molnets JSON-form.</summary>
    /// <param name="original">Det tidigare sparade innehållet, vars blad paras ihop med bokens på namnet.</param>
    public static string Skriv(Arbetsbok bok, Kalkylblad? aktivt, string? original)
    {
        // Saved sheets are keyed case-insensitively. When two share a name the first one wins, and
        // unnamed ones are ignored.
        var gamla = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        if (original is not null)
        {
            try
            {
                if (JsonNode.Parse(original)?["sheets"] is JsonArray lista)
                    foreach (JsonNode? post in lista)
                        if (post is JsonObject obj && Text(obj["name"]) is { Length: > 0 } namn)
                            gamla.TryAdd(namn, obj);
            }
            catch (JsonException)
            {
                // Ett oläsbart original ger inga gamla blad att para ihop med.
            }
        }

        var blad = new JsonArray();
        foreach (Kalkylblad b in bok.Blad)
        {
            // A sheet with no saved counterpart gets null. It then keeps only the rules the engine
            // understands, and all its charts get new ids.
            gamla.TryGetValue(b.Namn, out JsonObject? gammalt);
            blad.Add(SkrivBlad(b, gammalt));
        }
        return new JsonObject
        {
            ["v"] = 1,
            ["active"] = aktivt is null ? 0 : Math.Max(0, bok.IndexAv(aktivt)),
            ["sheets"] = blad
        }.ToJsonString();
    }

    private static JsonObject SkrivBlad(Kalkylblad blad, JsonObject? gammalt)
    {
        var celler = new JsonObject();
        // Row-major order, so the keys come out as A1, B1, A2 in reading order.
        var adresser = new SortedSet<CellAdress>(Comparer<CellAdress>.Create((a, b) =>
            a.Rad == b.Rad ? a.Kolumn.CompareTo(b.Kolumn) : a.Rad.CompareTo(b.Rad)));
        // The union of cells with content and cells with formats ensures that format-only cells
        // are saved too.
        foreach (var (adress, _) in blad.Celler) adresser.Add(adress);
        foreach (var (adress, _) in blad.AllaCellformat) adresser.Add(adress);

        int maxRad = 0, maxKol = 0;
        foreach (CellAdress adress in adresser)
        {
            var cell = new JsonObject();
            string indata = blad.HämtaIndata(adress);
            if (indata.Length > 0) cell["f"] = indata;
            if (TillStil(blad.Format(adress)) is { } stil) cell["s"] = stil;
            // Cells with neither input nor a non-standard format are left out entirely, and they
            // do not count toward maxRad and maxKol.
            if (cell.Count == 0) continue;
            celler[adress.ToString()] = cell;
            maxRad = Math.Max(maxRad, adress.Rad);
            maxKol = Math.Max(maxKol, adress.Kolumn);
        }

        var colW = new JsonObject();
        foreach (var (kol, bredd) in blad.Kolumnbredder)
            if (kol < 200) colW[kol.ToString(CultureInfo.InvariantCulture)] = Math.Round(bredd * WebbBredd / Kalkylblad.StandardBredd);
        var rowH = new JsonObject();
        foreach (var (rad, höjd) in blad.Radhöjder)
            if (rad < 5000) rowH[rad.ToString(CultureInfo.InvariantCulture)] = Math.Round(höjd * WebbHöjd / Kalkylblad.StandardRadhöjd);

        var merges = new JsonArray();
        foreach (Område om in blad.Sammanfogade) merges.Add($"{om.Start}:{om.Slut}");

        // Regler som motorn inte förstår följer med oförändrade ur det gamla bladet.
        var cond = new JsonArray();
        foreach (Formatregel r in blad.Formatregler)
            if (FrånRegel(r) is { } regel) cond.Add(regel);
        // Saved rules that TillRegel cannot read are appended unchanged after the engine's own
        // rules. Readable saved rules are not re-added, because the engine's list already replaces
        // them.
        if (gammalt?["cond"] is JsonArray gamlaRegler)
            foreach (JsonObject r in gamlaRegler.OfType<JsonObject>())
                if (TillRegel(r) is null) cond.Add(r.DeepClone());

        // Positions are measured against the widths and heights just computed. The maps are cloned
        // because a JsonNode can have only one parent, and colW and rowH are attached to the
        // output object below.
        var webb = new Webbmått(new JsonObject { ["colW"] = colW.DeepClone(), ["rowH"] = rowH.DeepClone() });
        List<JsonObject> gamlaDiagram = (gammalt?["charts"] as JsonArray)?.OfType<JsonObject>().ToList()
            ?? new List<JsonObject>();
        var diagram = new JsonArray();
        foreach (Diagram d in blad.Diagrammen)
        {
            string refText = $"{d.Data.Start}:{d.Data.Slut}";
            JsonObject? motsvarande = gamlaDiagram.FirstOrDefault(g => Text(g["ref"]) == refText);
            // Matching is by range text. Removing a matched entry means two charts over the same
            // range take different saved ids rather than sharing one.
            if (motsvarande is not null) gamlaDiagram.Remove(motsvarande);
            diagram.Add(FrånDiagram(d, blad, webb, motsvarande));
        }

        var ut = new JsonObject
        {
            ["name"] = blad.Namn,
            ["rows"] = Math.Clamp(maxRad + 21, 100, 5000),
            ["cols"] = Math.Clamp(maxKol + 3, 26, 200),
            ["cells"] = celler,
            ["colW"] = colW,
            ["rowH"] = rowH,
            ["merges"] = merges
        };
        // Frozen panes are capped at 50 rows and 20 columns.
        ut["freeze"] = new JsonObject { ["r"] = Math.Min(50, blad.LåstaRader), ["c"] = Math.Min(20, blad.LåstaKolumner) };
        ut["cond"] = cond;
        ut["charts"] = diagram;
        ut["lists"] = new JsonArray(blad.Listregler.Select(l =>
        {
            var li = new JsonObject
            {
                ["ref"] = $"{l.Område.Start}:{l.Område.Slut}",
                ["vals"] = new JsonArray(l.Val.Select(v => (JsonNode?)v).ToArray())
            };
            if (l.Källa is { Length: > 0 } källa) li["src"] = källa;
            return (JsonNode?)li;
        }).ToArray());
        // A sheet without a filter writes an explicit JSON null. Allowed values are sorted
        // ordinally so the output is stable between saves.
        ut["filter"] = blad.Filter is not { } filter ? null : new JsonObject
        {
            ["ref"] = $"{filter.Område.Start}:{filter.Område.Slut}",
            ["cols"] = new JsonObject(filter.Kolumnfilter.Select(kv => KeyValuePair.Create(
                kv.Key.ToString(CultureInfo.InvariantCulture),
                (JsonNode?)new JsonArray(kv.Value.Order(StringComparer.Ordinal).Select(v => (JsonNode?)v).ToArray()))))
        };
        // Hidden indexes are sorted so the output is stable between saves.
        ut["hiddenRows"] = new JsonArray(blad.DoldaRader.Order().Select(r => (JsonNode?)r).ToArray());
        ut["hiddenCols"] = new JsonArray(blad.DoldaKolumner.Order().Select(k => (JsonNode?)k).ToArray());
        return ut;
    }

    /// <summary>Cellens format i webbläsarens form, eller <c>null</c> för standardformatet.</summary>
    private static JsonObject? TillStil(Cellformat f)
    {
        // Returning null for the standard format keeps an "s" key off the cell.
        if (f.ÄrStandard) return null;
        var s = new JsonObject();
        if (f.Fet) s["b"] = true;
        if (f.Kursiv) s["i"] = true;
        if (f.Understruken) s["u"] = true;
        if (f.Textfärg is uint tf) s["color"] = Hex(tf);
        if (f.Fyllning is uint ff) s["bg"] = Hex(ff);
        string? al = f.Justering switch
        {
            Justering.Vänster => "l",
            Justering.Centrerad => "c",
            Justering.Höger => "r",
            _ => null
        };
        if (al is not null) s["al"] = al;
        if (f.Storlek is double fs) s["fs"] = fs;
        if (f.Radbryt) s["wrap"] = true;
        // Converting the format code back gives the browser format name and the decimal count
        // separately. Either part may be null and is then omitted.
        var (fmt, dec) = FrånTalformat(f.Talformat);
        if (fmt is not null) s["fmt"] = fmt;
        if (dec is int d) s["dec"] = d;
        if (f.HarKanter)
        {
            var bd = new JsonObject();
            void Kant(string namn, Kantlinje? k)
            {
                // Any line type other than Tunn is written as 2, which TillFormat reads back as a
                // medium black line.
                if (k is not null) bd[namn] = k.Typ == Linjetyp.Tunn ? 1 : 2;
            }
            Kant("t", f.Överkant);
            Kant("b", f.Underkant);
            Kant("l", f.Vänsterkant);
            Kant("r", f.Högerkant);
            s["bd"] = bd;
        }
        // Null when nothing representable was written, so SkrivBlad can drop the cell.
        return s.Count > 0 ? s : null;
    }

    /// <summary>
    /// Only the first section of the code, before any ';', is inspected. Checks run in this order:
    /// percent, currency, date letters, thousands separator. "#,##0.00 \"kr\"" gives ("sek", 2),
    /// "0.0%" gives ("pct", 1), "yyyy-mm-dd" gives ("date", null), and "0.000" gives (null, 3),
    /// which TillTalformat turns back into "0.000".
    /// </summary>
    internal static (string? Format, int? Decimaler) FrånTalformat(string? kod)
    {
        if (string.IsNullOrEmpty(kod) || kod == "General") return (null, null);
        if (kod == "@") return ("text", null);

        string bas = kod.Split(';')[0];
        // Inom citattecken visas tecknen som de står - en [#]-label i talformatet är inte en
        // decimal, och bokstäverna däri inte delar av formatet.
        string utanText = Regex.Replace(bas, "\"[^\"]*\"", "");
        int Decimaler()
        {
            int punkt = utanText.IndexOf('.');
            if (punkt < 0) return 0;
            int n = 0;
            // Counts the run of '#' and '0' directly after the first '.', so "0.00#" gives 3.
            for (int i = punkt + 1; i < utanText.Length && (utanText[i] == '#' || utanText[i] == '0'); i++)
                n++;
            return n;
        }
        if (utanText.Contains('%')) return ("pct", Decimaler());
        // The currency test looks at bas, with the quoted text kept, because "kr" sits inside
        // quotes in the codes TillTalformat produces.
        if (bas.Contains("kr", StringComparison.OrdinalIgnoreCase) || bas.Contains('€') || bas.Contains('$'))
            return ("sek", Decimaler());
        if (Regex.IsMatch(utanText, "[ymd]", RegexOptions.IgnoreCase)) return ("date", null);
        if (utanText.Contains(',')) return ("num", Decimaler());
        return (null, Decimaler());
    }

    // MARK: Sidan som visas i filrutan

    /// <summary>En liten tabell av bladets celler, i fil-fliken i webbläsaren.</summary>
    public static string Miniatyr(Arbetsbok bok)
    {
        // Only the first sheet is previewed.
        Kalkylblad blad = bok.Blad[0];
        int maxRad = 0, maxKol = 0;
        foreach (var (adress, _) in blad.Celler)
        {
            maxRad = Math.Max(maxRad, adress.Rad);
            maxKol = Math.Max(maxKol, adress.Kolumn);
        }
        // The loops run from 0 through the limit inclusive, so the table always has 15 to 23 rows
        // and 6 to 9 columns. A sheet whose last used row is 3 still shows 15 rows.
        int rader = Math.Min(Math.Max(maxRad, 14), 22);
        int kolumner = Math.Min(Math.Max(maxKol, 5), 8);
        var html = new StringBuilder("<table class=\"no-grid sheet-thumb\"><tbody>");
        for (int r = 0; r <= rader; r++)
        {
            html.Append("<tr>");
            for (int k = 0; k <= kolumner; k++)
            {
                var adress = new CellAdress(r, k);
                Cellformat f = blad.Format(adress);
                var stil = new List<string>();
                if (f.Fet) stil.Add("font-weight: 700");
                if (f.Fyllning is uint fyll) stil.Add("background-color: " + Hex(fyll));
                if (f.Textfärg is uint text) stil.Add("color: " + Hex(text));
                Värde v = blad.HämtaVärde(adress);
                string visning = v.ÄrTom ? "" : blad.Visningstext(adress).Text;
                // The && binds tighter than ||, so cells are right-aligned when explicitly
                // right-aligned, or when alignment is standard and the value is a number.
                if (f.Justering == Justering.Höger || f.Justering == Justering.Standard && v.Typ == VärdeTyp.Tal)
                    stil.Add("text-align: right");
                // Cell text is HTML-encoded. The style attribute is built only from fixed strings
                // and Hex output.
                html.Append("<td")
                    .Append(stil.Count > 0 ? " style=\"" + string.Join("; ", stil) + "\"" : "")
                    .Append('>')
                    .Append(WebUtility.HtmlEncode(visning))
                    .Append("</td>");
            }
            html.Append("</tr>");
        }
        return html.Append("</tbody></table>").ToString();
    }

    /// <summary>Okrypterat innehåll till sökningen i molnet.</summary>
    public static string Utdrag(Arbetsbok bok)
    {
        var ut = new StringBuilder();
        foreach (Kalkylblad blad in bok.Blad)
            foreach (var (_, cell) in blad.Celler.OrderBy(c => c.Key.Rad).ThenBy(c => c.Key.Kolumn))
                if (cell.Värde.Typ == VärdeTyp.Text)
                {
                    ut.Append(cell.Värde.Text).Append(' ');
                    // Once the buffer exceeds 280 characters it is cut to 280 and trimmed, and the
                    // remaining sheets are skipped.
                    if (ut.Length > 280) return ut.ToString(0, 280).Trim();
                }
        return ut.ToString().Trim();
    }

    // MARK: Hjälp

    /// <summary>
    /// <c>"a1:b2"</c> i webbläsarens teckenform, som cellnycklar - eller <c>null</c>.
    /// </summary>
    private static Område? TolkaOmråde(string text)
    {
        // The text must contain exactly one ':' with a valid address on each side, so "A1" alone
        // gives null. The two corners are passed in the order given.
        string[] delar = text.Split(':');
        if (delar.Length != 2
            || !CellAdress.FörsökTolka(delar[0], out CellAdress a)
            || !CellAdress.FörsökTolka(delar[1], out CellAdress b)
            || !a.ÄrGiltig || !b.ÄrGiltig)
            return null;
        return new Område(a, b);
    }

    /// <summary>
    /// Numbers are rendered round-trip with a decimal comma, so 1.5 becomes "1,5", and booleans
    /// become "SANT" or "FALSKT". Objects, arrays and null give "".
    /// </summary>
    private static string Text(JsonNode? n) => n is not JsonValue v ? ""
        : v.TryGetValue(out string? t) ? t
        : v.TryGetValue(out double d) ? d.ToString("R", CultureInfo.InvariantCulture).Replace('.', ',')
        : v.TryGetValue(out bool b) ? (b ? "SANT" : "FALSKT")
        : "";

    /// <summary>
    /// Non-integer numbers are truncated, so 2.9 gives 2. Integer strings such as "7" are parsed,
    /// true gives 1, and anything else gives 0.
    /// </summary>
    private static int Heltal(JsonNode? n) => n is not JsonValue v ? 0
        : v.TryGetValue(out int i) ? i
        : v.TryGetValue(out double d) ? (int)d
        : v.TryGetValue(out string? t) && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ? s
        : v.TryGetValue(out bool b) && b ? 1 : 0;

    /// <summary>
    /// Numeric strings are parsed with a decimal point, so "1.5" gives 1.5. Anything unreadable
    /// gives 0, which callers treat as missing through their "&gt; 0" checks.
    /// </summary>
    private static double Decimaltal(JsonNode? n) => n is not JsonValue v ? 0
        : v.TryGetValue(out double d) ? d
        : v.TryGetValue(out string? t) && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? s
        : 0;

    /// <summary>
    /// True only for the JSON boolean true or a nonzero integer. The string "true" gives false.
    /// </summary>
    private static bool Sant(JsonNode? n) => n is JsonValue v && (v.TryGetValue(out bool b) ? b : v.TryGetValue(out int i) && i != 0);

    /// <summary>En färg i CSS-form, <c>#rrggbb</c>, som 0xFFRRGGBB - eller <c>null</c>.</summary>
    internal static uint? Färg(string hex)
    {
        // A three-digit form is doubled, so "#abc" becomes "aabbcc". Any other length than six, or
        // non-hex digits, gives null. The alpha byte is always forced to FF.
        string h = hex.Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        return h.Length == 6 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb)
            ? 0xFF000000u | rgb
            : null;
    }

    /// <summary>
    /// The alpha byte is dropped, giving six lowercase hex digits, so 0xFF1A2B3C becomes "#1a2b3c".
    /// </summary>
    internal static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("x6", CultureInfo.InvariantCulture);

    /// <summary>Ett blads kolumnbredder och radhöjder i webbläsarens punkter, med förvalda mått.</summary>
    private sealed class Webbmått
    {
        /// <summary>
        /// The maps are read by string key, since the browser stores column and row indexes as
        /// property names.
        /// </summary>
        private readonly JsonObject? _bredder;
        private readonly JsonObject? _höjder;

        public Webbmått(JsonObject blad)
        {
            _bredder = blad["colW"] as JsonObject;
            _höjder = blad["rowH"] as JsonObject;
        }

        /// <summary>
        /// A missing, non-numeric or non-positive entry falls back to the browser's default width.
        /// </summary>
        public double Bredd(int k) =>
            Decimaltal(_bredder?[k.ToString(CultureInfo.InvariantCulture)]) is > 0 and var b ? b : WebbBredd;

        /// <summary>
        /// A missing, non-numeric or non-positive entry falls back to the browser's default height.
        /// </summary>
        public double Höjd(int r) =>
            Decimaltal(_höjder?[r.ToString(CultureInfo.InvariantCulture)]) is > 0 and var h ? h : WebbHöjd;
    }
}
