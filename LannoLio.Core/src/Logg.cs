/*
 * Appends timestamped lines tagged with a level to a text file in the data folder, with one lock
 * serialising all writers. When the file has grown past 2,000,000 bytes, it is renamed to a
 * .old.txt copy first, replacing any earlier copy.
 */
namespace LannoLio.Core;

/// <summary>
/// En enkel textlogg (börjar om vid 2 MB).
/// </summary>
public static class Logg
{
    public static string Fil => Path.Combine(Installningar.Datamapp.Sökväg, "logg.txt");

    public static void Info(string meddelande) => Skriv("INFO", meddelande);
    /// <summary>
    /// With an exception, its full ToString text, including the stack trace, follows the message
    /// after a colon.
    /// </summary>
    public static void Fel(string meddelande, Exception? ex = null) => Skriv("FEL", ex is null ? meddelande : $"{meddelande}: {ex}");

    private static readonly Lock Gate = new();

    private static void Skriv(string nivå, string meddelande)
    {
        try
        {
            lock (Gate)
            {
                var fil = Fil;
                if (File.Exists(fil) && new FileInfo(fil).Length > 2_000_000)
                    File.Move(fil, Path.ChangeExtension(fil, ".old.txt"), overwrite: true);

                File.AppendAllText(fil, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {nivå} {meddelande}{Environment.NewLine}");
            }
        }
        catch
        {
            // Loggning får aldrig störa programmet.
        }
    }
}
