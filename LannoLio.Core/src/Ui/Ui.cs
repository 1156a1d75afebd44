/*
 * Factory helpers that build common Avalonia controls and tag them with style classes such as
 * card, badge and primary so the theme's styles apply. They also look up icon geometries among the
 * application's resources. Each helper returns a new control and keeps no state.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;

namespace LannoLio.Core.Ui;

/// <summary>
/// Små fabriker för vanliga byggstenar – mest för att temat och ikonerna ska se enhetliga ut.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Wrapping is always on, and each extra class name is added in the order given.
    /// </summary>
    public static TextBlock Text(string text, params string[] classes)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        foreach (var c in classes) t.Classes.Add(c);
        return t;
    }

    public static Border Card(Control child, params string[] classes)
    {
        var b = new Border { Child = child };
        b.Classes.Add("card");
        foreach (var c in classes) b.Classes.Add(c);
        return b;
    }

    public static PathIcon Ikon(Geometry data, double storlek = 16, IBrush? färg = null)
    {
        // Width and height both take storlek, so the icon is square; with no colour given,
        // Foreground is left unset for styles to decide.
        var i = new PathIcon { Data = data, Width = storlek, Height = storlek };
        if (färg is not null) i.Foreground = färg;
        return i;
    }

    public static Geometry Geometri(string nyckel)
    {
        // Throws rather than returning null, both when no application is running and when the key
        // is missing or holds something other than a Geometry.
        return Avalonia.Application.Current?.TryGetResource(nyckel, null, out var obj) == true && obj is Geometry g ? g
            : throw new InvalidOperationException($"Ikonen '{nyckel}' finns inte i Ikoner.axaml.");
    }

    /// <summary>Rundad, tonad ikonsockel.</summary>
    public static Border IconBubble(Geometry ikon, Color färg, double storlek = 40) => new()
    {
        Width = storlek, Height = storlek,
        CornerRadius = new CornerRadius(storlek * 0.3),
        Background = new SolidColorBrush(färg, 0.14),
        VerticalAlignment = VerticalAlignment.Top,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = Ikon(ikon, storlek * 0.5, new SolidColorBrush(färg))
    };

    public static Border Badge(string text, bool accent = false)
    {
        var b = new Border { Child = new TextBlock { Text = text } };
        b.Classes.Add("badge");
        if (accent) b.Classes.Add("accent");
        return b;
    }

    public static Button Knapp(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click, bool primary = false)
    {
        var k = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center };
        if (primary) k.Classes.Add("primary");
        k.Click += click;
        return k;
    }
}
