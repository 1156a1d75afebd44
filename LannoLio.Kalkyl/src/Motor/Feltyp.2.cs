/*
 * Declares seven error kinds with explicit values 0 to 6, and Division0 is the default.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Feltyp
{
  Division0 = 0,
  Namn = 1,
  Referens = 2,
  Värdefel = 3,
  Cirkel = 4,
  Ogiltigt = 5,
  Saknas = 6
}
