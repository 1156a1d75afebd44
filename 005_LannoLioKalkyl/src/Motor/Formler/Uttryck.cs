using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>En nod i formelträdet — syntaxträdet som <c>Parser.Tolka</c> ger tillbaka.</summary>
public abstract record Uttryck
{
    /// <summary>Skriv formeln så som dialekten ska ha den — med <c>;</c> eller <c>,</c>.</summary>
    public string Skriv(Dialekt dialekt)
    {
        var sb = new StringBuilder();
        Skriv(sb, dialekt);
        return sb.ToString();
    }

    internal abstract void Skriv(StringBuilder sb, Dialekt dialekt);

    /// <summary>De delnoder som ingår.</summary>
    public virtual IEnumerable<Uttryck> Barn => [];

    /// <summary>Roten och alla delnoder — för granskning av referenser.</summary>
    public IEnumerable<Uttryck> AllaNoder()
    {
        yield return this;
        foreach (var barn in Barn)
            foreach (var n in barn.AllaNoder())
                yield return n;
    }
}

/// <summary>Ett tal – 42, 3,14.</summary>
public sealed record TalUttryck(double Tal) : Uttryck
{
    internal override void Skriv(StringBuilder sb, Dialekt d)
    {
        // "R" ger ett tal som läses tillbaka exakt; decimaltecknet följer dialekten.
        string s = Tal.ToString("R", CultureInfo.InvariantCulture);
        sb.Append(d.Decimaltecken == '.' ? s : s.Replace('.', d.Decimaltecken));
    }
}
