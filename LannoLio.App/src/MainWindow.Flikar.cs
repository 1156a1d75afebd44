/*
 * Builds tab buttons and writes recovery copies. LäggTillFlik creates the caption, icon and
 * optional close button, wires click, middle-click and the document's TillståndÄndrat event, and
 * appends the tab to _flikar and Flikrad without showing it. SparaKopiorAsync, driven by the copy
 * timer, rewrites a document's copy only when its Ändringsnummer differs from the one stored in
 * _kopior, and _kopierar keeps two ticks from running at once.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Core;
using LannoLio.Core.Moduler;
using LannoLio.Core.Ui;

namespace LannoLio.App;

// Flikarna och återställningskopiorna, från den äldre MainWindow.2.axaml.cs.
public partial class MainWindow
{
    /// <summary>Lägger till en flik (knappen i flikraden) för vyn; visas inte förrän Visa anropas.</summary>
    private Flik LäggTillFlik(Control vy, IDokument? dokument, string rubrik,
        Geometry ikon, Color? färg, bool stängknapp = true, string nyckel = "")
    {
        var rubriktext = new TextBlock
        {
            Text = rubrik,
            MaxWidth = 190,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Utan färg ärver ikonen textfärgen.
        var ikonen = Ui.Ikon(ikon, 14, färg is { } f ? new SolidColorBrush(f) : null);
        ikonen.VerticalAlignment = VerticalAlignment.Center;
        var knapp = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 7,
                Children = { ikonen, rubriktext },
            },
        };

        var flik = new Flik { Vy = vy, Dokument = dokument, Knapp = knapp, Rubrik = rubriktext, Nyckel = nyckel };
        knapp.Click += (_, _) => Visa(flik);
        // A middle-button release closes the tab like the cross, and Handled stops the event
        // there.
        knapp.PointerReleased += async (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Middle)
            {
                e.Handled = true;
                await StängAsync(flik);
            }
        };

        if (stängknapp)
        {
            var kryss = new Button
            {
                Classes = { "close" },
                Content = Ui.Ikon(Ui.Geometri("Ikon.Stäng"), 9),
                VerticalAlignment = VerticalAlignment.Center,
            };
            kryss.Click += async (_, e) =>
            {
                e.Handled = true;
                await StängAsync(flik);
            };
            ((StackPanel)knapp.Content!).Children.Add(kryss);
        }

        // Captions are refreshed on each state change; once the document is no longer changed, its
        // recovery copy is dropped.
        if (dokument is not null)
            dokument.TillståndÄndrat += (_, _) =>
            {
                UppdateraTitlar();
                if (!dokument.ÄrÄndrat)
                    GlömKopia(dokument);
            };

        _flikar.Add(flik);
        Flikrad.Children.Add(knapp);
        return flik;
    }

    /// <summary>Sparar kopior av alla osparade dokument, innan dokumenten (eller modulerna) hinner höras av.</summary>
    private async Task SparaKopiorAsync()
    {
        // A tick that arrives while a slow copy is still awaited returns at once; finally clears
        // the flag even on a return from inside the loop.
        if (_återställning is null || _kopierar) return;
        _kopierar = true;
        try
        {
            // OfType drops tabs without a document; only documents with a KopiaÄndelse and unsaved
            // changes are copied, from a snapshot because awaits can let tabs change.
            foreach (var dok in _flikar.Select(f => f.Dokument).OfType<IDokument>()
                         .Where(d => d is { KopiaÄndelse: not null, ÄrÄndrat: true }).ToList())
            {
                try
                {
                    if (_återställning is null) return;   // fönstret har stängts
                    if (!_flikar.Any(f => f.Dokument == dok)) continue;   // fliken har stängts
                    // A matching change number means nothing new to write; otherwise the previous
                    // copy is deleted before the new one is saved.
                    if (_kopior.TryGetValue(dok, out var förra))
                    {
                        if (förra.Ändringsnummer == dok.Ändringsnummer) continue;
                        _återställning.TaBort(förra.Sökväg);
                    }

                    string sökväg = await _återställning.SparaAsync(dok);
                    _kopior[dok] = (sökväg, dok.Ändringsnummer);
                }
                catch (OperationCanceledException) { Logg.Info("Kopian avbröts (menyn stängdes)"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Logg.Fel("Kunde inte skapa återställningskopia av " + dok.Titel, ex); }
            }
        }
        finally { _kopierar = false; }
    }
}
