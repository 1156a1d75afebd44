/*
 * A modal window for placing the page number: it reads the current header and footer texts to
 * preselect where the number sits and how it looks, and keeps the first-page check boxes
 * consistent with each other. OK strips every part containing "{sida}" from both texts and then
 * writes the chosen appearance into one part of the header or the footer. "Ta bort sidnummer"
 * returns both texts stripped, together with Sidnumrering.Standard. Resultat stays null when the
 * window is closed with Avbryt or otherwise, so the caller must check it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// Dialog för sidnumren: var de står (överst/nederst, vänster/mitten/höger),
/// utseende ("1" / "Sida 1" / "Sida 1 av 3"), om de ska döljas på första
/// sidan och om första sidan ska räknas. Returnerar den nya
/// sidhuvudstexten och sidfotstexten med sidnummer-taggar, plus ett
/// <see cref="Sidnumrering"/>.
internal sealed class Sidnummerdialog : Window
{
    /// <summary>
    /// The order must match the utseenden radio buttons: Hitta maps a part's trimmed text to an
    /// index here, and OK maps the checked button's index back to the tag text.
    /// </summary>
    private static readonly string[] Utseenden = ["{sida}", "Sida {sida}", "Sida {sida} av {sidor}"];

    public (Sidtext Sidhuvud, Sidtext Sidfot, Sidnumrering Numrering)? Resultat { get; private set; }

    public Sidnummerdialog(Sidtext sidhuvud, Sidtext sidfot, Sidnumrering numrering)
    {
        Title = "Sidnummer";
        Width = 470; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        // When neither text contains "{sida}", the dialog preselects the footer (överst false),
        // the middle part (1) and "Sida {sida}" (1).
        var (överst, del, utseende) = Hitta(sidhuvud, sidfot) ?? (false, 1, 1);

        // Both buttons share the group "plats", so checking one unchecks the other.
        var ÖverstVal = Val("Överst på sidan", "plats", överst);
        var NederstVal = Val("Nederst på sidan", "plats", !överst);
        var delar = new[] { Val("Vänster", "del", del == 0), Val("Mitten", "del", del == 1), Val("Höger", "del", del == 2) };
        var utseenden = new[] { Val("1", "utseende", utseende == 0), Val("Sida 1", "utseende", utseende == 1), Val("Sida 1 av 3", "utseende", utseende == 2) };
        var dölj = new CheckBox { Content = "Inget sidnummer på första sidan (försättsblad eller brev)", IsChecked = numrering.DöljPåFörstaSidan };
        // Inverted from RäknaFörstaSidan, and inverted back when the result is built on OK.
        var räknaInte = new CheckBox { Content = "… och börja räkna från sida 2 (den får nummer 1)", IsChecked = !numrering.RäknaFörstaSidan, Margin = new(24, 0, 0, 0) };
        var anmärkning = new TextBlock { Text = "\u201dSida 1 av 3\u201d går inte att välja när första sidan inte räknas – Word och LibreOffice räknar alltid alla sidor i \u201dav 3\u201d.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new(24, 0, 0, 0) };
        anmärkning.Classes.Add("muted");
        // "Not counting the first page" only makes sense while it is hidden, so unchecking dölj
        // also clears räknaInte. While the first page is not counted, "Sida 1 av 3" is disabled,
        // and if it was chosen the choice moves to "Sida 1".
        void Tillstånd()
        {
            räknaInte.IsEnabled = dölj.IsChecked == true;
            if (dölj.IsChecked != true) räknaInte.IsChecked = false;
            var inteRäknad = räknaInte.IsChecked == true;
            utseenden[2].IsEnabled = !inteRäknad;
            if (inteRäknad && utseenden[2].IsChecked == true) utseenden[1].IsChecked = true;
            anmärkning.IsVisible = inteRäknad;
        }
        dölj.IsCheckedChanged += (_, _) => Tillstånd();
        räknaInte.IsCheckedChanged += (_, _) => Tillstånd();
        // Applied once at start so that loaded settings are consistent too, e.g. RäknaFörstaSidan
        // false with DöljPåFörstaSidan false ends with räknaInte cleared.
        Tillstånd();

        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            var nummerUtseende = Utseenden[Array.FindIndex(utseenden, v => v.IsChecked == true)];
            var nummerDel = Array.FindIndex(delar, v => v.IsChecked == true);
            // Removing the tags from both texts first keeps a number from being left behind when
            // it moves between header and footer.
            var nyttSidhuvud = UtanSidnummer(sidhuvud);
            var nyttSidfot = UtanSidnummer(sidfot);
            // MedDel replaces the whole chosen part, including any other text that part held.
            if (ÖverstVal.IsChecked == true) nyttSidhuvud = MedDel(nyttSidhuvud, nummerDel, nummerUtseende);
            else nyttSidfot = MedDel(nyttSidfot, nummerDel, nummerUtseende);
            Resultat = (nyttSidhuvud, nyttSidfot, new(dölj.IsChecked == true, räknaInte.IsChecked != true));
            Close();
        };
        var ta_bort = new Button { Content = "Ta bort sidnummer" };
        ta_bort.Click += (_, _) =>
        {
            // Only parts containing "{sida}" are emptied; other header and footer text is kept.
            Resultat = (UtanSidnummer(sidhuvud), UtanSidnummer(sidfot), Sidnumrering.Standard);
            Close();
        };
        var avbryt = new Button { Content = "Avbryt", MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        avbryt.Click += (_, _) => Close();

        var knapprad = new DockPanel { Margin = new(0, 12, 0, 0) };
        // The last child of a DockPanel fills the remaining space, so OK and Avbryt end up
        // right-aligned opposite this button.
        DockPanel.SetDock(ta_bort, Dock.Left);
        knapprad.Children.Add(ta_bort);
        knapprad.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, avbryt } });

        var stack = new StackPanel { Margin = new(24, 20), Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = "Sidnummer", FontSize = 17, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(Rubrik("Var"));
        stack.Children.Add(Rad(ÖverstVal, NederstVal));
        stack.Children.Add(Rad(delar));
        stack.Children.Add(Rubrik("Utseende"));
        stack.Children.Add(Rad(utseenden));
        stack.Children.Add(Rubrik("Första sidan"));
        stack.Children.Add(dölj);
        stack.Children.Add(räknaInte);
        stack.Children.Add(anmärkning);
        stack.Children.Add(knapprad);
        Content = stack;
    }

    internal static RadioButton Val(string text, string grupp, bool vald) => new() { Content = text, GroupName = grupp, IsChecked = vald, Margin = new(0, 0, 16, 0) };
    internal static StackPanel Rad(params Control[] c) { var r = new StackPanel { Orientation = Orientation.Horizontal }; r.Children.AddRange(c); return r; }
    internal static TextBlock Rubrik(string t) { var r = new TextBlock { Text = t.ToUpperInvariant(), Margin = new(0, 8, 0, -2) }; r.Classes.Add("label"); return r; }

    /// Hittar var sidnumret sitter i sidhuvudet eller sidfoten (returnerar
    /// om rutan sitter i sidhuvudet) och i vilken del och med vilket
    /// utseende.
    private static (bool överst, int del, int utseende)? Hitta(Sidtext huvud, Sidtext fot)
    {
        // The header is searched before the footer and the parts from left to right; the first
        // part containing "{sida}" wins.
        foreach (var (rad, överst) in new (Sidtext, bool)[] { (huvud, true), (fot, false) })
        {
            var delar = new[] { rad.Vänster, rad.Mitten, rad.Höger };
            for (var i = 0; i < 3; i++)
                if (delar[i].Contains("{sida}"))
                {
                    // A part whose text is not exactly one of Utseenden, such as "- {sida} -", is
                    // shown as appearance 1; "Sida {sida} av {sidor}" gives 2.
                    var u = Array.IndexOf(Utseenden, delar[i].Trim());
                    return (överst, i, u < 0 ? 1 : u);
                }
        }
        return null;
    }

    /// Tar bort alla sidnummer-taggar i en sidhuvudsrad.
    private static Sidtext UtanSidnummer(Sidtext t) => new(
        t.Vänster.Contains("{sida}") ? "" : t.Vänster,
        t.Mitten.Contains("{sida}") ? "" : t.Mitten,
        t.Höger.Contains("{sida}") ? "" : t.Höger);

    /// <summary>
    /// Any value other than 0 or 1 writes the right part, so 2 and -1 (no part checked) both end up
    /// there.
    /// </summary>
    private static Sidtext MedDel(Sidtext t, int del, string text) => del switch
    {
        0 => t with { Vänster = text },
        1 => t with { Mitten = text },
        _ => t with { Höger = text }
    };
}
