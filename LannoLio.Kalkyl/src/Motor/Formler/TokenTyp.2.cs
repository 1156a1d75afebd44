/*
 * Declares twelve token kinds with explicit values from Tal at 0 to Slut at 11.
 */
namespace LannoLio.Kalkyl.Motor.Formler;

public enum TokenTyp
{
  Tal = 0,
  Text = 1,
  Referens = 2,
  Bladnamn = 3,
  Namn = 4,
  Fel = 5,
  Operator = 6,
  VänsterParentes = 7,
  HögerParentes = 8,
  Avgränsare = 9,
  Kolon = 10,
  Slut = 11
}
