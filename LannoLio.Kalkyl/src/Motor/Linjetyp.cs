/*
 * Line styles; an unset Linjetyp is Tunn, the zero-valued first member.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Linjetyp
{
    Tunn,
    Mellan,
    Tjock,
    Dubbel,
}
