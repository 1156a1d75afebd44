/*
 * An immutable chart description: its type, the cell range holding its data, its title and legend
 * flag, whether series run along rows, and its placement as an anchor cell plus offsets and a size
 * that defaults to 480 by 300.
 */
namespace LannoLio.Kalkyl.Motor;

public sealed record Diagram
{
    public Guid             Id               { get; init; }
    public Diagramtyp       Typ              { get; init; }
    public Område           Data             { get; init; }
    public string           Rubrik           { get; init; } = "";
    public bool             VisaFörklaring   { get; init; } = true;
    public bool             SerierIRader     { get; init; }
    public CellAdress       Ankare           { get; init; }
    public double           FörskjutningX    { get; init; }
    public double           FörskjutningY    { get; init; }
    public double           Bredd            { get; init; } = 480;
    public double           Höjd             { get; init; } = 300;

    /// <summary>
    /// Each new chart gets a fresh Id, while a with-expression copy keeps the existing one.
    /// </summary>
    public Diagram() => Id = Guid.NewGuid();

    /// <summary>
    /// Any type not listed falls through to the pie chart name.
    /// </summary>
    public static string Namn(Diagramtyp typ) => typ switch
    {
        Diagramtyp.Stapel        => "Stapeldiagram",
        Diagramtyp.LiggandeStapel => "Liggande stapeldiagram",
        Diagramtyp.Linje         => "Linjediagram",
        _                        => "Cirkeldiagram",
    };
}
