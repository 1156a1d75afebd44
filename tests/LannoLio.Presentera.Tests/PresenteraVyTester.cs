using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LannoLio.Core.Moduler;
using LannoLio.Presentera.Modell;
using LannoLio.Presentera.Vy;
using Xunit;

namespace LannoLio.Presentera.Tests;

/// Presentera som programmet använder det: PresenteraModul och PresenteraDokument i ett fönster.
public sealed class PresenteraVyTester : IDisposable
{
    private readonly string _mapp = Directory.CreateTempSubdirectory("presenteravy").FullName;

    public void Dispose() => Directory.Delete(_mapp, true);

    /// Värden svarar med en fast fil i Spara som, och en PDF-fil när PDF efterfrågas.
    private sealed class Värd(string fil, string pdf) : IVärd
    {
        public List<string> Meddelanden { get; } = [];
        public Task<string?> VäljSparaFilAsync(string titel, string föreslagetNamn, IReadOnlyList<Filtyp> filtyper) =>
            Task.FromResult<string?>(filtyper[0].Matchar(".pdf") ? pdf : fil);
        public Task VisaMeddelandeAsync(string titel, string text) { Meddelanden.Add(text); return Task.CompletedTask; }
        public void FilAnvänd(string sökväg, IModul modul) { }
        public int NästaNummer(IModul modul) => 1;
    }

    private static void Tryck(Window f, Key tangent, RawInputModifiers mod = RawInputModifiers.None)
    {
        f.KeyPress(tangent, mod, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// Klickar på en punkt på bilden (i bildens 1280 × 720-mått).
    private static void Klicka(Window f, Redigeringsyta yta, double x, double y)
    {
        var p = yta.TranslatePoint(new Point(x * yta.Skala, y * yta.Skala), f)!.Value;
        f.MouseDown(p, MouseButton.Left);
        f.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static string Rubrik(PresenteraDokument dok) => J.Str((System.Text.Json.Nodes.JsonObject)Bildspel.Objekt(dok.Spel.Bild(1))[0]!, "html");

    [AvaloniaFact]
    public async Task NyBildTextÅngraPdfOchSpara()
    {
        string fil = Path.Combine(_mapp, "tal.pptx"), pdf = Path.Combine(_mapp, "tal.pdf");
        var värd = new Värd(fil, pdf);
        var modul = new PresenteraModul();
        var dok = Assert.IsType<PresenteraDokument>(modul.SkapaNytt(värd));
        var f = new Window { Content = dok.Vy, Width = 1400, Height = 900 };
        f.Show();
        dok.Aktiverad();
        Dispatcher.UIThread.RunJobs();
        var yta = f.GetVisualDescendants().OfType<Redigeringsyta>().Single();
        // En ny presentation är oändrad när den visas.
        Assert.False(dok.ÄrÄndrat);

        // Ny bild med layouten "Rubrik och text" ur verktygsfältets meny.
        var nyBild = f.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is "Lägg till en bild efter den här – välj layout");
        ((MenuItem)((MenuFlyout)nyBild.Flyout!).Items[1]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, dok.Spel.Bilder.Count);
        Assert.True(dok.ÄrÄndrat);

        // Rubriken väljs med musen, Enter öppnar den och texten skrivs in; molnet får den redan öppna texten.
        Klicka(f, yta, 120, 90);
        Tryck(f, Key.Enter);
        f.KeyTextInput("Hej");
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Hej", modul.Moln!.Innehåll(dok, null)!.Innehåll);
        Assert.Equal("<p>Hej</p>", Rubrik(dok));

        Tryck(f, Key.Z, RawInputModifiers.Control);
        Assert.Equal("<p>Rubrik</p>", Rubrik(dok));
        Assert.True(dok.Utför(Kommando.GörOm));
        Assert.Equal("<p>Hej</p>", Rubrik(dok));

        Klicka(f, yta, 120, 90);
        int antal = Bildspel.Objekt(dok.Spel.Bild(1)).Count;
        Assert.True(dok.Utför(Kommando.Radera));
        Assert.Equal(antal - 1, Bildspel.Objekt(dok.Spel.Bild(1)).Count);
        Assert.True(dok.Utför(Kommando.Ångra));

        // F5 spelar upp från början i ett eget fönster, som Esc stänger; Ångra ur menyn lämnar
        // fokus på bilden, så F5 når fram utan klick.
        Window? uppspelning = null;
        using (Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => uppspelning = w))
            Tryck(f, Key.F5);
        Assert.Equal("Uppspelning", uppspelning?.GetType().Name);
        Tryck(uppspelning!, Key.Escape);
        Assert.False(uppspelning!.IsVisible);

        // PDF-exporten: en sida per bild.
        Assert.True(dok.Utför(Kommando.ExporteraPdf));
        string? LäsPdf() { try { return File.ReadAllText(pdf); } catch (IOException) { return null; } }
        var klar = DateTime.Now.AddSeconds(60);
        while (LäsPdf()?.TrimEnd().EndsWith("%%EOF") != true && värd.Meddelanden.Count == 0 && DateTime.Now < klar)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
        }
        Assert.Empty(värd.Meddelanden);
        Assert.Equal(2, Regex.Matches(LäsPdf()!, @"/Type\s*/Page\b").Count);

        Assert.True(await dok.SparaAsync());
        Assert.False(dok.ÄrÄndrat);
        Assert.Equal("tal.pptx", dok.Titel);
        var öppnad = Assert.IsType<PresenteraDokument>(await modul.ÖppnaAsync(fil, värd));
        Assert.Equal(dok.Spel.TillJson(), öppnad.Spel.TillJson());
        Dispatcher.UIThread.RunJobs();
        Assert.False(öppnad.ÄrÄndrat); // en öppnad fil likaså
    }
}
