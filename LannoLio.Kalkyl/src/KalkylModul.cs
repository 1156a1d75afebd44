/*
 * Registers the spreadsheet module with the host and supplies its identity, icon, colour,
 * templates and file types, and creates, opens and cloud-loads workbook documents. Templates come
 * from Kalkylmallar; cloud documents pass through MolnKalkyl.Läs, which turns stored content into
 * an Arbetsbok. KalkylMoln reverses that path on save with MolnKalkyl.Skriv. The icon geometry and the cloud
 * format object are created on first use and cached in fields.
 */
using Avalonia.Media;
using LannoLio.Core.Moln;
using LannoLio.Core.Moduler;
using LannoLio.Kalkyl.Filer;
using LannoLio.Kalkyl.Mallar;
using LannoLio.Kalkyl.Motor;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LannoLio.Kalkyl;

public sealed class KalkylModul : IModul
{
    private Geometry? _ikon;
    private KalkylMoln? _moln;

    public string Id => "kalkyl";
    public string Namn => "Kalkyl";
    public string Beskrivning => "Kalkylblad med formler, diagram och filter – Excel, LibreOffice och CSV.";
    public string NyttDokumentText => "Nytt kalkylblad";
    /// <summary>
    /// Parsed once on first read and kept in _ikon by ??=, so later reads reuse the same Geometry.
    /// </summary>
    public Geometry Ikon => _ikon ??= Geometry.Parse("M5,4H19A2,2 0 0,1 21,6V18A2,2 0 0,1 19,20H5A2,2 0 0,1 3,18V6A2,2 0 0,1 5,4M5,8V12H11V8H5M13,8V12H19V8H13M5,14V18H11V14H5M13,14V18H19V14H13Z");
    public Color Färg => Color.Parse("#2F8F5B");
    public bool ÄrTillgänglig => true;

    /// <summary>
    /// The module's own templates (Kalkylmallar). Each builder runs only when a document is created
    /// from the template, not while the list is built.
    /// </summary>
    public IReadOnlyList<Mall> Mallar =>
    [
        Mall("Hushållsbudget", "Budget och utfall per kategori, med ett cirkeldiagram", Kalkylmallar.Hushållsbudget, null),
        Mall("Reseräkning", "Resor och milersättning med kilometersats", Kalkylmallar.Reseräkning, null),
    ];

    /// <summary>
    /// The factory calls bygg on every invocation, so each document created from a template gets
    /// its own fresh workbook.
    /// </summary>
    private Mall Mall(string namn, string beskrivning, System.Func<Arbetsbok> bygg, string? ikon)
        => new(namn, beskrivning, ikon, värd => new KalkylDokument(this, värd, namn, bygg()));

    /// <summary>
    /// The title takes the host's running number for this module, e.g. "Kalkyl 3" when NästaNummer
    /// returns 3.
    /// </summary>
    public IDokument SkapaNytt(IVärd värd)
        => new KalkylDokument(this, värd, $"Kalkyl {värd.NästaNummer(this)}");

    public IMolnformat? Moln => _moln ??= new KalkylMoln(this);

    public async Task<IDokument> ÖppnaAsync(string sökväg, IVärd värd)
        => await KalkylDokument.ÖppnaAsync(this, värd, sökväg);

    public IReadOnlyList<Filtyp> Filtyper { get; } =
    [
        new("Excel-arbetsbok", ".xlsx"),
        new("OpenDocument-kalkylblad (LibreOffice)", ".ods"),
        new("CSV, semikolonavgränsad", ".csv")
    ];
}

/// <summary>Kalkylblad i LannoLio-molnet.</summary>
public sealed class KalkylMoln : IMolnformat
{
    private readonly KalkylModul modul;
    public KalkylMoln(KalkylModul modul) => this.modul = modul;

    public string Sort => "kalkyl";

    /// <summary>
    /// The stored shown-sheet index switches the view only when it lies between 1 and Count-1. For
    /// example, visat 2 with three sheets shows the third sheet, while 0 or an out-of-range value
    /// keeps the default sheet.
    /// </summary>
    public IDokument Öppna(MolnDokument dokument, IVärd värd)
    {
        var bok = MolnKalkyl.Läs(dokument.Innehåll, out var visat);
        var doc = new KalkylDokument(modul, värd, dokument.Titel, bok);
        if (visat > 0 && visat < bok.Blad.Count)
        {
            doc.VisaBlad(bok.Blad[visat]);
        }

        return doc;
    }

    public MolnInnehåll? Innehåll(IDokument dokument, MolnKoppling? koppling)
    {
        if (dokument is not KalkylDokument doc)
        {
            return null;
        }

        // Any cell edit in progress is committed before writing. An unparseable formula aborts the
        // save with MolnFel, so nothing is written.
        if (!doc.AvslutaRedigering())
        {
            throw new MolnFel("En cell innehåller en formel som inte går att tolka. Rätta den först.");
        }

        // Koppling is null for a document without an existing cloud link, and then no original
        // content is passed.
        var innehåll = MolnKalkyl.Skriv(doc.Bok, doc.Blad, koppling?.Original);
        // Stored settings are kept only when longer than two characters; otherwise a minimal JSON
        // object naming the kind is written.
        var inställningar = koppling?.Inställningar is { Length: > 2 } i ? i : "{\"kind\":\"kalkyl\"}";
        return new MolnInnehåll(innehåll, inställningar, MolnKalkyl.Utdrag(doc.Bok), MolnKalkyl.Miniatyr(doc.Bok));
    }

    public string? Förlust(IDokument dokument)
    {
        if (dokument is not KalkylDokument)
        {
            return null;
        }

        var funktioner = new List<string>();

        if (funktioner.Count == 0)
        {
            return null;
        }

        // Names are joined with commas and "och" before the last, e.g. A, B, C becomes "A, B och
        // C".
        var lista = funktioner.Count == 1 ? funktioner[0] : string.Join(", ", funktioner.Take(funktioner.Count - 1)) + " och " + funktioner[funktioner.Count - 1];
        return $"Det här kalkylbladet har {lista}. Det följer inte med till molnet än – på webben syns värdena, formlerna, diagrammen och den villkorsstyrda formateringen. Spara gärna också en .xlsx-fil på datorn om du vill behålla allt.";
    }
}
