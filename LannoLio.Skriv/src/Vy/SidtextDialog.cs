/*
 * Builds a fixed-width modal window for editing the left, centre and right text of a page header
 * and a page footer, with six text boxes seeded from the two Sidtext values passed in. OK packs
 * the boxes into two new Sidtext values in Resultat and closes. Avbryt, Escape or closing the
 * window leaves Resultat null, so the caller reads it after the window closes to tell the outcomes
 * apart. Shortcut buttons fill or clear boxes without closing. The static helpers build the boxes,
 * rows, headings and shortcut buttons.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Skriv.Modell;

namespace LannoLio.Skriv.Vy;

/// <summary>Dialog för sidhuvud och sidfot.</summary>
internal sealed class SidtextDialog : Window
{
    /// <summary>
    /// Null until OK is clicked, so a caller can tell a cancel apart from a confirmed set of empty
    /// texts.
    /// </summary>
    public (Sidtext Huvud, Sidtext Fot)? Resultat { get; private set; }

    public SidtextDialog(Sidtext sidhuvud, Sidtext sidfot)
    {
        Title = "Sidhuvud och sidfot";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A binding rather than a one-time read, so the background follows later changes to the
        // BgBrush resource.
        this[!BackgroundProperty] = this.GetResourceObservable("BgBrush").ToBinding();

        TextBox hv = Fält(sidhuvud.Vänster, "Vänster"), hm = Fält(sidhuvud.Mitten, "Mitten"),
                hh = Fält(sidhuvud.Höger, "Höger");
        TextBox fv = Fält(sidfot.Vänster, "Vänster"), fm = Fält(sidfot.Mitten, "Mitten"),
                fh = Fält(sidfot.Höger, "Höger");

        var info = new TextBlock
        {
            Text = "{sida} blir sidnumret och {sidor} antalet sidor, t.ex. \"Sida {sida} av {sidor}\".",
            TextWrapping = TextWrapping.Wrap,
        };
        info.Classes.Add("muted");

        var ok = new Button
        {
            Content = "OK",
            MinWidth = 90,
            IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        ok.Classes.Add("primary");
        ok.Click += (_, _) =>
        {
            // Null box text becomes "", so the new Sidtext values never get null parts.
            Resultat = (new Sidtext(hv.Text ?? "", hm.Text ?? "", hh.Text ?? ""),
                        new Sidtext(fv.Text ?? "", fm.Text ?? "", fh.Text ?? ""));
            Close();
        };
        var avbryt = new Button
        {
            Content = "Avbryt",
            MinWidth = 90,
            IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        avbryt.Click += (_, _) => Close();

        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Sidhuvud och sidfot", FontSize = 17, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(info);
        panel.Children.Add(Rubrik("Sidhuvud"));
        panel.Children.Add(Rad(hv, hm, hh));
        panel.Children.Add(Rubrik("Sidfot"));
        panel.Children.Add(Rad(fv, fm, fh));
        // Each shortcut overwrites only the boxes it names. The first sets the footer centre to
        // "{sida}" and the second sets the footer right. All other boxes keep their text.
        panel.Children.Add(Rad(Snabb("Sidnummer nere i mitten", () => fm.Text = "{sida}"),
                               Snabb("Sida X av Y nere till höger", () => fh.Text = "Sida {sida} av {sidor}"),
                               Snabb("Töm allt", () =>
                               {
                                   foreach (TextBox t in new[] { hv, hm, hh, fv, fm, fh }) { t.Text = ""; }
                               })));
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { ok, avbryt },
        });
        Content = panel;
    }

    /// <summary>
    /// At 180 px, a row of three boxes with 8 px spacing is 556 px wide. That fits the 572 px left
    /// by the 620 px window minus 24 px margins on each side.
    /// </summary>
    internal static TextBox Fält(string text, string tips) => new() { Text = text, PlaceholderText = tips, Width = 180 };

    internal static StackPanel Rad(params Control[] c)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        p.Children.AddRange(c);
        return p;
    }

    internal static TextBlock Rubrik(string t)
    {
        // The -4 bottom margin cuts the panel's 10 px spacing below the heading to 6 px, tying the
        // heading to the row under it.
        var r = new TextBlock { Text = t.ToUpperInvariant(), Margin = new Thickness(0, 6, 0, -4) };
        r.Classes.Add("label");
        return r;
    }

    internal static Button Snabb(string text, Action gör)
    {
        var b = new Button { Content = text };
        // Wraps the parameterless action so it can serve as a Click handler, discarding the sender
        // and event arguments.
        b.Click += (_, _) => gör();
        return b;
    }
}
