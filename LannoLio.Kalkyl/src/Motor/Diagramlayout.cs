/*
 * Turns a chart definition and its data into a list of draw objects in pixel coordinates. Rita
 * paints a white background, then reserves room for the title and legend by shrinking the plot box
 * edges. It hands the remaining box to Cirkel or Axeldiagram. Axis scales come from Skala and
 * SnyggtSteg, and text widths are estimated from character counts. Series or category colours
 * cycle through Färger by index.
 */
namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Rityta-oberoende ritning: diagrammet blir en lista geometriska objekt med textetiketter
/// (svenskt talformat genom <see cref="Värde.Svenska"/>).
/// </summary>
public static class Diagramlayout
{
    /// <summary>
    /// ARGB colours for normal text, muted text, grid lines and axes.
    /// </summary>
    private const uint Text = 0xFF1F2933, Dämpad = 0xFF66727F,
        Stödlinje = 0xFFE3E8ED, Axel = 0xFF9AA8B6;
    /// <summary>
    /// Font size for legend and axis labels.
    /// </summary>
    private const double Liten = 11;

    /// <summary>
    /// Estimates width by treating every character as 0.55 of the font size, so 10 characters at
    /// size 11 take 60.5 px.
    /// </summary>
    public static double Textbredd(string s, double storlek) => s.Length * storlek * 0.55;

    public static List<Ritobjekt> Rita(Diagram d, Diagramdata data, double bredd, double höjd)
    {
        var ut = new List<Ritobjekt> { new RitRekt(0, 0, bredd, höjd, uint.MaxValue) };

        // The plot box edges start as fixed margins and only shrink as the title and legend take
        // room.
        double övre = 10, undre = höjd - 10, vänster = 12, höger = bredd - 12;
        if (d.Rubrik.Length > 0)
        {
            ut.Add(new RitText(bredd / 2, 20, d.Rubrik, 14, Text, Textjustering.Mitten, true));
            // A title at y 20 pushes the plot top down to 38.
            övre = 38;
        }
        var cirkel = d.Typ == Diagramtyp.Cirkel;
        // A pie chart lists its categories because each slice is one category, and other charts
        // list their series. Colours use the same index as the drawing code, so each legend swatch
        // matches its slice or series.
        var förklaring = cirkel
            ? data.Kategorier.Select((k, i) => (k, Färger[i % Färger.Length])).ToList()
            : data.Serier.Select((s, i) => (s.Namn, Färger[i % Färger.Length])).ToList();

        // The Count check guarantees that Serier[0] exists in the non-pie case. A single series
        // gets a legend only when it has a name cell.
        if (d.VisaFörklaring && förklaring.Count > 0
            && (cirkel || data.Serier.Count > 1 || data.Serier[0].NamnCell != null))
        {
            // Width is the widest label plus 26 for the swatch and gap, capped at 35% of the chart
            // width.
            double förklaringsbredd = Math.Min(förklaring.Max(p => Textbredd(p.Item1, Liten)) + 26, bredd * 0.35);
            // Wide charts get a right-hand column of 18 px rows, cut to as many entries as fit
            // vertically. Narrow charts get one unwrapped row along the bottom, which takes 22 px
            // from the plot.
            if (bredd >= 320)
            {
                double rad = övre + 6, rx = höger - förklaringsbredd;
                foreach (var (namn, färg) in förklaring.Take((int)((undre - övre) / 18)))
                {
                    ut.Add(new RitRekt(rx, rad + 3, 10, 10, färg));
                    ut.Add(new RitText(rx + 16, rad + 8, Korta(namn, förklaringsbredd - 18, Liten), Liten, Text));
                    rad += 18;
                }
                höger = rx - 12;
            }
            else
            {
                double x = vänster;
                foreach (var (namn, färg) in förklaring)
                {
                    ut.Add(new RitRekt(x, undre - 10, 10, 10, färg));
                    ut.Add(new RitText(x + 14, undre - 5, namn, Liten, Text));
                    x += Textbredd(namn, Liten) + 30;
                }
                undre -= 22;
            }
        }
        // A plot box under 40 px in either direction, or no series at all, gets only a placeholder
        // text.
        if (höger - vänster < 40 || undre - övre < 40 || data.Serier.Count == 0)
        {
            ut.Add(new RitText(bredd / 2, höjd / 2, "Inga tal att visa", 12, Dämpad, Textjustering.Mitten));
            return ut;
        }
        if (cirkel)
            Cirkel(ut, data, vänster, övre, höger, undre);
        else
            Axeldiagram(ut, d.Typ, data, vänster, övre, höger, undre);
        return ut;
    }

