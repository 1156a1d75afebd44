/*
 * Declares four line kinds, and Tunn at zero is the default value.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Linjetyp
{
  Tunn = 0,
  Mellan = 1,
  Tjock = 2,
  Dubbel = 3
}
