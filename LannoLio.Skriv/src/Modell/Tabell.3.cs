/*
 * Holds column widths as fractions that sum to one when built through the factory methods, either
 * evenly split or normalized from arbitrary widths. Equality treats widths within 0.001 as equal,
 * so the hash uses only the column count to stay consistent with that tolerance.
 */
namespace LannoLio.Skriv.Modell;

using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

// Relativa kolumnbredder — proportionerna är det som hålls.

public sealed record Tabell
{
    public Tabell(ImmutableArray<double> Kolumnbredder) { this.Kolumnbredder = Kolumnbredder; }
    public ImmutableArray<double> Kolumnbredder { get; init; }
    public int Kolumner => this.Kolumnbredder.Length;

    /// <summary>
    /// Each column gets an equal share, e.g. 4 columns gives four widths of 0.25.
    /// </summary>
    public static Tabell Jämn(int kolumner) =>
        new Tabell(ImmutableCollectionsMarshal.AsImmutableArray(Enumerable.Repeat(1.0 / kolumner, kolumner).ToArray()));

    public static Tabell Med(System.Collections.Generic.IEnumerable<double> bredder)
    {
        // Widths at or below zero are raised to 0.0001 so the sum stays positive; e.g. 1 and 3 sum
        // to 4 and normalize to 0.25 and 0.75.
        double[] b = bredder.Select(x => Math.Max(x, 0.0001)).ToArray();
        double summa = b.Sum();
        return new Tabell(ImmutableCollectionsMarshal.AsImmutableArray(b.Select(x => x / summa).ToArray()));
    }

    public bool Equals(Tabell? o) =>
        o is not null
     && this.Kolumnbredder.Length == o.Kolumnbredder.Length
     && this.Kolumnbredder.Zip(o.Kolumnbredder).All(p => Math.Abs(p.First - p.Second) < 1e-3);

    public override int GetHashCode() => this.Kolumnbredder.Length;
}
