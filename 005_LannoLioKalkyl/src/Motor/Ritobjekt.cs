namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Ett element i ett utritat diagram.
/// </summary>
public abstract record Ritobjekt;

public sealed record RitRekt(double X, double Y, double B, double H, uint Fyllning) : Ritobjekt;