    private static string Korta(string s, double bredd, double storlek)
    {
        if (Textbredd(s, storlek) <= bredd)
            return s;
        // Keeps the number of characters that fit, minus one for the ellipsis, and at least one.
        // Width 60 at size 11 fits 9, so 8 characters plus "…" remain.
        int antal = Math.Max(1, (int)(bredd / (storlek * 0.55)) - 1);
        return antal < s.Length ? s[..antal] + "…" : s;
    }

    /// <summary>Snyggt steg (1, 2, 2,5, 5 eller 10 gånger en tiopotens) för diagramaxlar.</summary>
    public static double SnyggtSteg(double spann, int ungefärligtAntal = 5)
    {
        if (spann <= 0 || !double.IsFinite(spann))
            return 1;
        // Example: spann 37 with 5 steps gives rå 7.4, tio 1 and f 7.4, so the step is 10. Spann
        // 0.3 gives rå 0.06 and f 6, so the step is 0.1.
        double rå = spann / ungefärligtAntal;
        double tio = Math.Pow(10, Math.Floor(Math.Log10(rå)));
        double f = rå / tio;
        double snyggt = f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10;
        return snyggt * tio;
    }

    /// <summary>Axelskala från min (≤ 0) till max (≥ 0) i snygga steg.</summary>
    public static (double Min, double Max, double Steg) Skala(IEnumerable<double> värden, int ungefärligtAntal = 5)
    {
        var lista = värden.ToList();
        // The range always includes zero, so bars grow from a zero baseline. An empty list counts
        // as 0.
        double lägst = Math.Min(0, lista.DefaultIfEmpty(0).Min());
        double högst = Math.Max(0, lista.DefaultIfEmpty(0).Max());
        // This widens a zero-size range, so max is always above min and the coordinate mappings
        // never divide by zero.
        if (lägst == högst)
            högst = lägst + 1;
        double steg = SnyggtSteg(högst - lägst, ungefärligtAntal);
        // Example: values −3 and 47 give step 10 and the scale −10 to 50.
        return (Math.Floor(lägst / steg) * steg, Math.Ceiling(högst / steg) * steg, steg);
    }

    public static string Axeltext(double v)
    {
        double a = Math.Abs(v);
        if (a >= 1e9)
            return Värde.VisaTal(Math.Round(v / 1e9, 2)) + " md";
        if (a >= 1e6)
            return Värde.VisaTal(Math.Round(v / 1e6, 2)) + " mn";
        // Rounding to 10 decimals removes float noise from stepped values such as 3 × 0.1. Values
        // from 1000 upward get group separators.
        return Math.Round(v, 10).ToString(a >= 1000 ? "#,##0.##" : "0.##########", Värde.Svenska);
    }

