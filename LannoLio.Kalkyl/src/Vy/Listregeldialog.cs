/*
 * Dialog that sets up a drop-down list for an area of cells: the values are either typed in, one
 * per line, or taken from a cell range given as text. OK checks the chosen source and, only on
 * valid input, sets Resultat and closes; otherwise the error stays shown and the dialog stays
 * open. A third way out, shown only for an existing rule, sets TaBort instead. The caller reads
 * Resultat or TaBort after the dialog closes, and both stay unset when it is cancelled.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Markerade celler får en listruta med en pil i cellen: klicka och välj i en lista
/// i stället för att skriva. Värdena kan skrivas in eller hämtas från celler
/// (t.ex. H2:H8).
/// </summary>
internal sealed class Listregeldialog : Regelfönster
{
    /// <summary>Det som angetts – null om dialogen avbröts eller listrutan togs bort.</summary>
    public Motor.Listregel? Resultat { get; private set; }

    /// <summary>Ta bort en befintlig listruta.</summary>
    public bool TaBort { get; private set; }

    public Listregeldialog(Motor.Område område, Motor.Listregel? nu, Func<string, string?> kontrolleraKälla)
    : base("Listruta", 460)
    {
        // The box shows the existing rule's values only when that rule has typed values; a new
        // rule, or one reading from cells, starts with "Ja" and "Nej".
        var värden = new TextBox
        {
            AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 120,
            Text = nu?.Källa == null && nu != null ? string.Join("\n", nu.Val) : "Ja\nNej",
        };
        // With no existing rule, nu?.Källa is null, so typed values are the preselected choice.
        var skriv = new RadioButton { Content = "Skriv värdena – ett per rad", GroupName = "källa",
            IsChecked = nu?.Källa == null };
        var områdeRuta = new RadioButton { Content = "Hämta värdena från celler", GroupName = "källa",
            IsChecked = nu?.Källa != null };
        var källa = new TextBox { Width = 220, MinHeight = 30,
            Watermark = "t.ex. H2:H8 eller Listor!A1:A20", Text = nu?.Källa ?? "" };
        var fel = new TextBlock { Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#C4453A")),
            FontSize = 12, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Only the chosen source's input is enabled; it runs once at start and again when either
        // radio button changes.
        void Uppdatera()
        {
            värden.IsEnabled = skriv.IsChecked == true;
            källa.IsEnabled = områdeRuta.IsChecked == true;
        }
        skriv.IsCheckedChanged += (_, _) => Uppdatera();
        områdeRuta.IsCheckedChanged += (_, _) => Uppdatera();
        Uppdatera();

        var ok = Primär("OK");
        ok.Click += (_, _) =>
        {
            string? fel_;
            if (skriv.IsChecked == true)
            {
                // Values are split on newlines and semicolons, trimmed, emptied out and
                // de-duplicated, e.g. "Ja; Nej\nJa\n" becomes Ja and Nej.
                var lista = (värden.Text ?? "")
                    .Split(new[] { '\n', ';' }).Select(v => v.Trim()).Where(v => v.Length > 0)
                    .Distinct().ToList();
                // Checks run in order: at least one value, no comma or quote in any value, then
                // the comma-joined list no longer than 255 characters.
                fel_ = lista.Count == 0 ? "Skriv minst ett värde."
                    : lista.Any(v => v.Contains(',') || v.Contains('"'))
                        ? "Ett värde får inte innehålla kommatecken eller citattecken (det klarar inte Excel). Lägg värdena i celler och välj \"Hämta värdena från celler\" i stället."
                    : string.Join(",", lista).Length > 255
                        ? "Listan är för lång för att skrivas in här. Lägg värdena i celler och välj \"Hämta värdena från celler\" i stället."
                    : null;
                if (fel_ == null) { Resultat = new Motor.Listregel(område, lista); Close(); return; }
            }
            else
            {
                // A leading '=' is dropped, so "=H2:H8" is checked and stored as "H2:H8".
                var adr = (källa.Text ?? "").Trim().TrimStart('=');
                fel_ = kontrolleraKälla(adr);
                if (fel_ == null) { Resultat = new Motor.Listregel(område, Array.Empty<string>(), adr); Close(); return; }
            }
            // An error leaves the dialog open with the message shown under the inputs.
            fel.Text = fel_; fel.IsVisible = true;
        };

        Button? taBortKnapp = null;
        // The remove button exists only when the cell already has a rule.
        if (nu != null) { taBortKnapp = new Button { Content = "Ta bort listrutan" }; taBortKnapp.Click += (_, _) => { TaBort = true; Close(); }; }

        Sätt("Listruta", new Control[]
        {
            Dämpad($"{char.ToUpper(Celler(område)[0])}{Celler(område)[1..]} får en pil med värdena att välja mellan. Annat än värdena i listan går inte att skriva in."),
            Rubrik("Värden"),
            skriv, värden,
            områdeRuta, källa, fel,
        }, taBortKnapp, new Control[] { ok, Avbryt("Avbryt") });
    }
}
