/*
 * Builds the cell inputs for dragging a source range out to a larger target, but does not write
 * them to the sheet. Fyll splits the source into parallel lines along the fill direction and asks
 * Serie once per line for a generator, which it calls for each new cell. When Serie returns null,
 * the cell is copied from a cycling source cell through Kopia instead. Each result carries the
 * format of the source cell it came from.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Fyller ut ett källområde till ett större målområde, som fyllhandtaget i Excel.
///
/// Tal fortsätter med samma steg. Text som månader, veckodagar och text med ett tal på
/// slutet (Q1, punkt 1.7) går vidare som serier, och det som inte går in i någon serie kopieras.
/// </summary>
public static class Autofyll
{
    /// <summary>
    /// Returns one entry per new cell, in line order and then step order. The list is empty when
    /// the target is not longer than the source.
    /// </summary>
    public static List<(CellAdress adress, string indata, Cellformat? format)> Fyll(
        Kalkylblad blad, Område källa, Område mål)
    {
        var lodrätt = mål.Rader != källa.Rader;
        var bakåt = lodrätt ? mål.Start.Rad < källa.Start.Rad : mål.Start.Kolumn < källa.Start.Kolumn;
        int längd = lodrätt ? källa.Kolumner : källa.Rader;       // celler, bredvid varandra i lodrätt läge
        int längsFyllning = lodrätt ? källa.Rader : källa.Kolumner;         // långs med fyllnaden
        // Example: dragging A1:A3 out to A1:A7 gives stegatFram 4.
        int stegatFram = (lodrätt ? mål.Rader : mål.Kolumner) - längsFyllning;

        var ut = new List<(CellAdress, string, Cellformat?)>();
        if (stegatFram <= 0)
            return ut;

        for (int l = 0; l < längd; l++)
        {
            // Källcellerna i den här raden eller kolumnen, i fyllriktningen.
            var celler = Enumerable.Range(0, längsFyllning).Select(i => lodrätt
                ? new CellAdress(källa.Start.Rad + i, källa.Start.Kolumn + l)
                : new CellAdress(källa.Start.Rad + l, källa.Start.Kolumn + i)).ToList();
            // Reversing puts the cell nearest the new cells last, so offsets and series always
            // count outward from celler[^1].
            if (bakåt)
                celler.Reverse();
            var serie = Serie(blad, celler);

            for (int steg = 1; steg <= stegatFram; steg++)
            {
                var sist = celler[^1];
                int förskjutning = bakåt ? -steg : steg;
                var till = lodrätt
                    ? new CellAdress(sist.Rad + förskjutning, sist.Kolumn)
                    : new CellAdress(sist.Rad, sist.Kolumn + förskjutning);
                // Copies cycle through the source: with three source cells, step 4 copies
                // celler[0] again.
                var från = celler[(steg - 1) % längsFyllning];

                string indata = serie?.Invoke(steg) ?? Kopia(blad, från, till);
                // Formatet följer med — annars tappar fyllhandtaget siffrornas utseende.
                ut.Add((till, indata, blad.EgetFormat(från)));
            }
        }
        return ut;
    }

    private static string Kopia(Kalkylblad blad, CellAdress från, CellAdress till) =>
        Flyttning.FlyttaIndata(blad.HämtaIndata(från), till.Rad - från.Rad, till.Kolumn - från.Kolumn);

    /// <summary>
    /// The lists are searched in this order, so a full month name matches the first list before the
    /// short one, and "maj" is found in both.
    /// </summary>
    private static readonly string[][] Listor =
    [
        ["januari", "februari", "mars", "april", "maj", "juni", "juli", "augusti", "september", "oktober", "november", "december"],
        ["jan", "feb", "mar", "apr", "maj", "jun", "jul", "aug", "sep", "okt", "nov", "dec"],
        ["måndag", "tisdag", "onsdag", "torsdag", "fredag", "lördag", "söndag"],
        ["mån", "tis", "ons", "tor", "fre", "lör", "sön"],
    ];

    private static readonly Regex SlutTal = new(@"^(.*?)(\d+)$", RegexOptions.Compiled);

    private static Func<int, string>? Serie(Kalkylblad blad, List<CellAdress> celler)
    {
        var rå = celler.Select(blad.HämtaCell).ToList();
        // An empty cell or any formula in the line makes the whole line a copy.
        if (rå.Any(c => c is null || c.ÄrFormel))
            return null;
        var värden = rå.Select(c => c!.Värde).ToList();

        // Tal fortsätter med samma steg som mellan första och sista källcellen.
        if (värden.All(v => v.ÄrTal))
        {
            bool datum = värden.All(v => v.ÄrDatum);
            // Ett ensamt tal som inte är ett datum kopieras; ett ensamt datum stegar en dag.
            if (värden.Count == 1 && !datum)
                return null;
            // Example: 2, 4, 9 gives a step of (9 − 2) / 2 = 3.5, so the next cells are 12.5 and
            // 16.
            double steg = värden.Count == 1 ? 1 : (värden[^1].Tal - värden[0].Tal) / (värden.Count - 1);
            double sista = värden[^1].Tal;
            // Rounding to ten decimals keeps floating-point drift out of the written input.
            return n => Kalkylblad.IndataFörVärde(Värde.FrånTal(Math.Round(sista + steg * n, 10), datum));
        }

        if (!värden.All(v => v.ÄrText))
            return null;
        var text = värden.Select(v => v.Text ?? "").ToList();

        foreach (var lista in Listor)
        {
            var index = text.Select(t => Array.FindIndex(lista, x =>
                string.Equals(x, t, StringComparison.CurrentCultureIgnoreCase))).ToList();
            if (index.Any(i => i < 0))
                continue;
            // The step comes from the last two entries only: "jan", "mar" steps 2 to "maj", "jul".
            // Equal entries step 1.
            int steg = index.Count == 1 ? 1 : index[^1] - index[^2];
            if (steg == 0) steg = 1;
            bool stor = text[^1].Length > 0 && char.IsUpper(text[^1][0]);
            // Text of two or more characters whose letters are all upper case is continued fully
            // upper case. Otherwise only the first letter follows the case of the last source
            // text.
            bool helaStora = text[^1].Length > 1 && text[^1].All(c => !char.IsLetter(c) || char.IsUpper(c));
            return n =>
            {
                // The double modulo also wraps negative steps: "mars", "februari" steps −1, and n
                // = 3 gives index −2, which wraps to 10, "november".
                int i = ((index[^1] + steg * n) % lista.Length + lista.Length) % lista.Length;
                var ord = lista[i];
                if (helaStora)
                    return ord.ToUpper(CultureInfo.CurrentCulture);
                return stor ? char.ToUpper(ord[0]) + ord[1..] : ord;
            };
        }

        // Text med ett tal på slutet: A1, A2, …
        var slut = text.Select(t => SlutTal.Match(t)).ToList();
        // All cells must share one non-empty prefix, so bare numerals and mixed prefixes fall
        // through to copying. "punkt 1.7" has the prefix "punkt 1." and the number 7.
        if (slut.All(m => m.Success) && slut.Select(m => m.Groups[1].Value).Distinct().Count() == 1
            && slut[0].Groups[1].Value.Length > 0
            && slut.All(m => long.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
        {
            string början = slut[0].Groups[1].Value;
            var tal = slut.Select(m => long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToList();
            // This is integer division: "Q1", "Q4" steps 3, but "A1", "A2", "A4" steps (4 − 1) / 2
            // = 1.
            long steg = tal.Count == 1 ? 1 : (tal[^1] - tal[0]) / (tal.Count - 1);
            // Zero padding follows the last source text: "v09" continues as "v10", and "punkt 007"
            // continues as "punkt 008".
            int siffror = slut[^1].Groups[2].Value.Length;
            // Values below zero are clamped to 0, so a falling series ends by repeating the prefix
            // with zeros.
            return n => början + Math.Max(0, tal[^1] + steg * n)
                .ToString(new string('0', siffror), CultureInfo.InvariantCulture);
        }
        return null;
    }
}
