namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// En funktions namn och beräkning.
/// </summary>
public sealed class Funktion
{
    /// <summary>Funktionens engelska namn.</summary>
    public required string Engelska { get; init; }

    /// <summary>Funktionens svenska namn.</summary>
    public required string Svenska { get; init; }

    /// <summary>Minsta och största antal argument.</summary>
    public int MinArgument { get; init; }
    public int MaxArgument { get; init; } = int.MaxValue;

    /// <summary>Om funktionen är flyktig.</summary>
    public bool Flyktig { get; init; }

    public required Func<Utvärderare, IReadOnlyList<Uttryck>, Värde> Beräkna { get; init; }

    public string? FilPrefix { get; init; }

    public string? OdfNamn { get; init; }

    public string Beskrivning { get; init; } = "";
}