    private static void Axeldiagram(List<Ritobjekt> ut, Diagramtyp typ, Diagramdata data, double vänster, double övre,
        double höger, double undre)
    {
        bool liggande = typ == Diagramtyp.LiggandeStapel;
        // Null values are skipped. Horizontal bars aim for about 4 steps.
        var (min, max, steg) = Skala(data.Serier.SelectMany(s => s.Värden).OfType<double>(), liggande ? 4 : 5);
        var gridstegen = new List<double>();
        // The steg/1000 tolerance keeps max in the list despite accumulated float error. Each
        // value is re-snapped to a multiple of steg.
        for (double v = min; v <= max + steg / 1000; v += steg)
            gridstegen.Add(Math.Round(v / steg) * steg);
        int n = data.Kategorier.Length;
        // With no categories nothing at all is drawn.
        if (n == 0) return;

        if (!liggande)
        {
            double labelb = gridstegen.Max(e => Textbredd(Axeltext(e), Liten)) + 8;
            double x0 = vänster + labelb, y1 = undre - 20;
            // Maps a value to y, with min at y1 and max at övre. y1 leaves 20 px for category
            // labels.
            double koord(double värde) => y1 - (värde - min) / (max - min) * (y1 - övre);
            foreach (double v in gridstegen)
            {
                double y = koord(v);
                ut.Add(new RitLinje(x0, y, höger, y, v == 0 ? Axel : Stödlinje));
                ut.Add(new RitText(x0 - 6, y, Axeltext(v), Liten, Dämpad, Textjustering.Höger));
            }
            double rutbredd = (höger - x0) / n;
            // Only every var-th category label is drawn, so wide labels don't overlap. Widest 66
            // px in 30 px slots gives 66/26 rounded up, 3, so labels appear at 0, 3, 6 and so on.
            int var = Math.Max(1, (int)Math.Ceiling(data.Kategorier.Max(k => Textbredd(k, Liten)) / Math.Max(1, rutbredd - 4)));
            for (int i = 0; i < n; i += var)
                ut.Add(new RitText(x0 + rutbredd * (i + .5), y1 + 12, Korta(data.Kategorier[i], rutbredd * var - 4, Liten),
                    Liten, Dämpad, Textjustering.Mitten));
            ut.Add(new RitLinje(x0, övre, x0, y1, Axel));

            if (typ == Diagramtyp.Stapel)
            {
                int serier = data.Serier.Count;
                // Bars fill 70% of each category slot, split evenly among the series.
                double bred = rutbredd * 0.7, stapelbredd = bred / serier;
                for (int s = 0; s < serier; s++)
                    for (int k = 0; k < n; k++)
                        if (data.Serier[s].Värden.ElementAtOrDefault(k) is double v)
                        {
                            double x = x0 + rutbredd * k + (rutbredd - bred) / 2 + s * stapelbredd;
                            // The bar runs between zero and the value on either side of the axis.
                            // A minimum height of 0.5 keeps zero values visible.
                            double noll = koord(Math.Max(0, v)), topp = koord(Math.Min(0, v));
                            ut.Add(new RitRekt(x + .5, noll, Math.Max(1, stapelbredd - 1), Math.Max(.5, topp - noll), Färger[s % Färger.Length]));
                        }
            }
            else
            {
                for (int s = 0; s < data.Serier.Count; s++)
                {
                    uint färg = Färger[s % Färger.Length];
                    var rad = new List<(double X, double Y)>();
                    // The loop runs one past the last category, so the final run of points is
                    // flushed. A null or missing value ends a run. Runs of two or more points get
                    // a line, and every point gets a marker.
                    for (int k = 0; k <= n; k++)
                    {
                        double? värde = k < n ? data.Serier[s].Värden.ElementAtOrDefault(k) : null;
                        if (värde is double v)
                            rad.Add((x0 + rutbredd * (k + .5), koord(v)));
                        else
                        {
                            if (rad.Count > 1)
                                ut.Add(new RitPolylinje(rad, färg, 2.5));
                            foreach (var (x, y) in rad)
                                ut.Add(new RitCirkel(x, y, 3, färg));
                            rad = [];
                        }
                    }
                }
            }
        }
        else
        {
            // The label column fits the widest category plus 10, but takes at most 35% of the plot
            // width.
            double labelb = Math.Min(data.Kategorier.Max(k => Textbredd(k, Liten)) + 10, (höger - vänster) * 0.35);
            double x0 = vänster + labelb;
            // Maps a value to x, leaving 10 px free at the right.
            double koord(double värde) => x0 + (värde - min) / (max - min) * (höger - x0 - 10);
            double y1 = undre - 18;
            foreach (double v in gridstegen)
            {
                double x = koord(v);
                ut.Add(new RitLinje(x, övre, x, y1, v == 0 ? Axel : Stödlinje));
                ut.Add(new RitText(x, y1 + Liten, Axeltext(v), Liten, Dämpad, Textjustering.Mitten));
            }
            double rutbredd = (y1 - övre) / n;
            int serier = data.Serier.Count;
            double bred = rutbredd * 0.7, stapelbredd = bred / serier;
            for (int k = 0; k < n; k++)
            {
                double y = övre + rutbredd * k;
                ut.Add(new RitText(x0 - 6, y + rutbredd / 2, Korta(data.Kategorier[k], labelb - 8, Liten), Liten, Dämpad, Textjustering.Höger));
                for (int s = 0; s < serier; s++)
                    if (data.Serier[s].Värden.ElementAtOrDefault(k) is double v)
                    {
                        double y2 = y + (rutbredd - bred) / 2 + s * stapelbredd;
                        // Negative values extend left of zero. Width is at least 0.5.
                        double noll = koord(Math.Min(0, v)), ände = koord(Math.Max(0, v));
                        ut.Add(new RitRekt(Math.Min(noll, ände), y2 + .5, Math.Max(.5, Math.Abs(ände - noll)),
                            Math.Max(1, stapelbredd - 1), Färger[s % Färger.Length]));
                    }
            }
        }
    }

