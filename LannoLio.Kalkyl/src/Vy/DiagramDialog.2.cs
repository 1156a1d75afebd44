/*
 * Modal dialog that edits a copy of a diagram's type, title, data range, series orientation and
 * legend flag. OK parses the range text into two cell addresses; on failure it shows an error line
 * and stays open, otherwise it stores a modified copy in Resultat and closes. Cancel closes
 * without setting Resultat, so a null Resultat means nothing was changed.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Dialogen för att redigera ett diagram:
/// diagramtyp, rubrik, dataområde, serierna i rader eller kolumner samt förklaringen.
/// </summary>
internal sealed class DiagramDialog : Window
{
    /// <summary>Det redigerade diagrammet (enbart satt om man klickade OK).</summary>
    public Diagram? Resultat { get; private set; }

    public DiagramDialog(Diagram diagram)
    {
        Title = "Redigera diagram";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound to the "BgBrush" resource rather than copied, so it follows
        // resource changes while the dialog is open.
        this[!BackgroundProperty] = Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(
            this, "BgBrush").ToBinding();

        // The combo box lists names in this array's order, so SelectedIndex maps back to a value
        // by indexing typer.
        var typer = Enum.GetValues<Diagramtyp>();
        var typ = new ComboBox
        {
            ItemsSource = typer.Select(Diagram.Namn).ToList(),
            SelectedIndex = Array.IndexOf(typer, diagram.Typ),
            Width = 260,
        };
        var rubrik = new TextBox { Text = diagram.Rubrik, Width = 260, PlaceholderText = "(ingen rubrik)" };
        var område = new TextBox { Text = diagram.Data.ToString(), Width = 260 };
        var kolumner = new RadioButton { Content = "Kolumner", GroupName = "serier", IsChecked = !diagram.SerierIRader };
        var rader = new RadioButton { Content = "Rader", GroupName = "serier", IsChecked = diagram.SerierIRader,
            Margin = new Thickness(16, 0, 0, 0) };
        var förklaring = new CheckBox { Content = "Visa förklaring", IsChecked = diagram.VisaFörklaring };
        var fel = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#C4453A")), IsVisible = false };

        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            // "A1:C13" gives "A1" and "C13"; a single "B5" gives one part used as both corners;
            // "A1:B2:C3" takes A1 and C3 and ignores the middle.
            var delar = (område.Text ?? "").Split(':');
            if (!CellAdress.FörsökTolka(delar[0], out var från)
                || !CellAdress.FörsökTolka(delar[^1], out var till))
            {
                fel.Text = "Skriv dataområdet som t.ex. A1:C13.";
                fel.IsVisible = true;
                return;
            }
            // The with expression builds a new diagram, leaving the object passed in untouched.
            Resultat = diagram with
            {
                Typ = typer[Math.Max(0, typ.SelectedIndex)],
                Rubrik = rubrik.Text?.Trim() ?? "",
                Data = new Område(från, till),
                SerierIRader = rader.IsChecked == true,
                VisaFörklaring = förklaring.IsChecked == true,
            };
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        var innehåll = new StackPanel { Margin = new Thickness(24, 20), Spacing = 12 };
        innehåll.Children.Add(new TextBlock { Text = "Redigera diagram", FontSize = 17, FontWeight = FontWeight.SemiBold });
        innehåll.Children.Add(Rad("Typ", typ));
        innehåll.Children.Add(Rad("Rubrik", rubrik));
        innehåll.Children.Add(Rad("Dataområde", område));
        innehåll.Children.Add(Rad("Serier i", new StackPanel { Orientation = Orientation.Horizontal, Children = { kolumner, rader } }));
        innehåll.Children.Add(förklaring);
        innehåll.Children.Add(fel);
        innehåll.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { ok, avbryt }
        });
        Content = innehåll;
    }

    /// <summary>
    /// Lays a label in a fixed 120-pixel column beside the control in the remaining width, which
    /// lines up all dialog rows; it sets the Grid column on the control passed in.
    /// </summary>
    internal static Control Rad(string text, Control c)
    {
        var rad = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*") };
        var rubrik = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        rad.Children.Add(rubrik);
        Grid.SetColumn(c, 1);
        rad.Children.Add(c);
        return rad;
    }
}
