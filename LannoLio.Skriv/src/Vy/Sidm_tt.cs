using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Ett blads mått i bildpunkter vid 96 punkter per tum.
/// </summary>
public sealed record Sidmått(double Bredd = 793.7, double Höjd = 1122.5,
    double Överst = 94.5, double Nederst = 94.5, double Vänster = 94.5, double Höger = 94.5)
{
    /// <summary>Bildpunkter per centimeter.</summary>
    public const double Centimeter = 96.0 / 2.54;

    public static Sidmått Från(Sidformat f) => new(
        f.Bredd * Centimeter, f.Höjd * Centimeter,
        f.Överst * Centimeter, f.Nederst * Centimeter, f.Vänster * Centimeter, f.Höger * Centimeter);

    public double Innehållsbredd => Bredd - Vänster - Höger;
    public double Innehållshöjd => Höjd - Överst - Nederst;

    /// <summary>Textytans nederkant.</summary>
    public double Nederkant => Höjd - Nederst;
}
