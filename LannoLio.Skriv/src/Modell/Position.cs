/*
 * Gives a document location as a paragraph number plus an index inside it, ordered first by
 * paragraph and then by index.
 */
namespace LannoLio.Skriv.Modell;

/// <summary>Ett läge i dokumentet: stycke och index i stycket.</summary>
public readonly record struct Position(int Stycke, int Index) : IComparable<Position>
{
    public int Stycke { get; init; } = Stycke;
    public int Index  { get; init; } = Index;

    /// <summary>
    /// Index is compared only when both positions are in the same paragraph, so (2, 0) sorts after
    /// (1, 99).
    /// </summary>
    public int CompareTo(Position o) =>
        Stycke == o.Stycke ? Index.CompareTo(o.Index) : Stycke.CompareTo(o.Stycke);

    public static bool operator <(Position a, Position b)  => a.CompareTo(b) < 0;
    public static bool operator >(Position a, Position b)  => a.CompareTo(b) > 0;
    public static bool operator <=(Position a, Position b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Position a, Position b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// On equal positions both return a.
    /// </summary>
    public static Position Min(Position a, Position b) => a <= b ? a : b;
    public static Position Max(Position a, Position b) => a >= b ? a : b;
}
