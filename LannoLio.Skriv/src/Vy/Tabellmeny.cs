/*
 * Builds the table UI pieces: a hover grid for choosing a new table's size, flat lists of table
 * commands and styles, a cell-colour picker, and a context menu that combines them. Every action
 * is handed to the Redigerare passed in, and each list reads that editor's state when it is built,
 * so a list reflects the cursor only as of that moment. The size grid keeps its squares, brushes
 * and heading in one shared Rutnätsläge object that the pointer handlers update. The context menu
 * reuses Kommandon, Stilar and Tabellutseende.Cellfärger, wrapping every entry through Post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>Tabellverktygets storleksväljare, kommandon och högerklicksmeny</summary>
internal static class Tabellmeny
{
    /// <summary>
    /// Grid limits: the picker offers at most 8 rows by 10 columns, and Markera loops over exactly
    /// this range.
    /// </summary>
    public const int MaxRader = 8;
    public const int MaxKolumner = 10;

    /// <summary>En snabb rutnätsväljare för tabellens storlek: rutorna markeras med musen
    /// och ett klick väljer rader och kolumner</summary>
    public static Control Rutnätsväljare(Action<int, int> välj)
    {
        // One shared state object lets every square's handlers repaint the whole grid and the
        // heading.
        Rutnätsläge läge = new() { välj = välj };
        TextBlock text = new() { Text = "Infoga tabell", Margin = new(2, 0, 0, 6), FontWeight = FontWeight.SemiBold };
        läge.text = text;
        Grid rutnät = new();
        for (int kk = 0; kk < MaxKolumner; kk++) rutnät.ColumnDefinitions.Add(new(GridLength.Auto));
        for (int rr = 0; rr < MaxRader; rr++) rutnät.RowDefinitions.Add(new(GridLength.Auto));
        // Indexed [row, column] from zero, matching the Grid placement below.
        läge.rutor = new Border[MaxRader, MaxKolumner];
        läge.tom = new SolidColorBrush(Colors.White);
        läge.vald = new SolidColorBrush(Color.Parse("#CFE0EE"));
        läge.kant = new SolidColorBrush(Color.Parse("#9AA7B3"));
        läge.valdKant = new SolidColorBrush(Color.Parse("#2E6F9E"));
        for (int rr = 0; rr < MaxRader; rr++)
            for (int kk = 0; kk < MaxKolumner; kk++)
            {
                // Fresh one-based copies on each iteration, so every lambda captures its own size;
                // the square at rr=1, kk=2 reports 2 rows by 3 columns.
                int r = rr + 1, k = kk + 1;
                Border ruta = new()
                {
                    Width = 16, Height = 16, Margin = new(1),
                    BorderThickness = new(1), Background = läge.tom, BorderBrush = läge.kant,
                    Cursor = new(StandardCursorType.Hand)
                };
                // Hovering highlights the rectangle from the top-left corner to this square.
                ruta.PointerEntered += (_, _) => läge.Markera(r, k);
                // The choice is made on release, and marking the event handled keeps it from
                // bubbling to parent controls.
                ruta.PointerReleased += (_, e) => { läge.välj(r, k); e.Handled = true; };
                Grid.SetRow(ruta, rr);
                Grid.SetColumn(ruta, kk);
                rutnät.Children.Add(ruta);
                läge.rutor[rr, kk] = ruta;
            }
        // Leaving the grid clears all highlights and restores the heading through the zero case in
        // Markera.
        rutnät.PointerExited += (_, _) => läge.Markera(0, 0);
        return new StackPanel { Children = { text, rutnät } };
    }

    /// <summary>Tabellens kommandon för cellen där markören står</summary>
    public static (string namn, Action gör)[] Kommandon(Redigerare red) =>
    [
        ("Infoga rad ovanför", () => red.InfogaRad(false)),
        ("Infoga rad nedanför", () => red.InfogaRad(true)),
        ("Infoga kolumn till vänster", () => red.InfogaKolumn(false)),
        ("Infoga kolumn till höger", () => red.InfogaKolumn(true)),
        .. red.KanSammanfoga ? new (string, Action)[] { ("Sammanfoga celler", red.SammanfogaCeller) } : [],
        .. red.KanDela ? new (string, Action)[] { ("Dela cell", red.DelaCeller) } : [],
        ((red.AktuellCell?.Tabell.Rubrikrad ?? false) ? "Ta bort rubrikrad" : "Första raden är rubrikrad", red.VäxlaRubrikrad),
        .. red.HarSummarad ? new (string, Action)[] { ("Ta bort summarad", red.TaBortSummarad) }
            : red.KanSummarad ? new (string, Action)[] { ("Lägg till summarad", () => red.LäggTillSummarad()) } : [],
        ("Ta bort rad", red.TaBortRad),
        ("Ta bort kolumn", red.TaBortKolumn),
        ("Ta bort tabell", red.TaBortTabell),
    ];

    /// <summary>Tabellstilerna med cellens gällande val markerat</summary>
    public static (string namn, bool gäller, Action gör)[] Stilar(Redigerare red) =>
        [.. Enum.GetValues<Tabellstil>().Select(st => (Tabellutseende.Namn(st), red.AktuellCell?.Tabell.Stil == st, (Action)(() => red.SättTabellstil(st))))];

    /// <summary>Rutor för cellens bakgrundsfärg; ⌀-rutan tar bort färgen</summary>
    public static Control Färgväljare(Redigerare red, Action efter)
    {
        WrapPanel rutor = new() { Orientation = Orientation.Horizontal, MaxWidth = 220 };
        // A null colour entry means no colour: it shows white with a ⌀ glyph and passes null to
        // SättCellfärg.
        foreach (var (namn, färg) in Tabellutseende.Cellfärger)
        {
            Button ruta = new()
            {
                Width = 22, Height = 22, Margin = new(2), Padding = new(0),
                Background = färg is { } f ? new SolidColorBrush(Color.FromUInt32(f)) : Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#9AA7B3")), BorderThickness = new(1),
                Content = färg is null ? new TextBlock { Text = "⌀", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null
            };
            ToolTip.SetTip(ruta, namn);
            // The colour is applied first and efter runs afterwards, so callers react to the
            // finished change.
            ruta.Click += (_, _) => { red.SättCellfärg(färg); efter(); };
            rutor.Children.Add(ruta);
        }
        return rutor;
    }

    /// <summary>Högerklicksmenyn: urklippskommandon och, när markören står i en tabellcell,
    /// tabellens kommandon, stilar och cellfärger</summary>
    public static ContextMenu Högerklick(DokumentYta yta, Redigerare red, IEnumerable<Control>? först = null)
    {
        // Caller-supplied items, if any, come before the clipboard entries; cut and copy are
        // disabled without a selection, while paste is always enabled.
        List<Control> poster = new(först ?? [])
        {
            Post("Klipp ut", () => yta.KopieraAsync(true), red.HarMarkering, "Ctrl+X"),
            Post("Kopiera", () => yta.KopieraAsync(false), red.HarMarkering, "Ctrl+C"),
            Post("Klistra in", () => yta.KlistraInAsync(), true, "Ctrl+V")
        };
        // Table entries are added only when the cursor stands in a table cell.
        if (red.AktuellCell is not null)
        {
            poster.Add(new Separator());
            foreach (var (namn, gör) in Kommandon(red)) poster.Add(Post(namn, gör, true));
            var stilar = Stilar(red);
            // The style currently applied to the cell's table gets a check-mark prefix.
            MenuItem stilmeny = new() { Header = "Tabellstil", ItemsSource = stilar.Select(x => Post((x.gäller ? "✓ " : "") + x.namn, x.gör, true)).ToList() };
            var färger = Tabellutseende.Cellfärger;
            // Unlike Färgväljare, this submenu lists colours by name only and runs no follow-up
            // action.
            MenuItem färgmeny = new()
            {
                Header = "Cellfärg",
                ItemsSource = färger.Select(x => Post(x.Namn, () => red.SättCellfärg(x.Färg), true)).ToList()
            };
            poster.Add(stilmeny);
            poster.Add(färgmeny);
        }
        return new ContextMenu { ItemsSource = poster };
    }

    /// <summary>En kontextmenypost — snabbtangenten visas av menyn ur InputGesture</summary>
    private static MenuItem Post(string text, Action gör, bool aktiv, string? tangent = null)
    {
        // The gesture is only displayed beside the text; a null key string leaves the item without
        // one.
        MenuItem post = new() { Header = text, IsEnabled = aktiv, InputGesture = tangent is null ? null : KeyGesture.Parse(tangent) };
        post.Click += (_, _) => gör();
        return post;
    }

    /// <summary>Rutnätsväljarens tillstånd: rutorna, penslarna och rubriktexten</summary>
    private sealed class Rutnätsläge
    {
        /// <summary>
        /// Filled in by Rutnätsväljare before any handler can run, hence the null-forgiving
        /// defaults.
        /// </summary>
        public Border[,] rutor = null!;
        public SolidColorBrush vald = null!;
        public SolidColorBrush tom = null!;
        public SolidColorBrush valdKant = null!;
        public SolidColorBrush kant = null!;
        public TextBlock text = null!;
        public Action<int, int> välj = null!;

        /// <summary>Markerar rutorna upp till angivet antal rader och kolumner; 0 återställer rubriken</summary>
        public void Markera(int rader, int kolumner)
        {
            // Every square is repainted on each call, so earlier highlights never linger.
            for (int r = 0; r < MaxRader; r++)
                for (int k = 0; k < MaxKolumner; k++)
                {
                    // Zero-based cell (r, k) lies inside the rectangle when it is below both
                    // counts; Markera(2, 3) marks rows 0–1 and columns 0–2, six squares.
                    bool markerad = r < rader && k < kolumner;
                    rutor[r, k].Background = markerad ? vald : tom;
                    rutor[r, k].BorderBrush = markerad ? valdKant : kant;
                }
            // The heading puts columns first, so Markera(2, 3) reads "Tabell 3 × 2"; zero rows
            // restores the default text.
            text.Text = rader == 0 ? "Infoga tabell" : $"Tabell {kolumner} × {rader}";
        }
    }
}
