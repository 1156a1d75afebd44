/*
 * Wraps a slideshow's parsed JSON tree and repairs it on construction, so the rest of the program
 * can cast slides and items without checks. Parsing, copying and creating a new show all go
 * through the constructor, so every instance is normalised. Unknown fields survive because the
 * tree itself is stored and written back. J reads fields tolerantly and returns a default when a
 * value is missing or has another type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LannoLio.Presentera.Modell;

/// <summary>
/// Rotmodellen med JsonNode: bilder i en array, varje bild har items[] och
/// notes. Obekanta fält och objekttyper följer med oförändrade.
/// </summary>
public sealed class Bildspel
{
    /// <summary>Arbetsytans mått: alltid 1280 × 720, allt skalar rent mot detta.</summary>
    public const double Bredd = 1280, Höjd = 720;

    public JsonObject Rot { get; private set; }

    public Bildspel(JsonObject rot) { Rot = rot; Normalisera(); }

    public static Bildspel Nytt(string tema = "fjord") => new(new JsonObject
    {
        ["v"] = 1,
        ["theme"] = tema,
        ["slides"] = new JsonArray(Layouter.NyBild("title", null))
    });

    public static Bildspel Läs(string json)
    {
        // Valid JSON that is not an object, such as an array or a bare number, is reported as an
        // empty presentation; syntax errors are wrapped with the original exception kept.
        try { return new(JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Presentationen är tom.")); }
        catch (JsonException e) { throw new InvalidDataException("Presentationen gick inte att läsa (trasig fil).", e); }
    }

    public string TillJson() => Rot.ToJsonString();
    /// <summary>
    /// The copy is a round trip through text, so it shares no nodes with the original and is
    /// normalised again.
    /// </summary>
    public Bildspel Kopia() => Läs(TillJson());

    public string Tema { get => Teman.Finns(J.Str(Rot, "theme", "")) ? J.Str(Rot, "theme", "") : "fjord"; set => Rot["theme"] = value; }
    public JsonArray Bilder => (JsonArray)Rot["slides"]!;
    public JsonObject Bild(int i) => (JsonObject)Bilder[i]!;
    public static JsonArray Objekt(JsonObject bild) => (JsonArray)bild["items"]!;

    private void Normalisera()
    {
        // The slides array must exist before Bilder casts it.
        if (Rot["slides"] is not JsonArray) Rot["slides"] = new JsonArray();
        if (!Teman.Finns(J.Str(Rot, "theme", ""))) Rot["theme"] = "fjord";
        var bilder = Bilder;
        // Walks backwards so that each removal does not shift indices still to be visited.
        for (int i = bilder.Count - 1; i >= 0; i--)
            if (bilder[i] is not JsonObject) bilder.RemoveAt(i);
        // Guarantees at least one slide, which Bild(0) in Miniatyr and the player's index clamp
        // rely on.
        if (bilder.Count == 0) bilder.Add(Layouter.NyBild("title", null));
        foreach (var bild in bilder.OfType<JsonObject>())
        {
            if (J.Str(bild, "id") == "") bild["id"] = J.NyttId();
            if (bild["items"] is not JsonArray) bild["items"] = new JsonArray();
            if (bild["notes"] is null) bild["notes"] = "";
            foreach (var o in Objekt(bild).OfType<JsonObject>())
                if (J.Str(o, "id") == "") o["id"] = J.NyttId();
        }
    }

    /// <summary>Texten i bildspelet för fulltextsökningen: allt rent, notes ingår inte.</summary>
    public string Utdrag()
    {
        var delar = Bilder.OfType<JsonObject>().Select(b => string.Join(" ",
            Objekt(b).OfType<JsonObject>().Where(i => J.Str(i, "t") == "text").Select(i => Textinnehåll.TillRenText(J.Str(i, "html")))));
        // Slides are joined with " · ", every run of whitespace becomes one space, and the result
        // is cut to 280 characters.
        var s = Regex.Replace(string.Join(" · ", delar), @"\s+", " ").Trim();
        return s.Length > 280 ? s[..280] : s;
    }

    /// <summary>Miniatyr: första bilden; blir den för stor tas bildobjekten bort.</summary>
    public string Miniatyr()
    {
        // The slide is deep-cloned, so removing images below leaves the slideshow itself
        // unchanged.
        var rot = new JsonObject { ["theme"] = Tema, ["slide"] = Bild(0).DeepClone() };
        var json = rot.ToJsonString();
        // Under 58,000 characters the preview keeps the whole slide; above that, only items of
        // type image are dropped.
        if (json.Length < 58_000) return json;
        var objekt = Objekt(rot["slide"]!.AsObject());
        for (int i = objekt.Count - 1; i >= 0; i--)
            if (objekt[i] is JsonObject o && J.Str(o, "t") == "image") objekt.RemoveAt(i);
        return rot.ToJsonString();
    }
}

/// <summary>Tolerant läsning av JsonNode-fält (tal får även vara strängar).</summary>
public static class J
{
    /// <summary>
    /// Only string values count, so a number stored under the name yields the default.
    /// </summary>
    public static string Str(JsonObject? o, string namn, string standard = "") => o?[namn] is JsonValue v && v.TryGetValue<string>(out var s) ? s : standard;
    public static double Tal(JsonObject? o, string namn, double standard = 0)
    {
        if (o?[namn] is not JsonValue v) return standard;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return l;
        // Strings are parsed with the invariant culture, so "1.5" gives 1.5 while "1,5" falls back
        // to the default.
        if (v.TryGetValue<string>(out var s) && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t)) return t;
        return standard;
    }
    /// <summary>
    /// True only for a JSON boolean true; the string "true" gives false.
    /// </summary>
    public static bool Sant(JsonObject? o, string namn) => o?[namn] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>Id för nya objekt: epoktid i bas 36 följd av fyra slumptecken.</summary>
    public static string NyttId()
    {
        const string siffror = "0123456789abcdefghijklmnopqrstuvwxyz";
        long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string s = "";
        // Builds the base-36 digits by prepending remainders: 71 ms gives 71 % 36 = 35, which is
        // 'z', then 1, which is '1', so "1z".
        for (; t > 0; t /= 36) s = siffror[(int)(t % 36)] + s;
        for (int i = 0; i < 4; i++) s += siffror[System.Random.Shared.Next(36)];
        return s;
    }
}
