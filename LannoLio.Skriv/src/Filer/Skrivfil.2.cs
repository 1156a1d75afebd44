using System.Text;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Filer;

/// <summary>Öppning och sparning enligt filändelsen — den dialog ändelselistan i filväljarna talar för.</summary>
public static class Skrivfil
{
    public static Inläsning Läs(string sökväg) => Path.GetExtension(sökväg).ToLowerInvariant() switch
    {
        ".docx" => DocxFil.Läs(sökväg),
        ".odt" => OdtFil.Läs(sökväg),
        ".txt" => new Inläsning(Textfil.Läs(sökväg), []),
        var ändelse => throw new NotSupportedException($"Filtypen {ändelse} stöds inte."),
    };

    public static void Spara(Textdokument dok, string sökväg)
    {
        // Formatet skrivs först till en dold fil i samma mapp och flyttas sedan på plats, så ett fel längre in i exporten (QuestPDF, zip) lämnar inte ett trunkerat original efter sig.
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sökväg))!, $".~{Path.GetFileName(sökväg)}.{Guid.NewGuid():N}.tmp");
        try
        {
            switch (Path.GetExtension(sökväg).ToLowerInvariant())
            {
                case ".docx": DocxFil.Skriv(dok, temp); break;
                case ".odt": OdtFil.Skriv(dok, temp); break;
                case ".txt": Textfil.Skriv(dok, temp); break;
                default: throw new NotSupportedException($"Filtypen {Path.GetExtension(sökväg)} stöds inte.");
            }
            File.Move(temp, sökväg, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }
}

public static class Textfil
{
    public static Textdokument Läs(string sökväg)
    {
        var bytes = File.ReadAllBytes(sökväg);
        string text;
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); } // äldre textfiler i Norden
        return Textdokument.AvText(text);
    }

    public static void Skriv(Textdokument dok, string sökväg) => File.WriteAllText(sökväg, dok.AllText, new UTF8Encoding(false));
}
