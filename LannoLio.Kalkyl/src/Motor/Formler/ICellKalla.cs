/*
 * Reads a value by CellAdress and enumerates the non-empty values or cells within an Område.
 */
using System.Collections.Generic;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Motor.Formler;

public interface ICellKälla
{
  Värde HämtaVärde(CellAdress adress);
  IEnumerable<Värde> IckeTommaVärden(Område område);
  IEnumerable<(CellAdress, Värde)> IckeTommaCeller(Område område);
  /// <summary>
  /// The nullable return type allows null when there is no used area.
  /// </summary>
  Område? AnväntOmråde();
}
