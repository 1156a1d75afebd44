using System.Collections.Generic;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Ett element i ett utritat diagram.
/// </summary>
public abstract record Ritobjekt;

public sealed record RitRekt(double X, double Y, double B, double H, uint Fyllning) : Ritobjekt;

/// <summary>
/// Rak linje från (<see cref="X1"/>, <see cref="Y1"/>) till (<see cref="X2"/>, <see cref="Y2"/>).
/// <see cref="Färg"/> är ett ARGB-värde.
/// </summary>
public sealed record RitLinje(double X1, double Y1, double X2, double Y2, uint Färg, double Tjocklek = 1) : Ritobjekt;

/// <summary>
/// Polylinje genom punkterna i <see cref="Punkter"/>.
/// </summary>
public sealed record RitPolylinje(IReadOnlyList<(double X, double Y)> Punkter, uint Färg, double Tjocklek) : Ritobjekt;

/// <summary>
/// Cirkel med mittpunkt (<see cref="X"/>, <see cref="Y"/>) och radie <see cref="R"/>.
/// </summary>
public sealed record RitCirkel(double X, double Y, double R, uint Fyllning) : Ritobjekt;

/// <summary>
/// Cirkelsektor runt (<see cref="X"/>, <see cref="Y"/>) mellan vinklarna <see cref="Start"/> och
/// <see cref="Slut"/>, med fyllning <see cref="Fyllning"/>.
/// </summary>
public sealed record RitSektor(double X, double Y, double R, double Start, double Slut, uint Fyllning) : Ritobjekt;

/// <summary>
/// Text vid (<see cref="X"/>, <see cref="Y"/>) med textstorlek <see cref="Storlek"/>.
/// <see cref="Fet"/> är <c>true</c> för fetstil.
/// </summary>
public sealed record RitText(double X, double Y, string Text, double Storlek, uint Färg, Textjustering Justering = Textjustering.Vänster, bool Fet = false) : Ritobjekt;
