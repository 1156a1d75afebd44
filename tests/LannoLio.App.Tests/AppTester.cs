/*
 * Starts the real application headless against a temporary data folder, then checks that the start
 * page shows a card for every registered module and that opening a saved text file adds a tab,
 * retitles the window and puts the file first among recent files. TestApp's module initializer has
 * to run before any code reads the data folder, because the environment variable it sets is what
 * redirects that folder.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using LannoLio.App.Views;
using LannoLio.Core.Moduler;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LannoLio.App.Tests.TestApp))]

namespace LannoLio.App.Tests;

/// <summary>Det riktiga programmet (App.axaml, modulerna), utan skärm.</summary>
public static class TestApp
{
    // Datamappen pekas om innan något läser den, så att användarens egen mapp inte rörs, och
    // inställningarna där pekar på den här datorn och stänger av den automatiska uppdateringskollen.
    [ModuleInitializer]
    internal static void SättDatamapp()
    {
        // Each test process gets a fresh, uniquely named temporary folder, so settings written by
        // earlier runs are not read.
        var mapp = Directory.CreateTempSubdirectory("lannolio-app-").FullName;
        File.WriteAllText(Path.Combine(mapp, "installningar.json"), """
            {"SökUppdateringar": false, "Molnadress": "http://127.0.0.1:9/office/",
             "Versionsfil": "http://127.0.0.1:9/version.json"}
            """);
        Environment.SetEnvironmentVariable("LANNOLIO_DATAMAPP", mapp);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class AppTester
{
    [AvaloniaFact]
    public async Task Startsidan_har_ett_kort_per_modul_och_en_sparad_fil_öppnas_i_en_flik()
    {
        var fönster = new MainWindow();
        fönster.Show();

        var startsida = Assert.IsType<Startsida>(fönster.FindControl<ContentControl>("Yta")!.Content);
        var kort = startsida.GetLogicalDescendants().OfType<Button>().Where(b => b.Classes.Contains("modulkort")).ToList();
        // The expected count of three ties the test to the modules the application registers;
        // adding or removing a module means changing this number.
        Assert.Equal(3, ModulRegister.Alla.Count);
        foreach (var modul in ModulRegister.Alla)
            Assert.Contains(kort, k => k.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == modul.NyttDokumentText));

        var fil = Path.Combine(Path.GetTempPath(), $"lannolio-test-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(fil, "Hej från testet");
        await fönster.ÖppnaSökvägAsync(fil);

        Assert.Equal(2, fönster.FindControl<StackPanel>("Flikrad")!.Children.Count);
        Assert.StartsWith(Path.GetFileNameWithoutExtension(fil), fönster.Title);
        // Index 0 means the opened file must be placed first in the recent-files list, not
        // appended to it.
        Assert.Equal(fil, AppState.SenasteFiler.Alla[0].Sökväg);
        fönster.Close();
    }
}
