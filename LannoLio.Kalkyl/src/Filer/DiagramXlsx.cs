/*
 * Converts a sheet's charts to and from the Open XML parts of an xlsx package. On save, Skriv
 * gives the worksheet one drawing part and writes each chart's XML, built from the sheet's cell
 * data, into its own chart part. It collects one anchor per chart that points at that part by
 * relationship id, then links the drawing into the worksheet. On load, Läs turns row heights into
 * pixels and walks the drawing's anchors; TolkaDiagram reads each chart part into a type, data
 * range and title, and Placera turns the anchor into a cell, pixel offsets and a size. Positions
 * and sizes are held in pixels and converted to and from EMU with one factor, and charts that
 * cannot be read are counted into one warning.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LannoLio.Kalkyl.Motor;
using ExcelDrawing = DocumentFormat.OpenXml.Spreadsheet.Drawing;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Diagram i xlsx: en ritningsdel per blad med ett ankare per diagram och en chartdel var. Vid läsning
/// tolkas ankare av typerna oneCellAnchor, twoCellAnchor och absoluteAnchor.
/// </summary>
internal static class DiagramXlsx
{
	/// <summary>
	/// Namespace URIs written as the prefixes c, a, r and xdr in the generated XML and used to
	/// match element names when reading.
	/// </summary>
	private const string C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
	private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
	private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
	private const string Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

	public static void Skriv(Kalkylblad blad, WorksheetPart del)
	{
		// A sheet without charts gets neither a drawing part nor a Drawing element.
		if (blad.Diagrammen.Count == 0) return;
		var ritning = del.AddNewPart<DrawingsPart>();
		var ankare = new System.Text.StringBuilder();
		int nr = 1;
		foreach (var d in blad.Diagrammen)
		{
			// Each chart gets its own part under the drawing part, and the anchor's c:chart r:id
			// must name that part's relationship id, so the part is created before its anchor text
			// is built.
			var chart = ritning.AddNewPart<ChartPart>();
			// UTF-8 without a byte order mark; FileMode.Create replaces any content already in the
			// part.
			using (var sw = new StreamWriter(chart.GetStream(FileMode.Create), new System.Text.UTF8Encoding(false)))
				sw.Write(Diagramxml(blad, d));
			// nr starts at 1 and rises once per chart, giving the names "Diagram 1", "Diagram 2"
			// and the shape ids 2, 3 and so on.
			ankare.Append(Ankarxml(d, ritning.GetIdOfPart(chart), nr++));
		}
		// All anchors go inside a single wsDr root that declares every prefix used within them.
		using (var sw = new StreamWriter(ritning.GetStream(FileMode.Create), new System.Text.UTF8Encoding(false)))
			sw.Write($"<xdr:wsDr xmlns:xdr=\"{Xdr}\" xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:c=\"{C}\">{ankare}</xdr:wsDr>");

		var ws = del.Worksheet;
		var ritningElement = new ExcelDrawing { Id = del.GetIdOfPart(ritning) };
		// Drawing ska ligga före sidfält/utskrift och liknande i arbetsbladets element, enligt schemat.
		var efter = ws.ChildElements.FirstOrDefault(e => e is LegacyDrawing or LegacyDrawingHeaderFooter or
			Picture or OleObjects or Controls or WebPublishItems or TableParts or WorksheetExtensionList);
		// When none of the listed elements is present, the Drawing element goes last.
		if (efter != null) ws.InsertBefore(ritningElement, efter);
		else ws.Append(ritningElement);
	}

	/// <summary>Ankaret i en cell (0-baserade celler) med förskjutningar och utsträckning i EMU.</summary>
	private static string Ankarxml(Diagram d, string relId, int nr) =>
		$"<xdr:oneCellAnchor><xdr:from><xdr:col>{d.Ankare.Kolumn}</xdr:col><xdr:colOff>{Emu(d.FörskjutningX)}</xdr:colOff>" +
		$"<xdr:row>{d.Ankare.Rad}</xdr:row><xdr:rowOff>{Emu(d.FörskjutningY)}</xdr:rowOff></xdr:from>" +
		$"<xdr:ext cx=\"{Emu(d.Bredd)}\" cy=\"{Emu(d.Höjd)}\"/>" +
		"<xdr:graphicFrame macro=\"\">" +
		$"<xdr:nvGraphicFramePr><xdr:cNvPr id=\"{nr + 1}\" name=\"Diagram {nr}\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>" +
		"<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm>" +
		$"<a:graphic><a:graphicData uri=\"{C}\"><c:chart r:id=\"{relId}\"/></a:graphicData></a:graphic>" +
		"</xdr:graphicFrame><xdr:clientData/></xdr:oneCellAnchor>";

	/// <summary>
	/// EMU per pixel at 96 pixels per inch (914400 EMU per inch divided by 96); for example, 480 px
	/// is 4572000 EMU.
	/// </summary>
	private const double EmuPerBildpunkt = 9525;

	/// <summary>
	/// Rounds to a whole EMU with Math.Round's default to-even rule, so 10.5 px (100012.5 EMU)
	/// becomes 100012.
	/// </summary>
	private static long Emu(double bildpunkter) => (long)Math.Round(bildpunkter * EmuPerBildpunkt);

	/// <summary>
	/// Chartdelen som OOXML-diagram: serierna med referenser till bladet och cachade värden, namn och
	/// kategorier som <c>strRef</c>.
	/// </summary>
	private static string Diagramxml(Kalkylblad blad, Diagram d)
	{
		// Abs writes an absolute address and turns the 0-based row into a 1-based one, so row
		// index 2 is written as row 3.
		string Abs(CellAdress a) => $"${CellAdress.KolumnNamn(a.Kolumn)}${a.Rad + 1}";
		// Escapes the XML special characters and gives an empty string if Escape returns null.
		string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";
		var data = Diagramdata.Läs(blad, d.Data, d.SerierIRader);
		string bladnamn = Bladnamn(blad.Namn);
		// The sheet name goes in front in formula form, and ":end" is dropped for a single cell.
		string Ref(Område omr) => bladnamn + "!" + Abs(omr.Start) + (omr.ÄrEnCell ? "" : ":" + Abs(omr.Slut));

		var sb = new System.Text.StringBuilder();
		sb.Append("<c:chartSpace xmlns:c=\"" + C + "\" xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\">" +
			"<c:roundedCorners val=\"0\"/><c:chart>");
		// An empty title writes autoTitleDeleted=1; otherwise the title text is written as one
		// rich text run.
		if (d.Rubrik.Length > 0)
			sb.Append($"<c:title><c:tx><c:rich><a:bodyPr/><a:p><a:r><a:t>{X(d.Rubrik)}</a:t></a:r></a:p></c:rich></c:tx>" +
				"<c:overlay val=\"0\"/></c:title><c:autoTitleDeleted val=\"0\"/>");
		else sb.Append("<c:autoTitleDeleted val=\"1\"/>");
		sb.Append("<c:plotArea><c:layout/>");

		bool cirkel = d.Typ == Diagramtyp.Cirkel;
		var serier = cirkel ? data.Serier.Take(1).ToList() : data.Serier.ToList(); // en pajs har bara en
		// Any type other than the three named ones falls to the default arm and is written as a
		// pie.
		sb.Append(d.Typ switch
		{
			Diagramtyp.Stapel => $"<c:barChart><c:barDir val=\"col\"/><c:grouping val=\"clustered\"/><c:varyColors val=\"0\"/>",
			Diagramtyp.LiggandeStapel => $"<c:barChart><c:barDir val=\"bar\"/><c:grouping val=\"clustered\"/><c:varyColors val=\"0\"/>",
			Diagramtyp.Linje => $"<c:lineChart><c:grouping val=\"standard\"/><c:varyColors val=\"0\"/>",
			_ => $"<c:pieChart><c:varyColors val=\"1\"/>"
		});
		for (int i = 0; i < serier.Count; i++)
		{
			var s = serier[i];
			// Series i takes palette entry i modulo the palette length, so colours repeat once the
			// series outnumber the entries; line series draw a 28575 EMU (3 px) line, bar series
			// set invertIfNegative 0, and pie slices take their colours by point index instead.
			string färg = Hex(Diagramlayout.Färger[i % Diagramlayout.Färger.Length]);
			sb.Append($"<c:ser><c:idx val=\"{i}\"/><c:order val=\"{i}\"/>");
			// A series with a name cell writes its name as a reference plus a one-point cache;
			// without one, the name is literal text.
			if (s.NamnCell is { } nm)
				sb.Append($"<c:tx><c:strRef><c:f>{Ref(new Område(nm))}</c:f><c:strCache><c:ptCount val=\"1\"/>" +
					$"<c:pt idx=\"0\"><c:v>{X(s.Namn)}</c:v></c:pt></c:strCache></c:strRef></c:tx>");
			else sb.Append($"<c:tx><c:v>{X(s.Namn)}</c:v></c:tx>");
			// Linjeserierna ges en tydlig linje och runda markörer i sin färg.
			if (d.Typ == Diagramtyp.Linje)
				sb.Append($"<c:spPr><a:ln w=\"28575\"><a:solidFill><a:srgbClr val=\"{färg}\"/></a:solidFill></a:ln></c:spPr>" +
					$"<c:marker><c:symbol val=\"circle\"/><c:size val=\"5\"/><c:spPr><a:solidFill><a:srgbClr val=\"{färg}\"/></a:solidFill></c:spPr></c:marker>");
			else if (!cirkel)
				sb.Append($"<c:spPr><a:solidFill><a:srgbClr val=\"{färg}\"/></a:solidFill></c:spPr><c:invertIfNegative val=\"0\"/>");
			else for (int p = 0; p < s.Värden.Length; p++) // pajbitarna i varsin färg
					sb.Append($"<c:dPt><c:idx val=\"{p}\"/><c:bubble3D val=\"0\"/><c:spPr><a:solidFill>" +
						$"<a:srgbClr val=\"{Hex(Diagramlayout.Färger[p % Diagramlayout.Färger.Length])}\"/></a:solidFill></c:spPr></c:dPt>");
			// Every series repeats the same category reference and cache; when no category range
			// was found, no cat element is written.
			if (data.Kategoriområde is { } kat)
			{
				sb.Append($"<c:cat><c:strRef><c:f>{Ref(kat)}</c:f><c:strCache><c:ptCount val=\"{data.Kategorier.Length}\"/>");
				for (int k = 0; k < data.Kategorier.Length; k++)
					sb.Append($"<c:pt idx=\"{k}\"><c:v>{X(data.Kategorier[k])}</c:v></c:pt>");
				sb.Append("</c:strCache></c:strRef></c:cat>");
			}
			// ptCount is the full number of values, but only non-null values get a pt element, so
			// empty cells become missing points that dispBlanksAs gap leaves as gaps.
			sb.Append($"<c:val><c:numRef><c:f>{Ref(s.Värdeområde)}</c:f><c:numCache><c:formatCode>General</c:formatCode>" +
				$"<c:ptCount val=\"{s.Värden.Length}\"/>");
			// "R" in the invariant culture writes a round-trippable number with a dot as decimal
			// separator, whatever the locale.
			for (int k = 0; k < s.Värden.Length; k++)
				if (s.Värden[k] is { } v)
					sb.Append($"<c:pt idx=\"{k}\"><c:v>{v.ToString("R", CultureInfo.InvariantCulture)}</c:v></c:pt>");
			sb.Append("</c:numCache></c:numRef></c:val>");
			if (d.Typ == Diagramtyp.Linje) sb.Append("<c:smooth val=\"0\"/>");
			sb.Append("</c:ser>");
		}
		// A pie has no axes, so its chart element closes here.
		if (cirkel) sb.Append("<c:firstSliceAng val=\"0\"/></c:pieChart>");
		else
		{
			sb.Append(d.Typ == Diagramtyp.Linje ? "<c:marker val=\"1\"/>" : "<c:gapWidth val=\"60\"/>");
			// These ids tie the chart to the catAx and valAx below, and each axis names the other
			// in crossAx; the numbers only have to match within this chart part.
			sb.Append("<c:axId val=\"1001\"/><c:axId val=\"1002\"/>");
			sb.Append(d.Typ == Diagramtyp.Linje ? "</c:lineChart>" : "</c:barChart>");
			// Liggandestapel (barDir="bar"): kategoriaxeln är vertikal, vilket ges med orientering
			// "maxMin" och axelns positioner gemensamt.
			bool liggande = d.Typ == Diagramtyp.LiggandeStapel;
			// For horizontal bars the category axis sits on the left in maxMin order, and the
			// value axis sits at the bottom and crosses at max to go with that reversed order.
			sb.Append($"<c:catAx><c:axId val=\"1001\"/><c:scaling><c:orientation val=\"{(liggande ? "maxMin" : "minMax")}\"/></c:scaling><c:delete val=\"0\"/>" +
				$"<c:axPos val=\"{(liggande ? "l" : "b")}\"/><c:numFmt formatCode=\"General\" sourceLinked=\"1\"/><c:tickLblPos val=\"nextTo\"/><c:crossAx val=\"1002\"/>" +
				$"<c:crosses val=\"autoZero\"/><c:auto val=\"1\"/><c:lblAlgn val=\"ctr\"/><c:lblOffset val=\"100\"/></c:catAx>" +
				$"<c:valAx><c:axId val=\"1002\"/><c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/>" +
				$"<c:axPos val=\"{(liggande ? "b" : "l")}\"/><c:majorGridlines/><c:numFmt formatCode=\"General\" sourceLinked=\"1\"/><c:tickLblPos val=\"nextTo\"/>" +
				$"<c:crossAx val=\"1001\"/><c:crosses val=\"{(liggande ? "max" : "autoZero")}\"/><c:crossBetween val=\"between\"/></c:valAx>");
		}
		sb.Append("</c:plotArea>");
		// The legend is written only when asked for, and it is placed to the right.
		if (d.VisaFörklaring) sb.Append("<c:legend><c:legendPos val=\"r\"/><c:overlay val=\"0\"/></c:legend>");
		sb.Append("<c:plotVisOnly val=\"1\"/><c:dispBlanksAs val=\"gap\"/></c:chart></c:chartSpace>");
		return sb.ToString();
	}

	/// <summary>
	/// Drops the alpha byte and writes the RGB as six uppercase hex digits, e.g. 0xFF112233 gives
	/// "112233".
	/// </summary>
	private static string Hex(uint argb) => (argb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

	/// <summary>Bladnamn i formelform: citerade när namnet kräver det, som i formlerna.</summary>
	internal static string Bladnamn(string namn) => Motor.Formler.Bladnamn.Citera(namn);

	/// <summary>
	/// Läser bladets diagram: ritningsdelens ankare placeras i celler och chartdelarna tolkas till diagram.
	/// Radhöjderna räknas om från punkter till bildpunkter (72 punkter = 96 bildpunkter). Diagram som inte
	/// kan tolkas räknas och ger en varning.
	/// </summary>
	public static List<Diagram> Läs(WorksheetPart del, Kalkylblad blad, List<string> varningar)
	{
		var ut = new List<Diagram>();
		var ritning = del.DrawingsPart;
		// Without a drawing part the sheet has no charts, so an empty list is returned.
		if (ritning == null) return ut;

		// Points become pixels at 96/72, so a 15 pt default becomes 20 px; a missing or
		// non-positive default falls back to 20 px.
		double standard = del.Worksheet.GetFirstChild<SheetFormatProperties>()?.DefaultRowHeight?.Value is > 0 and var h
			? h * 96.0 / 72
			: 20;
		var egna = new Dictionary<int, double>(); // bildpunkter per rad med egen höjd
		// Only rows with a positive height and a row index are stored, keyed by the 0-based row:
		// RowIndex 3 at 30 pt becomes key 2 with 40 px.
		foreach (var rad in del.Worksheet.Descendants<Row>())
			if (rad.Height?.Value is > 0 and var pt && rad.RowIndex?.Value is { } nr)
				egna[(int)nr - 1] = rad.Height.Value * 96.0 / 72;
		var höjder = new Radhöjder(standard, egna);

		var xml = XDocument.Load(ritning.GetStream());
		XNamespace xdr = Xdr, c = C, r = R, a = A;
		int misslyckade = 0;
		foreach (var ankare in xml.Root!.Elements().Where(e => e.Name.LocalName is
			"oneCellAnchor" or "twoCellAnchor" or "absoluteAnchor"))
		{
			// An anchor with no chart reference is skipped without being counted as a failure, and
			// so is an id that resolves to something other than a chart part.
			string? relId = ankare.Descendants(c + "chart").FirstOrDefault()?.Attribute(r + "id")?.Value;
			if (relId == null) continue;
			try
			{
				if (ritning.GetPartById(relId) is not ChartPart chartDel) continue;
				Diagram? d = TolkaDiagram(XDocument.Load(chartDel.GetStream()), blad.Namn);
				// A null result means an unsupported type or an unreadable or foreign reference;
				// it counts as a failure.
				if (d == null) { misslyckade++; continue; }
				ut.Add(Placera(d, ankare, blad, höjder));
			}
			catch (Exception)
			{
				// An exception while loading or placing one chart only counts it, so the sheet's
				// other charts are still read.
				misslyckade++;
			}
		}
		// A single warning covers all failures, worded for one chart or for several.
		if (misslyckade > 0)
			varningar.Add(misslyckade == 1
				? "Ett diagram kunde inte visas (typen eller datan stöds inte än). Det följer inte med om du sparar."
				: $"{misslyckade} diagram kunde inte visas (typen eller datan stöds inte än). De följer inte med om du sparar.");
		return ut;
	}

	private static Diagram Placera(Diagram d, XElement ankare, Kalkylblad blad, Radhöjder höjder)
	{
		XNamespace xdr = Xdr, a = A;
		if (ankare.Name.LocalName == "absoluteAnchor")
		{
			// Absolut position: cellen som rymmer punkten blir ankaret och resten förskjutning.
			var pos = ankare.Element(xdr + "pos");
			var ext = ankare.Element(xdr + "ext");
			// A missing pos attribute gives 0, and EMU become pixels through the same factor used
			// when writing.
			double x = (double?)pos?.Attribute("x") / EmuPerBildpunkt ?? 0, y = (double?)pos?.Attribute("y") / EmuPerBildpunkt ?? 0;
			int kol = 0;
			while (kol < CellAdress.MaxKolumner - 1 && Vänsterkant(kol + 1, blad) <= x) kol++;
			int rad = 0;
			while (höjder.Mellan(0, rad + 1) <= y && rad < CellAdress.MaxRader - 1) rad++;
			// The offsets are what remains beyond the found cell's edges; a missing ext falls back
			// to 480 × 288 px, and no minimum size applies on this path.
			return d with
			{
				Ankare = new CellAdress(rad, kol), FörskjutningX = x - Vänsterkant(kol, blad), FörskjutningY = y - höjder.Mellan(0, rad),
				Bredd = (double?)ext?.Attribute("cx") / EmuPerBildpunkt ?? 4572000d / EmuPerBildpunkt,
				Höjd = (double?)ext?.Attribute("cy") / EmuPerBildpunkt ?? 2743200d / EmuPerBildpunkt
			};
		}
		// With no from element, Tal returns 0 for every field, so the chart lands at the first
		// cell with zero offsets.
		var from = ankare.Element(xdr + "from")!;
		var cell = new CellAdress((int)Tal(from, "row"), (int)Tal(from, "col"));
		double förskjutningX = Tal(from, "colOff") / EmuPerBildpunkt, förskjutningY = Tal(from, "rowOff") / EmuPerBildpunkt;
		double bredd, höjd;
		if (ankare.Name.LocalName == "oneCellAnchor")
		{
			// A one-cell anchor takes its size directly from ext, with the same 480 × 288 px
			// default.
			var ex = ankare.Element(xdr + "ext");
			bredd = (double?)ex?.Attribute("cx") / EmuPerBildpunkt ?? 4572000d / EmuPerBildpunkt;
			höjd = (double?)ex?.Attribute("cy") / EmuPerBildpunkt ?? 2743200d / EmuPerBildpunkt;
		}
		else
		{
			var to = ankare.Element(xdr + "to")!;
			// Diagrammets storlek är den mellan ankarets hörn i **skärmens** mått med dagens kolumnbredder
			// och radhöjder (radhöjderna i bildpunkter).
			int kolTill = (int)Tal(to, "col"), radTill = (int)Tal(to, "row");
			// From column 1 at offset 10 to column 4 at offset 20, with 64 px columns: 256 + 20 −
			// 64 − 10 = 202 px.
			bredd = Vänsterkant(kolTill, blad) + Tal(to, "colOff") / EmuPerBildpunkt - Vänsterkant(cell.Kolumn, blad) - förskjutningX;
			// Sums the rows from the start row up to, but not including, the end row, then adds
			// the end offset and subtracts the start offset.
			höjd = höjder.Mellan(cell.Rad, radTill) + Tal(to, "rowOff") / EmuPerBildpunkt - förskjutningY;
		}
		// Sizes from cell anchors are raised to at least 160 × 120 px.
		return d with { Ankare = cell, FörskjutningX = förskjutningX, FörskjutningY = förskjutningY, Bredd = Math.Max(160, bredd), Höjd = Math.Max(120, höjd) };
	}

	/// <summary>
	/// Reads an xdr child element as a number in the invariant culture; a missing or unparsable
	/// element gives 0.
	/// </summary>
	private static double Tal(XElement? e, string namn) =>
		double.TryParse(e?.Element(XNamespace.Get(Xdr) + namn)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

	/// <summary>Summan av kolumnbredderna före kolumn k (0-baserad), alltså kolumnens vänsterkant.</summary>
	private static double Vänsterkant(int k, Kalkylblad blad) { double s = 0; for (int i = 0; i < k; i++) s += blad.Kolumnbredd(i); return s; }

	/// <summary>
	/// Diagrammets XML till modell, eller null om typen inte stöds eller någon seriereferens inte går att
	/// tolka eller pekar på ett annat blad. Dataområdet är den minsta ruta som rymmer alla referenser;
	/// serierna ligger i rader om första värdereferensen är en enda rad med flera kolumner.
	/// </summary>
	internal static Diagram? TolkaDiagram(XDocument xml, string bladnamn)
	{
		XNamespace c = C, a = A;
		var plot = xml.Descendants(c + "plotArea").FirstOrDefault();
		if (plot == null) return null;
		// Only the first chart-type element of the plot area is read.
		var diagram = plot.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("Chart", StringComparison.Ordinal));
		if (diagram == null) return null;
		// Area and 3D variants map to the nearest supported type and doughnut maps to pie; any
		// other element name gives null.
		Diagramtyp? typ = diagram.Name.LocalName switch
		{
			"barChart" or "bar3DChart" => diagram.Element(c + "barDir")?.Attribute("val")?.Value == "bar" ? Diagramtyp.LiggandeStapel : Diagramtyp.Stapel,
			"lineChart" or "areaChart" or "line3DChart" or "area3DChart" => Diagramtyp.Linje,
			"pieChart" or "pie3DChart" or "doughnutChart" => Diagramtyp.Cirkel,
			_ => null
		};
		if (typ == null) return null;

		var grupper = new List<Område>();
		Område? kategorirad = null; // första värdereferensen, avgör om serierna ligger i rader
		// Every formula in a series (name, categories and values alike) must be a reference into
		// this sheet; one failure rejects the whole chart.
		foreach (var ser in diagram.Elements(c + "ser"))
			foreach (var dataRef in ser.Descendants(c + "f"))
				if (TolkaReferens(dataRef.Value, bladnamn) is not { } omr) return null;
				else
				{
					grupper.Add(omr);
					// Only a reference under c:val can set kategorirad, and only the first one
					// does.
					if (kategorirad == null && dataRef.Ancestors(c + "val").Any()) kategorirad = omr;
				}
		if (grupper.Count == 0) return null;
		// Name B1, categories A2:A4 and values B2:B4 give the data range A1:B4.
		var data = new Område(new CellAdress(grupper.Min(o => o.Start.Rad), grupper.Min(o => o.Start.Kolumn)),
			new CellAdress(grupper.Max(o => o.Slut.Rad), grupper.Max(o => o.Slut.Kolumn)));
		// Title runs are joined without separators; a chart with no title gets an empty string.
		var rubrik = xml.Root?.Element(c + "chart")?.Element(c + "title")?.Descendants(a + "t").Select(t => t.Value) ?? Array.Empty<string>();
		// A legend element anywhere in the chart turns the legend on; a first value reference of
		// B2:E2 sets SerierIRader, while B2:B5 does not.
		return new Diagram
		{
			Typ = typ.Value, Data = data, Rubrik = string.Concat(rubrik), VisaFörklaring = xml.Descendants(c + "legend").Any(),
			SerierIRader = kategorirad is { Rader: 1 } v && v.Kolumner > 1
		};
	}

	/// <summary>
	/// En celladress eller ett rakt område ur en "Blad"!$A$1:$B$2-referens (bladet ska vara det egna);
	/// null med annat blad eller om adresserna inte går att tolka.
	/// </summary>
	internal static Område? TolkaReferens(string text, string bladnamn)
	{
		// The last '!' splits sheet from address; text without '!' is taken to mean this sheet.
		int bang = text.LastIndexOf('!');
		if (bang >= 0)
		{
			string blad = text[..bang].Trim('(', ')');
			// Quotes are removed and doubled quotes collapsed: "'Q1 ''data'''" becomes Q1 'data'.
			if (blad.StartsWith('\'')) blad = blad[1..^1].Replace("''", "'");
			// Sheet names are compared without regard to case.
			if (!string.Equals(blad, bladnamn, StringComparison.OrdinalIgnoreCase)) return null;
			text = text[(bang + 1)..];
		}
		// Removing the $ signs lets absolute and relative addresses parse alike; anything after a
		// second colon is ignored.
		var delar = text.Trim(')').Replace("$", "").Split(':');
		if (!CellAdress.FörsökTolka(delar[0], out var start)) return null;
		// A single address gives a one-cell range.
		var slut = start;
		if (delar.Length > 1 && !CellAdress.FörsökTolka(delar[1], out slut)) return null;
		return new Område(start, slut);
	}

	/// <summary>
	/// Radhöjder i bildpunkter som de gäller i arket: de rader som har egen höjd och förvalet för alla
	/// andra rader.
	/// </summary>
	private sealed record Radhöjder(double Standard, Dictionary<int, double> Egna)
	{
		public double Höjd(int rad) => Egna.TryGetValue(rad, out var h) ? h : Standard;
		/// <summary>
		/// Sums the rows from från up to, but not including, till; with standard 20 and row 1 at
		/// 30, Mellan(0, 3) = 20 + 30 + 20 = 70. With no custom rows the sum becomes a
		/// multiplication; with custom rows, an empty or reversed span gives 0.
		/// </summary>
		public double Mellan(int från, int till) => Egna.Count == 0
			? (till - från) * Standard
			: Enumerable.Range(från, Math.Max(0, till - från)).Sum(Höjd);
	}
}
