namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Källan som formeln läser cell-värden från. Implementeras av den faktiska kalkylmodellen
/// så formeln kan evalueras utan beroende av Avalonia.
/// </summary>
public interface ICellKälla
{
    /// <summary>
    /// Hämtar värdet i en cell.
    /// </summary>
    Värde HämtaVärde(CellAdress adress);

    /// <summary>
    /// Värdena i de celler inom <paramref name="område"/> som inte är tomma.
    /// </summary>
    IEnumerable<Värde> IckeTommaVärden(Område område);

    /// <summary>
    /// De celler inom <paramref name="område"/> som inte är tomma, med adress och värde.
    /// </summary>
    IEnumerable<(CellAdress Adress, Värde Värde)> IckeTommaCeller(Område område);

    /// <summary>
    /// Det använda området, eller <c>null</c> om det saknas.
    /// </summary>
    Område? AnväntOmråde();
}
