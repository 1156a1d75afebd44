/*
 * Alignment choices; Standard is zero, so an unset Justering means Standard.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Justering
{
    Standard,
    Vänster,
    Centrerad,
    Höger,
}
