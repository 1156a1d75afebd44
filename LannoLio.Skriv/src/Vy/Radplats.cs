using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>
/// Stycke/rad + layoutmått: sida, X, Y, höjd samt vänster- och högerkant.
/// </summary>
public readonly record struct Radplats(
    int Stycke,
    int Rad,
    int Sida,
    double X,
    double Y,
    double Höjd,
    double Vänster,
    double Höger);

/// <summary>
/// Skärmruta för en tabellcell: sida, rektangel, tabellens start samt rad,
/// kolumn och antal kolumner, tabellen och hur många kolumner cellen spänner över.
/// </summary>
public readonly record struct Cellruta(
    int Sida,
    Avalonia.Rect Rekt,
    int Tabellstart,
    int Rad,
    int Kolumn,
    int Kolumner,
    Tabell Tabell,
    int Spann);
