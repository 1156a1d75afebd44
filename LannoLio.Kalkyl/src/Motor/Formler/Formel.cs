using System.Text;
using LannoLio.Kalkyl;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Ett uttryck inom parentes.
/// </summary>
public sealed record ParentesUttryck(Uttryck Inre) : Uttryck
{
    /// <inheritdoc />
    public override IEnumerable<Uttryck> Barn => [Inre];

    internal override void Skriv(StringBuilder sb, Dialekt d)
    {
        sb.Append('(');
        Inre.Skriv(sb, d);
        sb.Append(')');
    }
}

/// <summary>
/// Ett tomt argument, som i <c>HVIS(villkor; ; 0)</c> eller <c>HVIS(villkor;)</c>. Skrivs som ingenting.
/// </summary>
public sealed record TomtArgument : Uttryck
{
    internal override void Skriv(StringBuilder sb, Dialekt d) { /* inget att skriva */ }
}

/// <summary>
/// Ett funktionsanrop med namn och argument.<br/>
/// <see cref="Funktion"/> är den inbyggda funktion som namnet avser och skrivs med dialektens namn
/// (SUMMA → SUM). <c>null</c> för en funktion som inte finns, som värderas till #NAMN?.
/// </summary>
public sealed record FunktionsAnrop(string Namn, Funktion? Funktion, IReadOnlyList<Uttryck> Argument)
    : Uttryck
{
    /// <inheritdoc />
    public override IEnumerable<Uttryck> Barn => Argument;

    internal override void Skriv(StringBuilder sb, Dialekt d)
    {
        sb.Append(Funktion is null ? Namn : d.Funktionsnamn(Funktion)).Append('(');
        for (int i = 0; i < Argument.Count; i++)
        {
            if (i > 0) sb.Append(d.Argumentavgränsare);
            Argument[i].Skriv(sb, d);
        }
        sb.Append(')');
    }
}
