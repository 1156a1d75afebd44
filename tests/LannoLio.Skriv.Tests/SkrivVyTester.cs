/*
 * Drives Skriv headless through its real view. An Avalonia test application with the Fluent theme
 * and Core's icons is registered for the assembly. Each test opens a SkrivDokument from SkrivModul
 * in a Window, sends keys, text and mouse events to it and checks the editor's document. A stub
 * host answers Save As with a fixed path and ignores messages, so saving never shows a dialog. The
 * first test saves the result as .docx and reopens it through the module to check that the edits
 * survive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LannoLio.Core.Moduler;
using LannoLio.Skriv.Modell;
using LannoLio.Skriv.Vy;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LannoLio.Skriv.Tests.TestApp))]

namespace LannoLio.Skriv.Tests;

/// Ett program utan skärm med Fluent-temat och Cores ikoner, som i App.axaml.
public sealed class TestApp : Application
{
    /// <summary>
    /// Headless platform with default options; no Skia backend is configured here.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Merges Core's icon dictionary into the application resources so controls that look up
        // icons resolve them.
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LannoLio.Core"))
            { Source = new Uri("avares://LannoLio.Core/src/Ui/Ikoner.axaml") });
    }
}

/// Skriv som programmet använder det: SkrivModul och SkrivDokument i ett fönster, styrt med tangenter och mus.
public sealed class SkrivVyTester : IDisposable
{
    private readonly string _mapp = Directory.CreateTempSubdirectory("skrivvy").FullName;

    public void Dispose() => Directory.Delete(_mapp, true);

    /// Värden svarar med en fast fil i Spara som.
    private sealed class Värd(string fil) : IVärd
    {
        /// <summary>
        /// Ignores the title and file types and always returns the constructor's path; the mouse
        /// test passes an empty path because it never saves.
        /// </summary>
        public Task<string?> VäljSparaFilAsync(string titel, string föreslagetNamn, IReadOnlyList<Filtyp> filtyper) => Task.FromResult<string?>(fil);
        public Task VisaMeddelandeAsync(string titel, string text) => Task.CompletedTask;
        public void FilAnvänd(string sökväg, IModul modul) { }
        public int NästaNummer(IModul modul) => 1;
    }

    /// <summary>
    /// Shows the view in a window and calls Aktiverad before running dispatcher jobs, so focus and
    /// layout are in place before any input arrives.
    /// </summary>
    private static (SkrivDokument Dok, Window Fönster) Öppna(IDokument dokument)
    {
        var dok = Assert.IsType<SkrivDokument>(dokument);
        var fönster = new Window { Content = dok.Vy, Width = 1100, Height = 900 };
        fönster.Show();
        dok.Aktiverad();
        Dispatcher.UIThread.RunJobs();
        return (dok, fönster);
    }

    /// <summary>
    /// Sends a key press with modifiers but runs no dispatcher jobs, so callers run them where a
    /// result depends on queued work.
    /// </summary>
    private static void Tryck(Window f, Key tangent, RawInputModifiers mod = RawInputModifiers.None) => f.KeyPress(tangent, mod, PhysicalKey.None, null);

    [AvaloniaFact]
    public async Task Text_skrivs_formateras_ångras_klipps_får_tabell_ersätts_och_sparas_som_docx()
    {
        var modul = new SkrivModul();
        var fil = Path.Combine(_mapp, "prov.docx");
        var (dok, f) = Öppna(modul.SkapaNytt(new Värd(fil)));
        var red = dok.Redigerare;
        // The editing surface must have focus after activation, or the text typed next would not
        // reach it.
        Assert.True(((SkrivVy)dok.Vy).Yta.IsFocused);

        f.KeyTextInput("Hej kära värld");
        // "Hej kära värld" is 14 characters, so Ctrl+Shift+Left from the end selects "värld".
        // FormatVid(14), at the end of the line, reads the formatting of that word.
        Tryck(f, Key.Left, RawInputModifiers.Control | RawInputModifiers.Shift);
        Tryck(f, Key.B, RawInputModifiers.Control);
        Assert.True(red.Dokument.Stycken[0].FormatVid(14).Fet);
        // Ctrl+Z removes the bold and Ctrl+Y restores it, checked at the same offset.
        Tryck(f, Key.Z, RawInputModifiers.Control);
        Assert.False(red.Dokument.Stycken[0].FormatVid(14).Fet);
        Tryck(f, Key.Y, RawInputModifiers.Control);
        Assert.True(red.Dokument.Stycken[0].FormatVid(14).Fet);

        // Programmets Klipp ut tar bort markeringen; Klistra in sätter tillbaka den med formatet.
        Tryck(f, Key.A, RawInputModifiers.Control);
        // Cut goes through the document's command, and dispatcher jobs run before the assertion so
        // queued clipboard work can finish.
        dok.Utför(Kommando.KlippUt);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", red.Dokument.AllText);
        dok.Utför(Kommando.KlistraIn);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Hej kära värld", red.Dokument.AllText);
        // Paste must bring back the bold formatting, not only the text.
        Assert.True(red.Dokument.Stycken[0].FormatVid(14).Fet);

        // En tabell på 2 × 2 ur verktygsremsans rutnät, och text i två celler med Tab emellan.
        Tryck(f, Key.End, RawInputModifiers.Control);
        // Enter at the end starts a new paragraph, so the table is inserted after the text.
        Tryck(f, Key.Enter);
        // Single fails if no button has this tooltip or more than one does.
        var knapp = dok.Vy.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Infoga tabell");
        knapp.Flyout!.ShowAt(knapp);
        Dispatcher.UIThread.RunJobs();
        // The grid is the flyout panel's second child and its cells are read as row × 10 + column.
        // 1 * 10 + 1 is row 1, column 1, which gives a 2 × 2 table.
        var ruta = ((Grid)((StackPanel)((Flyout)knapp.Flyout).Content!).Children[1]).Children[1 * 10 + 1];
        // The flyout lives in its own top level, so the point is translated into it and the mouse
        // events are sent there, not to the main window.
        var popup = TopLevel.GetTopLevel(ruta)!;
        var punkt = ruta.TranslatePoint(new Point(8, 8), popup)!.Value;
        popup.MouseMove(punkt);
        popup.MouseDown(punkt, MouseButton.Left);
        popup.MouseUp(punkt, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        f.KeyTextInput("A");
        // Tab moves to the next cell, so "B" lands beside "A" and the second row stays empty.
        Tryck(f, Key.Tab);
        f.KeyTextInput("B");
        Assert.Equal(2, red.AktuellCell!.Tabell.Kolumner);
        Assert.Equal(["A", "B", "", ""], red.Dokument.Stycken.Where(s => s.Cell is not null).Select(s => s.Text));

        // Ctrl+H öppnar sök och ersätt; Enter i ersättrutan ersätter träffen.
        Tryck(f, Key.H, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        // Right after Ctrl+H the search box has focus and receives "Hej"; the replace box is
        // focused explicitly before typing "Hallå".
        f.KeyTextInput("Hej");
        var ersätt = dok.Vy.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Ersätt med");
        ersätt.Focus();
        f.KeyTextInput("Hallå");
        Tryck(f, Key.Enter);
        // Enter in the replace box replaces the single match in paragraph 0.
        Assert.Equal("Hallå kära värld", red.Dokument.Stycken[0].Text);

        // Infoga > Linje och sedan tre stycken: bara det första får linjen, också i den sparade filen.
        Tryck(f, Key.Escape);
        Tryck(f, Key.End, RawInputModifiers.Control);
        // The Infoga button is found by its content text, and its menu items are read from the
        // MenuFlyout's ItemsSource.
        var infoga = dok.Vy.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Infoga ▾");
        var linje = ((MenuFlyout)infoga.Flyout!).ItemsSource!.OfType<MenuItem>().Single(m => m.Header is "Linje");
        // Raising Click directly runs the menu command without opening the flyout.
        linje.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        f.KeyTextInput("Ett"); Tryck(f, Key.Enter); f.KeyTextInput("Tva"); Tryck(f, Key.Enter); f.KeyTextInput("Tre");
        // Only the paragraph typed right after inserting the line has LinjeFöre; the paragraphs
        // started with Enter do not inherit it.
        Assert.Equal(["Ett"], red.Dokument.Stycken.Where(s => s.LinjeFöre).Select(s => s.Text));

        // Sidorna ritas med tabellen, stavfelen och markören.
        using (var dc = new DrawingGroup().Open()) ((SkrivVy)dok.Vy).Yta.Render(dc);

        // The stub host supplies the .docx path, so the title afterwards is that file name.
        Assert.True(await dok.SparaAsync(true));
        Assert.Equal("prov.docx", dok.Titel);
        var igen = Assert.IsType<SkrivDokument>(await modul.ÖppnaAsync(fil, new Värd(fil))).Redigerare.Dokument;
        Assert.Equal("Hallå kära värld", igen.Stycken[0].Text);
        // "Hallå" is two characters longer than "Hej", so the bold word now ends at offset 16.
        // Offset 10 is the space before it and must stay plain.
        Assert.True(igen.Stycken[0].FormatVid(16).Fet);
        Assert.False(igen.Stycken[0].FormatVid(10).Fet);
        Assert.Equal(["A", "B", "", ""], igen.Stycken.Where(s => s.Cell is not null).Select(s => s.Text));
        Assert.Equal(["Ett"], igen.Stycken.Where(s => s.LinjeFöre).Select(s => s.Text));
        f.Close();
    }

    [AvaloniaFact]
    public void Musen_placerar_markören_markerar_ord_och_drar_en_kolumngräns()
    {
        // An empty path is enough because this test never saves.
        var (dok, f) = Öppna(new SkrivModul().SkapaNytt(new Värd("")));
        var red = dok.Redigerare;
        var yta = ((SkrivVy)dok.Vy).Yta;
        f.KeyTextInput("Ett två tre");
        Tryck(f, Key.Enter);
        // A one-row, two-column table in the paragraph after the text, whose column border is
        // dragged later.
        red.InfogaTabell(1, 2);
        Dispatcher.UIThread.RunJobs();

        // Sidornas punkter i fönstrets koordinater (sidan börjar 24 bildpunkter in).
        Point IFönstret(Point p) => yta.TranslatePoint(new Point(p.X + 24, p.Y + 24), f)!.Value;
        // Markörplats gives the caret rectangle at offset 5, inside "två", in page coordinates
        // that IFönstret shifts by the 24-pixel page offset.
        var (_, ruta) = yta.Layout.Markörplats(new Position(0, 5));
        f.MouseDown(IFönstret(ruta.Center), MouseButton.Left);
        f.MouseUp(IFönstret(ruta.Center), MouseButton.Left);
        Assert.Equal(new Position(0, 5), red.Markör);
        // A second press at the same spot counts as a double click and selects the word together
        // with its trailing space.
        f.MouseDown(IFönstret(ruta.Center), MouseButton.Left);
        f.MouseUp(IFönstret(ruta.Center), MouseButton.Left);
        Assert.Equal("två ", red.Dokument.Text(red.Från, red.Till));

        // Gränsen mellan kolumnerna dras 100 bildpunkter åt höger.
        var cell = yta.Layout.Celler[0];
        // The drag starts on the right edge of the first cell, which is the border between the two
        // columns.
        var från = IFönstret(new Point(cell.Rekt.Right, cell.Rekt.Center.Y));
        f.MouseDown(från, MouseButton.Left);
        // The move between press and release makes this a drag rather than a click.
        f.MouseMove(från + new Vector(100, 0));
        f.MouseUp(från + new Vector(100, 0), MouseButton.Left);
        var bredder = red.Dokument.Stycken.First(s => s.Cell is not null).Cell!.Tabell.Kolumnbredder;
        // Widths are fractions of the content width. Starting from 0.5, a 100-pixel drag adds 100
        // / Innehållsbredd; with a 600-pixel width that gives 0.5 + 0.1667 = 0.6667, checked to
        // three decimals.
        Assert.Equal(0.5 + 100 / yta.Layout.Mått.Innehållsbredd, bredder[0], 3);
        // The second column loses the same amount, so the widths still sum to 1.
        Assert.Equal(1.0, bredder.Sum(), 3);
        f.Close();
    }
}
