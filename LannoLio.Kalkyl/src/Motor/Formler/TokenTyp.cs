/*
 * Formula token kinds, numbered from zero, so an unset TokenTyp is Tal rather than Slut.
 */
namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Typ av en token i formeln.
/// </summary>
public enum TokenTyp
{
    Tal,
    Text,
    Referens,
    Bladnamn,
    Namn,
    Fel,
    Operator,
    VänsterParentes,
    HögerParentes,
    Avgränsare,
    Kolon,
    Slut,
}
