/*
 * Marks a misspelled word's span; Slut is Start plus Längd.
 */
namespace LannoLio.Skriv.Stavning;

/// <summary>Ett felstavat ord i texten: teckenposition och längd</summary>
public readonly record struct Stavfel(int Start, int Längd)
{
    public int Slut => Start + Längd;
}
