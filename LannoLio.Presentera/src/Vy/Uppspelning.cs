/*
 * Plays a slideshow fullscreen on its own copy, so later edits to the original leave the running
 * show unchanged. Keys and clicks move one index through the slides. One step past the last slide
 * shows an end message, and stepping forward from there closes the window. Each window resize
 * rescales the slide area so the 1280 × 720 canvas fits with its aspect ratio kept.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace LannoLio.Presentera.Vy;

/// <summary>Bildspel i helskärm – ett fönster, vektoraren skalar rent. Högerklick tillbaka.</summary>
internal sealed class Uppspelning : Window
{
    private readonly Modell.Bildspel _spel;
    private readonly BildYta _yta;
    private readonly TextBlock _slut;
    private int _bild;

    public Uppspelning(Modell.Bildspel spel, int från)
    {
        _spel = spel.Kopia();
        // The model always holds at least one slide, so Count - 1 is never negative; a start index
        // out of range lands on the first or last slide.
        _bild = Math.Clamp(från, 0, _spel.Bilder.Count - 1);
        Title = "Presentation";
        Background = Brushes.Black;
        WindowState = WindowState.FullScreen;
        Cursor = new Cursor(StandardCursorType.None);

        _yta = new BildYta { Tema = Modell.Teman.Hämta(_spel.Tema), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _slut = new TextBlock { Text = "Slut på bildspelet – klicka eller tryck på en tangent för att avsluta", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        Content = new Panel { Children = { _yta, _slut } };

        SizeChanged += (_, e) => Anpassa(e.NewSize);
        // The right button steps back and any other button steps forward.
        PointerPressed += (_, e) => Gå(e.GetCurrentPoint(this).Properties.IsRightButtonPressed ? -1 : 1);
        PointerMoved += (_, _) => Cursor = Cursor.Default;
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Right or Key.Down or Key.Space or Key.Enter or Key.PageDown or Key.N: Gå(1); break;
                case Key.Left or Key.Up or Key.Back or Key.PageUp or Key.P: Gå(-1); break;
                case Key.Home: _bild = 0; Visa(); break;
                case Key.End: _bild = _spel.Bilder.Count - 1; Visa(); break;
                default: return;
            }
            e.Handled = true;
        };
        Visa();
    }

    private void Anpassa(Size storlek)
    {
        // Uses the scale of the tighter side: a 1920 × 1200 window gives min(1.5, 1.67) = 1.5, so
        // the area is 1920 × 1080, centred with bars above and below.
        var s = Math.Min(storlek.Width / Modell.Bildspel.Bredd, storlek.Height / Modell.Bildspel.Höjd);
        _yta.Width = Modell.Bildspel.Bredd * s;
        _yta.Height = Modell.Bildspel.Höjd * s;
        _yta.InvalidateVisual();
    }

    private void Gå(int steg)
    {
        // On the end screen, forward closes the window and back returns to the last slide.
        if (_bild >= _spel.Bilder.Count) { if (steg > 0) Close(); else { _bild = _spel.Bilder.Count - 1; Visa(); } return; }
        // Only the lower end is clamped, so stepping forward from the last slide reaches Count,
        // which is the end screen.
        _bild = Math.Max(0, _bild + steg);
        Visa();
    }

    private void Visa()
    {
        var slut = _bild >= _spel.Bilder.Count;
        _slut.IsVisible = slut;
        _yta.IsVisible = !slut;
        if (!slut) _yta.Bild = _spel.Bild(_bild);
        _yta.InvalidateVisual();
    }
}
