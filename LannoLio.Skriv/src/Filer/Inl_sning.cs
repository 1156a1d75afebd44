using System.Collections.Generic;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Filer;

/// <summary>
/// Resultatet av att läsa in en fil: det öppnade <see cref="Textdokument"/>et
/// tillsammans med eventuella varningar som insamlats under import.
/// </summary>
public sealed record Inläsning(
    Textdokument Dokument,
    IReadOnlyList<string> Varningar);
