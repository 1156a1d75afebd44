/*
 * Declares five value kinds, and Tom at zero is the default value.
 */
namespace LannoLio.Kalkyl.Motor;

public enum VärdeTyp
{
  Tom = 0,
  Tal = 1,
  Text = 2,
  Logiskt = 3,
  Fel = 4
}
