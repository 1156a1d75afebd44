/*
 * Holds the border choices for cells as an enum numbered implicitly from zero.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LannoLio.Core.Ikoner;
using LannoLio.Core.Resurser;
using LannoLio.Kalkyl.Motor;
using LannoLio.Kalkyl.Motor.Excel;
using LannoLio.Kalkyl.Motor.Formler;

namespace LannoLio.Kalkyl.Vy;

public enum Kantval
{
    /// <summary>
    /// Zero member, so an unset Kantval means Alla rather than Ingen, which is last.
    /// </summary>
    Alla,
    Yttre,
    TjockYttre,
    Underkant,
    TjockUnderkant,
    DubbelUnderkant,
    Överkant,
    Vänster,
    Höger,
    Ingen,
}
