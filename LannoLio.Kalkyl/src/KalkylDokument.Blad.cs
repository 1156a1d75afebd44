/*
 * The other half of KalkylDokument: which sheet is shown. Each sheet gets its own KalkylVy the
 * first time it is shown, kept in _vyer; the single Bladflikar bar stays docked below whichever
 * view is current, so it lives in one DockPanel (_ram) that only swaps the view.
 */
using Avalonia.Controls;
using LannoLio.Kalkyl.Motor;
using LannoLio.Kalkyl.Vy;

namespace LannoLio.Kalkyl;

public sealed partial class KalkylDokument
{
    private DockPanel? _ram;

    /// <summary>Visar bladet (och skapar dess vy första gången); det som redigeras i det förra bladet skrivs in.</summary>
    public void VisaBlad(Kalkylblad blad)
    {
        if (_vy is not null && !ReferenceEquals(_vy.Blad, blad) && Bok.IndexAv(_vy.Blad) >= 0 && !_vy.Bekräfta()) return;
        if (!_vyer.TryGetValue(blad, out var vy))
        {
            _vyer[blad] = vy = new KalkylVy(blad);
            vy.Ändrad += VyÄndrad;
        }
        if (_ram is null)
        {
            _ram = new DockPanel();
            DockPanel.SetDock(_flikar, Dock.Bottom);
            _ram.Children.Add(_flikar);
            _yta.Content = _ram;
        }
        if (_vy is not null) _ram.Children.Remove(_vy);
        _ram.Children.Add(vy);
        _vy = vy;
        _flikar.Välj(blad);
        _vy.FokuseraRutnät();
    }

    /// <summary>Skriver in det som redigeras i cellen; false om formeln inte går att tolka.</summary>
    public bool AvslutaRedigering() => _vy.Bekräfta();

    /// <summary>Dokumentet har sparats i molnet under titeln.</summary>
    public void SparatIMolnet(string titel)
    {
        Titel = titel;
        ÄrÄndrat = false;
        TillståndÄndrat?.Invoke(this, EventArgs.Empty);
    }
}
