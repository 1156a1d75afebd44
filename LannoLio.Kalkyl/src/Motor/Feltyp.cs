/*
 * Cell error kinds; an unset Feltyp defaults to Division0, the zero member.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Feltyp
{
    Division0,
    Namn,
    Referens,
    Värdefel,
    Cirkel,
    Ogiltigt,
    Saknas,
}
