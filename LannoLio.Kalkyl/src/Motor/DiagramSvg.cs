/*
 * Serialises draw objects into one SVG string in input order, so later objects paint over earlier
 * ones. Numbers go through T, colours through Hex and text through Esc. An object that matches no
 * case, such as a polyline with fewer than two points, produces no output.
 */
using System.Globalization;
using System.Text;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Diagrammets ritobjekt som SVG.
/// </summary>
public static class DiagramSvg
{
    public static string Skapa(IEnumerable<Ritobjekt> objekt, double bredd, double höjd)
    {
        var ut = new StringBuilder();
        // Width, height and viewBox use the same numbers, so one drawing unit equals one pixel.
        ut.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{T(bredd)}\" height=\"{T(höjd)}\" viewBox=\"0 0 {T(bredd)} {T(höjd)}\">");
        foreach (var ritobjekt in objekt)
        {
            switch (ritobjekt)
            {
                case RitRekt r:
                    ut.Append($"<rect x=\"{T(r.X)}\" y=\"{T(r.Y)}\" width=\"{T(r.B)}\" height=\"{T(r.H)}\" fill=\"{Hex(r.Fyllning)}\"/>");
                    break;
                case RitLinje l:
                    ut.Append($"<line x1=\"{T(l.X1)}\" y1=\"{T(l.Y1)}\" x2=\"{T(l.X2)}\" y2=\"{T(l.Y2)}\" stroke=\"{Hex(l.Färg)}\" stroke-width=\"{T(l.Tjocklek)}\"/>");
                    break;
                case RitPolylinje pl when pl.Punkter.Count > 1:
                    ut.Append($"<polyline fill=\"none\" stroke=\"{Hex(pl.Färg)}\" stroke-width=\"{T(pl.Tjocklek)}\" stroke-linejoin=\"round\" points=\"");
                    ut.AppendJoin(' ', pl.Punkter.Select(p => T(p.X) + "," + T(p.Y)));
                    ut.Append("\"/>");
                    break;
                case RitCirkel c:
                    ut.Append($"<circle cx=\"{T(c.X)}\" cy=\"{T(c.Y)}\" r=\"{T(c.R)}\" fill=\"{Hex(c.Fyllning)}\" stroke=\"#ffffff\" stroke-width=\"1\"/>");
                    break;
                // Angles are degrees clockwise from straight up: x uses sin and y uses minus cos.
                // For Start 0 and Slut 90, a is (X, Y−R) and b is (X+R, Y). A nearly full sector
                // is drawn as a circle instead, because an SVG arc whose endpoints coincide
                // renders nothing.
                case RitSektor s when s.Slut - s.Start < 359.99:
                {
                    (double X, double Y) Punkt(double grader)
                    {
                        double rad = grader * Math.PI / 180;
                        return (s.X + Math.Sin(rad) * s.R, s.Y - Math.Cos(rad) * s.R);
                    }
                    var a = Punkt(s.Start);
                    var b = Punkt(s.Slut);
                    // The SVG large-arc flag is 1 only when the sector spans more than 180
                    // degrees. Otherwise the arc would take the short way round.
                    int båge = s.Slut - s.Start > 180 ? 1 : 0;
                    ut.Append($"<path d=\"M{T(s.X)},{T(s.Y)} L{T(a.X)},{T(a.Y)} A{T(s.R)},{T(s.R)} 0 {båge} 1 {T(b.X)},{T(b.Y)} Z\" fill=\"{Hex(s.Fyllning)}\" stroke=\"#ffffff\" stroke-width=\"1.5\"/>");
                    break;
                }
                case RitSektor hel:
                    ut.Append($"<circle cx=\"{T(hel.X)}\" cy=\"{T(hel.Y)}\" r=\"{T(hel.R)}\" fill=\"{Hex(hel.Fyllning)}\"/>");
                    break;
                case RitText t:
                    string ankare = t.Justering switch { Textjustering.Mitten => "middle", Textjustering.Höger => "end", _ => "start" };
                    // SVG places text by its baseline, so y is moved down by 0.35 of the font size
                    // to roughly centre the text on the given point.
                    ut.Append($"<text x=\"{T(t.X)}\" y=\"{T(t.Y + (t.Storlek * 0.35))}\" font-family=\"Segoe UI, Arial, Liberation Sans, DejaVu Sans, sans-serif\" " +
                        $"font-size=\"{T(t.Storlek)}\" fill=\"{Hex(t.Färg)}\" text-anchor=\"{ankare}\"{(t.Fet ? " font-weight=\"bold\"" : "")}>{Esc(t.Text)}</text>");
                    break;
            }
        }
        ut.Append("</svg>");
        return ut.ToString();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign whatever the machine's locale is. The
    /// output has at most two decimals: 3.14159 gives "3.14" and 5 gives "5".
    /// </summary>
    internal static string T(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps only the RGB bits and drops alpha, so 0xFF2E6F9E becomes "#2e6f9e".
    /// </summary>
    internal static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("x6", CultureInfo.InvariantCulture);
    /// <summary>
    /// Escapes XML special characters in label text. A null result becomes an empty string.
    /// </summary>
    internal static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";
}
