/*
 * Text alignment with no Standard member, so its default is Vänster.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Textjustering
{
    Vänster,
    Mitten,
    Höger,
}
