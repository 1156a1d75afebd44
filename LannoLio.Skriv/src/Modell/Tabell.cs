/*
 * Models a table as immutable records: relative column widths, style flags, merged-cell rectangles
 * and a map of cell colours keyed by row and column. Edits return copies made with `with`. Row and
 * column inserts and deletes shift the merges and colours so they stay with their cells. Merges
 * that shrink to a single cell are dropped. Tabellutseende reads a table to choose each cell's
 * fill, its borders and its style name. Equality allows a small tolerance on widths and compares
 * colour maps by content.
 */
using System.Collections.Immutable;

namespace LannoLio.Skriv.Modell;

/// <summary>
/// Ett frittstående rutnät.
/// </summary>
/// <remarks>
/// <see cref="Kolumnbredder"/> är relativa och ska summera till ungefär en;
/// avgörande är proportionerna mellan kolumnerna.
/// </remarks>
public sealed record Tabell(ImmutableArray<double> Kolumnbredder)
{
    /// <summary>
    /// The column count comes only from the width array, so merges or colours that point past it do
    /// not widen the table.
    /// </summary>
    public int Kolumner => Kolumnbredder.Length;

    /// <summary>Tabellens stil: fyllning och ramar.</summary>
    public Tabellstil Stil { get; init; }

    /// <summary>Första raden är rubrik.</summary>
    public bool Rubrikrad { get; init; }
    public bool Summarad { get; init; }

    /// <summary>Det som slagits ihop.</summary>
    public ImmutableArray<Cellspann> Sammanfogade { get; init; } = [];

    /// <summary>Begärda cellfärger, per rad och kolumn.</summary>
    public ImmutableDictionary<(int Rad, int Kolumn), uint> Cellfärger { get; init; } =
        ImmutableDictionary<(int Rad, int Kolumn), uint>.Empty;

    /// <summary>Sammanfogningen som täcker den här positionen, om någon.</summary>
    public Cellspann? SpannVid(int rad, int kolumn)
    {
        // A linear scan that returns the first merge containing the cell. If merges overlap, the
        // earlier one in the array wins, and an empty list gives null.
        foreach (Cellspann s in Sammanfogade)
            if (s.Innehåller(rad, kolumn)) return s;
        return null;
    }

    /// <summary>Om den här positionen syns, eller gömmer sig under en sammanfogning som börjar annanstans.</summary>
    public bool ÄrTäckt(int rad, int kolumn)
    {
        Cellspann? s = SpannVid(rad, kolumn);
        // A cell is covered only when a merge contains it and that merge's top-left corner lies
        // elsewhere. The corner cell itself stays visible. Example: with a merge at (1,1) spanning
        // 2 by 2, cell (2,2) is covered, (1,1) is not, and (0,0) is not.
        return s is { Rad: var r, Kolumn: var k } && (r != rad || k != kolumn);
    }

    /// <summary>Begärd färg i position, om någon.</summary>
    public uint? Färg(int rad, int kolumn) =>
        Cellfärger.TryGetValue((rad, kolumn), out uint färg) ? färg : null;

    /// <summary>Med de givna bredderna, som ska summera till ungefär en.</summary>
    public Tabell MedBredder(IEnumerable<double> bredder) => this with { Kolumnbredder = Med(bredder).Kolumnbredder };

    /// <summary>Som om en ny rad lagts in vid <c>rad</c>. Sammanfogningar och cellfärger som rör raderna nedanför flyttas med, så att de hänger på rätt rad.</summary>
    internal Tabell MedNyRad(int rad) => this with
    {
        Sammanfogade = [.. Sammanfogade.Select(s => s.Rad < rad ? (s.SistaRad < rad ? s : s with { Rader = s.Rader + 1 }) : s with { Rad = s.Rad + 1 })],
        Cellfärger = Flytta(Cellfärger, (r, k) => (r >= rad ? r + 1 : r, k)),
    };

    /// <summary>Som om rad <c>rad</c> tagits bort; inversen till <see cref="MedNyRad"/>.</summary>
    internal Tabell UtanRad(int rad) => this with
    {
        Sammanfogade = [.. Sammanfogade.Select(s => s.Rad <= rad ? (s.SistaRad < rad ? s : s with { Rader = s.Rader - 1 }) : s with { Rad = s.Rad - 1 }).Where(Behövs)],
        Cellfärger = Flytta(Cellfärger, (r, k) => r == rad ? ((int r, int k)?)null : (r > rad ? r - 1 : r, k)),
    };

