/*
 * Tests the formula engine directly on Kalkylblad: Swedish and English function names and their
 * values, error values, and recalculation across sheets after an input change or a sheet rename.
 * Each case is written to its own cell in column index 3, away from the data in A and B, and a
 * failing assertion names the formula.
 */
using LannoLio.Kalkyl.Motor;
using LannoLio.Kalkyl.Motor.Formler;
using Xunit;

namespace LannoLio.Kalkyl.Tests;

/// <summary>Formelmotorn som programmet använder den: indata i bladen, omräkning och funktionerna.</summary>
public class MotorTester
{
    /// <summary>
    /// Shared with the other test classes through using static; it throws on text that is not a
    /// cell address.
    /// </summary>
    internal static CellAdress A(string text) => CellAdress.FörsökTolka(text, out var a) ? a : throw new ArgumentException(text);

    private static string Visa(Kalkylblad blad, string cell) => blad.HämtaVärde(A(cell)).Visa();

    private static Kalkylblad Blad(params (string Cell, string Indata)[] celler)
    {
        var blad = new Kalkylblad();
        blad.SättFlera(celler.Select(c => (A(c.Cell), c.Indata)));
        return blad;
    }

    [Fact]
    public void SvenskaOchEngelskaFormlerGerExcelsVärden()
    {
        // Worked values: SUMMA over A1:A4 skips the text, 1 + 2 + 4 = 7, and MEDEL gives 7 / 3;
        // ANTAL counts three numbers plus the typed "5"; RÄKNA.OM for äpple ignores case and finds
        // 3; DATUM(2024;2;30) rolls past the 29 days of February 2024 into 1 March.
        var blad = Blad(("A1", "1"), ("A2", "2"), ("A3", "text"), ("A4", "4"), ("B1", "äpple"), ("B2", "päron"),
            ("B3", "äpple"), ("B4", "Äpple"));
        (string Formel, string Väntat)[] fall =
        [
            ("=SUMMA(A1:A4)", "7"),                 // text i ett område hoppas över
            ("=summa(A1;\"2\";SANT)", "4"),          // skrivna värden omvandlas, namnet oavsett skiftläge
            ("=MEDEL(A1:A4)", "2,333333333"),
            ("=MIN(A1:A4)", "1"),
            ("=MAX(A1:A4;10)", "10"),
            ("=ANTAL(A1:A4;\"5\")", "4"),
            ("=AVRUNDA(2,675;2)", "2,68"),
            ("=AVRUNDA(-1250;-2)", "-1300"),
            ("=OM(A1>1;\"stor\";\"liten\")", "liten"),
            ("=OM(A2>1;\"stor\")", "stor"),
            ("=OM(A2>5;1)", "FALSKT"),
            ("=OCH(A1;A3;SANT)", "SANT"),            // text i en referens hoppas över
            ("=ELLER(A1>5;FALSKT())", "FALSKT"),
            ("=ICKE(A1=1)", "FALSKT"),
            ("=DATUM(2024;2;30)", "2024-03-01"),
            ("=DATUM(99;1;1)", "1999-01-01"),
            ("=RÄKNA.OM(B1:B4;\"äpple\")", "3"),
            ("=räkna.om(A1:A5;\">1\")", "2"),
            ("=RÄKNA.OM(A1:A5;\"\")", "1"),          // en tom cell i området
            ("=SUMMA.OM(B1:B4;\"p*\";A1:A4)", "2"),
            ("=SUMMA.OM(A1:A4;\">=2\")", "6"),
            ("=IDAG()", DateTime.Today.ToString("yyyy-MM-dd")),
        ];
        for (int i = 0; i < fall.Length; i++)
        {
            // Row i keeps each result separate, so later cases do not change the cells earlier
            // cases read.
            blad.SättIndata(new CellAdress(i, 3), fall[i].Formel);
            Assert.True(fall[i].Väntat == blad.HämtaVärde(new CellAdress(i, 3)).Visa(),
                $"{fall[i].Formel} gav {blad.HämtaVärde(new CellAdress(i, 3)).Visa()}");
        }

        // Engelska namn från en fil, också med prefix, skrivs på svenska i cellen och på engelska i filen.
        blad.SättEngelskFormel(A("E1"), "=IF(SUM(A1:A2)>2,_xlfn.COUNTIF(B1:B4,\"äpple\"),0)");
        blad.SättFilformel(A("E2"), "=ROUND(AVERAGE([.A1:.A2]);0)", Dialekt.OpenFormula);
        blad.RäknaOmAllt();   // som efter en inläsning
        // E1: SUMMA(A1:A2) = 3 is above 2, so the count of äpple, 3, is returned; E2 rounds the
        // average 1,5 to 2.
        Assert.Equal("3", Visa(blad, "E1"));
        Assert.Equal("=OM(SUMMA(A1:A2)>2;RÄKNA.OM(B1:B4;\"äpple\");0)", blad.HämtaIndata(A("E1")));
        // The _xlfn. prefix is dropped both in the Swedish text and in the English formula written
        // back.
        Assert.Equal("IF(SUM(A1:A2)>2,COUNTIF(B1:B4,\"äpple\"),0)", blad.EngelskFormel(A("E1")));
        Assert.Equal("2", Visa(blad, "E2"));
        Assert.Equal("ROUND(AVERAGE([.A1:.A2]);0)", blad.Filformel(A("E2"), Dialekt.OpenFormula));
    }

