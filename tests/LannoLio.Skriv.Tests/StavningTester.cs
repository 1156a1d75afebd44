using System.Runtime.CompilerServices;
using LannoLio.Skriv.Modell;
using LannoLio.Skriv.Stavning;
using Xunit;

namespace LannoLio.Skriv.Tests;

/// Stavningskontrollen med den inbyggda svenska ordlistan och den egna ordlistan i datamappen.
public sealed class StavningTester
{
    private static string _mapp = "";

    /// Testerna skriver aldrig i användarens datamapp (den egna ordlistan läses när ordlistan laddas).
    [ModuleInitializer]
    internal static void EgenDatamapp()
    {
        _mapp = Directory.CreateTempSubdirectory("skrivdata").FullName;
        Environment.SetEnvironmentVariable("LANNOLIO_DATAMAPP", _mapp);
    }

    [Fact]
    public async Task Markerar_felstavat_ord_föreslår_rätt_och_lär_sig_nytt_ord()
    {
        var stavning = await Stavningskontroll.Svenska;
        Assert.NotNull(stavning);

        var stycke = Stycke.AvText("Jag gillar stavnig och Lannolio.");
        var fel = stavning.Fel(stycke);
        Assert.Equal(["stavnig", "Lannolio"], fel.Select(f => stycke.Text.Substring(f.Start, f.Längd)));
        Assert.Contains("stavning", stavning.Förslag("stavnig"));

        stavning.LäggTill("Lannolio");
        Assert.Single(stavning.Fel(stycke));
        Assert.Contains("Lannolio", File.ReadAllLines(Path.Combine(_mapp, "ordlista.txt")));
    }
}
