/*
 * Writes and reads charts embedded in an OpenDocument spreadsheet. Ram builds the frame that
 * places a chart object on the sheet, and Innehåll builds that object's content.xml from a Diagram
 * and the sheet's cells. Läs goes the other way: it follows a frame's href into the archive, reads
 * the chart class, styles, ranges, title and legend, and rebuilds a Diagram. Adress writes cell
 * ranges in ODF form, and TolkaAdress parses them back, rejecting ranges on other sheets. Sizes
 * are kept in pixels and written as inches, at 96 pixels per inch.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Diagram i ODF-kalkylblad: ramen som placerar ett inbäddat diagramobjekt i bladet,
/// och inläsning av sådana objekt till kalkylens egen diagrammodell.
/// </summary>
internal static class DiagramOds
{
    /// <summary>
    /// ODF namespace URIs used for element and attribute names when writing and reading; Innehåll
    /// declares each one with its usual prefix.
    /// </summary>
    internal static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    internal static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    internal static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    internal static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

    internal static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    internal static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    internal static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
    internal static readonly XNamespace Chart = "urn:oasis:names:tc:opendocument:xmlns:chart:1.0";

    public const string Mimetyp = "application/vnd.oasis.opendocument.chart";

    /// <summary>
    /// The frame's z-index and name come from nr, and its position and size are converted from
    /// pixels to inches. The href is objekt prefixed with "./", which Läs strips again before it
    /// looks up objekt/content.xml in the archive.
    /// </summary>
    public static XElement Ram(Kalkylblad blad, Diagram d, string objekt, int nr) =>
        new(Draw + "frame",
            new XAttribute(Draw + "z-index", nr),
            new XAttribute(Draw + "name", $"Diagram {nr}"),
            new XAttribute(Svg + "x", Tum(d.FörskjutningX)),
            new XAttribute(Svg + "y", Tum(d.FörskjutningY)),
            new XAttribute(Svg + "width", Tum(d.Bredd)),
            new XAttribute(Svg + "height", Tum(d.Höjd)),
            new XElement(Draw + "object",
                // Markeringsområdet talar om för kalkylbladet att uppdatera
                // diagrammet då data ändras.
                new XAttribute(Draw + "notify-on-update-of-ranges", Adress(blad.Namn, d.Data)),
                new XAttribute(Xlink + "href", "./" + objekt),
                new XAttribute(Xlink + "type", "simple"),
                new XAttribute(Xlink + "show", "embed"),
                new XAttribute(Xlink + "actuate", "onLoad")));

    /// <summary>
    /// Diagramobjektets <c>content.xml</c>, det som <see cref="Läs"/> läser tillbaka: diagramslag, rubrik,
    /// förklaring, hela dataområdet och varje serie med sitt namn, sina värden och kategorierna.
    /// </summary>
    public static XDocument Innehåll(Kalkylblad blad, Diagram d)
    {
        // Reads the sheet's cells to learn whether the series have name cells and whether a
        // category range exists, which decides the label layout below.
        Diagramdata data = Diagramdata.Läs(blad, d.Data, d.SerierIRader);
        // Both bar kinds share chart:bar and are told apart only by the vertical property of the
        // rityta style. Any type not listed here is written as chart:circle.
        string klass = d.Typ switch
        {
            Diagramtyp.Stapel or Diagramtyp.LiggandeStapel => "chart:bar",
            Diagramtyp.Linje => "chart:line",
            Diagramtyp.Ring => "chart:ring",
            _ => "chart:circle",
        };
        // Namnen står i första raden när serierna står i kolumner, annars i första kolumnen; kategorierna tvärtom.
        bool namn = data.Serier.Any(s => s.NamnCell is not null), kategorier = data.Kategoriområde is not null;
        bool förstaRaden = d.SerierIRader ? kategorier : namn, förstaKolumnen = d.SerierIRader ? namn : kategorier;
        // Example: with series in columns, names and categories give "both". With series in rows
        // and names only, förstaRaden is false and förstaKolumnen is true, giving "column".
        string etiketter = förstaRaden && förstaKolumnen ? "both" : förstaRaden ? "row" : förstaKolumnen ? "column" : "none";

        // Only LiggandeStapel gets vertical="true". Läs looks this style up by the plot area's
        // style name to recover the bar orientation.
        XElement stilar = new(Office + "automatic-styles",
            new XElement(Style + "style",
                new XAttribute(Style + "name", "rityta"),
                new XAttribute(Style + "family", "chart"),
                new XElement(Style + "chart-properties",
                    new XAttribute(Chart + "vertical", d.Typ == Diagramtyp.LiggandeStapel ? "true" : "false"))));
        // The plot area holds the whole data range. A categories element is added to the x axis
        // only when a category range exists.
        XElement rityta = new(Chart + "plot-area",
            new XAttribute(Chart + "style-name", "rityta"),
            new XAttribute(Table + "cell-range-address", Adress(blad.Namn, d.Data)),
            new XAttribute(Chart + "series-source", d.SerierIRader ? "rows" : "columns"),
            new XAttribute(Chart + "data-source-has-labels", etiketter),
            new XElement(Chart + "axis",
                new XAttribute(Chart + "dimension", "x"),
                new XAttribute(Chart + "name", "primary-x"),
                data.Kategoriområde is { } k
                    ? new XElement(Chart + "categories", new XAttribute(Table + "cell-range-address", Adress(blad.Namn, k)))
                    : null),
            new XElement(Chart + "axis",
                new XAttribute(Chart + "dimension", "y"),
                new XAttribute(Chart + "name", "primary-y")));
        // Each series gets its own automatic style (serie1, serie2, …, numbered from 1) and a
        // series element that refers to that style by name.
        for (int i = 0; i < data.Serier.Count; i++)
        {
            Dataserie s = data.Serier[i];
            // Colours cycle through the palette. If Färger held six entries, the seventh series (i
            // = 6) would reuse the first colour.
            string färg = Hex(Diagramlayout.Färger[i % Diagramlayout.Färger.Length]);
            stilar.Add(new XElement(Style + "style",
                new XAttribute(Style + "name", $"serie{i + 1}"),
                new XAttribute(Style + "family", "chart"),
                new XElement(Style + "graphic-properties",
                    new XAttribute(Draw + "fill-color", färg),
                    new XAttribute(Svg + "stroke-color", färg))));
            rityta.Add(new XElement(Chart + "series",
                new XAttribute(Chart + "style-name", $"serie{i + 1}"),
                new XAttribute(Chart + "values-cell-range-address", Adress(blad.Namn, s.Värdeområde)),
                s.NamnCell is { } n ? new XAttribute(Chart + "label-cell-address", Adress(blad.Namn, new Område(n))) : null,
                new XAttribute(Chart + "class", klass)));
        }

        // The xmlns attributes make the output use the usual ODF prefixes. The title is written
        // only for a non-empty Rubrik, and the legend only when VisaFörklaring is set.
        return new XDocument(new XElement(Office + "document-content",
            new XAttribute(XNamespace.Xmlns + "office", Office),
            new XAttribute(XNamespace.Xmlns + "style", Style),
            new XAttribute(XNamespace.Xmlns + "text", Text),
            new XAttribute(XNamespace.Xmlns + "table", Table),
            new XAttribute(XNamespace.Xmlns + "draw", Draw),
            new XAttribute(XNamespace.Xmlns + "svg", Svg),
            new XAttribute(XNamespace.Xmlns + "chart", Chart),
            new XAttribute(Office + "version", "1.2"),
            stilar,
            new XElement(Office + "body",
                new XElement(Office + "chart",
                    new XElement(Chart + "chart",
                        new XAttribute(Chart + "class", klass),
                        new XAttribute(Svg + "width", Tum(d.Bredd)),
                        new XAttribute(Svg + "height", Tum(d.Höjd)),
                        d.Rubrik.Length > 0 ? new XElement(Chart + "title", new XElement(Text + "p", d.Rubrik)) : null,
                        d.VisaFörklaring
                            ? new XElement(Chart + "legend", new XAttribute(Chart + "legend-position", "end"))
                            : null,
                        rityta)))));
    }

    /// <summary>
    /// Assumes 96 pixels per inch and keeps up to four decimals. For example, 480 becomes "5in" and
    /// 100 becomes "1.0417in".
    /// </summary>
    private static string Tum(double bildpunkter) =>
        (bildpunkter / 96).ToString("0.####", CultureInfo.InvariantCulture) + "in";

    /// <summary>
    /// Drops the alpha byte and writes six lowercase hex digits, so 0xFF336699 becomes "#336699".
    /// </summary>
    private static string Hex(uint argb) =>
        "#" + (argb & 0xFFFFFFu).ToString("x6", CultureInfo.InvariantCulture);

    /// <summary>
    /// ODF skriver cellintervall som <c>Blad.A1:Blad.B4</c>, med <c>.</c> i stället
    /// för <c>!</c>. Ett bladnamn med andra tecken än bokstäver, siffror och
    /// <c>_</c> skrivs citerat.
    /// </summary>
    private static string Adress(string blad, Område o)
    {
        // A single-cell range is written as its start only. Otherwise the sheet name is repeated
        // on both sides of the colon.
        string hela = $"{Bladnamn(blad)}.{o.Start}";
        return o.ÄrEnCell ? hela : $"{hela}:{Bladnamn(blad)}.{o.Slut}";
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters, so "Försäljning" stays bare. "Q1 data"
    /// becomes 'Q1 data', and an inner quote is doubled: It's becomes 'It''s'.
    /// </summary>
    private static string Bladnamn(string namn) =>
        namn.All(c => char.IsLetterOrDigit(c) || c == '_')
            ? namn
            : "'" + namn.Replace("'", "''") + "'";

    /// <summary>
    /// Returns null when there is no href, no content.xml entry, no chart or plot area, an unknown
    /// chart class, or no range on this sheet. tillBildpunkter turns an ODF length string into
    /// pixels.
    /// </summary>
    public static Diagram? Läs(
        ZipArchive zip,
        XElement ram,
        CellAdress? cell,
        Kalkylblad blad,
        Func<string, double?> tillBildpunkter)
    {
        if ((string?)ram.Element(Draw + "object")?.Attribute(Xlink + "href") is not string sökväg)
        {
            return null;
        }
        // "./Object 1/" becomes "Object 1", the folder name inside the archive.
        string sökvägInuti = sökväg.TrimStart('.', '/').TrimEnd('/');
        if (zip.GetEntry(sökvägInuti + "/content.xml") is not { } post)
        {
            return null;
        }

        XDocument inre;
        using (Stream ström = post.Open())
        {
            inre = XDocument.Load(ström, LoadOptions.PreserveWhitespace);
        }
        if (inre.Descendants(Chart + "chart").FirstOrDefault() is not { } diagram
            || diagram.Element(Chart + "plot-area") is not { } område)
        {
            return null;
        }

        // Styles are indexed by name so the plot area's style can be found. A style without a name
        // is keyed as "", and two styles with the same key make ToDictionary throw.
        Dictionary<string, XElement> stilar = inre.Descendants(Style + "style")
            .ToDictionary(s => (string?)s.Attribute(Style + "name") ?? "", s => s);
        bool liggande = (string?)område.Attribute(Chart + "style-name") is { } stilnamn
                        && stilar.TryGetValue(stilnamn, out XElement? stil)
                        && (string?)stil.Element(Style + "chart-properties")?.Attribute(Chart + "vertical") == "true";

        // Area charts are read as Linje and ring charts as Cirkel. Any other class makes the
        // method return null.
        Diagramtyp? typ = (string?)diagram.Attribute(Chart + "class") switch
        {
            // `vertical` avgör om staplarna ligger eller står.
            "chart:bar" => liggande ? Diagramtyp.LiggandeStapel : Diagramtyp.Stapel,
            "chart:line" or "chart:area" => Diagramtyp.Linje,
            "chart:circle" or "chart:ring" => Diagramtyp.Cirkel,
            _ => null
        };
        if (typ is not { } giltig)
        {
            return null;
        }

        // Intervallet från vilket informationen hämtas.
        List<Område> intervall = [];
        // A whole-range address on the plot area wins. Otherwise the ranges of each series' values
        // and label, plus the categories, are collected. TolkaAdress skips addresses on other
        // sheets by returning null.
        if (TolkaAdress((string?)område.Attribute(Table + "cell-range-address"), blad.Namn) is { } allt)
        {
            intervall.Add(allt);
        }
        else
        {
            foreach (XElement serie in område.Elements(Chart + "series"))
            {
                if (TolkaAdress((string?)serie.Attribute(Chart + "values-cell-range-address"), blad.Namn) is { } v)
                {
                    intervall.Add(v);
                }
                if (TolkaAdress((string?)serie.Attribute(Chart + "label-cell-address"), blad.Namn) is { } n)
                {
                    intervall.Add(n);
                }
            }

            if (TolkaAdress((string?)område.Descendants(Chart + "categories").FirstOrDefault()?.Attribute(Table + "cell-range-address"), blad.Namn) is { } kategorier)
            {
                intervall.Add(kategorier);
            }
        }

        if (intervall.Count == 0)
        {
            return null;
        }

        // The data range is the bounding box of everything collected. Values B2:B5 and C2:C5,
        // label B1 and categories A2:A5 give A1:C5.
        Område data = new(
            new CellAdress(
                intervall.Min(o => o.Start.Rad), intervall.Min(o => o.Start.Kolumn)),
            new CellAdress(
                intervall.Max(o => o.Slut.Rad), intervall.Max(o => o.Slut.Kolumn)));

        // A missing attribute is read as "0in", and a length that tillBildpunkter cannot convert
        // counts as 0.
        double Längd(string namn) => tillBildpunkter((string?)ram.Attribute(Svg + namn) ?? "0in") ?? 0;

        // Första seriens form avgör om serierna ligger i rader när källan inte anges.
        Område? förstaSerie = TolkaAdress(
            (string?)område.Element(Chart + "series")?.Attribute(Chart + "values-cell-range-address"),
            blad.Namn);
        // Without series-source="rows", a first series of one row and several columns means rows:
        // B2:E2 gives rows, while B2:B5 or a single cell gives columns.
        bool serierIRader = (string?)område.Attribute(Chart + "series-source") == "rows"
            || förstaSerie is { Rader: 1 } enRad && enRad.Kolumner > 1;

        double
            x = Längd("x"),
            y = Längd("y");

        // Utan förankringscell räknas ankaret fram ur ramens läge i bladet,
        // och förskjutningen blir det som återstår inom ankarcellen.
        CellAdress ankare = cell ?? new CellAdress(0, 0);
        if (cell is null)
        {
            int kolumn = 0;
            double avståndVänster = 0;
            // Walks right while the next column ends at or before x, stopping at the last column.
            // With 64-pixel columns and x = 150, this stops at column 2 after 128 pixels, leaving
            // an offset of 22.
            while (kolumn < CellAdress.MaxKolumner - 1 && avståndVänster + blad.Kolumnbredd(kolumn) <= x)
            {
                avståndVänster += blad.Kolumnbredd(kolumn++);
            }

            // Uses a fixed row height rather than the sheet's rows. For example, y = 40 gives rad
            // = 2 and a remaining offset of 40 − 34.176 = 5.824.
            const double RadHöjd = 17.088;
            int rad = (int)(y / RadHöjd);

            ankare = new CellAdress(rad, kolumn);
            x -= avståndVänster;
            y -= rad * RadHöjd;
        }

        // Offsets are clamped at 0, the size is at least 160 × 120 pixels, and the title's
        // paragraphs are joined with single spaces.
        return new Diagram
        {
            Typ = giltig,
            Data = data,
            SerierIRader = serierIRader,
            Rubrik = string.Join(
                " ",
                diagram.Element(Chart + "title")?.Elements(Text + "p").Select(p => p.Value)
                    ?? Array.Empty<string>()),
            VisaFörklaring = diagram.Element(Chart + "legend") is not null,
            Ankare = ankare,
            FörskjutningX = Math.Max(0, x),
            FörskjutningY = Math.Max(0, y),
            Bredd = Math.Max(160, Längd("width")),
            Höjd = Math.Max(120, Längd("height")),
        };
    }

    /// <summary>
    /// Tolkar första intervallet i en ODF-adress som <c>Blad.A1:Blad.B4</c>.
    /// Adresser som pekar på ett annat blad ger <c>null</c>.
    /// </summary>
    internal static Område? TolkaAdress(string? text, string bladnamn)
    {
        // An empty or blank address yields null rather than an error.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Mellanslag skiljer intervall åt, utom inom ett citerat bladnamn.
        bool iCitat = false;
        int slut = text.Length;
        // Only the first range is used. In "'Q1 data'.A1:'Q1 data'.B4 Other.C1", the cut falls at
        // the space after B4, because the space inside the quotes is ignored.
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\'')
            {
                iCitat = !iCitat;
            }
            else if (text[i] == ' ' && !iCitat)
            {
                slut = i;
                break;
            }
        }

        // Without a colon, the single side is both start and end, giving a one-cell range.
        string[] sidor = text[..slut].Trim().Split(':');
        if (Sida(sidor[0]) is not { } början)
        {
            return null;
        }
        if ((sidor.Length > 1 ? Sida(sidor[1]) : början) is not { } sista)
        {
            return null;
        }
        return new Område(början, sista);

        CellAdress? Sida(string s)
        {
            // LastIndexOf keeps dots inside a sheet name. When there is no dot (−1) or it comes
            // first (0), no sheet is checked, and the cell text starts at punkt + 1.
            int punkt = s.LastIndexOf('.');
            if (punkt > 0)
            {
                // A leading $ marks an absolute sheet reference. Surrounding quotes are removed
                // and doubled quotes undone before the name is compared, ignoring case.
                string blad = s[..punkt].TrimStart('$');
                if (blad.StartsWith('\''))
                {
                    blad = blad[1..^1].Replace("''", "'");
                }
                if (!string.Equals(blad, bladnamn, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            // Dollar signs are removed, so "$B$4" is parsed as "B4". Text that FörsökTolka rejects
            // makes the whole address null.
            return CellAdress.FörsökTolka(s[(punkt + 1)..].Replace("$", ""), out CellAdress adress)
                ? adress
                : null;
        }
    }
}
