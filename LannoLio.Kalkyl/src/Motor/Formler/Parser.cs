using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Bygger ett formelträd av tokenlistan från <see cref="Tokenizer"/>. Recursive
/// descent med prioritetstrappa — en funktion per prioritetsnivå.
/// </summary>
/// <remarks>
/// Jämförelse → sammanfogning (&amp;) → summa (+ −) → produkt (* /) → potens
/// (^) → unärt tecken (−, +) → procent (%) → primär (tal, cell, funktion).
/// </remarks>
public sealed class Parser
{
    private readonly List<Token> _tokens;
    private readonly Dialekt _dialekt;
    private int _pos;

    private Parser(List<Token> tokens, Dialekt dialekt)
    {
        _tokens = tokens;
        _dialekt = dialekt;
    }

    /// <summary>Läser in en formel och ger tillbaka formelträdet.</summary>
    /// <exception cref="FormelFel">Om formeln inte går att förstå.</exception>
    public static Uttryck Tolka(string formel, Dialekt dialekt)
    {
        if (formel.StartsWith('='))
            formel = formel[1..];
        if (string.IsNullOrWhiteSpace(formel))
            throw new FormelFel("Formeln är tom.", 0);

        if (dialekt.Hakparenteser)
            formel = UtanHakparenteser(formel);

        var parser = new Parser(Tokenizer.Dela(formel, dialekt), dialekt);
        var resultat = parser.Jämförelse();

        if (parser.Nu.Typ != TokenTyp.Slut)
        {
            var t = parser.Nu;
            throw t.Typ == TokenTyp.HögerParentes
                ? new FormelFel("Det finns en högerparentes ) för mycket.", t.Position)
                : new FormelFel($"Oväntat \"{t.Text}\" – saknas en operator (t.ex. + eller ;)?", t.Position);
        }
        return resultat;
    }

