/*
 * Builds new slides as JSON objects from a fixed set of named layouts, each a list of text boxes
 * and shapes at fixed positions and sizes. NyBild picks the layout by key and fills it through
 * Text and Form, which give each item an id and write only the optional properties that are set. A
 * supplied title or subtitle passes through E, so its characters stay text inside the html field.
 * Alla lists the keys with display names.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace LannoLio.Presentera.Modell;

/// <summary>
/// Färdiga bildlayouter. Använd alltid dem framför egna marginalbestämningar – då blir bilder i
/// samma bildspel identiska och inget hamnar utanför sidan.
/// </summary>
public static class Layouter
{
    // Ord från användare kan innehålla tecknen < & > som i det fria html-fältet ska betyda text, inte märkt markup.
    private static string E(string s) => Textinnehåll.Koda(s);
    /// <summary>
    /// Align, font size, position, size and html are always written, while the bold, italic, role
    /// and color keys appear only when set.
    /// </summary>
    private static JsonObject Text(double x, double y, double w, double h, string html, double fs,
        string? roll = null, bool fet = false, bool kursiv = false, string justering = "left", string? färg = null)
    {
        var t = new JsonObject { ["id"] = J.NyttId(), ["t"] = "text", ["align"] = justering, ["fs"] = fs, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["html"] = html };
        if (fet) t["bold"] = true;
        if (kursiv) t["italic"] = true;
        if (roll != null) t["role"] = roll;
        if (färg != null) t["color"] = färg;
        return t;
    }

    /// <summary>
    /// The radius key is written only for a positive radius, so the default 0 leaves it out of the
    /// JSON.
    /// </summary>
    public static JsonObject Form(double x, double y, double w, double h, string roll, string form = "rect", double radie = 0)
    {
        var f = new JsonObject { ["id"] = J.NyttId(), ["t"] = "shape", ["shape"] = form, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["role"] = roll };
        if (radie > 0) f["radius"] = radie;
        return f;
    }

    /// <summary>Ny bild med valt layout, fylld med platshållartext.</summary>
    public static JsonObject NyBild(string layout, string? rubrik = null, string? under = null)
    {
        // Stays empty for "blank" and for any key without a case, so such slides get no items.
        var objekt = new JsonArray();
        switch (layout)
        {
            case "title":
                objekt.Add(Text(120, 230, 1040, 150, "<p>" + E(rubrik ?? "Presentationens titel") + "</p>", 72, "title", fet: true, justering: "center"));
                objekt.Add(Text(160, 400, 960, 80, "<p>" + E(under ?? "Underrubrik · namn · datum") + "</p>", 30, "muted", justering: "center"));
                // The accent bar is centered: x 590 plus half its width of 100 gives 640, the
                // middle of the 1280 wide area, and it sits just above the title at y 230.
                objekt.Add(Form(590, 200, 100, 8, "accent"));
                break;
            case "title-body":
                objekt.Add(Text(90, 60, 1100, 110, "<p>" + E(rubrik ?? "Rubrik") + "</p>", 52, "title", fet: true));
                objekt.Add(Form(94, 170, 90, 6, "accent"));
                // The placeholder list is literal markup, so it does not pass through E.
                objekt.Add(Text(90, 210, 1100, 440, "<ul><li>Första punkten</li><li>Andra punkten</li><li>Tredje punkten</li></ul>", 32));
                break;
            case "two":
                objekt.Add(Text(90, 60, 1100, 110, "<p>" + E(rubrik ?? "Jämförelse") + "</p>", 52, "title", fet: true));
                objekt.Add(Text(90, 200, 520, 440, "<p><b>Vänster</b></p><ul><li>Punkt</li><li>Punkt</li></ul>", 30));
                objekt.Add(Text(670, 200, 520, 440, "<p><b>Höger</b></p><ul><li>Punkt</li><li>Punkt</li></ul>", 30));
                break;
            case "image":
                objekt.Add(Text(90, 50, 1100, 100, "<p>" + E(rubrik ?? "Rubrik") + "</p>", 48, "title", fet: true));
                objekt.Add(Form(140, 170, 1000, 480, "band", radie: 16));
                objekt.Add(Text(240, 380, 800, 70, "<p>Välj Bild i verktygsfältet för att lägga in en bild</p>", 26, "muted", justering: "center"));
                break;
            case "quote":
                objekt.Add(Text(140, 190, 1000, 260, "<p>”" + E(rubrik ?? "Ett citat som sammanfattar budskapet.") + "”</p>", 56, "title", kursiv: true, justering: "center"));
                objekt.Add(Text(240, 480, 800, 60, "<p>— " + E(under ?? "Namn") + "</p>", 28, "accentText", justering: "center"));
                break;
            case "section":
                // This shape spans the full 1280 by 720 area that every other layout keeps its
                // items inside, and it is added before the white title text.
                objekt.Add(Form(0, 0, Bildspel.Bredd, Bildspel.Höjd, "accentBg"));
                objekt.Add(Text(120, 270, 1040, 180, "<p>" + E(rubrik ?? "Nytt avsnitt") + "</p>", 80, fet: true, justering: "center", färg: "#ffffff"));
                break;
        }
        // Every new slide carries bg as an explicit null and notes as an empty string.
        return new JsonObject { ["id"] = J.NyttId(), ["layout"] = layout, ["bg"] = null, ["notes"] = "", ["items"] = objekt };
    }

    /// <summary>
    /// "blank" has no case in NyBild, so choosing it gives a slide with an empty items list.
    /// </summary>
    public static readonly IReadOnlyList<(string Layout, string Namn)> Alla =
    [
        ("title", "Rubrikbild"),
        ("title-body", "Rubrik och text"),
        ("two", "Två spalter"),
        ("image", "Rubrik och bild"),
        ("quote", "Citat"),
        ("section", "Avsnitt"),
        ("blank", "Tom"),
    ];
}
