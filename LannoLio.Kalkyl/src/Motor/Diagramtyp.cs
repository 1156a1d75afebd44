/*
 * Chart kinds, numbered implicitly from zero, so an unset Diagramtyp equals Stapel.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Diagramtyp
{
    Stapel,
    LiggandeStapel,
    Linje,
    Cirkel,
    Ring,
}