    [Fact]
    public void FelGesSomFelvärden()
    {
        // B1 and B2 refer to each other and form a cycle.
        var blad = Blad(("A1", "5"), ("A2", "text"), ("B1", "=B2+1"), ("B2", "=B1*2"));
        (string Formel, string Väntat)[] fall =
        [
            ("=FINNSINTE(A1)", "#NAMN?"),
            ("=A1/0", "#DIVISION/0!"),
            ("=SUMMA(A1;1/0)", "#DIVISION/0!"),     // ett fel i ett argument går igenom
            ("=MEDEL(A2)", "#DIVISION/0!"),          // inga tal
            ("=SUMMA(A1;\"x\")", "#VÄRDEFEL!"),       // skriven text som inte är ett tal
            ("=OM(A2;1;2)", "#VÄRDEFEL!"),
            ("=OCH(A2)", "#VÄRDEFEL!"),              // inget logiskt värde
            ("=DATUM(-1;1;1)", "#OGILTIGT!"),
            ("=B1+1", "#CIRKEL!"),                   // beror på en cirkel
        ];
        for (int i = 0; i < fall.Length; i++)
        {
            blad.SättIndata(new CellAdress(i, 3), fall[i].Formel);
            Assert.True(fall[i].Väntat == blad.HämtaVärde(new CellAdress(i, 3)).Visa(), fall[i].Formel);
        }
        Assert.Equal("#CIRKEL!", Visa(blad, "B1"));
        Assert.Equal("#CIRKEL!", Visa(blad, "B2"));

        // Fel antal argument är ett fel i formeln, som inte tas emot.
        Assert.Throws<FormelFel>(() => blad.SättIndata(A("E1"), "=ICKE()"));
        Assert.Throws<FormelFel>(() => blad.SättIndata(A("E1"), "=IDAG(1)"));
    }

    [Fact]
    public void EnÄndringRäknarOmDetSomBerorPåDenOcksåIAndraBladOchEfterNamnbyte()
    {
        var data = Blad(("A1", "1"), ("A2", "2"), ("A3", "3"), ("B1", "=SUMMA(A1:A3)"));
        var summering = new Kalkylblad { Namn = "Summering" };
        data.Namn = "Data";
        var bok = new Arbetsbok([data, summering]);
        summering.SättIndata(A("A1"), "=Data!B1*2");
        summering.SättIndata(A("A2"), "=SUMMA.OM(Data!A1:A3;\">1\")");
        // Data!B1 is 1 + 2 + 3 = 6, doubled to 12.
        Assert.Equal("12", Visa(summering, "A1"));

        // With A2 = 20, B1 becomes 1 + 20 + 3 = 24, the summary doubles it to 48, and the values
        // above 1 sum to 20 + 3 = 23.
        data.SättIndata(A("A2"), "20");
        Assert.Equal("24", Visa(data, "B1"));
        Assert.Equal("48", Visa(summering, "A1"));
        Assert.Equal("23", Visa(summering, "A2"));

        // Renaming through the book rewrites references to the old name in other sheets' formulas.
        bok.BytNamn(data, "Indata");
        Assert.Equal("=Indata!B1*2", summering.HämtaIndata(A("A1")));
        data.SättIndata(A("A3"), "30");
        // With A3 = 30, B1 is 1 + 20 + 30 = 51, doubled to 102, and the values above 1 sum to 50.
        Assert.Equal("102", Visa(summering, "A1"));
        Assert.Equal("50", Visa(summering, "A2"));
    }
}
