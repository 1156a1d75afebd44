/*
 * Drives the spreadsheet module through a real headless window: documents come from KalkylModul,
 * key presses and mouse clicks go to the window, and the assertions read input and values from the
 * document's sheet. After each simulated key the dispatcher queue is drained, so the view has
 * handled the input before the next step runs. Värd is a fake host whose Spara som always answers
 * with the file it was given, so saving needs no dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LannoLio.Core.Moduler;
using LannoLio.Kalkyl.Motor;
using Xunit;

namespace LannoLio.Kalkyl.Tests;

/// Kalkyl som programmet använder det: KalkylModul och KalkylDokument i ett fönster, styrt med tangenter och mus.
public sealed class KalkylVyTester : IDisposable
{
    private readonly string _mapp = Directory.CreateTempSubdirectory("kalkylvy").FullName;

    public void Dispose() => Directory.Delete(_mapp, true);

    /// Värden svarar med en fast fil i Spara som.
    private sealed class Värd(string fil) : IVärd
    {
        public Task<string?> VäljSparaFilAsync(string titel, string föreslagetNamn, IReadOnlyList<Filtyp> filtyper) => Task.FromResult<string?>(fil);
        public Task VisaMeddelandeAsync(string titel, string text) => Task.CompletedTask;
        public void FilAnvänd(string sökväg, IModul modul) { }
        public int NästaNummer(IModul modul) => 1;
    }

    /// <summary>
    /// Only a KalkylDokument is accepted; Aktiverad is called after the window is shown and the
    /// queued jobs are then run, so the document is set up before any input arrives.
    /// </summary>
    private static (KalkylDokument Dok, Window Fönster) Visa(IDokument dokument)
    {
        var dok = Assert.IsType<KalkylDokument>(dokument);
        var fönster = new Window { Content = dok.Vy, Width = 1200, Height = 800 };
        fönster.Show();
        dok.Aktiverad();
        Dispatcher.UIThread.RunJobs();
        return (dok, fönster);
    }

    /// <summary>
    /// The queued jobs are run after every key, so edits and recalculation are finished when the
    /// call returns.
    /// </summary>
    private static void Tryck(Window f, Key tangent, RawInputModifiers mod = RawInputModifiers.None)
    {
        f.KeyPress(tangent, mod, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// Skriver i den markerade cellen och trycker Enter.
    private static void Skriv(Window f, string text)
    {
        f.KeyTextInput(text);
        Tryck(f, Key.Enter);
    }

    private static CellAdress A(string cell) => CellAdress.FörsökTolka(cell, out var a) ? a : throw new ArgumentException(cell);

    private static string Värde(KalkylDokument dok, string cell) => dok.Blad.HämtaVärde(A(cell)).Visa();

    [AvaloniaFact]
    public async Task SkrivFormateraSorteraÅngraOchSpara()
    {
        var fil = Path.Combine(_mapp, "tal.xlsx");
        var modul = new KalkylModul();
        var (dok, f) = Visa(modul.SkapaNytt(new Värd(fil)));

        // Enter moves the selection down, so 3, 1 and 2 land in A1:A3; Ctrl+Home returns to A1 and
        // three Right presses reach D1.
        Skriv(f, "3"); Skriv(f, "1"); Skriv(f, "2");
        Tryck(f, Key.Home, RawInputModifiers.Control);
        Tryck(f, Key.Right); Tryck(f, Key.Right); Tryck(f, Key.Right);
        Skriv(f, "=SUMMA(A1:A3)");
        Assert.Equal("6", Värde(dok, "D1"));
        Assert.True(dok.ÄrÄndrat);

        Tryck(f, Key.Home, RawInputModifiers.Control);
        // A1 holds 3 when it is made bold, so after the ascending sort the bold format has to have
        // followed that value to A3.
        Tryck(f, Key.F, RawInputModifiers.Control);
        Assert.True(dok.Blad.Format(A("A1")).Fet);

        // The sort button is found by its text A→Ö and clicked by raising its Click event
        // directly.
        var stigande = f.GetVisualDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "A→Ö" });
        stigande.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["1", "2", "3"], new[] { "A1", "A2", "A3" }.Select(c => Värde(dok, c)));
        Assert.True(dok.Blad.Format(A("A3")).Fet);

        // Undo restores the unsorted order with 3 in A1, and redo sorts again.
        Tryck(f, Key.Z, RawInputModifiers.Control);
        Assert.Equal("3", Värde(dok, "A1"));
        Tryck(f, Key.Y, RawInputModifiers.Control);
        Assert.Equal("1", Värde(dok, "A1"));

        // Saving goes to the host's fixed file and clears the changed flag; reopening that file
        // checks that the formula, its value and the bold format survive xlsx.
        Assert.True(await ((IDokument)dok).SparaAsync());
        Assert.False(dok.ÄrÄndrat);
        var öppnad = Assert.IsType<KalkylDokument>(await modul.ÖppnaAsync(fil, new Värd(fil)));
        Assert.Equal("6", Värde(öppnad, "D1"));
        Assert.Equal("=SUMMA(A1:A3)", öppnad.Blad.HämtaIndata(A("D1")));
        Assert.True(öppnad.Blad.Format(A("A3")).Fet);
    }

    [AvaloniaFact]
    public async Task FelaktigFormelOchVärdeUtanförListanGodtasInte()
    {
        var (dok, f) = Visa(new KalkylModul().SkapaNytt(new Värd(Path.Combine(_mapp, "fel.xlsx"))));
        dok.Blad.SättListregler([new Listregel(new Område(A("B1")), ["Ja", "Nej"])]);

        // An incomplete formula keeps the cell in edit mode: ending the edit and saving both fail,
        // and Escape throws the text away.
        Skriv(f, "=SUMMA(");
        Assert.False(dok.AvslutaRedigering());
        Assert.False(await ((IDokument)dok).SparaAsync());
        Tryck(f, Key.Escape);
        Assert.Equal("", dok.Blad.HämtaIndata(A("A1")));

        // B1 allows only Ja and Nej, so Kanske is rejected, while ja is accepted and stored with
        // the list's casing.
        Tryck(f, Key.Right);
        Skriv(f, "Kanske");
        Tryck(f, Key.Escape);
        Assert.Equal("", dok.Blad.HämtaIndata(A("B1")));
        Skriv(f, "ja");
        Assert.Equal("Ja", dok.Blad.HämtaIndata(A("B1")));
    }

    [AvaloniaFact]
    public void FyllKopieraOchInfogaRaderOchKolumnerFlyttarFormlerna()
    {
        // Att ångra en infogad kolumn hängde en gång UI-tråden (rullningen räknade miljoner radhöjder), och den
        // tråden kör också xunits Timeout: en vakt avbryter då körningen i stället för att CI väntar för evigt.
        using var vakt = new Timer(_ => Environment.FailFast("KalkylVyTester: infoga och ångra hänger"), null, 60_000, Timeout.Infinite);
        var (dok, f) = Visa(new KalkylModul().SkapaNytt(new Värd(Path.Combine(_mapp, "fyll.xlsx"))));
        // Fill down: after typing and returning to A1, two Shift+Down select A1:A3 and Ctrl+D
        // continues the month series from januari.
        Skriv(f, "januari");
        Tryck(f, Key.Up);
        Tryck(f, Key.Down, RawInputModifiers.Shift); Tryck(f, Key.Down, RawInputModifiers.Shift);
        Tryck(f, Key.D, RawInputModifiers.Control);
        Assert.Equal(["januari", "februari", "mars"], new[] { "A1", "A2", "A3" }.Select(c => Värde(dok, c)));

        Tryck(f, Key.Home, RawInputModifiers.Control);
        Tryck(f, Key.Right);
        // B1 refers to A1 relatively, so pasting it into B2 shifts the reference to A2.
        Skriv(f, "=A1&\"!\"");
        Tryck(f, Key.Up);
        Tryck(f, Key.C, RawInputModifiers.Control);
        Tryck(f, Key.Down);
        Tryck(f, Key.V, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("=A2&\"!\"", dok.Blad.HämtaIndata(A("B2")));

        // Inserting a row with B2 selected pushes B2 down to B3 and its reference to A3, where
        // februari now is; undo removes the row again.
        Tryck(f, Key.OemPlus, RawInputModifiers.Control);
        Assert.Equal("=A3&\"!\"", dok.Blad.HämtaIndata(A("B3")));
        Assert.Equal("februari!", Värde(dok, "B3"));
        Tryck(f, Key.Z, RawInputModifiers.Control);
        Assert.Equal("februari!", Värde(dok, "B2"));

        var rutnät = f.GetVisualDescendants().OfType<Canvas>().First(c => c.GetType().Name == "Rutnät");
        // The point is treated as lying in column A's header, so the click selects column A;
        // inserting a column then moves A to B and B to C, turning B2's formula into =B2 in C2.
        var rubrikA = rutnät.TranslatePoint(new Point(60, 10), f)!.Value;
        f.MouseDown(rubrikA, MouseButton.Left);
        f.MouseUp(rubrikA, MouseButton.Left);
        Tryck(f, Key.Add, RawInputModifiers.Control);
        Assert.Equal("=B2&\"!\"", dok.Blad.HämtaIndata(A("C2")));
        Tryck(f, Key.Z, RawInputModifiers.Control);
        Assert.Equal("=A2&\"!\"", dok.Blad.HämtaIndata(A("B2")));
        Assert.Equal(0, ((Panel)rutnät.Parent!).Children.OfType<ScrollBar>().First(b => b.Orientation == Orientation.Vertical).Value);
        Tryck(f, Key.Y, RawInputModifiers.Control);
        // Redo inserts the column again, so januari from A1 is now in B1.
        Assert.Equal("januari", Värde(dok, "B1"));

        // Ett ordernummer längre än ett long kopieras i stället för att räknas upp.
        Tryck(f, Key.Home, RawInputModifiers.Control);
        Skriv(f, "Order12345678901234567890");
        Tryck(f, Key.Up);
        Tryck(f, Key.Down, RawInputModifiers.Shift);
        Tryck(f, Key.D, RawInputModifiers.Control);
        Assert.Equal("Order12345678901234567890", Värde(dok, "A2"));
    }
}
