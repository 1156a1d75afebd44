/*
 * Declares ten implicitly numbered choices, 0 to 9, so reordering them changes their values.
 */
namespace LannoLio.Kalkyl.Vy;

public enum Kantval { Alla, Yttre, TjockYttre, Underkant, TjockUnderkant, DubbelUnderkant, Överkant, Vänster, Höger, Ingen }
