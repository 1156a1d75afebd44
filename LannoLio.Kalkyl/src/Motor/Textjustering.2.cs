/*
 * Declares three options valued 0 to 2, and Vänster is the default.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Textjustering
{
  Vänster = 0,
  Mitten = 1,
  Höger = 2
}
