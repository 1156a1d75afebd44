/*
 * Declares four options, and Standard at zero is the default value.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Justering
{
  Standard = 0,
  Vänster = 1,
  Centrerad = 2,
  Höger = 3
}
