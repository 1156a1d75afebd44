/*
 * Pairs a level with a page number and holds a fixed indent amount per level.
 */
namespace LannoLio.Skriv.Modell;


public sealed record Innehållsrad(int Nivå, int Sida)
{
    public const double IndragPerNivå = 18;
}
