/*
 * Builds ready-made workbooks to open as templates. Each public method creates one sheet and fills
 * it with labels, numbers and formulas through Fyll. It then applies formats through Format, sets
 * column widths and the number of locked rows, and returns a workbook holding only that sheet.
 * Both helpers take A1-style addresses as strings, and A turns each one into a CellAdress. The
 * formulas use Swedish function names and ';' between arguments, so they must stay in step with
 * the row layout written by the same method.
 */
using System.Globalization;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Mallar;

/// <summary>
/// Färdiga kalkylblad att öppna som mall. Bladen innehåller svenska formler med svenska argument- och
/// funktionsnamn (som i Excel i Sverige), så hela arbetsboken använder svensk formelsyntax genomgående.
/// </summary>
public static class Kalkylmallar
{
    private static readonly Cellformat Rubrik = Cellformat.Standard with { Fet = true, Fyllning = 0xFFDDEBF5 };
    /// <summary>
    /// Kronor is a const, so it is inlined at compile time and these initializers see it even
    /// though it is declared below them.
    /// </summary>
    private static readonly Cellformat Summa = Cellformat.Standard with { Fet = true, Talformat = Kronor };
    private static readonly Cellformat Belopp = Cellformat.Standard with { Talformat = Kronor };
    private const string Kronor = "#,##0 \"kr\"";

    /// <summary>
    /// Throws on any address string that FörsökTolka rejects, so a mistyped address makes the
    /// template fail as soon as it is built.
    /// </summary>
    private static CellAdress A(string a)
    {
        if (!CellAdress.FörsökTolka(a, out var c)) throw new System.ArgumentException(a);
        return c;
    }

    private static void Fyll(Kalkylblad blad, params (string A1, string Innehåll)[] celler)
        => blad.SättFlera(celler.Select(c => (A(c.A1), c.Innehåll)), false);

    /// <summary>
    /// Each entry is either a single cell such as "A4" (from and till are the same) or a range such
    /// as "B5:D7", filled inclusive of both corners (3 × 3 = 9 cells).
    /// </summary>
    private static void Format(Kalkylblad blad, Cellformat f, params string[] celler)
    {
        foreach (var c in celler)
        {
            var del = c.Split(':');
            var from = A(del[0]);
            var till = del.Length > 1 ? A(del[1]) : from;
            for (var r = from.Rad; r <= till.Rad; r++)
                for (var k = from.Kolumn; k <= till.Kolumn; k++)
                    blad.SättFormat(new CellAdress(r, k), f);
        }
    }

