/*
 * Turns formula text into a flat list of tokens that always ends with a Slut token, and defines
 * the token kinds, the Token record and the FormelFel exception that carries a character position.
 * Tokenizer.Dela scans the text from left to right, and the current character decides which branch
 * reads the next token. The dialect supplies the decimal sign and the argument separator. A word
 * is classed as Referens only when ReferensParser accepts it and no '(' follows it, so Parser gets
 * cell references, names and function names already told apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>Vad en token är för något.</summary>
public enum TokenTyp
{
    Tal,
    Text,          // "Hej" – mellan citattecken
    Referens,      // A1, $B$7
    Bladnamn,      // Blad1 (före !)
    Namn,          // SUMMA, Intäkt
    Fel,           // #DIV/0! och de andra felvärdena
    Operator,      // + - * / ^ < > = <> <= >= & %
    Avgränsare,    // ; (eller , beroende på dialekt)
    Kolon,         // : i A1:B5
    VänsterParentes,
    HögerParentes,
    /// <summary>
    /// Parser reads the current token by index without a bounds check, so this end marker must
    /// always be present as the last token.
    /// </summary>
    Slut,
}

/// <summary>En signifikant bit av en formel.</summary>
/// <remarks>
/// <paramref name="Text"/> är tokenen sådan den stod i formeln, med versalernas
/// skiftläge. <paramref name="Tal"/> används bara om <paramref name="Typ"/> är
/// <see cref="TokenTyp.Tal"/>, <paramref name="Fel"/> bara om den är
/// <see cref="TokenTyp.Fel"/>.
/// </remarks>
public readonly record struct Token(TokenTyp Typ, string Text, int Position, double Tal = 0, Feltyp Fel = Feltyp.Division0)
{
    public override string ToString() => $"{Typ} '{Text}'";
}

/// <summary>Ett fel om formelns form — saknad parentes, okänt tecken och liknande.</summary>
public sealed class FormelFel : Exception
{
    /// <summary>
    /// Position counts characters in the string given to Tokenizer.Dela. Parser.Tolka has already
    /// removed the leading '=' and, in bracket dialects, rewritten references, so the position can
    /// differ from the formula as the user typed it.
    /// </summary>
    public FormelFel(string meddelande, int position) : base(meddelande)
    {
        Position = position;
    }

    /// <summary>Hur många tecken in i formeln felet sitter.</summary>
    public int Position { get; }
}

/// <summary>
/// Stycker upp en formel i tokens. Versalerna lämnas orörda — ett namn kan
/// vara ett bladnamn som ska behålla sitt skiftläge.
/// </summary>
public static class Tokenizer
{
    public static List<Token> Dela(string formel, Dialekt dialekt)
    {
        var tokens = new List<Token>();
        int i = 0;

        // i always points at the next unread character, and every branch must move it forward
        // before continuing, or the loop would never end.
        while (i < formel.Length)
        {
            char c = formel[i];

            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            int start = i;

            // Tal: 12, 12.5, 1,25e-3 …
            if (char.IsAsciiDigit(c)
                || (c == dialekt.Decimaltecken && i + 1 < formel.Length && char.IsAsciiDigit(formel[i + 1])))
            {
                // The builder collects digits with '.' as the decimal point so that the
                // invariant-culture parse works in every dialect. For example, "1,25e-3" in a
                // comma dialect becomes "1.25e-3", which gives 0.00125, while the token's Text
                // keeps the original "1,25e-3".
                var sb = new StringBuilder();
                while (i < formel.Length && char.IsAsciiDigit(formel[i])) sb.Append(formel[i++]);
                if (i < formel.Length && formel[i] == dialekt.Decimaltecken)
                {
                    sb.Append('.');
                    i++;
                    while (i < formel.Length && char.IsAsciiDigit(formel[i])) sb.Append(formel[i++]);
                }
                // The exponent is taken only when a digit follows the optional sign. In "2e" or
                // "2E+", the 'e' is left unread and starts a name token on the next pass.
                if (i < formel.Length && (formel[i] == 'E' || formel[i] == 'e'))
                {
                    int j = i + 1;
                    if (j < formel.Length && (formel[j] == '+' || formel[j] == '-')) j++;
                    if (j < formel.Length && char.IsAsciiDigit(formel[j]))
                    {
                        sb.Append(formel, i, j - i);
                        i = j;
                        while (i < formel.Length && char.IsAsciiDigit(formel[i])) sb.Append(formel[i++]);
                    }
                }
                double tal = double.Parse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                tokens.Add(new Token(TokenTyp.Tal, formel[start..i], start, tal));
                continue;
            }

            // Text: "Hej" – dubblat citattecken är ett inbäddat ".
            if (c == '"')
            {
                // The token's Text holds the content without the surrounding quotes, and a doubled
                // quote becomes one quote, so "Sa ""hej""" gives Sa "hej". Position stays at the
                // opening quote, which is also where the error for a missing closing quote points.
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= formel.Length)
                        throw new FormelFel("Texten saknar ett avslutande citattecken (\").", start);
                    if (formel[i] == '"')
                    {
                        if (i + 1 < formel.Length && formel[i + 1] == '"')
                        {
                            sb.Append('"');
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    sb.Append(formel[i++]);
                }
                tokens.Add(new Token(TokenTyp.Text, sb.ToString(), start));
                continue;
            }

            // Felvärde – #NAMN?, #DIV/0! …
            if (c == '#')
            {
                // The word runs over letters, digits and '/', then takes at most one trailing '!'
                // or '?', so "#DIV/0!" and "#NAMN?" are each read whole before
                // Värde.FörsökTolkaFelkod checks them.
                i++;
                while (i < formel.Length && (char.IsLetterOrDigit(formel[i]) || formel[i] == '/')) i++;
                if (i < formel.Length && (formel[i] == '!' || formel[i] == '?')) i++;
                string felord = formel[start..i];
                if (!Värde.FörsökTolkaFelkod(felord, out var felkod))
                    throw new FormelFel($"Okänt felvärde: {felord}", start);
                tokens.Add(new Token(TokenTyp.Fel, felord, start, 0, felkod));
                continue;
            }

            // Bladnamn med tecken eller mellanslag – '2025 result'!A1
            if (c == '\'')
            {
                // Apostrophes work the same way as quotes in text: a doubled one is kept as one.
                // The '!' that must follow is consumed and left out of the token, so 'Q1 data'!A1
                // gives the Bladnamn "Q1 data" followed by the Referens A1.
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= formel.Length)
                        throw new FormelFel("Bladnamnet saknar en avslutande apostrof (').", start);
                    if (formel[i] == '\'')
                    {
                        if (i + 1 < formel.Length && formel[i + 1] == '\'')
                        {
                            sb.Append('\'');
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    sb.Append(formel[i++]);
                }
                if (i >= formel.Length || formel[i] != '!')
                    throw new FormelFel($"Efter bladnamnet '{sb}' ska det stå ! och en cell, t.ex. '{sb}'!A1.", start);
                i++;
                tokens.Add(new Token(TokenTyp.Bladnamn, sb.ToString(), start));
                continue;
            }

            // Namn, referens eller bladnamn utan apostrofer.
            if (char.IsLetter(c) || c == '$' || c == '_')
            {
                // Digits, '$', '.' and '_' continue the word, so A1, $B$7 and dotted names each
                // stay one token. Parser's DelaBlad splits at the last dot when it needs a sheet
                // part.
                while (i < formel.Length
                       && (char.IsLetterOrDigit(formel[i])
                           || formel[i] == '$' || formel[i] == '.' || formel[i] == '_'))
                {
                    i++;
                }

                string text = formel[start..i];

                // A '!' directly after the word makes the word an unquoted sheet name, and the '!'
                // itself is consumed.
                if (i < formel.Length && formel[i] == '!')
                {
                    i++;
                    tokens.Add(new Token(TokenTyp.Bladnamn, text, start));
                    continue;
                }

                // En referens eller ett namn? Följs det av ( är det ett funktionsnamn.
                int j = i;
                while (j < formel.Length && char.IsWhiteSpace(formel[j])) j++;
                // The lookahead skips whitespace with j only and leaves i alone, so "SUMMA (A1)"
                // still counts as a call, and the spaces are skipped later by the main loop.
                bool ärAnrop = j < formel.Length && formel[j] == '(';
                tokens.Add(new Token(
                    ärAnrop || !SerUtSomReferens(text) ? TokenTyp.Namn : TokenTyp.Referens,
                    text,
                    start));
                continue;
            }

            // Operatorer, med två tecken först.
            if (c == '<' && i + 1 < formel.Length && (formel[i + 1] == '=' || formel[i + 1] == '>'))
            {
                tokens.Add(new Token(TokenTyp.Operator, formel[i..(i + 2)], start));
                i += 2;
                continue;
            }
            // A '>' followed by anything other than '=' falls through to the single-character
            // switch below.
            if (c == '>' && i + 1 < formel.Length && formel[i + 1] == '=')
            {
                tokens.Add(new Token(TokenTyp.Operator, ">=", start));
                i += 2;
                continue;
            }

            // Argumentavgränsaren — semikolon eller komma beroende på dialekt.
            if (c == dialekt.Argumentavgränsare)
            {
                // This check comes before the switch, so a comma that serves as the separator
                // never reaches the default branch. In a semicolon dialect, a comma does reach the
                // default branch, and Okänt turns it into a hint.
                tokens.Add(new Token(TokenTyp.Avgränsare, c.ToString(), start));
                i++;
                continue;
            }

            switch (c)
            {
                // '%' is a plain operator here. Parser treats it as a postfix percent after a
                // primary value.
                case '+' or '-' or '*' or '/' or '^' or '=' or '<' or '>' or '&' or '%':
                    tokens.Add(new Token(TokenTyp.Operator, c.ToString(), start));
                    break;
                case '(':
                    tokens.Add(new Token(TokenTyp.VänsterParentes, c.ToString(), start));
                    break;
                case ')':
                    tokens.Add(new Token(TokenTyp.HögerParentes, c.ToString(), start));
                    break;
                case ':':
                    // Område – A1:B5 eller A1:$B$5.
                    tokens.Add(new Token(TokenTyp.Kolon, c.ToString(), start));
                    break;
                default:
                    throw new FormelFel(Okänt(c, dialekt), start);
            }
            // Each single-character token moves i forward by exactly one. The default branch
            // throws before it gets here.
            i++;
        }

        // Its empty text and its position at the end of the input let "formula ends too early"
        // errors point just past the last character.
        tokens.Add(new Token(TokenTyp.Slut, "", formel.Length));
        return tokens;
    }

    private static string Okänt(char c, Dialekt dialekt)
    {
        // This is reached only for characters that no branch accepted. The comma hint appears only
        // when the dialect separates arguments with semicolons.
        if (c == ',' && dialekt.Argumentavgränsare == ';')
            return "Använd semikolon (;) mellan argumenten, t.ex. =SUMMA(A1;B1).";
        return $"Tecknet '{c}' kan inte användas här.";
    }

    /// <summary>
    /// A1, $A$1, AA12 — men inte SUMMA eller Intäkt.
    /// </summary>
    internal static bool SerUtSomReferens(string text)
        => ReferensParser.FörsökTolka(text, out _);
}

/// <summary>
/// Tolkar namn med form av en cellreferens. Rader upp till 1 048 576 och
/// kolumner från A till ZZ.
/// </summary>
internal static class ReferensParser
{
    /// <summary>
    /// The text must be an optional '$', then letters, then an optional '$', then only digits with
    /// no leading zero. For example, "$B7" gives the column of "B" with absolutKolumn true, and row
    /// 7 is stored as zero-based index 6.
    /// </summary>
    public static bool FörsökTolka(string text, out CellReferens? referens)
    {
        referens = null;
        int i = 0;

        bool absolutKolumn = i < text.Length && text[i] == '$';
        if (absolutKolumn) i++;
        int kolumnStart = i;
        while (i < text.Length && char.IsAsciiLetter(text[i])) i++;

        int kolumn = CellAdress.KolumnNummer(text.AsSpan(kolumnStart, i - kolumnStart));
        // This rejects column letters outside the range the sheet allows, so words such as SUMMA
        // fail here and stay names.
        if (kolumn is < 0 or >= CellAdress.MaxKolumner) return false;

        bool absolutRad = i < text.Length && text[i] == '$';
        if (absolutRad) i++;
        // Rejects a missing row number and a row that starts with '0', so both "A" and "A07" fail.
        if (i >= text.Length || text[i] == '0') return false;
        for (int rj = i; rj < text.Length; rj++) { if (!char.IsAsciiDigit(text[rj])) return false; }
        // NumberStyles.None together with the digit loop above allows only plain digits. A digit
        // string too long for an int makes TryParse fail, and the result is false instead of an
        // exception.
        if (!int.TryParse(text.AsSpan(i), NumberStyles.None, CultureInfo.InvariantCulture, out int rad)
            || rad > CellAdress.MaxRader)
            return false;

        // The sheet is left null here. Parser adds it afterwards with a 'with' expression when a
        // sheet-name token came before the cell.
        referens = new CellReferens(new CellAdress(rad - 1, kolumn), absolutRad, absolutKolumn, null);
        return true;
    }
}