    /// <summary>Som om en ny kolumn lagts in vid <c>kolumn</c>. Sammanfogningar och cellfärger till höger flyttas med.</summary>
    internal Tabell MedNyKolumn(int kolumn) => this with
    {
        Sammanfogade = [.. Sammanfogade.Select(s => s.Kolumn < kolumn ? (s.SistaKolumn < kolumn ? s : s with { Kolumner = s.Kolumner + 1 }) : s with { Kolumn = s.Kolumn + 1 })],
        Cellfärger = Flytta(Cellfärger, (r, k) => (r, k >= kolumn ? k + 1 : k)),
    };

    /// <summary>Som kolumn <c>kolumn</c> inte finns — inversen till <see cref="MedNyKolumn"/>.</summary>
    internal Tabell UtanKolumn(int kolumn) => this with
    {
        Sammanfogade = [.. Sammanfogade.Select(s => s.Kolumn <= kolumn ? (s.SistaKolumn < kolumn ? s : s with { Kolumner = s.Kolumner - 1 }) : s with { Kolumn = s.Kolumn - 1 }).Where(Behövs)],
        Cellfärger = Flytta(Cellfärger, (r, k) => k == kolumn ? ((int r, int k)?)null : (r, k > kolumn ? k - 1 : k)),
    };

    /// <summary>En sammanfogning som bara omfattar en cell är ingen sammanfogning längre.</summary>
    private static bool Behövs(Cellspann s) => s.Rader > 0 && s.Kolumner > 0 && (s.Rader > 1 || s.Kolumner > 1);

    /// <summary>
    /// Rebuilds the colour map by passing each key through ny. A null result drops that colour,
    /// which is how the deleted row or column loses its colours. Any other result moves the value
    /// to the new key. Example: deleting row 2 when (1,0), (2,0) and (3,0) have colours keeps
    /// (1,0), drops (2,0) and moves (3,0) to (2,0).
    /// </summary>
    private static ImmutableDictionary<(int, int), uint> Flytta(
        ImmutableDictionary<(int, int), uint> färger, Func<int, int, (int, int)?> ny)
    {
        // An empty map is returned unchanged, so no builder is allocated.
        if (färger.Count == 0) return färger;
        var urval = ImmutableDictionary.CreateBuilder<(int, int), uint>();
        foreach (KeyValuePair<(int r, int k), uint> e in färger)
            if (ny(e.Key.r, e.Key.k) is (int r, int k)) urval[(r, k)] = e.Value;
        return urval.ToImmutable();
    }

    /// <summary>Med lika breda kolumner.</summary>
    public static Tabell Jämn(int kolumner) =>
        new(ImmutableArray.Create(Enumerable.Repeat(1d / kolumner, kolumner).ToArray()));

    /// <summary>Med de givna bredderna, som normaliseras till summa ett.</summary>
    public static Tabell Med(IEnumerable<double> bredder)
    {
        // Each width is raised to at least 0.0001, so zero or negative inputs still get a sliver
        // of width and the sum cannot be zero. An empty sequence yields an empty table without any
        // division.
        double[] s = [.. bredder.Select(x => Math.Max(x, 0.0001))];
        double summa = s.Sum();
        // Example: widths 1, 1 and 2 sum to 4 and become 0.25, 0.25 and 0.5.
        return new Tabell(ImmutableArray.Create(s.Select(x => x / summa).ToArray()));
    }

    /// <summary>
    /// Widths count as equal when each pair differs by less than 0.001, so rounding noise from
    /// normalising does not break equality. Merges must match in order, while colours are compared
    /// as unordered key and value pairs.
    /// </summary>
    public bool Equals(Tabell? o) =>
        o is not null &&
        Kolumnbredder.Length == o.Kolumnbredder.Length &&
        Kolumnbredder.Zip(o.Kolumnbredder).All(p => Math.Abs(p.First - p.Second) < 0.001) &&
        Stil == o.Stil &&
        Rubrikrad == o.Rubrikrad && Summarad == o.Summarad &&
        Sammanfogade.SequenceEqual(o.Sammanfogade) &&
        Cellfärger.Count == o.Cellfärger.Count &&
        Cellfärger.All(kv => o.Cellfärger.TryGetValue(kv.Key, out uint annan) && annan == kv.Value);

