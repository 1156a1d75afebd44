/*
 * Provides the shared frame for rule windows: the constructor fixes the title and width, lets the
 * height follow the content and centres the window on its owner. Derived windows create their
 * controls with the static helpers and Avbryt. They then call Sätt to lay out a heading, the
 * content and a bottom row of buttons as the window's content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LannoLio.Kalkyl.Motor;

namespace LannoLio.Kalkyl.Vy;

/// <summary>
/// Det gemensamma skelettet för regelfönstren.
/// </summary>
internal abstract class Regelfönster : Window
{
    protected Regelfönster(string titel, double bredd)
    {
        Title = titel;
        Width = bredd;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("BgBrush"));
    }

    protected static TextBlock Rubrik(string t)
    {
        var r = new TextBlock { Text = t.ToUpperInvariant(), Margin = new Thickness(0, 8, 0, -2) };
        r.Classes.Add("label");
        return r;
    }

    protected static TextBlock Dämpad(string t)
    {
        var r = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        r.Classes.Add("muted");
        return r;
    }

    /// <summary>"cellen …" för en enda cell, annars "cellerna …".</summary>
    protected static string Celler(Område o) => o.ÄrEnCell ? $"cellen {o}" : $"cellerna {o}";

    /// <summary>Primär knapp som är standardknapp (Enter).</summary>
    protected static Button Primär(string text)
    {
        // Only the Enter default is wired here; the caller attaches its own Click handler.
        var b = new Button { Content = text, MinWidth = 90, IsDefault = true, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        b.Classes.Add("primary");
        return b;
    }

    /// <summary>
    /// Unlike the other helpers this is an instance method, because its click handler closes this
    /// window.
    /// </summary>
    protected Button Avbryt(string text = "Avbryt")
    {
        var b = new Button { Content = text, MinWidth = 90, IsCancel = true, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        b.Click += (_, _) => Close();
        return b;
    }

    /// <summary>
    /// Each call replaces Content entirely; innehåll is enumerated once, in order, below the
    /// heading.
    /// </summary>
    protected void Sätt(string rubrik, IEnumerable<Control> innehåll, Control? vänsterknapp,
        params Control[] knappar)
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(24, 20) };
        panel.Children.Add(new TextBlock { Text = rubrik, FontSize = 17, FontWeight = FontWeight.SemiBold });
        panel.Children.AddRange(innehåll);

        var rad = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The optional left button is docked left. The right-hand stack is added last, so under
        // DockPanel's default last-child fill it takes the remaining row width and aligns its
        // buttons to the right.
        if (vänsterknapp is not null)
        {
            DockPanel.SetDock(vänsterknapp, Dock.Left);
            rad.Children.Add(vänsterknapp);
        }
        var höger = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        höger.Children.AddRange(knappar);
        rad.Children.Add(höger);
        panel.Children.Add(rad);
        Content = panel;
    }
}
