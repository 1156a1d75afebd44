/*
 * Draws a slide from its JSON onto a fixed 1280 × 720 canvas. The theme background goes down
 * first, then each object in list order, so later objects paint over earlier ones, and each is
 * rotated about its own centre. Shapes, data-URI pictures (decoded once and cached) and formatted
 * text paragraphs each take their own drawing path. BildYta scales the canvas to the control's
 * width, and the editing surface inherits that drawing, so the editor and the slideshow show the
 * same picture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LannoLio.Presentera.Modell;
using System.Text.Json.Nodes;

namespace LannoLio.Presentera.Vy;

/// <summary>Ritar en bild — samma kod för redigeringsytan och bildspelet.</summary>
public static class Bildritare
{
    /// <summary>
    /// Inner padding of text boxes in slide units: LuftX on the left and right, LuftY at the top.
    /// </summary>
    private const double LuftX = 10, LuftY = 6;
    /// <summary>
    /// Decoded pictures keyed by source length and tail. Failed decodes are stored as null, so they
    /// are not retried on every redraw.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _bilder = [];

    public static void Rita(DrawingContext dc, JsonObject bild, Tema tema)
    {
        uint bakgrund = Teman.Bakgrund(bild, tema);
        dc.FillRectangle(new SolidColorBrush(Color.FromUInt32(bakgrund)), new Rect(0, 0, Bildspel.Bredd, Bildspel.Höjd));
        // The background fill comes before this clip, but every object is drawn under it, so
        // objects placed partly off the slide are cut at its edge.
        using var _ = dc.PushClip(new Rect(0, 0, Bildspel.Bredd, Bildspel.Höjd));
        foreach (var o in Bildspel.Objekt(bild).OfType<JsonObject>()) RitaObjekt(dc, o, tema);
    }

    /// <summary>Objektets ruta i bildpunkter. Saknade mått ger standardstorleken 100 × 50.</summary>
    public static Rect Ruta(JsonObject o) => new(
        J.Tal(o, "x", 0), J.Tal(o, "y", 0), Math.Max(1, J.Tal(o, "w", 100)), Math.Max(1, J.Tal(o, "h", 50)));

    private static void RitaObjekt(DrawingContext dc, JsonObject o, Tema tema)
    {
        Rect r = Ruta(o);
        // Objektet roteras kring sin mittpunkt; Avalonias rotation roterar kring origo.
        double vinkel = J.Tal(o, "rot", 0) * Math.PI / 180;
        // The first translation moves the centre to the origin, the rotation turns the object, and
        // the second translation moves it back. A box centred at (200, 100) keeps that centre at
        // any angle.
        using var rot = dc.PushTransform(
            Matrix.CreateTranslation(-r.Center.X, -r.Center.Y) *
            Matrix.CreateRotation(vinkel) *
            Matrix.CreateTranslation(r.Center.X, r.Center.Y));
        // Objects with an unrecognised kind draw nothing.
        switch (J.Str(o, "t"))
        {
            case "shape":
                var b = new SolidColorBrush(Color.FromUInt32(Teman.Fyllnad(o, tema)));
                // Ellipses fill the box; every other shape is a rectangle that uses the radius
                // value for both corner radii.
                if (J.Str(o, "shape") == "ellipse") dc.DrawEllipse(b, null, r.Center, r.Width / 2, r.Height / 2);
                else dc.DrawRectangle(b, null, r, J.Tal(o, "radius"), J.Tal(o, "radius"));
                break;
            case "image":
                Bitmap? bmp = HämtaBild(J.Str(o, "src", ""));
                if (bmp is not null) RitaBild(dc, bmp, r);
                break;
            case "text":
                RitaText(dc, o, r, tema);
                break;
        }
    }
    private static void RitaBild(DrawingContext dc, Bitmap bmp, Rect r)
    {
        double iw = bmp.Size.Width, ih = bmp.Size.Height;
        // Pictures with zero size are skipped, which also keeps the scale division below finite.
        if (iw <= 0 || ih <= 0) return;
        // Webbens object-fit:cover: fyll rutan, beskär utstickaran symmetriskt.
        double s = Math.Max(r.Width / iw, r.Height / ih), sw = r.Width / s, sh = r.Height / s;
        // The source rectangle is centred in the picture. A 400 × 400 picture in a 200 × 100 box
        // gives s = 0.5, sw = 400 and sh = 200, so rows 100–300 are shown.
        var källa = new Rect((iw - sw) / 2, (ih - sh) / 2, sw, sh);
        using var _ = dc.PushClip(new RoundedRect(r, 6));
        dc.DrawImage(bmp, källa, r);
    }

    public static Bitmap? HämtaBild(string src)
    {
        // Only data URIs are decoded; any other source, and strings shorter than 30 characters,
        // give null and draw nothing.
        if (src.Length < 30 || !src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return null;
        // The key is the length plus at most the last 40 characters, so long strings are not
        // hashed in full.
        string nyckel = src.Length + ":" + src[^Math.Min(40, src.Length)..];
        if (_bilder.TryGetValue(nyckel, out Bitmap? funnen)) return funnen;
        Bitmap? bmp = null;
        try
        {
            int komma = src.IndexOf(";base64,", StringComparison.Ordinal);
            // The offset of 8 skips the ";base64," marker itself.
            if (komma > 0) bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(src[(komma + 8)..])));
        }
        catch (Exception) { bmp = null; }
        if (_bilder.Count > 200) _bilder.Clear(); // enkel gräns för cachens storlek
        _bilder[nyckel] = bmp;
        return bmp;
    }

    /// <summary>Rendereraren behöver reservfonter som det finns i operativsystemet.</summary>
    public static FontFamily Typsnitt(string css) => new(string.Join(", ", css.Split(',').Select(s => s.Trim().Trim('\'', '"')).Where(s => s is not "sans-serif" and not "serif")));

    private static void RitaText(DrawingContext dc, JsonObject o, Rect r, Tema tema)
    {
        var brush = new SolidColorBrush(Color.FromUInt32(Teman.Textfärg(o, tema)));
        // Font size defaults to 32 and never goes below 6 units.
        double fs = Math.Max(6, J.Tal(o, "fs", 32));
        FontFamily fam = Typsnitt(Teman.Typsnitt(o, tema));
        bool fet = J.Sant(o, "bold"), kursiv = J.Sant(o, "italic");
        TextAlignment ta = J.Str(o, "align") switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left };
        double y = r.Y + LuftY;
        // The wrapping width excludes padding on both sides and is never narrower than LuftX.
        double bredd = Math.Max(LuftX, r.Width - 2 * LuftX);
        using var _ = dc.PushClip(r);
        foreach (Textstycke st in Textinnehåll.Tolka(J.Str(o, "html")))
        {
            // Bulleted paragraphs are indented by 1.2 × the font size to leave room for the
            // marker.
            double marg = st.Punkt ? fs * 1.2 : 0;
            // Empty paragraphs, and ones made only of newlines, become a single space, so they
            // still take up one line of height.
            string text = st.Text.Length == 0 ? " " : st.Text.TrimEnd('\n') is { Length: > 0 } ss ? ss : " ";
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(fam, kursiv ? FontStyle.Italic : FontStyle.Normal, fet ? FontWeight.Bold : FontWeight.Normal),
                fs, brush) { MaxTextWidth = Math.Max(LuftX, bredd - marg), TextAlignment = ta };
            // bt is the running character offset. Run lengths are clamped to the trimmed text, so
            // runs beyond it, such as trailing newlines, are ignored.
            int bt = 0;
            foreach (Textbit bit in st.Bitar)
            {
                int n = Math.Min(bit.Text.Length, text.Length - bt);
                if (n <= 0) break;
                // Run formatting only adds to the object's own style; bold or italic set on the
                // whole object already covers every run.
                if (bit.Fet && !fet) ft.SetFontWeight(FontWeight.Bold, bt, n);
                if (bit.Kursiv && !kursiv) ft.SetFontStyle(FontStyle.Italic, bt, n);
                if (bit.Understruken) ft.SetTextDecorations(TextDecorations.Underline, bt, n);
                bt += n;
            }
            if (st.Punkt)
            {
                // Numbered paragraphs show their number with a dot, such as "3."; the others show
                // a bullet at the left padding.
                string hc = st.Nummer is { } no ? no + "." : "•";
                var hft = new FormattedText(hc, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(fam), fs, brush);
                dc.DrawText(hft, new Point(r.X + LuftX, y));
            }
            dc.DrawText(ft, new Point(r.X + LuftX + marg, y));
            // The gap after a paragraph is 0.35 × the size for list items and 0.3 × otherwise.
            // Drawing stops once the next line would start below the box.
            y += ft.Height + fs * (st.Punkt ? 0.35 : 0.3);
            if (y > r.Bottom) break;
        }
    }
}

/// <summary>En bild skalad till kontrollens bredd — samma ritning som redigeringsytan.</summary>
public class BildYta : Control
{
    public Tema Tema { get; set; } = Teman.Alla[0];
    public JsonObject? Bild { get; set; }
    /// <summary>
    /// Converts slide units to control pixels; a control 640 wide gives 0.5.
    /// </summary>
    public double Skala => Bounds.Width / Bildspel.Bredd;
    public override void Render(DrawingContext dc)
    {
        // Nothing is drawn until the control has a width.
        if (Bild is null || Bounds.Width <= 0) return;
        using var _ = dc.PushTransform(Matrix.CreateScale(Skala, Skala));
        Bildritare.Rita(dc, Bild, Tema);
    }
}