    /// <summary>
    /// The hash uses only the column count, which matches the tolerant width comparison: tables
    /// that Equals treats as equal always have the same length.
    /// </summary>
    public override int GetHashCode() => Kolumnbredder.Length;
}

/// <summary>En markerad cell, för textrutan.</summary>
public sealed record Cellplats(Tabell Tabell, int Rad, int Kolumn)
{
    /// <summary>Sant om <paramref name="a"/> och <paramref name="b"/> pekar på samma rad och kolumn, eller om båda saknas.</summary>
    public static bool SammaCell(Cellplats? a, Cellplats? b) =>
        a is null ? b is null : b is not null && a.Rad == b.Rad && a.Kolumn == b.Kolumn;
}

/// <summary>Hur en tabell ser ut: fyllningar, kanter och stilarnas namn.</summary>
public static class Tabellutseende
{
    /// <summary>Ljus blågrå — rubrikradens färg i Rutnät och Randig.</summary>
    public const uint Rubrikfärg = 0xFFE3ECF7;

    /// <summary>Ljusblå — rubrikradens färg i FärgadRubrik-stilen.</summary>
    public const uint FärgadRubrikfärg = 0xFFC9DBEE;

    /// <summary>Ljusgrå — Randig-stilens randfärg.</summary>
    public const uint Randfärg = 0xFFF0F4FA;

    /// <summary>
    /// Only row 0 can be a header, and only when Rubrikrad is set.
    /// </summary>
    public static bool ÄrRubrik(Tabell t, int rad) => t.Rubrikrad && rad == 0;

    public static uint? Fyllning(Tabell t, int rad, int kolumn)
    {
        if (t.Färg(rad, kolumn) is { } färg) return färg; // begärd cellfärg råder över stilens
        // A header row returns here for every style, with null for styles that have no header
        // colour. As a result, a header never falls through to the stripe colour.
        if (ÄrRubrik(t, rad)) return t.Stil switch { Tabellstil.Rutnät or Tabellstil.Randig => Rubrikfärg, Tabellstil.FärgadRubrik => FärgadRubrikfärg, _ => null };
        // Stripes are counted from the first row below any header, so every second body row is
        // shaded. With a header, row 2 gives (2 − 1) % 2 = 1 and is striped, while row 1 is plain.
        // Without a header, row 1 is the first striped row.
        if (t.Stil == Tabellstil.Randig && (rad - (t.Rubrikrad ? 1 : 0)) % 2 == 1) return Randfärg;
        return null;
    }

    /// <summary>
    /// The flags are top, bottom, sides and inside lines. FärgadRubrik and BaraLinjer keep only the
    /// bottom line, and every style not listed, Rutnät and Randig included, gets all four.
    /// </summary>
    public static (bool Toppen, bool Botten, bool Sidorna, bool Insida) Kanter(Tabellstil stil) => stil switch
    {
        Tabellstil.FärgadRubrik or Tabellstil.BaraLinjer => (false, true, false, false),
        Tabellstil.UtanRamar => (false, false, false, false),
        _ => (true, true, true, true),
    };

    /// <summary>
    /// Any style value not listed, Rutnät included, falls back to the name "Rutnät".
    /// </summary>
    public static string Namn(Tabellstil stil) => stil switch
    {
        Tabellstil.Randig => "Randig",
        Tabellstil.FärgadRubrik => "Färgad rubrik",
        Tabellstil.BaraLinjer => "Bara linjer",
        Tabellstil.UtanRamar => "Utan ramar",
        _ => "Rutnät",
    };

    /// <summary>Utvalda cellfärger — namn och #AARRGGBB.</summary>
    public static readonly (string Namn, uint? Färg)[] Cellfärger =
    [
        ("Ingen färg", null),
        ("Ljusgrå",    0xfff1f3f5),
        ("Ljusblå",    0xffdbe7ff),
        ("Ljusgrön",   0xffd7f5e5),
        ("Ljusgul",    0xfffff3bf),
        ("Ljusorange", 0xffffe3d6),
        ("Ljusrosa",   0xffffdbe6),
        ("Ljuslila",   0xffece1ff),
        ("Grå",        0xffcfd6de),
    ];
}
