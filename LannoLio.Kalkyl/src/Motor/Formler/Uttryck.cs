/*
 * Syntax-tree nodes for formulas that can write themselves back as formula text in a given
 * dialect. The public Skriv creates one StringBuilder, and each node's internal Skriv appends its
 * own text and then calls its children's Skriv on the same builder. The Dialekt decides the
 * decimal sign, the words for true and false, the error codes, and whether references use the
 * bracket form. Barn and AllaNoder let callers walk the whole tree.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;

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
        // Pre-order walk: the node itself, then each child's subtree from left to right. For a
        // binary node over two cell references the order is the binary node, the left cell, then
        // the right cell; leaves stop the recursion because their Barn is empty.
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
        // "R" with the invariant culture always writes '.', so it is swapped only when the dialect
        // differs; 3.14 with ',' is written as 3,14.
        sb.Append(d.Decimaltecken == '.' ? s : s.Replace('.', d.Decimaltecken));
    }
}

public sealed record TextUttryck(string Text) : Uttryck
{
    /// <summary>
    /// Inner double quotes are doubled, so the text a"b is written as "a""b".
    /// </summary>
    internal override void Skriv(StringBuilder sb, Dialekt d)
        => sb.Append('"').Append(Text.Replace("\"", "\"\"")).Append('"');
}

public sealed record LogisktUttryck(bool Värde) : Uttryck
{
    internal override void Skriv(StringBuilder sb, Dialekt d)
        => sb.Append(Värde ? d.Sant : d.Falskt);
}

public sealed record FelUttryck(Feltyp Fel) : Uttryck
{
    internal override void Skriv(StringBuilder sb, Dialekt d) => sb.Append(d.Felkod(Fel));
}

/// <param name="Adress">Adress utan blad (0-baserad rad/kolumn).</param>
/// <param name="AbsolutRad"><c>$</c> före radnumret.</param>
/// <param name="AbsolutKolumn"><c>$</c> före kolumnbokstaven.</param>
/// <param name="Blad">Bladnamnet, eller <see langword="null"/> för aktuellt blad.</param>
public sealed record CellReferens(CellAdress Adress, bool AbsolutRad, bool AbsolutKolumn, string? Blad = null) : Uttryck
{
    internal override void Skriv(StringBuilder sb, Dialekt d)
    {
        // The bracket form puts the sheet after a '$' and always writes the dot, giving [.A1] or
        // [$Blad.A1]; the other form writes Blad!A1 or just A1.
        if (d.Hakparenteser)
        {
            sb.Append('[');
            if (Blad is not null) sb.Append('$').Append(Bladnamn.Citera(Blad));
            sb.Append('.');
            SkrivUtanHakparentes(sb);
            sb.Append(']');
        }
        else
        {
            if (Blad is not null) sb.Append(Bladnamn.Citera(Blad)).Append('!');
            SkrivUtanHakparentes(sb);
        }
    }

    internal void SkrivUtanHakparentes(StringBuilder sb)
    {
        if (AbsolutKolumn) sb.Append('$');
        sb.Append(CellAdress.KolumnNamn(Adress.Kolumn));
        if (AbsolutRad) sb.Append('$');
        // Rows are stored 0-based, so row index 4 is written as 5.
        sb.Append(Adress.Rad + 1);
    }
}

public sealed record OmrådesReferens(CellReferens Start, CellReferens Slut) : Uttryck
{
    /// <summary>
    /// Built from the two addresses only; sheet names and absolute flags play no part in it.
    /// </summary>
    public Område Område => new(Start.Adress, Slut.Adress);

    public override IEnumerable<Uttryck> Barn => [Start, Slut];

    /// <summary>Hela kolumner — <c>B:D</c>.</summary>
    public bool HelaKolumner { get; init; }

    internal override void Skriv(StringBuilder sb, Dialekt d)
    {
        static string Kol(CellReferens r) => (r.AbsolutKolumn ? "$" : "") + CellAdress.KolumnNamn(r.Adress.Kolumn);

        // Whole columns are written without row numbers, for example B:D or [.B:.D]. The sheet
        // name comes from Start alone.
        if (HelaKolumner)
        {
            if (d.Hakparenteser)
            {
                sb.Append('[');
                if (Start.Blad is not null) sb.Append('$').Append(Bladnamn.Citera(Start.Blad));
                sb.Append('.').Append(Kol(Start)).Append(":.").Append(Kol(Slut)).Append(']');
            }
            else
            {
                if (Start.Blad is not null) sb.Append(Bladnamn.Citera(Start.Blad)).Append('!');
                sb.Append(Kol(Start)).Append(':').Append(Kol(Slut));
            }
            return;
        }

        if (d.Hakparenteser)
        {
            sb.Append('[');
            if (Start.Blad is not null) sb.Append('$').Append(Bladnamn.Citera(Start.Blad));
            sb.Append('.');
            Start.SkrivUtanHakparentes(sb);
            sb.Append(":.");
            Slut.SkrivUtanHakparentes(sb);
            sb.Append(']');
        }
        else
        {
            // Start.Skriv includes its own sheet prefix. The end's sheet is written again only
            // when it differs from the start's sheet, ignoring case.
            Start.Skriv(sb, d);
            sb.Append(':');
            // Ett nytt blad i slutet upprepas — annars läses slutet som aktuellt blads.
            if (Slut.Blad is not null
                && !string.Equals(Slut.Blad, Start.Blad, System.StringComparison.OrdinalIgnoreCase))
                Slut.Skriv(sb, d);
            else Slut.SkrivUtanHakparentes(sb);
        }
    }
}

/// <summary>Bladnamn till referens — citeras bara när namnet kräver det.</summary>
public static class Bladnamn
{
    /// <summary>
    /// The name is left bare only if it is non-empty, does not start with a digit, holds only
    /// letters, digits or '_', does not look like a reference and is not a boolean word. Otherwise
    /// it is quoted with inner quotes doubled: Blad 1 becomes 'Blad 1', and an empty name becomes
    /// ''.
    /// </summary>
    public static string Citera(string namn) =>
        namn.Length > 0 && !char.IsDigit(namn[0])
        && namn.All(c => char.IsLetterOrDigit(c) || c == '_')
        && !Tokenizer.SerUtSomReferens(namn)
        && !namn.Equals("SANT", System.StringComparison.OrdinalIgnoreCase)
        && !namn.Equals("TRUE", System.StringComparison.OrdinalIgnoreCase)
        && !namn.Equals("FALSKT", System.StringComparison.OrdinalIgnoreCase)
        && !namn.Equals("FALSE", System.StringComparison.OrdinalIgnoreCase)
            ? namn
            : "'" + namn.Replace("'", "''") + "'";
}

/// <summary>Ett namn, skrivet oförändrat.</summary>
public sealed record NamnUttryck(string Namn) : Uttryck
{
    internal override void Skriv(StringBuilder sb, Dialekt d) => sb.Append(Namn);
}

/// <summary>Prefixoperator.</summary>
public sealed record UnärtUttryck(char Operator, Uttryck Operand) : Uttryck
{
    public override IEnumerable<Uttryck> Barn => [Operand];

    internal override void Skriv(StringBuilder sb, Dialekt d) { sb.Append(Operator); Operand.Skriv(sb, d); }
}

/// <summary>Postfix-procent.</summary>
public sealed record ProcentUttryck(Uttryck Operand) : Uttryck
{
    public override IEnumerable<Uttryck> Barn => [Operand];

    internal override void Skriv(StringBuilder sb, Dialekt d) { Operand.Skriv(sb, d); sb.Append('%'); }
}

/// <summary>
/// En binär operator, utan prioritetsinformation — trädets form bär den.
/// </summary>
public sealed record BinärtUttryck(
    string Operator,
    Uttryck Vänster,
    Uttryck Höger) : Uttryck
{
    public override IEnumerable<Uttryck> Barn => [Vänster, Höger];

    /// <summary>
    /// No spaces or parentheses are added, so any grouping must already be present as nodes in the
    /// tree.
    /// </summary>
    internal override void Skriv(StringBuilder sb, Dialekt d)
    { Vänster.Skriv(sb, d); sb.Append(Operator); Höger.Skriv(sb, d); }
}
