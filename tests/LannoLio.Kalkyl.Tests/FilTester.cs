/*
 * Round-trips a two-sheet workbook through xlsx, ods and csv via Kalkylfil and exports it to PDF,
 * checking that formulas, number formats, merged cells, charts and references between sheets
 * survive. Bok builds a new workbook on every call, and each test instance owns a temporary folder
 * that Dispose deletes together with its contents.
 */
using LannoLio.Kalkyl.Filer;
using LannoLio.Kalkyl.Motor;
using Xunit;
using static LannoLio.Kalkyl.Tests.MotorTester;

namespace LannoLio.Kalkyl.Tests;

/// <summary>Filformaten och PDF-exporten, genom <see cref="Kalkylfil"/> som programmet sparar och öppnar med.</summary>
public sealed class FilTester : IDisposable
{
    private readonly string _mapp = Directory.CreateTempSubdirectory("kalkyltest").FullName;

    public void Dispose() => Directory.Delete(_mapp, true);

    // Två blad: data med rubrik, format, en sammanfogad rubrikcell och ett liggande stapeldiagram, och en summering
    // som läser från databladet.
    private static Arbetsbok Bok()
    {
        var data = new Kalkylblad { Namn = "Försäljning" };
        data.SättFlera([(A("A1"), "Försäljning per månad"), (A("A2"), "Månad"), (A("B2"), "Kronor"),
            (A("A3"), "januari"), (A("B3"), "120"), (A("A4"), "februari"), (A("B4"), "80,5"),
            (A("A5"), "mars"), (A("B5"), "100"), (A("B6"), "=SUMMA(B3:B5)")]);
        data.SättFormat(A("A2"), Cellformat.Standard with { Fet = true, Fyllning = 0xFFE3F2E8 });
        data.SättFormat(A("B6"), Cellformat.Standard with { Talformat = "0.00" });
        data.SättSammanfogade([new Område(A("A1"), A("B1"))]);
        data.SättDiagram([new Diagram
        {
            Typ = Diagramtyp.LiggandeStapel, Data = new Område(A("A2"), A("B5")), Rubrik = "Per månad",
            Ankare = A("D2"), Bredd = 400, Höjd = 260,
        }]);
        var summering = new Kalkylblad { Namn = "Summering" };
        var bok = new Arbetsbok([data, summering]);
        // B3:B5 sums to 120 + 80,5 + 100 = 300,5, which is above 250, so the summary cell shows
        // Bra.
        summering.SättIndata(A("A1"), "=OM(Försäljning!B6>250;\"Bra\";\"Dåligt\")");
        return bok;
    }

    [Fact]
    public void XlsxOchOdsBevararBladFormatSammanfogningOchDiagram()
    {
        foreach (string ändelse in new[] { ".xlsx", ".ods" })
        {
            string sökväg = Path.Combine(_mapp, "bok" + ändelse);
            Kalkylfil.Spara(Bok(), sökväg);
            Arbetsbok bok = Kalkylfil.Läs(sökväg).Bok;

            Assert.Equal(["Försäljning", "Summering"], bok.Blad.Select(b => b.Namn));
            Kalkylblad data = bok.Blad[0], summering = bok.Blad[1];
            Assert.Equal("=SUMMA(B3:B5)", data.HämtaIndata(A("B6")));
            // The 0.00 number format gives two decimals with a decimal comma: 300,5 is shown as
            // 300,50.
            Assert.Equal("300,50", data.Visningstext(A("B6")).Text);
            Assert.Equal("Bra", summering.HämtaVärde(A("A1")).Visa());
            // The extension is passed as the assertion message, so a failure shows which format
            // lost the bold.
            Assert.True(data.Format(A("A2")).Fet, ändelse);
            Assert.Equal(0xFFE3F2E8, data.Format(A("A2")).Fyllning);
            Assert.Equal([new Område(A("A1"), A("B1"))], data.Sammanfogade);

            Diagram d = Assert.Single(data.Diagrammen);
            Assert.Equal(Diagramtyp.LiggandeStapel, d.Typ);
            Assert.Equal(new Område(A("A2"), A("B5")), d.Data);
            Assert.Equal("Per månad", d.Rubrik);

            // En ändring efter inläsningen räknas om genom bladen.
            data.SättIndata(A("B3"), "10");
            // With B3 set to 10 the sum becomes 190, which is not above 250, so the summary sheet
            // on the loaded book switches to Dåligt.
            Assert.Equal("Dåligt", summering.HämtaVärde(A("A1")).Visa());
        }
    }

    [Fact]
    public void CsvBevararVärden()
    {
        string sökväg = Path.Combine(_mapp, "blad.csv");
        // CSV holds a single sheet, so only the data sheet is saved, and it is read back as Blad
        // rather than as Bok.
        Kalkylfil.Spara(Bok().Blad[0], sökväg);
        Kalkylblad blad = Kalkylfil.Läs(sökväg).Blad;
        Assert.Equal("februari", blad.HämtaVärde(A("A4")).Visa());
        Assert.Equal(80.5, blad.HämtaVärde(A("B4")).Tal);
        // B6 comes back as the computed number 300,5; the test does not check whether the formula
        // itself is kept.
        Assert.Equal(300.5, blad.HämtaVärde(A("B6")).Tal);
    }

    [Fact]
    public void PdfExportenSkriverBladMedDiagram()
    {
        string sökväg = Path.Combine(_mapp, "blad.pdf");
        PdfExport.Spara(Bok().Blad[0], new Utskriftsinställningar { Titel = "Försäljning" }, sökväg);
        byte[] pdf = File.ReadAllBytes(sökväg);
        // A PDF file begins with the ASCII bytes %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.True(pdf.Length > 2000);
    }
}
