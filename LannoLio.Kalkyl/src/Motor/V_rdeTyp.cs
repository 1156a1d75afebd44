/*
 * Cell value kinds; Tom is zero, so an unset VärdeTyp is Tom.
 */
namespace LannoLio.Kalkyl.Motor;

public enum VärdeTyp
{
    Tom,
    Tal,
    Text,
    Logiskt,
    Fel,
}
