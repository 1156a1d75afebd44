/*
 * Declares nine conditions with explicit values from StörreÄn at 0 to Färgskala at 8.
 */
namespace LannoLio.Kalkyl.Motor;

public enum Villkor
{
  StörreÄn = 0,
  MindreÄn = 1,
  Mellan = 2,
  LikaMed = 3,
  InteLikaMed = 4,
  StörreÄnEllerLikaMed = 5,
  MindreÄnEllerLikaMed = 6,
  InnehållerText = 7,
  Färgskala = 8
}
