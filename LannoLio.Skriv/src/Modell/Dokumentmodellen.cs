using System.Collections.Immutable;

namespace LannoLio.Skriv.Modell;

/// <summary>En textbit med sitt format.</summary>
public sealed record Textbit(string Text, Teckenformat Format)
{
    /// <summary>En bild i dokumentet (om textbiten är en bildruta).</summary>
    public Bild? Bild { get; init; }
}

/// <summary>Ett stycke: sina textbitar + stycke- och listformat.</summary>
public sealed record Stycke
{
    public static readonly Stycke Tomt = new();
    public ImmutableArray<Textbit> Bitar { get; init; } = ImmutableArray<Textbit>.Empty;
    public Formatmall Mall { get; init; } = Formatmall.Normal;
    public Styckejustering Justering { get; init; } = Styckejustering.Vänster;
    public Listtyp Lista { get; init; } = Listtyp.Ingen;
    public Styckeavstånd Avstånd { get; init; } = Styckeavstånd.Standard;
    /// <summary>Listnivå 0–8.</summary>
    public int Nivå { get; init; }
    /// <summary>Innehållselement (Word-Innehållsförteckning eller Skrivs index/innehåll).</summary>
    /// <summary>Null utom för en rad i innehållsförteckningen.</summary>
    public Innehållsrad? Innehåll { get; init; }
    /// <summary>Sidbrytning före stycket.</summary>
    public bool NySidaFöre { get; init; }
    /// <summary>En vågrät linje ovanför stycket.</summary>
    public bool LinjeFöre { get; init; }
    /// <summary>Tabellcellens plats (om stycket finns i en tabell).</summary>
    public Cellplats? Cell { get; init; }
    public const int MaxNivå = 8;

    private string? _text;
    private ImmutableArray<Textbit> _textensBitar;

    public string Text
    {
        get
        {
            if (_text == null || !_textensBitar.Equals(Bitar))
            {
                _text = string.Concat(Bitar.Select(b => b.Text));
                _textensBitar = Bitar;
            }
            return _text;
        }
    }
    public int Längd => Text.Length;

    public static Stycke AvText(string text, Teckenformat? format = null, Formatmall mall = Formatmall.Normal)
        => new Stycke { Mall = mall }.Infoga(0, text, format ?? Teckenformat.Standard);

    public bool Equals(Stycke? o)
        => o is not null && Mall == o.Mall && Justering == o.Justering && Lista == o.Lista
           && NySidaFöre == o.NySidaFöre && LinjeFöre == o.LinjeFöre && Nivå == o.Nivå && Avstånd == o.Avstånd
           && Innehåll == o.Innehåll && Cell == o.Cell
           && Bitar.SequenceEqual(o.Bitar);

    public override int GetHashCode() => HashCode.Combine(Mall, Justering, Lista, Text);

    /// <summary>Formatet på tecknet före index.</summary>
    public Teckenformat FormatVid(int index)
    {
        int pos = 0;
        foreach (Textbit b in Bitar)
        {
            if (index <= pos + b.Text.Length && index > pos)
                return b.Format;
            pos += b.Text.Length;
        }
        return Bitar.IsEmpty ? Teckenformat.Standard : Bitar[index == 0 ? 0 : ^1].Format;
    }

    /// <summary>Formaten på intervallet från–till.</summary>
    public IEnumerable<Teckenformat> FormatI(int från, int till)
    {
        int pos = 0;
        foreach (Textbit b in Bitar)
        {
            int slut = pos + b.Text.Length;
            if (slut > från && pos < till) yield return b.Format;
            pos = slut;
        }
    }

    /// <summary>Bilden intill index (om textbiten är en bild).</summary>
    public Bild? BildVid(int index)
    {
        int pos = 0;
        foreach (Textbit b in Bitar)
        {
            if (index >= pos && index < pos + b.Text.Length) return b.Bild;
            pos += b.Text.Length;
        }
        return null;
    }

    public bool HarBilder => Bitar.Any(b => b.Bild is not null);

    /// <summary>Infogar en bild i stycket som en egen textbit med ett ersättningstecken.</summary>
    public Stycke InfogaBild(int index, Bild bild, Teckenformat format)
    {
        var lista = Del(0, index);
        lista.Add(new Textbit("\uFFFC", format) { Bild = bild });
        lista.AddRange(Del(index, Längd));
        return Med(lista);
    }

