using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>Metodband till <see cref="DokumentYta"/>: kommandon för markerad tabell — på högerklick — och storleksväljare för en ny.</summary>
internal static class Tabellmeny
{
    /// <summary>Rutnätets fasta storleksspann.</summary>
    public const int MaxRader = 8, MaxKolumner = 10;

    /// <summary>Kommandona för den tabell som markören står i (beställningen i menyn).</summary>
    public static (string, Action)[] Kommandon(Redigerare red) =>
    [
        ("Infoga rad ovanför", () => red.InfogaRad(false)),
        ("Infoga rad nedanför", () => red.InfogaRad(true)),
        ("Infoga kolumn till vänster", () => red.InfogaKolumn(false)),
        ("Infoga kolumn till höger", () => red.InfogaKolumn(true)),
        ("Ta bort rad", red.TaBortRad),
        ("Ta bort kolumn", red.TaBortKolumn),
        ("Ta bort tabell", red.TaBortTabell)
    ];

    /// <summary>Ett rutnät med 8 rader × 10 kolumner där rutorna fram till den under pekaren markeras blått; ett musklick väljer storleken.</summary>
    public static Control Rutnätsväljare(Action<int, int> välj)
    {
        var text = new TextBlock { Text = "Infoga tabell", Margin = new Thickness(2, 0, 0, 6), FontWeight = FontWeight.SemiBold };
        var nät = new Grid();
        for (var k = 0; k < MaxKolumner; k++) nät.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (var r = 0; r < MaxRader; r++) nät.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var rutor = new Border[MaxRader, MaxKolumner];
        var tom = new SolidColorBrush(Colors.White);
        var vald = new SolidColorBrush(Color.Parse("#CFE0EE"));
        var kant = new SolidColorBrush(Color.Parse("#9AA7B3"));
        var valdKant = new SolidColorBrush(Color.Parse("#2E6F9E"));
        void Markera(int rader, int kolumner)
        {
            for (var r = 0; r < MaxRader; r++)
                for (var k = 0; k < MaxKolumner; k++)
                {
                    var i = r < rader && k < kolumner;
                    rutor[r, k].Background = i ? vald : tom;
                    rutor[r, k].BorderBrush = i ? valdKant : kant;
                }
            text.Text = rader == 0 ? "Infoga tabell" : $"Tabell {kolumner} × {rader}";
        }
        for (var r = 0; r < MaxRader; r++)
            for (var k = 0; k < MaxKolumner; k++)
            {
                int rr = r + 1, kk = k + 1;   // ordningstal (1-baserade) för den storlek tabellen får
                var ruta = new Border
                {
                    Width = 16, Height = 16, Margin = new Thickness(1),
                    BorderThickness = new Thickness(1), Background = tom, BorderBrush = kant,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                ruta.PointerEntered += (_, _) => Markera(rr, kk);
                ruta.PointerReleased += (_, e) => { välj(rr, kk); e.Handled = true; };
                Grid.SetRow(ruta, r);
                Grid.SetColumn(ruta, k);
                nät.Children.Add(ruta);
                rutor[r, k] = ruta;
            }
        nät.PointerExited += (_, _) => Markera(0, 0);
        return new StackPanel { Children = { text, nät } };
    }

    /// <summary>Högerklicksmenyn — urklippskommandona först; med
    /// markörtangenterna kan en insättningspunkt ändå stå i en cell, varför tabellkommandona
    /// visas under en avgränsare bara om markören faktiskt är i en tabell.
    /// <paramref name="först"/> ska stå först, före urklippskommandona.</summary>
    public static ContextMenu Högerklick(
        DokumentYta yta, Redigerare red, IEnumerable<Control>? först = null)
    {
        var poster = new List<Control>(först ?? [])
        {
            Post("Klipp ut", () => yta.KopieraAsync(true), red.HarMarkering, "Ctrl+X"),
            Post("Kopiera", () => yta.KopieraAsync(false), red.HarMarkering, "Ctrl+C"),
            Post("Klistra in", () => yta.KlistraInAsync(), true, "Ctrl+V")
        };
        if (red.AktuellCell is not null)
        {
            poster.Add(new Separator());
            foreach (var (namn, gör) in Kommandon(red))
                poster.Add(Post(namn, gör, aktiv: true));
        }
        return new ContextMenu { ItemsSource = poster };
    }

    private static MenuItem Post(string text, Action gör, bool aktiv, string? tangent = null)
    {
        var post = new MenuItem { Header = text, IsEnabled = aktiv, InputGesture = tangent is null ? null : KeyGesture.Parse(tangent) };
        post.Click += (_, _) => gör();
        return post;
    }
}