    /// <summary>
    /// Gör om referenser i hakparenteser (t.ex. <c>[.A1]</c> eller <c>[Blad1.A1:.B5]</c>)
    /// till A1-referenser som tokenizern läser. Bladnamnet står före den sista
    /// punkten och skrivs bara ut när det skiljer sig från områdets första del.
    /// Text inom citattecken lämnas orörd.
    /// </summary>
    internal static string UtanHakparenteser(string formel)
    {
        // Den matchande slutparentesen. En ] inom apostrofer hör till ett bladnamn.
        static int SlutHakparentes(string f, int start)
        {
            bool iCitat = false;
            for (int i = start + 1; i < f.Length; i++)
            {
                if (f[i] == '\'') iCitat = !iCitat;
                else if (f[i] == ']' && !iCitat) return i;
            }
            return -1;
        }
        // Dela vid kolon som står utanför apostroferna.
        static List<string> DelaVidKolon(string s)
        {
            var delar = new List<string>();
            var iCitat = false;
            int förra = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\'') iCitat = !iCitat;
                else if (s[i] == ':' && !iCitat)
                {
                    delar.Add(s[förra..i]);
                    förra = i + 1;
                }
            }
            delar.Add(s[förra..]);
            return delar;
        }

        var sb = new StringBuilder();
        var iCitat = false;
        for (int i = 0; i < formel.Length; i++)
        {
            char c = formel[i];
            if (c == '"') iCitat = !iCitat;
            if (!iCitat && c == '[')
            {
                int slut = SlutHakparentes(formel, i);
                if (slut > 0)
                {
                    var delar = DelaVidKolon(formel[(i + 1)..slut]);
                    for (int d = 0; d < delar.Count; d++)
                    {
                        if (d > 0) sb.Append(':');
                        var (blad, inre) = DelaBlad(delar[d]);
                        if (blad != null && (d == 0 || DelaBlad(delar[0]).Blad != blad))
                            sb.Append(Bladnamn.Citera(blad)).Append('!');
                        sb.Append(inre);
                    }
                    i = slut;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private Token Nu => _tokens[_pos];
    private Token Nästa() => _tokens[_pos++];

    private bool ÄrOperator(params string[] ops)
        => Nu.Typ == TokenTyp.Operator && Array.Exists(ops, o => o == Nu.Text);

    private Uttryck Jämförelse()
    {
        var vänster = Sammanfogning();
        while (ÄrOperator("=", "<>", "<", ">", "<=", ">="))
        {
            var op = Nästa().Text;
            vänster = new BinärtUttryck(op, vänster, Sammanfogning());
        }
        return vänster;
    }

    private Uttryck Sammanfogning()
    {
        var vänster = Summa();
        while (ÄrOperator("&"))
        {
            Nästa();
            vänster = new BinärtUttryck("&", vänster, Summa());
        }
        return vänster;
    }

    private Uttryck Summa()
    {
        var vänster = Produkt();
        while (ÄrOperator("+", "-"))
        {
            var op = Nästa().Text;
            vänster = new BinärtUttryck(op, vänster, Produkt());
        }
        return vänster;
    }

    private Uttryck Produkt()
    {
        var vänster = Potens();
        while (ÄrOperator("*", "/"))
        {
            var op = Nästa().Text;
            vänster = new BinärtUttryck(op, vänster, Potens());
        }
        return vänster;
    }

    private Uttryck Potens()
    {
        var vänster = Unär();
        while (ÄrOperator("^"))
        {
            Nästa();
            vänster = new BinärtUttryck("^", vänster, Unär());
        }
        return vänster;
    }

    /// <summary><c>-x</c> och <c>+x</c>.</summary>
    private Uttryck Unär()
    {
        if (ÄrOperator("-", "+"))
        {
            var tecken = Nästa().Text[0];
            return new UnärtUttryck(tecken, Unär());
        }
        return Procent();
    }

    /// <summary><c>5%</c> = 0,05.</summary>
    private Uttryck Procent()
    {
        var uttryck = Primär();
        while (ÄrOperator("%"))
        {
            Nästa();
            uttryck = new ProcentUttryck(uttryck);
        }
        return uttryck;
    }

    private Uttryck Primär()
    {
        var t = Nästa();
        switch (t.Typ)
        {
            case TokenTyp.Tal:
                return new TalUttryck(t.Tal);

            case TokenTyp.Text:
                return new TextUttryck(t.Text);

            case TokenTyp.Fel:
                return new FelUttryck(t.Fel);

            case TokenTyp.Referens:
            case TokenTyp.Bladnamn:
                string? blad = null;
                Token cell = t;

                // Ett bladnamn följs av cellen (utropstecknet hör till bladnamnets token).
                if (t.Typ == TokenTyp.Bladnamn)
                {
                    blad = t.Text;

                    // "Blad1!D:D" — hela kolumner på ett annat blad.
                    if (Nu.Typ == TokenTyp.Namn && Kolumnnamn(Nu.Text) != null
                        && _tokens[_pos + 1].Typ == TokenTyp.Kolon)
                        return HelaKolumner(Nästa(), blad);

                    cell = Nästa();
                    if (cell.Typ != TokenTyp.Referens)
                        throw new FormelFel(
                            $"Efter \"{t.Text}!\" ska det stå en cell, t.ex. {Bladnamn.Citera(t.Text)}!A1.",
                            cell.Position);
                }

                ReferensParser.FörsökTolka(cell.Text, out var start);
                var första = start with { Blad = blad };

                if (Nu.Typ != TokenTyp.Kolon)
                    return första;

                // Ett kolon mellan två celler ger en rektangel. Slutcellen
                // hör alltid till samma blad som den första.
                Nästa();
                var slutToken = Nästa();
                if (slutToken.Typ == TokenTyp.Bladnamn)
                    slutToken = Nästa(); // =Blad1!A1:Blad1!B5 — bladet anges en andra gång
                if (slutToken.Typ != TokenTyp.Referens
                    || !ReferensParser.FörsökTolka(slutToken.Text, out var slut))
                    throw new FormelFel(
                        $"Efter \"{cell.Text}:\" ska det stå en cellreferens, t.ex. {cell.Text}:B5.",
                        slutToken.Position);

                return new OmrådesReferens(första, slut with { Blad = blad });

            case TokenTyp.Namn:
                // En helkolumn (A:A) — då kommer ett kolon strax efter.
                if (Nu.Typ == TokenTyp.Kolon && Kolumnnamn(t.Text) != null)
                    return HelaKolumner(t, null);

                // Är nästa tecken en parentes är det en funktion – annars är det
                // ett logiskt värde eller ett namn.
                if (Nu.Typ == TokenTyp.VänsterParentes)
                    return Funktionsanrop(t);

                if (_dialekt.TolkaLogiskt(t.Text) is bool sant)
                    return new LogisktUttryck(sant);

                return new NamnUttryck(t.Text);

            case TokenTyp.VänsterParentes:
            {
                // Jämförelse är den lägsta prioriteten — inuti en parentes kan
                // vilket uttryck som helst stå.
                var inre = Jämförelse();
                if (Nu.Typ != TokenTyp.HögerParentes)
                    throw new FormelFel(
                        "En högerparentes ) saknas.",
                        Nu.Position);
                Nästa();
                return new ParentesUttryck(inre);
            }

            case TokenTyp.Slut:
                throw new FormelFel("Formeln slutar för tidigt – något saknas i slutet.", t.Position);
            default:
                throw new FormelFel($"\"{t.Text}\" kan inte stå här.", t.Position);
        }
    }

    /// <summary>
    /// Kolumnnamnet i en helkolumn (<c>A:A</c>, <c>$B:$D</c>) — en till tre
    /// bokstäver som ger en kolumn från A till ZZ.
    /// </summary>
    private static (int Kolumn, bool Låst)? Kolumnnamn(string text)
    {
        bool låst = text.StartsWith('$');
        var kärna = låst ? text[1..] : text;
        if (kärna.Length is 0 or > 3 || !kärna.All(char.IsAsciiLetter)) return null;
        int kolumn = CellAdress.KolumnNummer(kärna.ToUpperInvariant().AsSpan());
        return kolumn is >= 0 and < CellAdress.MaxKolumner ? (kolumn, låst) : null;
    }

    /// <summary>
    /// Hela kolumner, t.ex. <c>A:C</c> — ett område från första till sista raden.
    /// </summary>
    private Uttryck HelaKolumner(Token start, string? blad)
    {
        var (från, låstFrån) = Kolumnnamn(start.Text)!.Value;
        Nästa(); // kolonet
        var slutToken = Nästa();
        if (slutToken.Typ == TokenTyp.Bladnamn)
            slutToken = Nästa();
        if (slutToken.Typ != TokenTyp.Namn
            || Kolumnnamn(slutToken.Text) is not (int till, bool låstTill))
            throw new FormelFel(
                $"Efter \"{start.Text}:\" ska det stå en kolumn, t.ex. {start.Text}:{start.Text}.",
                slutToken.Position);

        // "D:B" skrivs "B:D" — området sorteras som ett rektangelområde.
        var (a, b) = från > till ? ((till, låstTill), (från, låstFrån)) : ((från, låstFrån), (till, låstTill));
        const int högstaRaden = CellAdress.MaxRader - 1; // sista raden av 1 048 576
        return new OmrådesReferens(
            new CellReferens(new CellAdress(0, a.Item1), true, a.Item2, blad),
            new CellReferens(new CellAdress(högstaRaden, b.Item1), true, b.Item2, blad))
            { HelaKolumner = true };
    }

    private Uttryck Funktionsanrop(Token namn)
    {
        Nästa(); // '('
        var funk = _dialekt.HittaFunktion(namn.Text);
        var argument = new List<Uttryck>();
        if (Nu.Typ != TokenTyp.HögerParentes)
        {
            while (true)
            {
                // Ett tomt argument — =DATUM(;1;1) — blir ett TomtArgument.
                argument.Add(Nu.Typ is TokenTyp.HögerParentes or TokenTyp.Avgränsare
                    ? new TomtArgument()
                    : Jämförelse());
                if (Nu.Typ != TokenTyp.Avgränsare)
                    break;
                Nästa();
            }
        }

        if (Nu.Typ != TokenTyp.HögerParentes)
            throw new FormelFel(
                Nu.Typ == TokenTyp.Slut
                    ? $"En högerparentes ) saknas efter {namn.Text}(…"
                    : $"Oväntat \"{Nu.Text}\" i {namn.Text}(…) – saknas ett semikolon?",
                Nu.Position);
        Nästa();

        if (funk is not null)
        {
            string skrivet = _dialekt.Funktionsnamn(funk);
            if (argument.Count < funk.MinArgument)
                throw new FormelFel($"{skrivet} behöver minst {funk.MinArgument} argument.", namn.Position);
            if (argument.Count > funk.MaxArgument)
                throw new FormelFel(
                    funk.MaxArgument == 0
                        ? $"{skrivet} tar inga argument – skriv {skrivet}()."
                        : $"{skrivet} tar högst {funk.MaxArgument} argument.",
                    namn.Position);
        }

        // =SANT() och =FALSKT() utan argument blir logiska konstanter — inte ett anrop.
        if (funk is { Engelska: "TRUE" or "FALSE" } && argument.Count == 0)
            return new LogisktUttryck(funk.Engelska == "TRUE");

        return new FunktionsAnrop(funk?.Engelska ?? namn.Text, funk, argument);
    }

    /// <summary>
    /// Delar "Blad1.A1" i bladnamn och cell vid den sista punkten. Utan punkt
    /// finns inget bladnamn; ett tomt bladnamn (".A1") ger också null.
    /// </summary>
    internal static (string? Blad, string Del) DelaBlad(string del)
    {
        int dot = del.LastIndexOf('.');
        if (dot < 0) return (null, del);
        string blad = del[..dot].TrimStart('$');
        if (blad.Length >= 2 && blad[0] == '\'' && blad[^1] == '\'')
            blad = blad[1..^1].Replace("''", "'");
        return (blad.Length == 0 ? null : blad, del[(dot + 1)..]);
    }
}