    /// <summary>Ändrar en i stycket infogad bild.</summary>
    public Stycke ÄndraBild(int index, Func<Bild, Bild> ändra)
    {
        Bild? b = BildVid(index);
        if (b is null) return this;
        var lista = Del(0, index);
        lista.Add(new Textbit("\uFFFC", FormatVid(index + 1)) { Bild = ändra(b) });
        lista.AddRange(Del(index + 1, Längd));
        return Med(lista);
    }

    /// <summary>Sätter in ny text (med ett format) vid positionen.</summary>
    public Stycke Infoga(int index, string text, Teckenformat format)
    {
        if (text.Length == 0) return this;
        var lista = Del(0, index);
        lista.Add(new Textbit(text, format));
        lista.AddRange(Del(index, Längd));
        return Med(lista);
    }

    /// <summary>Tar bort intervallet.</summary>
    public Stycke TaBort(int från, int till)
    {
        if (till <= från) return this;
        var lista = Del(0, från);
        lista.AddRange(Del(till, Längd));
        return Med(lista);
    }

    /// <summary>Delar stycket i två vid en position (Retur-tangenten).</summary>
    public (Stycke ForstaHalvan, Stycke AndraHalvan) Dela(int index)
        => (Med(Del(0, index)), Med(Del(index, Längd)) with { NySidaFöre = false, LinjeFöre = false });

    /// <summary>Lägger detta styckes bitar före ett annat stycke.</summary>
    public Stycke Lägg(Stycke annat) => Med(Bitar.AddRange(annat.Bitar));

    /// <summary>Ändrar formatet på intervallet från–till.</summary>
    public Stycke Formatera(int från, int till, Func<Teckenformat, Teckenformat> ändra)
    {
        if (till <= från) return this;
        var nya = Del(från, till).Select(b => b with { Format = ändra(b.Format) });
        var lista = new List<Textbit>();
        lista.AddRange(Del(0, från));
        lista.AddRange(nya);
        lista.AddRange(Del(till, Längd));
        return Med(lista);
    }

    /// <summary>Texten på intervallet med dess format.</summary>
    public Stycke Utdrag(int från, int till) => Med(Del(från, till));

    private Stycke Med(IEnumerable<Textbit> bitar) => this with { Bitar = Normalisera(bitar) };

    /// <summary>Textbitarna i intervallet (klippta vid gränserna).</summary>
    private List<Textbit> Del(int från, int till)
    {
        från = Math.Clamp(från, 0, Längd);
        till = Math.Clamp(till, från, Längd);
        var lista = new List<Textbit>();
        int pos = 0;
        foreach (Textbit b in Bitar)
        {
            int slut = pos + b.Text.Length;
            int a = Math.Max(från, pos), z = Math.Min(till, slut);
            if (z > a)
                lista.Add(b with { Text = b.Text.Substring(a - pos, z - a) });
            pos = slut;
        }
        return lista;
    }

    /// <summary>Slår ihop intilliggande bitar med lika format.</summary>
    private static ImmutableArray<Textbit> Normalisera(IEnumerable<Textbit> bitar)
    {
        var byggare = ImmutableArray.CreateBuilder<Textbit>();
        foreach (Textbit b in bitar)
        {
            if (b.Text.Length == 0) continue;
            if (byggare.Count > 0 && byggare[^1].Format == b.Format
                && byggare[^1].Bild is null && b.Bild is null)
                byggare[^1] = byggare[^1] with { Text = byggare[^1].Text + b.Text };
            else
                byggare.Add(b);
        }
        return byggare.ToImmutable();
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(Mall).Append(": ");
        foreach (Textbit b in Bitar)
            sb.Append(b.Bild is { } bild ? $"[bild {bild.Bredd:0}×{bild.Höjd:0}]" : b.Format.Fet ? $"**{b.Text}**" : b.Text);
        return sb.ToString();
    }
}

/// <summary>Styckets radavstånd (faktor) och avstånd före och efter i punkter. Null = mallens värde.</summary>
public sealed record Styckeavstånd(double Rad = 1.0, double? Före = null, double? Efter = null)
{
    /// <summary>Mallvärdena.</summary>
    public static readonly Styckeavstånd Standard = new();
    /// <summary>De vanliga radavstånden.</summary>
    public static readonly double[] Radavstånd = { 1.0, 1.15, 1.5, 2.0, 2.5, 3.0 };
    /// <summary>Avståndet före stycket i punkter.</summary>
    public double FöreFör(Mallinfo info) => Före ?? info.Före;
    /// <summary>Avståndet efter stycket i punkter.</summary>
    public double EfterFör(Mallinfo info) => Efter ?? info.Efter;
}
