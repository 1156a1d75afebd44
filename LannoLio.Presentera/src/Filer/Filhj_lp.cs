/*
 * Converts images between raw bytes and base64 data URLs, maps file extensions and MIME types both
 * ways, and reads pixel sizes straight from PNG, GIF, BMP, JPEG and WebP headers. Those sizes feed
 * crop fractions that make an image fill a box. The zip helpers read a part by exact or
 * case-insensitive name, and write parts as bytes or as UTF-8 text without a byte-order mark.
 * Imported paragraphs become a text-box JSON object whose size, colour and font are taken from the
 * runs with the most characters, with its runs rebuilt as HTML and its height estimated from a
 * line count. No state is shared and no call order is needed.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using LannoLio.Presentera.Modell;

namespace LannoLio.Presentera.Filer;

/// <summary>Gemensam hjälp för filformaten: bilders bytes och formatspecifik metadata samt värden från
/// läsningskoden (färg, stil, lista). Allt här läser och skriver bara egna bytes; ingenting används från
/// formatens egna ramverk.</summary>
internal static class Filhjälp
{
    /// <summary>En bild ur en data-adress och dess märkning, annars <c>null</c>. Bara inbäddade data-adresser
    /// med base64 tas emot.</summary>
    public static (string Mime, byte[] Data)? FrånDataAdress(string src)
    {
        // Only the data scheme is accepted, matched case-insensitively, so a path or web address
        // yields null.
        if (!src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        // A data URL without the base64 marker, such as a percent-encoded one, also yields null.
        var sep = src.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);
        if (sep < 0)
            return null;
        try
        {
            // The MIME type is everything between the five-character "data:" prefix and the
            // marker, lowercased, so "DATA:Image/PNG;base64,AAAA" gives "image/png". The payload
            // starts eight characters after sep, which is the marker's length.
            return (src.Substring(5, sep - 5).ToLowerInvariant(), Convert.FromBase64String(src.Substring(sep + 8)));
        }
        catch (FormatException)
        {
            // Malformed base64 is reported as null, so callers treat it like a missing image.
            return null;
        }
    }

    /// <summary>En bild som data-adress med rätt märkning.</summary>
    public static string TillDataAdress(string mime, byte[] data)
        => "data:" + mime + ";base64," + Convert.ToBase64String(data);

    /// <summary>Bildens märkning ur dess filnamn, <c>null</c> för en ändelse som inte är en bild.</summary>
    public static string? MimeFörÄndelse(string namn) => Path.GetExtension(namn).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpe" or ".jpeg" or ".jfif" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => null,
    };

    /// <summary>Den ändelse bilden ska få i ett format som märker bildens innehåll med ändelsen.</summary>
    public static string ÄndelseFörMime(string mime) => mime switch
    {
        "image/jpeg" => ".jpeg",
        "image/gif" => ".gif",
        "image/bmp" => ".bmp",
        "image/webp" => ".webp",
        _ => ".png",
    };

    /// <summary>Bildens pixelmått — bredd och höjd — ur bildens bytes; <c>null</c> där måtten inte
    /// går att läsa. Ordnat efter bildformatets märkning.</summary>
    public static (int Bredd, int Hojd)? Mått(byte[] d)
    {
        try
        {
            // PNG: ett huvud (IHDR) med bredden i fyra bytes från byte 16 och höjden direkt efter
            if (d.Length > 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
                return (BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(20)));

            // GIF: storleken i skärmhuvudet, två bytes little-endian från byte 6 och 8 efter "GIF"
            if (d.Length > 10 && d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F')
                return (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(8)));

            // BMP: storleken i DIB-rubriken, två fyra-byte-tal little-endian från byte 18 och 22, med negativ
            // höjd för en bild lagrad uppifrån och ner
            if (d.Length > 26 && d[0] == (byte)'B' && d[1] == (byte)'M')
                return (BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(18)), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(22))));

            // JPEG: komponentrubriker med storleken i två bytes big-endian från byte 5 och 7 i rubriken;
            // markörer utan längd hoppas över, övriga segment hoppas över med sin egen längd
            if (d.Length > 4 && d[0] == 0xff && d[1] == 0xd8)
            {
                var i = 2;
                // The loop continues only while more than nine bytes remain past i, which covers
                // the size fields at i+5..i+8. Running off the end falls through to the WebP test
                // and then to null.
                while (i + 9 < d.Length)
                {
                    // Bytes that are not 0xFF are stepped over one at a time until the next
                    // marker.
                    if (d[i] != 0xff) { i++; continue; }
                    var markör = d[i + 1];
                    // Frame headers store the height at offset 5 and the width at offset 7, so the
                    // reads are swapped to keep the width first.
                    if (markör is >= 0xc0 and <= 0xcf and not 0xc4 and not 0xc8 and not 0xcc)
                        return (BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(i + 5)));
                    // Standalone markers carry no length, so only their two bytes are skipped. Any
                    // other segment's length counts its own two length bytes, so a segment at i=2
                    // with length 16 moves i to 20.
                    if (markör is >= 0xd0 and <= 0xd7 or 0x01 or 0xd8)
                        i += 2;
                    else
                        i += 2 + BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(i + 2));
                }
            }

            // WebP: huvudet på bildens första del med VP8 (med förlust), VP8L (utan förlust) eller
            // VP8X (utökat), där VP8L och VP8X anger bredden och höjden minus ett
            if (d.Length > 30 && Encoding.ASCII.GetString(d, 0, 4) == "RIFF" && Encoding.ASCII.GetString(d, 8, 4) == "WEBP")
            {
                // The four-character tag at byte 12 selects the layout, and an unknown tag falls
                // through to null.
                var typ = Encoding.ASCII.GetString(d, 12, 4);
                // Width and height minus one are 24-bit little-endian values at bytes 24 and 27.
                // For example, stored bytes 7F 02 00 give 639 + 1 = 640.
                if (typ == "VP8X")
                    return (1 + (d[24] | (d[25] << 8) | (d[26] << 16)), 1 + (d[27] | (d[28] << 8) | (d[29] << 16)));
                if (typ == "VP8 ")
                    return (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(26)) & 0x3fff, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(28)) & 0x3fff);
                if (typ == "VP8L")
                {
                    // Two 14-bit fields, width minus one and then height minus one, are packed
                    // from byte 21. A value of (479 << 14) | 639 gives (640, 480).
                    var b = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(21));
                    return ((int)(b & 0x3fff) + 1, (int)((b >> 14) & 0x3fff) + 1);
                }
            }
        }
        catch (ArgumentOutOfRangeException) { }
        // Reached when no signature matches, when a JPEG ends before any frame header, or when a
        // WebP tag is unknown.
        return null;
    }

    /// <summary>Andelen av bilden som ska beskäras bort, från var sidan, för rutans bildförhållande och
    /// med bilden fylld till kanterna; inga andelar när måttet i bildens bytes eller rutans bildförhållande saknas.</summary>
    public static (double Vanster, double Overkant, double Hoger, double Underkant) Beskärning((int Bredd, int Hojd)? mått, double w, double h)
    {
        // A missing or non-positive image size, or a degenerate box, means no cropping at all.
        if (mått is not { Bredd: > 0, Hojd: > 0 } || w <= 0 || h <= 0)
            return (0, 0, 0, 0);
        var bildens = (double)mått.Value.Bredd / mått.Value.Hojd;
        var rutans = w / h;
        // bilden bredare än rutan beskärs på sidorna; smalare beskärs på topp och botten, och exakt lika
        // breda rutan ska inget beskäras för
        if (bildens > rutans)
        {
            // The kept share of the width is rutans/bildens, and the rest is split evenly between
            // the sides. A 1600x900 image in a square box drops (1 - 0.5625)/2 ≈ 0.219 from left
            // and right.
            var andel = (1 - rutans / bildens) / 2;
            return (andel, 0, andel, 0);
        }
        {
            // Taller images lose top and bottom instead, and equal ratios give 0. A 900x1600 image
            // in a square box drops about 0.219 from top and bottom.
            var andel = (1 - bildens / rutans) / 2;
            return (0, andel, 0, andel);
        }
    }

    /// <summary>En fils innehåll i dess arkiv; <c>null</c> där filen saknas. Namnet hittas också utan
    /// hänsyn till skiftläge.</summary>
    public static byte[]? LäsDel(ZipArchive zip, string namn)
    {
        // The exact lookup runs first. The case-insensitive scan runs only when that fails, and it
        // returns the first entry that differs only in case.
        using var io = (zip.GetEntry(namn) ?? zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, namn, StringComparison.OrdinalIgnoreCase)))?.Open();
        if (io == null)
            return null;
        using var ms = new MemoryStream();
        io.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Skriver en fils innehåll i dess arkiv.</summary>
    public static void SkrivDel(ZipArchive zip, string namn, byte[] data, bool packa = true)
    {
        // The using declaration closes the entry stream when the method returns, before another
        // entry can be created. Passing packa as false stores the bytes uncompressed.
        using var io = zip.CreateEntry(namn, packa ? CompressionLevel.Optimal : CompressionLevel.NoCompression).Open();
        io.Write(data);
    }

    /// <summary>Skriver en fils innehåll i dess arkiv, som text i UTF-8.</summary>
    public static void SkrivDel(ZipArchive zip, string namn, string text, bool packa = true)
        => SkrivDel(zip, namn, new UTF8Encoding(false).GetBytes(text), packa);

    /// <summary>En färg i format med två taltecken per del, i versaler — sex tecken utan alfatecken.</summary>
    public static string Rgb(uint argb) => (argb & 0xFFFFFF).ToString("X6");

    /// <summary>Stycken ur textrutans HTML; ett tomt stycke där innehållet saknas.</summary>
    public static IReadOnlyList<Textstycke> Stycken(JsonObject o)
    {
        // A br closing a paragraph adds no line, as the renderer draws it, so the writers leave it out.
        var res = Textinnehåll.Tolka(J.Str(o, "html", ""))
            .Select(s => s with { Bitar = [.. s.Bitar.Reverse().SkipWhile(b => b.Text == "\n").Reverse()] }).ToList();
        // When parsing yields no paragraphs, one paragraph with no runs is returned, so callers
        // never get an empty list.
        return res.Count > 0 ? res : new[] { new Textstycke(Array.Empty<Textbit>(), false, null) };
    }

    /// <summary>Styckena ur textrutans HTML med deras stilar — gemensam storlek, färg och typsnitt över
    /// hela rutan. <c>null</c> där rutan inte innehåller någon text.</summary>
    public static JsonObject? Textruta(List<LästStycke> stycken, (double X, double Y, double B, double H, double Rot) läge, string förankring, ISet<string> varningar)
    {
        // Only runs with visible text count toward the shared style and the warning. A box holding
        // only blanks and line breaks therefore yields null.
        var alla = stycken.SelectMany(s => s.Bitar).Where(b => b.Text.Trim().Length > 0).ToList();
        if (alla.Count == 0)
            return null;

        // The winning value is the one whose runs hold the most characters, and stable ordering
        // lets the first-seen group win a tie. For example, 40 characters at 18 and 12 characters
        // at 24 give 18.
        double StorstaVärde(Func<LästBit, double> val)
            => alla.GroupBy(val).OrderByDescending(g => g.Sum(b => b.Text.Length)).First().Key;
        var storlek = StorstaVärde(b => Math.Round(b.Storlek, 1));
        var färg = alla.GroupBy(b => b.Färg).OrderByDescending(g => g.Sum(b => b.Text.Length)).First().Key;
        var typsnitt = alla.GroupBy(b => b.Typsnitt).OrderByDescending(g => g.Sum(b => b.Text.Length)).First().Key;

        // The warning compares sizes rounded to whole points, which is coarser than the
        // one-decimal grouping, so 18.0 and 18.4 raise no warning. Because warnings is a set, the
        // message is added only once.
        if (alla.Select(b => Math.Round(b.Storlek)).Distinct().Count() > 1
            || alla.Select(b => b.Färg).Distinct().Count() > 1)
            varningar.Add("Text i olika storlekar eller färger i samma textruta får en gemensam storlek och färg.");
        // Bold and italic become box-wide only when every visible run has them, and the per-run
        // tags below are then left out.
        var fet = alla.All(b => b.Fet);
        var kursiv = alla.All(b => b.Kursiv);

        // Stycken med punkt eller nummer i sammanhängande grupper, och varje bit med text ur sin egen rad;
        // markeringarna som hela rutan bär hålls utanför
        var html = new StringBuilder();
        // aktiv holds the list tag that is currently open, or null outside a list. Consecutive
        // paragraphs of the same list kind therefore share one list element.
        string? aktiv = null;
        foreach (var st in stycken)
        {
            var lista = st.Punkt ? (st.Numrerad ? "ol" : "ul") : null;
            if (lista != aktiv)
            {
                if (aktiv != null) html.Append("</").Append(aktiv).Append('>');
                if (lista != null) html.Append('<').Append(lista).Append('>');
                aktiv = lista;
            }
            var innehåll = new StringBuilder();
            foreach (var bit in st.Bitar)
            {
                // A run that is exactly a newline becomes a line break within the paragraph.
                if (bit.Text == "\n") { innehåll.Append("<br>"); continue; }
                var kod = Textinnehåll.Koda(bit.Text);
                // Underline is never box-wide, so it is always tagged per run, nested innermost
                // with bold outermost.
                if (bit.Under) kod = "<u>" + kod + "</u>";
                if (bit.Kursiv && !kursiv) kod = "<i>" + kod + "</i>";
                if (bit.Fet && !fet) kod = "<b>" + kod + "</b>";
                innehåll.Append(kod);
            }
            var p = lista == null ? "p" : "li";
            // An empty paragraph gets a br so it keeps its line instead of collapsing.
            html.Append('<').Append(p).Append('>').Append(innehåll.Length == 0 ? "<br>" : innehåll.ToString()).Append("</").Append(p).Append('>');
        }
        if (aktiv != null) html.Append("</").Append(aktiv).Append('>');

        // Höjden uppskattas grovt ur texten. Ryms inte texten i rutan växer rutan till textens höjd; är
        // texten lägre och förankrad i mitten eller botten flyttas rutan ner efter förankringen och krymps
        // till texten, så att den kan hållas förankrad i toppen.
        var (rx, rY, bredd, anvisadHöjd, rotG) = läge;
        var h = UppskattadHöjd(stycken.Select(s => string.Concat(s.Bitar.Select(b => b.Text))), storlek, bredd);
        // A shorter text under middle or bottom anchoring moves the box down and shrinks it. With
        // a height of 200 and an estimate of 80, middle adds 60 to y and bottom adds 120.
        if (h < anvisadHöjd && (förankring == "mitten" || förankring == "botten"))
        {
            rY += förankring == "mitten" ? (anvisadHöjd - h) / 2 : anvisadHöjd - h;
            anvisadHöjd = h;
        }
        // A text taller than the given height always grows the box downward from its top.
        anvisadHöjd = Math.Max(anvisadHöjd, h);

        // Position and size are rounded to one decimal, and the alignment is taken from the first
        // paragraph only.
        var ruta = new JsonObject
        {
            ["id"] = J.NyttId(), ["t"] = "text",
            ["x"] = Math.Round(rx, 1), ["y"] = Math.Round(rY, 1),
            ["w"] = Math.Round(bredd, 1), ["h"] = Math.Round(anvisadHöjd, 1),
            ["html"] = html.ToString(),
            ["fs"] = storlek, ["align"] = stycken[0].Justering, ["color"] = Teman.Hex(färg), ["font"] = typsnitt,
        };
        if (fet) ruta["bold"] = true;
        if (kursiv) ruta["italic"] = true;
        if (rotG != 0) ruta["rot"] = rotG;
        return ruta;
    }

    /// <summary>En grov uppskattning av en texts höjd i en ruta med den bredden, med den storlek som den
    /// fylls i med.</summary>
    public static double UppskattadHöjd(IEnumerable<string> stycken, double storlek, double bredd)
    {
        // Line capacity assumes glyphs half the font size wide within 20 units of padding, and it
        // is never below 1. Width 420 at size 20 gives 400/10 = 40 characters per line.
        var tecken = Math.Max(1, (bredd - 20) / (storlek * 0.5));
        // Each paragraph takes at least one line of 1.2 times the size plus 0.3 times the size of
        // spacing, and 12 is added once. A 90-character paragraph at those settings needs 3 lines:
        // 72 + 6 + 12 = 90.
        return stycken.Sum(t => Math.Max(1, Math.Ceiling(t.Length / tecken)) * storlek * 1.2 + storlek * 0.3) + 12;
    }

}
