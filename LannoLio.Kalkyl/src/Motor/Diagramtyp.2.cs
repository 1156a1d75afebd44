namespace LannoLio.Kalkyl.Motor;

/// <summary>Diagramtyper: stapel, liggande stapel, linje och cirkel.</summary>
public enum Diagramtyp { Stapel, LiggandeStapel, Linje, Cirkel }