    /// <summary>Hushållsbudget: budget och utfall per rad plus en cirkel över utgifterna.</summary>
    public static Arbetsbok Hushållsbudget()
    {
        var blad = new Kalkylblad { Namn = "Budget" };
        // The title takes the current month name in Swedish, so its text depends on the day the
        // template is created.
        var månad = DateTime.Today.ToString("MMMM yyyy", new CultureInfo("sv-SE"));

        Fyll(blad,
            ("A1", "Hushållsbudget " + månad),
            ("A2", "Fyll i vad du räknar med i Budget och vad det blev i Utfall."),
            ("A3", "Kategori"), ("B3", "Budget"), ("C3", "Utfall"), ("D3", "Skillnad"));

        // Inkomster
        Fyll(blad, ("A4", "Inkomster"));
        (string Namn, int Belopp)[] inkomster = { ("Lön efter skatt", 30000), ("Barnbidrag", 1250), ("Övriga inkomster", 0) };
        for (var i = 0; i < inkomster.Length; i++)
        {
            // The three incomes land in rows 5–7, which the sums in row 8 assume. For incomes the
            // difference is C−B, so earning more than budgeted gives a positive number.
            var rad = 5 + i;
            Fyll(blad, ($"A{rad}", inkomster[i].Namn), ($"B{rad}", inkomster[i].Belopp.ToString()),
                 ($"D{rad}", $"=OM(C{rad}=\"\";\"\";C{rad}-B{rad})"));
        }
        // C8 stays blank until at least one number is entered in C5:C7, and D8 stays blank until
        // C8 has a value.
        Fyll(blad, ("A8", "Summa inkomster"), ("B8", "=SUMMA(B5:B7)"),
             ("C8", "=OM(ANTAL(C5:C7)=0;\"\";SUMMA(C5:C7))"), ("D8", "=OM(C8=\"\";\"\";C8-B8)"));

        // Utgifter
        Fyll(blad, ("A10", "Utgifter"));
        (string Namn, int Belopp)[] utgifter = { ("Boende", 9500), ("Mat", 5000), ("El och värme", 900),
            ("Transport", 1800), ("Försäkringar", 600), ("Telefon och internet", 500), ("Kläder", 800),
            ("Nöje och fritid", 1500), ("Sparande", 3000) };
        for (var i = 0; i < utgifter.Length; i++)
        {
            // The nine expenses fill rows 11–19, matching the sums in row 20 and the chart range.
            // Here the difference is B−C, so spending less than budgeted gives a positive number.
            var rad = 11 + i;
            Fyll(blad, ($"A{rad}", utgifter[i].Namn), ($"B{rad}", utgifter[i].Belopp.ToString()),
                 ($"D{rad}", $"=OM(C{rad}=\"\";\"\";B{rad}-C{rad})"));
        }
        Fyll(blad, ("A20", "Summa utgifter"), ("B20", "=SUMMA(B11:B19)"),
             ("C20", "=OM(ANTAL(C11:C19)=0;\"\";SUMMA(C11:C19))"), ("D20", "=OM(C20=\"\";\"\";B20-C20)"));

        // Slutsats
        Fyll(blad,
            ("A22", "Kvar att leva på"), ("B22", "=B8-B20"),
            ("C22", "=OM(OCH(C8=\"\";C20=\"\");\"\";SUMMA(C8)-SUMMA(C20))"));

        Format(blad, Cellformat.Standard with { Fet = true }, "A1");
        Format(blad, Cellformat.Standard with { Kursiv = true, Textfärg = 0xFF5C6873 }, "A2");
        Format(blad, Rubrik, "A3:D3");
        Format(blad, Cellformat.Standard with { Fet = true }, "A4", "A10");
        Format(blad, Belopp, "B5:D7", "B11:D19");
        Format(blad, Summa, "A8:D8", "A20:D20");
        // The with expression keeps Summa's bold text and kronor format and only adds a fill.
        Format(blad, Summa with { Fyllning = 0xFFE3F2E8 }, "A22:C22");

        blad.SättKolumnbredd(0, 190);
        foreach (var k in new[] { 1, 2, 3 }) blad.SättKolumnbredd(k, 105);
        // Three locked rows cover the title, the instruction line and the header row 3.
        blad.LåstaRader = 3;

        // The pie chart reads expense names and budget amounts from A11:B19 and sits at F3, to the
        // right of the table in columns A–D.
        blad.SättDiagram([new Diagram
        {
            Typ = Diagramtyp.Cirkel,
            Data = new Område(A("A11"), A("B19")),
            Rubrik = "Utgifter enligt budget",
            Ankare = A("F3"),
            Bredd = 420, Höjd = 300,
        }]);

        return new Arbetsbok(new[] { blad });
    }

    /// <summary>Reseräkning: ersättning räknad med kilometersatsen som var och en kan ändra på ett ställe.</summary>
    public static Arbetsbok Reseräkning()
    {
        var blad = new Kalkylblad { Namn = "Reseräkning" };

        Fyll(blad,
            ("A1", "Reseräkning"),
            ("A2", "Namn:"), ("B2", "[Ditt namn]"),
            ("A3", "Period:"), ("B3", DateTime.Today.ToString("MMMM yyyy", new CultureInfo("sv-SE"))),
            ("A4", "Ersättning per mil:"), ("B4", "25"),
            ("A6", "Datum"), ("B6", "Från"), ("C6", "Till"), ("D6", "Ändamål"), ("E6", "Mil"), ("F6", "Belopp"));

        // Femton resor att fylla i; beloppet följer kilometersatsen i B4.
        for (var rad = 7; rad <= 21; rad++)
            Fyll(blad, ($"F{rad}", $"=OM(E{rad}=\"\";\"\";E{rad}*$B$4)"));

        // The sums cover the same rows 7–21 as the fifteen trip rows filled in the loop above.
        Fyll(blad, ("D23", "Summa"), ("E23", "=SUMMA(E7:E21)"), ("F23", "=SUMMA(F7:F21)"));

        Format(blad, Cellformat.Standard with { Fet = true }, "A1", "A2:A4");
        // B4 holds the rate that every F formula reads through $B$4. For example, 12.5 in E gives
        // 12.5 × 25 = 312.5 in F.
        Format(blad, Belopp, "B4");
        Format(blad, Rubrik, "A6:F6");
        Format(blad, Cellformat.Standard with { Talformat = "yyyy-mm-dd" }, "A7:A21");
        Format(blad, Cellformat.Standard with { Talformat = "0.0" }, "E7:E21");
        Format(blad, Belopp, "F7:F21");
        Format(blad, Cellformat.Standard with { Fet = true, Talformat = "0.0" }, "D23:E23");
        Format(blad, Summa, "F23");

        blad.SättKolumnbredd(0, 140);
        blad.SättKolumnbredd(1, 120);
        blad.SättKolumnbredd(2, 120);
        blad.SättKolumnbredd(3, 220);
        // Six locked rows reach down to the header row 6.
        blad.LåstaRader = 6;

        return new Arbetsbok(new[] { blad });
    }
}