    private static void Cirkel(List<Ritobjekt> ut, Diagramdata data, double vänster, double övre,
        double höger, double undre)
    {
        // Only the first series is used. Null and non-positive values become 0 but keep their
        // index, so colours match the legend's category order.
        var värden = data.Serier[0].Värden.Select(v => v is { } x && x > 0 ? x : 0).ToArray();
        double summa = värden.Sum();
        double r = Math.Min(höger - vänster, undre - övre) / 2 - 6;
        double cx = (vänster + höger) / 2, cy = (övre + undre) / 2;
        // A radius under 10 px or no positive total shows a message instead of slices.
        if (summa <= 0 || r < 10)
        {
            ut.Add(new RitText(cx, cy, "Inga positiva tal att visa", 12, Dämpad, Textjustering.Mitten));
            return;
        }
        double start = 0;
        for (int i = 0; i < värden.Length; i++)
        {
            if (värden[i] <= 0) continue;
            // Each slice's angle is its share of 360. Values 1 and 3 give 90 and 270 degrees.
            double bredd = värden[i] / summa * 360;
            ut.Add(new RitSektor(cx, cy, r, start, start + bredd, Färger[i % Färger.Length]));
            // A percentage is shown only for slices of at least 18 degrees, which is 5%. It sits
            // in white bold at 65% of the radius along the slice's middle angle.
            if (bredd >= 18)
            {
                double mitt = (start + bredd / 2) * Math.PI / 180;
                double tx = cx + Math.Sin(mitt) * r * 0.65, ty = cy - Math.Cos(mitt) * r * 0.65;
                ut.Add(new RitText(tx, ty, (värden[i] / summa).ToString("0%", Värde.Svenska), Liten, uint.MaxValue,
                    Textjustering.Mitten, true));
            }
            start += bredd;
        }
    }

    /// <summary>Seriefärger för diagrammen.</summary>
    public static readonly uint[] Färger =
    [
        0xFF2E6F9E,
        0xFF2F8F5B,
        0xFFE07A3F,
        0xFFB7790F,
        0xFF7A4E9E,
        0xFF2C7468,
        0xFFC4453A,
        0xFF5B9BC8,
        0xFF8AA64A,
        0xFF66727F,
    ];
}
