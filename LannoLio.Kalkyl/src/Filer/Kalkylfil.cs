using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Filer;

/// <summary>
/// Resultatet av en filinläsning: arbetsboken och en eventuell lista med varningar
/// (till exempel om ods-filen innehöll formler, som bara läsas som beräkningsvärden)
/// </summary>
public sealed record Inläsning(Arbetsbok Bok, IReadOnlyList<string> Varningar)
{
    public Inläsning(Kalkylblad blad, IReadOnlyList<string> varningar)
        : this(new Arbetsbok([blad]), varningar) { }

    public Kalkylblad Blad => Bok.Blad[0];
}

/// <summary>
/// Öppnar och sparar kalkylfiler. Filformatet avgörs av filändelsen (.xlsx, .csv eller
/// .ods). Excel-filerna läses och skrivs med OpenXML direkt, utan Excel och utan
/// kalkylprogram
/// </summary>
public static class Kalkylfil
{
    /// <summary>Läser en fil; avgör filtypen med filändelsen</summary>
    public static Inläsning Läs(string sökväg)
    {
        var filändelse = Path.GetExtension(sökväg).ToLowerInvariant();
        return filändelse switch
        {
            ".xlsx" => XlsxFil.Läs(sökväg),
            ".csv" => CsvFil.Läs(sökväg),
            ".ods" => OdsFil.Läs(sökväg),
            _ => throw new NotSupportedException(
                $"Filtypen {filändelse} stöds inte."),
        };
    }

    /// <summary>
    /// Sparar ett kalkylblad som en fil. xlsx och ods skriver allt i arbetsboken; csv
    /// rymmer bara ett ark och skriver det aktiva bladet
    /// </summary>
    public static void Spara(Kalkylblad blad, string sökväg) =>
        Spara(blad.Bok ?? new Arbetsbok([blad]), sökväg, blad);

    /// <summary>Sparar hela arbetsboken (csv skriver det aktiva bladet)</summary>
    public static void Spara(Arbetsbok bok, string sökväg, Kalkylblad? aktivt = null)
    {
        var filändelse = Path.GetExtension(sökväg).ToLowerInvariant();
        var temp = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(sökväg))!,
            $".~{Path.GetFileName(sökväg)}.{Guid.NewGuid():N}.tmp");
        try
        {
            switch (filändelse)
            {
                case ".xlsx":
                    XlsxFil.Skriv(bok, temp);
                    break;
                case ".csv":
                    CsvFil.Skriv(aktivt ?? bok.Blad[0], temp);
                    break;
                case ".ods":
                    OdsFil.Skriv(bok, temp);
                    break;
                default:
                    throw new NotSupportedException($"Filtypen {filändelse} stöds inte.");
            }
            File.Move(temp, sökväg, overwrite: true);
        }
        finally
        {
            // Städa bort den temporära filen efter fel
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch { }
        }
    }
}
