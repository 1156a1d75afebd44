/*
 * Identifies a cell by its table instance plus row and column.
 */
namespace LannoLio.Skriv.Modell;


// En cell identifieras av tabell plus position.

public sealed record Cellplats(Tabell Tabell, int Rad, int Kolumn)
{
    /// <summary>
    /// Tables must be the same object, not merely tolerance-equal; two nulls match, one null
    /// doesn't.
    /// </summary>
    public static bool SammaCell(Cellplats? a, Cellplats? b) =>
        a is { } x
            ? b is { } y
           && ReferenceEquals(x.Tabell, y.Tabell)
           && x.Rad == y.Rad
           && x.Kolumn == y.Kolumn
            : b is null;
}
