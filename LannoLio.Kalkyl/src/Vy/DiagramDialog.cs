/*
 * Dialog for editing a chart's type, title, data range, series orientation and legend. It never
 * changes the given Diagram. On OK it builds a modified copy with `with` and stores it in
 * Resultat, and only when the data range parses. Cancelling or closing the window leaves Resultat
 * null, so the caller checks it after the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;
using System;
using System.Linq;

namespace LannoLio.Kalkyl.Vy;

/// <summary>Ruta för diagram – typ, rubrik, dataområde och om serierna ska gå i kolumner eller rader.</summary>
internal sealed class DiagramDialog : Window
{
    public Diagram? Resultat { get; private set; }

    public DiagramDialog(Diagram diagram)
    {
        Title = "Redigera diagram";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bound to the BgBrush resource rather than read once, so the background follows later
        // theme resource changes.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        // The combo items follow the enum's value order, so SelectedIndex maps straight back into
        // typer. A type missing from the array gives index -1 and no selection.
        var typer = Enum.GetValues<Diagramtyp>();
        var typ = new ComboBox { ItemsSource = typer.Select(Diagram.Namn).ToList(), SelectedIndex = Array.IndexOf(typer, diagram.Typ), Width = 260 };
        var rubrik = new TextBox { Text = diagram.Rubrik, Width = 260, PlaceholderText = "(ingen rubrik)" };
        // The range is shown in its text form and parsed back only when OK is pressed.
        var område = new TextBox { Text = diagram.Data.ToString(), Width = 260 };
        var kolumner = new RadioButton { Content = "Kolumner", GroupName = "serier", IsChecked = !diagram.SerierIRader };
        var rader = new RadioButton { Content = "Rader", GroupName = "serier", IsChecked = diagram.SerierIRader, Margin = new Thickness(16, 0, 0, 0) };
        var förklaring = new CheckBox { Content = "Visa förklaring", IsChecked = diagram.VisaFörklaring };
        var fel = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#C4453A")), IsVisible = false };

        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            // Only the first and last pieces around ':' are used. "A1:C13" gives A1 and C13, and
            // "A1:B2:C3" gives A1 and C3. A single address such as "B2" becomes both corners.
            var delar = (område.Text ?? "").Split(':');
            if (!CellAdress.FörsökTolka(delar[0], out var a) || !CellAdress.FörsökTolka(delar[delar.Length - 1], out var b))
            {
                // The dialog stays open so the range can be corrected.
                fel.Text = "Skriv dataområdet som t.ex. A1:C13.";
                fel.IsVisible = true;
                return;
            }

            // The copy keeps every Diagram property not listed here. Math.Max turns an empty
            // selection (-1) into the first chart type.
            Resultat = diagram with
            {
                Typ = typer[Math.Max(0, typ.SelectedIndex)],
                Rubrik = rubrik.Text?.Trim() ?? "",
                Data = new Område(a, b),
                SerierIRader = rader.IsChecked == true,
                VisaFörklaring = förklaring.IsChecked == true
            };
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Closes without setting Resultat, which the caller reads as cancelled.
        avbryt.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20), Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Redigera diagram", FontSize = 17, FontWeight = FontWeight.SemiBold },
                Fält("Typ", typ), Fält("Rubrik", rubrik), Fält("Dataområde", område),
                Fält("Serier i", new StackPanel { Orientation = Orientation.Horizontal, Children = { kolumner, rader } }),
                förklaring, fel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { ok, avbryt }
                }
            }
        };
    }

    /// <summary>
    /// Lays out a label in a fixed 120-pixel column, with the control filling the remaining width.
    /// </summary>
    internal static Control Fält(string text, Control c)
    {
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*") };
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(c, 1);
        panel.Children.Add(c);
        return panel;
    }
}
