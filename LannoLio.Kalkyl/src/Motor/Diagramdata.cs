/*
 * Reads a chart's data range from a sheet into category labels and numeric series. Index i walks
 * along a series and j picks the series, so serierIRader only swaps the axes. Names in the first
 * position along i and categories in the first series slot are detected heuristically. When they
 * are absent, series are named "Serie n" and categories get 1-based numbers.
 */
namespace LannoLio.Kalkyl.Motor;

/// <summary>En namngiven serie med sina värden.</summary>
public sealed record Dataserie(string Namn, double?[] Värden, CellAdress? NamnCell, Område Värdeområde);

/// <summary>
/// Diagrammets data, läst ur cellerna. Allt oklart hamnar som siffersekvens i
/// stället för att försökas tolkas och bli fel.
/// </summary>
public sealed record Diagramdata(string[] Kategorier, Område? Kategoriområde, IReadOnlyList<Dataserie> Serier)
{
    public static Diagramdata Läs(Kalkylblad blad, Område o, bool serierIRader)
    {
        int längd = serierIRader ? o.Kolumner : o.Rader;          // data längs seriens riktning
        int antal = serierIRader ? o.Rader : o.Kolumner;          // antalet serier

        // Offset j goes to the row and i to the column when series lie in rows, and the other way
        // round otherwise.
        CellAdress Adress(int i, int j) => serierIRader
            ? new CellAdress(o.Start.Rad + j, o.Start.Kolumn + i)
            : new CellAdress(o.Start.Rad + i, o.Start.Kolumn + j);
        Värde Cell(int i, int j) => blad.HämtaVärde(Adress(i, j));
        string Text(int i, int j) => blad.Visningstext(Adress(i, j)).Text;

        bool huvudcellTom = Cell(0, 0).ÄrTom;

        // En namnrad finns om huvudcellen är tom, eller om inget i första raden är ett tal
        // medan någon cell där är text.
        bool HarNamnrad()
        {
            // A single position along the series leaves no room for both a name and a value, so it
            // is read as data.
            if (längd <= 1) return false;
            if (huvudcellTom) return true;
            bool ingetÄrTal = Enumerable.Range(0, antal).All(j => !Cell(0, j).ÄrTal);
            bool någonÄrText = Enumerable.Range(0, antal).Any(j => Cell(0, j).ÄrText);
            return ingetÄrTal && någonÄrText;
        }

        bool harNamnrad = HarNamnrad();
        int förstaData = harNamnrad ? 1 : 0;

        bool HarKategorier()
        {
            // With only one series slot, taking it as categories would leave no series at all.
            if (antal <= 1) return false;
            // A blank corner above a name row marks the layout where the first slot holds category
            // labels.
            if (huvudcellTom && harNamnrad) return true;
            // Dates count as labels even though they are numbers, and empty cells also pass, so at
            // least one non-empty label is required below.
            bool kategorierÄrText = Enumerable.Range(förstaData, längd - förstaData)
                .All(i => !Cell(i, 0).ÄrTal || Cell(i, 0).ÄrDatum);
            bool någonIcketom = Enumerable.Range(förstaData, längd - förstaData)
                .Any(i => !Cell(i, 0).ÄrTom);
            return kategorierÄrText && någonIcketom;
        }

        bool harKategorier = HarKategorier();
        int förstaKategori = harKategorier ? 1 : 0;

        // Without a category slot the labels are positions, so four data cells give "1" to "4".
        string[] kategorier = Enumerable.Range(förstaData, Math.Max(0, längd - förstaData))
            .Select(i => harKategorier ? Text(i, 0) : (i - förstaData + 1).ToString()).ToArray();

        Område? kategoriområde = harKategorier && längd > förstaData
            ? new Område(Adress(förstaData, 0), Adress(längd - 1, 0)) : null;

        var serier = new List<Dataserie>();
        // Series start after the category slot when one was detected, and their default numbering
        // starts at 1 from there.
        for (int j = förstaKategori; j < antal; j++)
        {
            string namn = harNamnrad ? Text(0, j) : $"Serie {j - förstaKategori + 1}";
            double?[] värden = Enumerable.Range(förstaData, Math.Max(0, längd - förstaData))
                .Select(i =>
                {
                    var c = Cell(i, j);
                    // Only numeric cells give values, and all others become null so positions stay
                    // aligned with the categories.
                    return c.ÄrTal ? (double?)c.Tal : null;
                }).ToArray();
            if (längd > förstaData)
                serier.Add(new Dataserie(namn, värden,
                    harNamnrad ? Adress(0, j) : null,
                    new Område(Adress(förstaData, j), Adress(längd - 1, j))));
        }

        return new Diagramdata(kategorier, kategoriområde, serier);
    }
}
