/*
 * Reads and writes presentations, choosing the format from the lower-cased file extension: .pptx
 * and .odp are packages, and any other extension is the JSON form. A package is written by its
 * format's writer. Then one extra entry is added that holds a SHA-256 fingerprint of all other
 * entries together with the slideshow JSON. Reading a package tries that entry first and uses it
 * only while the fingerprint still matches. Otherwise the format's import filter runs and may
 * return warnings. Saving writes a sibling file and then moves it over the target.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using LannoLio.Presentera.Modell;

namespace LannoLio.Presentera.Filer;

/// <summary>
/// En läst presentation: bildspelet plus vad importfiltret inte kunde ta med.
/// </summary>
public sealed record Presentationsinläsning(
    Bildspel Spel, IReadOnlyList<string> Varningar);

/// <summary>
/// Öppnar och sparar presentationer i alla tre format, efter ändelsen.
/// I PowerPoint- och ODF-paket läggs bildspelet dessutom in i en egen del,
/// så att det öppnas ordagrant i LannoLio.
/// </summary>
public static class Presentationsfil
{
    /// <summary>Paketdelen som bär bildspelet inuti ett inlagt paket.</summary>
    internal const string Inbäddad = "lannolio/bildspel.json";

    /// <summary>
    /// Öppnar efter ändelsen: ett PowerPoint- eller ODF-paket som paket,
    /// och annars en LannoLio-fil som JSON.
    /// </summary>
    public static Presentationsinläsning Läs(string sökväg)
    {
        Presentationsinläsning resultat;
        switch (Ändelse(sökväg))
        {
            // Ändelse lower-cases the extension, so "Tal.PPTX" also lands here. Files with any
            // other extension, or none, are parsed as JSON with an empty warning list.
            case ".pptx" or ".odp":
                resultat = LäsPaket(File.ReadAllBytes(sökväg), Ändelse(sökväg));
                break;
            default:
                resultat = new Presentationsinläsning(
                    Bildspel.Läs(File.ReadAllText(sökväg)), []);
                break;
        }
        return resultat;
    }

    /// <summary>
    /// Öppnar ett PowerPoint- eller ODF-paket; ändelsen väljer importfiltret.
    /// Ett inlagt bildspel går först: då är paketet sparat i LannoLio.
    /// </summary>
    public static Presentationsinläsning LäsPaket(byte[] data, string ändelse)
    {
        // A valid embedded slideshow skips the import filter entirely, so its result never carries
        // warnings.
        var inbäddat = InbäddatBildspel(data);
        // Any extension other than ".odp" goes to PptxFil here, because this method does not check
        // for ".pptx".
        return inbäddat is not null
            ? new Presentationsinläsning(inbäddat, [])
            : ändelse == ".odp" ? OdpFil.Läs(data) : PptxFil.Läs(data);
    }

    /// <summary>Ett presentationspaket av detta bildspel i ändelsens format.</summary>
    public static byte[] SkrivPaket(Bildspel spel, string ändelse)
    {
        // Every package written here passes through MedBildspel, so it always carries the embedded
        // part.
        return MedBildspel(ändelse == ".odp" ? OdpFil.Skriv(spel) : PptxFil.Skriv(spel),
                           spel);
    }

    /// <summary>
    /// Sparar helt på en gång, så att ett misslyckande inte lämnar en tom
    /// eller halv fil kvar, i formatet efter ändelsen och annars som LannoLio-fil.
    /// </summary>
    public static void Spara(Bildspel spel, string sökväg)
    {
        // If writing throws, the Move below is never reached, and the file already at sökväg stays
        // as it was.
        var temp = sökväg + ".sparas";
        switch (Ändelse(sökväg))
        {
            case ".pptx" or ".odp":
                File.WriteAllBytes(temp, SkrivPaket(spel, Ändelse(sökväg)));
                break;
            default:
                File.WriteAllText(temp, spel.TillJson());
                break;
        }
        File.Move(temp, sökväg, overwrite: true);
    }

    /// <summary>
    /// Lägger bildspelet i paketet i en egen del, tillsammans med avtrycket av
    /// paketets andra delar. Ändras någon annan del senare stämmer avtrycket
    /// inte längre, och det inlagda bildspelet används inte.
    /// </summary>
    private static byte[] MedBildspel(byte[] paket, Bildspel spel)
    {
        // The fingerprint covers only the writer's own entries, taken before the embedded part
        // exists. This matches what InbäddatBildspel later recomputes, because Avtryck also skips
        // Inbäddad.
        string avtryck;
        using (var zip = new ZipArchive(new MemoryStream(paket), ZipArchiveMode.Read))
        {
            avtryck = Avtryck(zip);
        }
        using var mina = new MemoryStream();
        // The package is copied into an expandable stream because Update mode must grow it, and a
        // MemoryStream built over a byte array has a fixed size.
        mina.Write(paket);
        // Disposing the archive writes its central directory. So leaveOpen keeps mina usable, and
        // ToArray must run after this block.
        using (var zip = new ZipArchive(mina, ZipArchiveMode.Update, leaveOpen: true))
        {
            JsonObject del = new()
            {
                ["avtryck"] = avtryck,
                ["bildspel"] = JsonNode.Parse(spel.TillJson()),
            };
            Filhjälp.SkrivDel(zip, Inbäddad, del.ToJsonString());
        }
        return mina.ToArray();
    }

    /// <summary>
    /// Det inlagda bildspelet, om paketet bär ett som stämmer med resten av
    /// dess paket, och annars ingenting. Ett inlagt bildspel som inte kan läsas
    /// lämnar paketets egna bilder åt oss.
    /// </summary>
    internal static Bildspel? InbäddatBildspel(byte[] paket)
    {
        // A corrupt zip, malformed JSON, or an "avtryck" value that is not a string raises one of
        // the caught exceptions, and each gives null. Any other exception propagates.
        try
        {
            using var zip = new ZipArchive(new MemoryStream(paket), ZipArchiveMode.Read);
            var data = Filhjälp.LäsDel(zip, Inbäddad);
            if (data is null || JsonNode.Parse(data) is not JsonObject del)
            {
                return null;
            }
            // A missing "avtryck" reads as null and can never equal the hex string, so it is
            // rejected too.
            if ((string?)del["avtryck"] != Avtryck(zip)
                || del["bildspel"] is not JsonObject bildspel)
            {
                return null; // En senare redigering, av ett program utan inlägget.
            }
            // The node still has del as its parent, so a detached copy is passed on.
            return new Bildspel((JsonObject)bildspel.DeepClone());
        }
        catch (Exception ex)
            when (ex is InvalidDataException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The fingerprint is order-independent, so re-zipping the same entries in another order keeps
    /// the same fingerprint. Renaming an entry, or changing a single byte, changes it.
    /// </summary>
    private static string Avtryck(ZipArchive zip)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Ordningen bestäms av namnen, inte av ordningen i paketet.
        foreach (var post in zip.Entries.Where(e => e.FullName != Inbäddad)
                                        .OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            // Each name is followed by a newline before its bytes, which separates one entry's
            // name from its content in the hash stream.
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(post.FullName + "\n"));
            using var delens = post.Open();
            using var innehåll = new MemoryStream();
            delens.CopyTo(innehåll);
            hash.AppendData(innehåll.ToArray());
        }
        // The result is uppercase hex of the 32-byte digest, 64 characters long.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// A path without an extension yields "", which Läs and Spara treat as the JSON format.
    /// </summary>
    private static string Ändelse(string sökväg) =>
        Path.GetExtension(sökväg).ToLowerInvariant();
}

/// <summary>
/// En textbit med samma utseende: texten, fet, kursiv, understruken,
/// storlek, färg och typsnitt.
/// </summary>
internal sealed record LästBit(
    string Text, bool Fet, bool Kursiv, bool Under,
    double Storlek, uint Färg, string Typsnitt);

/// <summary>
/// Ett stycke av ett textfält: dess bitar, och om det leds av en punkt
/// eller är numrerat, med dess justering som ord.
/// </summary>
internal sealed record LästStycke(
    List<LästBit> Bitar, bool Punkt, bool Numrerad, string Justering);
