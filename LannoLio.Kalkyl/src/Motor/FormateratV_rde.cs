namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Hur ett värde visas: texten och eventuellt en cellfärg.
/// </summary>
public readonly record struct FormateratVärde(string Text, uint? Färg = null);
