using System.Buffers.Binary;

namespace LannoLio.Skriv.Modell;

/// <summary>
/// Bild i dokumentet. Dimensionerna lagras i punkter (1 px = 0,75 pt) som Word.
/// </summary>
public sealed record Bild(byte[] Data, string Typ, double Bredd, double Höjd)
{
    /// <summary>Tecknet i styckets text som markerar var bilden ska stå.</summary>
    public const char Tecken = '￼';   // OBJECT REPLACEMENT CHARACTER
    public const string Text = "￼";

    public string Ändelse => Typ == "jpeg" ? "jpg" : Typ;
    public string Mimetyp => "image/" + Typ;
    public double Proportion => Höjd > 0 ? Bredd / Höjd : 1;

    public Bild MedBredd(double bredd) => this with { Bredd = bredd, Höjd = bredd / Proportion };

    public bool Equals(Bild? o) => o is not null && Typ == o.Typ && Math.Abs(Bredd - o.Bredd) < 0.1
                                  && Math.Abs(Höjd - o.Höjd) < 0.1
                                  && Data.AsSpan().SequenceEqual(o.Data);
    public override int GetHashCode() => HashCode.Combine(Typ, Data.Length);

    /// <summary>Dimensionen i punkter (1 px ≈ 0,75 pt på 96 DPI) – begränsad till sidans bredd.</summary>
    public static Bild? Läs(byte[] data, double maxBredd = 453)
    {
        if (Storlek(data) is not ({ } typ, { } bredd, { } höjd)) return null;
        var b = new Bild(data, typ, bredd * 0.75, höjd * 0.75);
        return b.Bredd <= maxBredd ? b : b.MedBredd(maxBredd);
    }

    public static readonly IEqualityComparer<byte[]> SammaData = new Innehållsjämförare();

    private sealed class Innehållsjämförare : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[]? a, byte[]? b) => a == b || (a is not null && b is not null
                                                               && a.AsSpan().SequenceEqual(b));

        public int GetHashCode(byte[] d)
        {
            var b = new HashCode();
            b.AddBytes(d);
            return b.ToHashCode();
        }
    }

    /// <summary>En bild i ett format som <see cref="Storlek"/> inte läser (BMP, WebP …) omgjord
    /// till PNG, eller null när det inte går.</summary>
    public static byte[]? TillPng(byte[] data)
    {
        try
        {
            using var bild = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(data));
            using var ut = new MemoryStream();
            bild.Save(ut, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
            return ut.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Bildtyp och (okrympt) pixelstorlek ur filhuvudet.</summary>
    public static (string Typ, int Bredd, int Höjd)? Storlek(ReadOnlySpan<byte> d)
    {
        if (d.Length >= 24 && d[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return ("png", BinaryPrimitives.ReadInt32BigEndian(d[16..]), BinaryPrimitives.ReadInt32BigEndian(d[20..]));
        if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')      // GIF87a/89a
            return ("gif", BinaryPrimitives.ReadUInt16LittleEndian(d[6..]), BinaryPrimitives.ReadUInt16LittleEndian(d[8..]));
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)                    // JPEG: sök SOFn
        {
            var p = 2;
            while (p + 9 < d.Length)
            {
                if (d[p] != 0xFF) { p++; continue; }
                var seg = d[p + 1];
                if (seg is >= 0xD0 and <= 0xD7 or 0xD8 or 0xFF or 0x01) { p++; continue; }
                var längd = BinaryPrimitives.ReadUInt16BigEndian(d[(p + 2)..]);
                if (seg is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return ("jpeg", BinaryPrimitives.ReadUInt16BigEndian(d[(p + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(d[(p + 5)..]));
                p += 2 + längd;
            }
        }
        return null;
    }
}

/// <summary>
/// Teckenformatering för en textbit. Blanka fält betyder "ärva från stycket".
/// </summary>
public sealed record Teckenformat
{
    /// <summary>Färgen för länkar (ARGB).</summary>
    public const uint Länkfärg = 0xFF0563C1;

    public bool Fet { get; init; }
    public bool Kursiv { get; init; }
    public bool Understruken { get; init; }
    public bool Genomstruken { get; init; }
    public uint? Färg { get; init; }
    public double? Storlek { get; init; }
    public string? Typsnitt { get; init; }
    public string? Länk { get; init; }          // url
    public uint? Överstrykning { get; init; }   // ARGB
    /// <summary>Id för kommentaren som textbiten hör till.</summary>
    public string? Kommentar { get; init; }

    /// <summary>Överstrykningsfärgerna: namn, ARGB och OOXML-värde.</summary>
    public static readonly (string Namn, uint Färg, string Ooxml)[] Överstrykningsfärger =
    [
        ("Gul", 0xFFFFFF00, "yellow"),
        ("Ljusgrön", 0xFF00FF00, "green"),
        ("Turkos", 0xFF00FFFF, "cyan"),
        ("Rosa", 0xFFFF00FF, "magenta"),
        ("Ljusgrå", 0xFFC0C0C0, "lightGray"),
    ];

    public static readonly Teckenformat Standard = new();
}
