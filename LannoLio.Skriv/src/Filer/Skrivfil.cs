/*
 * Chooses the reader or writer from the lowercased file extension. Saving writes to a temporary
 * file in the target's folder and then moves it over the target, so the target is replaced only
 * after a complete write.
 */
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Filer;

/// <summary>Läser och skriver Skrivs format efter filsuffixet.</summary>
public static class Skrivfil
{
    /// <summary>
    /// Lowercasing means ".DOCX" also matches. A text file comes with an empty second collection.
    /// </summary>
    public static Inläsning Läs(string sökväg) => Path.GetExtension(sökväg).ToLowerInvariant() switch
    {
        ".docx" => DocxFil.Läs(sökväg),
        ".odt" => OdtFil.Läs(sökväg),
        ".txt" => new Inläsning(Textfil.Läs(sökväg), []),
        var suffix => throw new NotSupportedException($"Filtypen {suffix} stöds inte."),
    };

    public static void Spara(Textdokument dok, string sökväg)
    {
        // The temporary file sits in the target's own directory, and a GUID keeps parallel saves
        // from colliding.
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sökväg))!,
            $".~{Path.GetFileName(sökväg)}.{Guid.NewGuid():N}.tmp");
        try
        {
            switch (Path.GetExtension(sökväg).ToLowerInvariant())
            { case ".docx": DocxFil.Skriv(dok, tmp); break; case ".odt": OdtFil.Skriv(dok, tmp); break;
              case ".txt": Textfil.Skriv(dok, tmp); break;
              default: throw new NotSupportedException($"Filtypen {Path.GetExtension(sökväg)} stöds inte."); }
            // If a writer throws, this is never reached, and the existing file is left as it was.
            File.Move(tmp, sökväg, overwrite: true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}

/// <summary>Ren text: ett stycke per rad, tabbar inom raden.</summary>
public static class Textfil
{
    public static Textdokument Läs(string sökväg)
    {
        var rå = File.ReadAllBytes(sökväg);
        string text;
        // Decodes as strict UTF-8 and strips a BOM. Invalid bytes fall back to Latin-1, which
        // decodes any byte sequence.
        try { text = new System.Text.UTF8Encoding(false, true).GetString(rå).TrimStart('\uFEFF'); }
        catch (System.Text.DecoderFallbackException) { text = System.Text.Encoding.Latin1.GetString(rå); }
        return Textdokument.AvText(text);
    }

    /// <summary>
    /// Writes UTF-8 without a BOM.
    /// </summary>
    public static void Skriv(Textdokument dok, string sökväg) =>
        File.WriteAllText(sökväg, dok.AllText, new System.Text.UTF8Encoding(false));
}
