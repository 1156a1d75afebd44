/*
 * Represents a reader comment on quoted text, with ids built from the creation time.
 */
using System;

namespace LannoLio.Skriv.Modell;

/// <summary>Kommentarer: anteckningar som inte hör till textströmmen utan
/// kommenterar en citerad del av den.</summary>
public sealed record Kommentar(string Id, string Text, string Av, DateTimeOffset När, string Citat)
{
    /// <summary>Ett id som sorterar kronologiskt i bokstavsordning:
    /// skapelsetiden i millisekunder (base-36) + slump.</summary>
    public static string NyttId()
    {
        long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string bas = "";
        // Writes the Unix milliseconds in base 36, most significant digit first. Three random
        // base-36 characters follow, so ids made in the same millisecond rarely collide.
        while (ms > 0) { bas = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(ms % 36)] + bas; ms /= 36; }
        for (int i = 0; i < 3; i++) bas += "0123456789abcdefghijklmnopqrstuvwxyz"[Random.Shared.Next(36)];
        return bas;
    }
}
