namespace LannoLio.Skriv.Modell;

/// <summary>En rad i innehållsförteckningen.</summary>
public sealed record Innehållsrad(int Nivå, int Sida)
{
    /// <summary>Varje nivå indragen med detta antal Avalonia-enheter.</summary>
    public const double IndragPerNivå = 18;
}

/// <summary>
/// En sammanfogning av celler: övre vänstra hörnet och hur många rader och
/// kolumner den spänner över.
/// </summary>
public readonly record struct Cellspann(int Rad, int Kolumn, int Rader, int Kolumner)
{
    /// <summary>Sista raden, ingående.</summary>
    public int SistaRad => Rad + Rader - 1;

    /// <summary>Sista kolumnen, ingående.</summary>
    public int SistaKolumn => Kolumn + Kolumner - 1;

    /// <summary>Om den här positionen ligger innanför den här rektangeln.</summary>
    public bool Innehåller(int rad, int kolumn) =>
        rad >= Rad && rad <= SistaRad && kolumn >= Kolumn && kolumn <= SistaKolumn;
}
