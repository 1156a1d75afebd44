/*
 * Holds the fixed list of themes and works out an item's colours and font. An explicit value on
 * the slide or item wins, and the theme supplies the fallback. Colours are ARGB values in a uint,
 * and hex strings convert both ways with alpha always full.
 */
using System.Text.Json.Nodes;

namespace LannoLio.Presentera.Modell;

/// <summary>Färgpaletten styr alla rollfärger: text / muted / accentText och fyllnad.</summary>
public sealed record Tema(string Id, string Namn, uint Bakgrund, uint Text, uint Dämpad, uint Accent, string Typsnitt, uint Band);

public static class Teman
{
    /// <summary>
    /// Font stacks in fallback order, written in CSS family-list form for FörstaTypsnitt to pick
    /// from.
    /// </summary>
    private const string Sans = "Avenir Next, Avenir, Segoe UI, Inter, sans-serif";
    private const string Serif = "Georgia, Times New Roman, serif";
    private const string Grot = "Inter, Segoe UI, Arial, sans-serif";

    /// <summary>
    /// The first entry is the fallback that Hämta returns for an unknown id.
    /// </summary>
    public static readonly IReadOnlyList<Tema> Alla =
    [
        new Tema("fjord", "Fjord", 0xFFFFFFFF, 0xFF1D232B, 0xFF5D6B79, 0xFF2463EB, Sans, 0xFFE7EEFD),
        new Tema("natt", "Natt", 0xFF0F172A, 0xFFF1F5F9, 0xFF94A3B8, 0xFF38BDF8, Sans, 0xFF1E293B),
        new Tema("sand", "Sand", 0xFFFBF7F0, 0xFF3B2F2F, 0xFF7C6A5C, 0xFFC2410C, Serif, 0xFFF3E8D7),
        new Tema("skog", "Skog", 0xFF0B3D2E, 0xFFECFDF5, 0xFFA7D7C5, 0xFFFACC15, Grot, 0xFF11533F),
        new Tema("minimal", "Minimal", 0xFFFFFFFF, 0xFF111111, 0xFF666666, 0xFF111111, "Helvetica, Arial, sans-serif", 0xFFF2F2F2),
        new Tema("rosa", "Kalas", 0xFFFFF1F5, 0xFF4A044E, 0xFF9D4F86, 0xFFDB2777, Sans, 0xFFFCE7F3),
    ];

    public static bool Finns(string id) => Alla.Any(t => t.Id == id);
    public static Tema Hämta(string id) => Alla.FirstOrDefault(t => t.Id == id) ?? Alla[0];

    /// <summary>"#rrggbb" → ARGB. Tomt eller ogiltigt ger null (färg från tema i stället).</summary>
    public static uint? Färg(string? hex)
    {
        if (hex is null || hex.Length != 7 || hex[0] != '#') return null;
        // Only "#" followed by six hex digits is accepted: "#ff8800" gives 0xFFFF8800, while
        // "#f80" gives null.
        return uint.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber, null, out var v) ? 0xFF000000u | v : null;
    }

    /// <summary>
    /// Alpha is dropped: 0xFF2463EB becomes "#2463eb".
    /// </summary>
    public static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("x6");

    public static uint Bakgrund(JsonObject bild, Tema tema) => Färg(J.Str(bild, "bg")) ?? tema.Bakgrund;
    /// <summary>
    /// Role muted uses Dämpad, accentText uses Accent, and any other or missing role uses Text.
    /// </summary>
    public static uint Textfärg(JsonObject o, Tema tema) => Färg(J.Str(o, "color")) ?? (J.Str(o, "role") switch
    {
        "muted" => tema.Dämpad,
        "accentText" => tema.Accent,
        _ => tema.Text,
    });
    /// <summary>
    /// Without a fill, role band uses the theme's Band colour and everything else uses Accent.
    /// </summary>
    public static uint Fyllnad(JsonObject o, Tema tema) => Färg(J.Str(o, "fill")) ?? (J.Str(o, "role") == "band" ? tema.Band : tema.Accent);

    public static string Typsnitt(JsonObject o, Tema tema) => J.Str(o, "font") is { Length: > 0 } ts ? ts : tema.Typsnitt;
    /// <summary>
    /// Picks the first family that is not a generic keyword, after stripping quotes: "'Georgia',
    /// serif" gives Georgia, and a list of only generics gives Arial.
    /// </summary>
    public static string FörstaTypsnitt(string css) => css.Split(',').Select(s => s.Trim().Trim('\'', '"')).FirstOrDefault(s => s.Length > 0 && s != "sans-serif" && s != "serif") ?? "Arial";
}
