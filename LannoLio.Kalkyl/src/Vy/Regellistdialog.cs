/*
 * Shows a sheet's format rules and list rules in a dialog, one row per rule with a remove button.
 * Removing a rule deletes it from the dialog's own list copies, sets Ändrad and rebuilds every row
 * from those lists. Färgförhandsvisning supplies the small colour swatch shown in each format rule
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Regellistdialog: bladets regler i ett eget fönster. Varje regel får en
/// Ta bort-knapp, och listan uppdateras direkt genom att dialogen bygger om
/// sig själv.
/// </summary>
internal sealed class Regellistdialog : Regelfönster
{
    /// <summary>
    /// New lists copied from the constructor arguments, so removals here leave the caller's lists
    /// unchanged.
    /// </summary>
    public List<Formatregel> Formatregler { get; }
    public List<Listregel> Listregler { get; }
    /// <summary>
    /// Becomes true after the first removal and is never set back to false.
    /// </summary>
    public bool Ändrad { get; private set; }

    public Regellistdialog(IReadOnlyList<Formatregel> formatregler,
        IReadOnlyList<Listregel> listregler)
        : base("Regler i bladet", 520)
    {
        Formatregler = formatregler.ToList();
        Listregler = listregler.ToList();

        var lista = new StackPanel { Spacing = 4 };
        // Clears the panel and refills it from the current lists. It runs once during construction
        // and again after every removal.
        void Bygg()
        {
            lista.Children.Clear();
            // The placeholder appears only when both lists are empty. Format rules are listed
            // before list rules.
            if (Formatregler.Count == 0 && Listregler.Count == 0)
                lista.Children.Add(Dämpad("Bladet har inga regler."));

            foreach (var r in Formatregler.ToList())
            {
                lista.Children.Add(Rad(r.Område.ToString(), r.Beskrivning,
                    Färgförhandsvisning(r),
                    () => Formatregler.Remove(r)));
            }
            foreach (var r in Listregler.ToList())
            {
                lista.Children.Add(Rad(r.Område.ToString(),
                    "Listruta: " + (r.Källa ?? string.Join(", ", r.Val)),
                    null,
                    () => Listregler.Remove(r)));
            }
        }

        Control Rad(string område, string text, Control? prov, Action taBort)
        {
            var taBortKnapp = new Button
            {
                Content = "Ta bort",
                Padding = new Avalonia.Thickness(8, 2)
            };
            // Removes the rule, flags the change, then rebuilds. Rebuilding discards every row,
            // including the one holding this button.
            taBortKnapp.Click += (_, _) => { taBort(); Ändrad = true; Bygg(); };

            var rad = new DockPanel { LastChildFill = true };
            // The button is docked right and added first. With LastChildFill, the middle panel
            // added last takes the remaining width.
            DockPanel.SetDock(taBortKnapp, Dock.Right);
            rad.Children.Add(taBortKnapp);

            var mitt = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10
            };
            // The fixed 80 width keeps the text after the area label aligned from row to row.
            mitt.Children.Add(new TextBlock
            {
                Text = område,
                Width = 80,
                FontWeight = FontWeight.SemiBold
            });
            // Only format rules pass a swatch; list rule rows pass null and get none.
            if (prov != null) mitt.Children.Add(prov);
            mitt.Children.Add(new TextBlock
            {
                Text = text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 280
            });
            rad.Children.Add(mitt);
            return rad;
        }

        Bygg();

        var stäng = Primär("Stäng");
        stäng.Click += (_, _) => Close();

        Sätt("Regler i bladet",
            [
                Dämpad("Färgregler (villkorsstyrd formatering) och listrutor. " +
                       "Den översta färgregeln vinner om två regler gäller samma cell."),
                new ScrollViewer
                {
                    Content = lista,
                    MaxHeight = 360,
                    Margin = new Avalonia.Thickness(0, 6, 0, 0)
                }
            ],
            null,
            stäng);
    }

    /// <summary>Ett litet prov i regelns egen färg.</summary>
    internal static Control Färgförhandsvisning(Formatregel r)
    {
        // A colour scale rule gets a left-to-right, three-stop gradient. Omvänd swaps the low and
        // high end colours, and the middle stop stays fixed at 0.5.
        if (r.Villkor == Villkor.Färgskala)
        {
            var f = new Border { Width = 30, Height = 14 };
            var gradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
            };
            gradient.GradientStops.Add(new GradientStop(
                Color.FromUInt32(r.Omvänd ? Formatregel.SkalaHög : Formatregel.SkalaLåg), 0));
            gradient.GradientStops.Add(new GradientStop(
                Color.FromUInt32(Formatregel.SkalaMitt), 0.5));
            gradient.GradientStops.Add(new GradientStop(
                Color.FromUInt32(r.Omvänd ? Formatregel.SkalaLåg : Formatregel.SkalaHög), 1));
            f.Background = gradient;
            return f;
        }

        // Any other rule is drawn with its own style, or with Formatstil.Röd when it has none. The
        // fill falls back to white when the style has no Fyllning.
        var stil = r.Stil ?? Formatstil.Röd;
        var p = new Border
        {
            Width = 30,
            Height = 14,
            BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#B7C0C8")),
            Background = stil.Fyllning is uint fyll
                ? new SolidColorBrush(Color.FromUInt32(fyll))
                : Brushes.White
        };
        // The sample text uses the style's text colour and boldness, with a fixed colour when
        // Textfärg is null.
        p.Child = new TextBlock
        {
            Text = "Aa",
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromUInt32(
                stil.Textfärg ?? 0xFF1F2933u)),
            FontWeight = stil.Fet ? FontWeight.Bold : FontWeight.Normal
        };
        return p;
    }
}
