/*
 * Factories for the page-setup dialog's controls: margin spin boxes limited to 0.5–10 cm in 0.1 cm
 * steps, uppercase section headings, and rows that pair a label with a field and a cm suffix.
 */
using Avalonia;
using Avalonia.Controls;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

partial class Sidformatdialog
{
    /// <summary>
    /// The format shows one or two decimals, so 2 displays as 2.0 and 1.27 as 1.27.
    /// </summary>
    internal static NumericUpDown Fält(double värde) => new()
    {
        Value = (decimal)värde,
        Minimum = 0.5m,
        Maximum = 10m,
        Increment = 0.1m,
        FormatString = "0.0#",
        Width = 120,
        MinHeight = 30,
    };

    internal static TextBlock Rubrik(string text)
    {
        // The negative bottom margin pulls the heading 2 px closer to the control below it.
        var rubrik = new TextBlock { Text = text.ToUpperInvariant(), Margin = new Thickness(0, 8, 0, -2) };
        rubrik.Classes.Add("label");
        return rubrik;
    }

    internal static Control Fältrad(string etikett, Control fält) => new StackPanel
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new TextBlock { Text = etikett, Width = 70, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
            fält,
            new TextBlock { Text = "cm", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
        },
    };
}
