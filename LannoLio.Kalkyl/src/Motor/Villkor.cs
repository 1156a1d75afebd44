/*
 * Conditional formatting rules, numbered from zero; an unset Villkor reads as StörreÄn.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Villkor
{
    StörreÄn,
    MindreÄn,
    Mellan,
    LikaMed,
    InteLikaMed,
    StörreÄnEllerLikaMed,
    MindreÄnEllerLikaMed,
    InnehållerText,
    Färgskala,
}
