/*
 * Round-trip tests for presentation files. A shared sample slideshow is saved through
 * Presentationsfil.Spara in each supported format and read back with Presentationsfil.Läs. When
 * the embedded slideshow entry is kept, the result is compared as whole JSON. When that entry is
 * deleted from the zip, the result is compared field by field through the theme and text helpers.
 * Each test gets its own temporary folder, created when the field is initialised and deleted in
 * Dispose.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using LannoLio.Core.Moduler;
using LannoLio.Presentera.Filer;
using LannoLio.Presentera.Modell;
using Xunit;

namespace LannoLio.Presentera.Tests;

/// Formaten genom <see cref="Presentationsfil"/>, som programmet sparar och öppnar med.
public sealed class FilTester : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test writes into its own uniquely named
    /// temporary directory.
    /// </summary>
    private readonly string _mapp = Directory.CreateTempSubdirectory("presenteratest").FullName;

    /// <summary>
    /// The recursive delete removes the saved files together with the folder after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_mapp, true);

    /// En röd bildpunkt som PNG.
    internal const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";

    /// Flera layouter i ett mörkt tema, en vriden ellips, en bild med anteckningar och en numrerad lista
    /// med kursiv och understruken text.
    internal static Bildspel Bildspel()
    {
        var spel = Modell.Bildspel.Nytt("natt");
        spel.Bilder.Add(Layouter.NyBild("title-body", "Mål"));
        spel.Bilder.Add(Layouter.NyBild("two"));
        var bild = Layouter.NyBild("image", "Bild");
        // The import test compares src and w of this object, so the data URI must come back
        // unchanged even without the embedded JSON.
        Modell.Bildspel.Objekt(bild).Add(new JsonObject { ["id"] = "b1", ["t"] = "image", ["x"] = 140, ["y"] = 170, ["w"] = 400, ["h"] = 300, ["src"] = Png });
        // Two lines of notes check that the line break survives the import filter.
        bild["notes"] = "Säg något om bilden.\nOch en rad till.";
        // This slide background overrides the theme's, and Teman.Bakgrund resolves it against each
        // slideshow's theme when the two are compared.
        bild["bg"] = "#203040";
        spel.Bilder.Add(bild);
        var sista = Layouter.NyBild("section", "Slut");
        var form = Layouter.Form(100, 100, 200, 120, "accent", "ellipse");
        // The shape kind, fill, x, y, w and rotation are all compared after import, so each must
        // survive the format's own shape markup.
        form["rot"] = 30.0;
        form["fill"] = "#ff8800";
        Modell.Bildspel.Objekt(sista).Add(form);
        // This box mixes a numbered list, italic and underline runs, a font size and right
        // alignment. The import test compares it as lines, size, alignment, boldness, colour and
        // rounded x and w.
        Modell.Bildspel.Objekt(sista).Add(new JsonObject { ["id"] = "t1", ["t"] = "text", ["x"] = 700, ["y"] = 500, ["w"] = 500, ["h"] = 200,
            ["fs"] = 24, ["align"] = "right", ["html"] = "<ol><li>Ett</li><li>Två</li></ol><p><i>slut</i> <u>här</u></p>" });
        spel.Bilder.Add(sista);
        return spel;
    }

    /// <summary>
    /// Picks a slide's objects whose "t" equals the given type; OfType skips array entries that are
    /// not objects.
    /// </summary>
    private static IEnumerable<JsonObject> Av(JsonObject bild, string typ) =>
        Modell.Bildspel.Objekt(bild).OfType<JsonObject>().Where(o => J.Str(o, "t") == typ);

    [Fact]
    public void AllaFormatBevararBildspelet()
    {
        var spel = Bildspel();
        // The program's own extension is tested alongside .pptx and .odp, and all three must give
        // back identical JSON with no warnings.
        foreach (var ändelse in new[] { ".pptx", ".odp", PresenteraModul.EgenÄndelse })
        {
            var fil = Path.Combine(_mapp, "tal" + ändelse);
            Presentationsfil.Spara(spel, fil);
            var läst = Presentationsfil.Läs(fil);
            Assert.Empty(läst.Varningar);
            Assert.Equal(spel.TillJson(), läst.Spel.TillJson());
        }
    }

    /// Utan det inlagda bildspelet (som när ett annat program sparat om filen) läser importfiltren
    /// paketets egna delar: texten, färgerna, formerna, bilderna och anteckningarna kommer tillbaka.
    [Fact]
    public void PptxOchOdpFrånLannoLioÖppnasMedImportfiltret()
    {
        var spel = Bildspel();
        // Colours are resolved against each slideshow's own theme, so the comparison checks the
        // resulting colours rather than theme references.
        var tema = Teman.Hämta(spel.Tema);
        foreach (var ändelse in new[] { ".pptx", ".odp" })
        {
            var fil = Path.Combine(_mapp, "import" + ändelse);
            Presentationsfil.Spara(spel, fil);
            if (ändelse == ".pptx")
            {
                // Only the .pptx output is checked against the Open XML schema; errors are
                // projected to descriptions so a failure lists them.
                using var dok = PresentationDocument.Open(fil, false);
                Assert.Empty(new OpenXmlValidator().Validate(dok).Select(f => f.Description));
            }
            // Deleting the embedded JSON in place forces Läs to use the import filter. The using
            // statement closes the archive before Läs opens the file.
            using (var zip = ZipFile.Open(fil, ZipArchiveMode.Update)) zip.GetEntry("lannolio/bildspel.json")!.Delete();

            var läst = Presentationsfil.Läs(fil);
            Assert.Empty(läst.Varningar);
            var lästTema = Teman.Hämta(läst.Spel.Tema);
            // Counts are asserted first so the loop can index both slideshows at the same
            // positions.
            Assert.Equal(spel.Bilder.Count, läst.Spel.Bilder.Count);
            for (int i = 0; i < spel.Bilder.Count; i++)
            {
                JsonObject före = spel.Bild(i), efter = läst.Spel.Bild(i);
                Assert.Equal(Teman.Bakgrund(före, tema), Teman.Bakgrund(efter, lästTema));
                Assert.Equal(J.Str(före, "notes"), J.Str(efter, "notes"));
                // Text is compared as lines rather than raw HTML, and x and w are rounded, so the
                // import may rebuild the markup and lose fractions.
                Assert.Equal(Av(före, "text").Select(o => (Textinnehåll.TillRader(J.Str(o, "html")), J.Tal(o, "fs"), J.Str(o, "align"),
                        J.Sant(o, "bold"), Teman.Textfärg(o, tema), Math.Round(J.Tal(o, "x")), Math.Round(J.Tal(o, "w")))),
                    Av(efter, "text").Select(o => (Textinnehåll.TillRader(J.Str(o, "html")), J.Tal(o, "fs"), J.Str(o, "align"),
                        J.Sant(o, "bold"), Teman.Textfärg(o, lästTema), Math.Round(J.Tal(o, "x")), Math.Round(J.Tal(o, "w")))));
                Assert.Equal(Av(före, "shape").Select(o => (J.Str(o, "shape"), Teman.Fyllnad(o, tema), J.Tal(o, "x"), J.Tal(o, "y"), J.Tal(o, "w"), J.Tal(o, "rot"))),
                    Av(efter, "shape").Select(o => (J.Str(o, "shape"), Teman.Fyllnad(o, lästTema), J.Tal(o, "x"), J.Tal(o, "y"), J.Tal(o, "w"), J.Tal(o, "rot"))));
                Assert.Equal(Av(före, "image").Select(o => (J.Str(o, "src"), J.Tal(o, "w"))), Av(efter, "image").Select(o => (J.Str(o, "src"), J.Tal(o, "w"))));
            }
        }
    }

    /// En tom rad i en textruta blir ett tomt stycke och blir kvar som en rad, hur ofta rutan än redigeras.
    [Fact]
    public void TomRadÄrStabilGenomRedigering()
    {
        // An empty line sits between "a" and "**b**". Three rounds of TillRader and FrånRader must
        // return the same text, and the final HTML must parse into four entries, the empty line
        // included.
        const string text = "a\n\n**b**\n• c";
        var html = Textinnehåll.FrånRader(text);
        for (int varv = 0; varv < 3; varv++)
        {
            Assert.Equal(text, Textinnehåll.TillRader(html));
            html = Textinnehåll.FrånRader(Textinnehåll.TillRader(html));
        }
        Assert.Equal(4, Textinnehåll.Tolka(html).Count);
    }

    [Fact]
    public async Task TrasigFilGerBegripligtFel()
    {
        var fil = Path.Combine(_mapp, "trasig.pptx");
        await File.WriteAllTextAsync(fil, "inte ett paket");
        // A null host is passed, and the assertion accepts only InvalidDataException, so any other
        // exception fails the test.
        var fel = await Assert.ThrowsAsync<InvalidDataException>(() => new PresenteraModul().ÖppnaAsync(fil, null!));
        // StartsWith lets the message continue with more detail after this fixed sentence.
        Assert.StartsWith("Filen verkar inte vara en giltig .pptx-fil.", fel.Message);
    }
}
