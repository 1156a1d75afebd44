using System.Text;
using System.Text.RegularExpressions;

namespace LannoLio.Kalkyl.Motor.Formler;

/// <summary>
/// Villkoret i <c>RÄKNA.OM</c> och <c>SUMMA.OM</c>: jämförelseoperator framför ett värde, med jokertecken i text.<br/>
/// Tolkas av villkorets första tecken; resten tolkas som en konstant (till exempel <c>&gt; 25</c>).
/// </summary>
public sealed class Villkor
{
    private readonly string _operator;
    private readonly Värde _jämförMed;
    private readonly Regex? _mönster;

    private Villkor(string op, Värde jämförMed, Regex? mönster)
    {
        _operator = op;
        _jämförMed = jämförMed;
        _mönster = mönster;
    }

    /// <summary>Tolkar villkorsargumentet, som antingen är ett värde (jämförs med =) eller en text med operator.</summary>
    public static Villkor Tolka(Värde villkor)
    {
        if (!villkor.ÄrText)
            return new Villkor("=", villkor.ÄrTom ? Värde.FrånText("") : villkor, null);

        string text = villkor.Text;
        string op = "=";
        foreach (string o in new[] { ">=", "<=", "<>", ">", "<", "=" })
        {
            if (text.StartsWith(o)) { op = o; text = text[o.Length..]; break; }
        }
        Värde jfr = text.Length == 0 ? Värde.FrånText("") : Kalkylblad.TolkaKonstant(text);
        Regex? mönster = jfr.ÄrText && (op == "=" || op == "<>") && text.IndexOfAny(['*', '?']) >= 0
            ? Mönster(text)
            : null;
        return new Villkor(op, jfr, mönster);
    }

    /// <summary>Om värdet uppfyller villkoret.<br/>Ett felvärde uppfyller aldrig villkoret.</summary>
    public bool Gäller(Värde v)
    {
        if (v.ÄrFel) return false;

        // Villkoret "" träffar tomma celler och tom text; "<>" träffar alla celler som inte är tomma.
        if (_jämförMed.ÄrText && _jämförMed.Text.Length == 0 && _mönster is null)
            return _operator == "<>" ? !v.ÄrTom : _operator == "=" && (v.ÄrTom || v.ÄrText && v.Text.Length == 0);

        // Ett jokertecken i villkoret gör det till ett textmönster, som bara träffar text.
        if (_mönster is not null)
            return (_operator == "=") == (v.ÄrText && _mönster.IsMatch(v.Text));

        // Text mot text jämförs utan skillnad mellan stora och små bokstäver.
        if ((_operator == "=" || _operator == "<>") && v.ÄrText && _jämförMed.ÄrText)
            return _operator == "=" == string.Equals(v.Text, _jämförMed.Text, StringComparison.OrdinalIgnoreCase);

        // Värden av olika slag uppfyller bara villkoret <>.
        bool sammaSlag = (v.ÄrTal && _jämförMed.ÄrTal) || (v.ÄrText && _jämförMed.ÄrText)
                         || (v.ÄrLogiskt && _jämförMed.ÄrLogiskt);
        if (!sammaSlag)
            return _operator == "<>";

        int jfr = Utvärderare.Jämför(v, _jämförMed);
        return _operator switch
        {
            "=" => jfr == 0,
            "<>" => jfr != 0,
            ">" => jfr > 0,
            "<" => jfr < 0,
            ">=" => jfr >= 0,
            _ => jfr <= 0,
        };
    }

    // Jokertecknen i ett villkor: * ? är jokertecken, ~ undantar nästa. Allt annat citeras, och jämförelsen
    // helmatchar som i Excel (den hela cellen).
    internal static Regex Mönster(string text)
    {
        StringBuilder sb = new("^");
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '~' && i + 1 < text.Length) { sb.Append(Regex.Escape(text[++i].ToString())); continue; }
            if (c == '*') { sb.Append(".*"); continue; }
            if (c == '?') { sb.Append('.'); continue; }
            sb.Append(Regex.Escape(c.ToString()));
        }
        return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
