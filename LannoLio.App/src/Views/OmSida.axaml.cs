/*
 * Fills the about page's text fields once, at construction, from AppInfo and the module register,
 * and opens a web page or the data folder through Systemet.Öppna when its buttons are clicked.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LannoLio.Core;
using LannoLio.Core.Moduler;

namespace LannoLio.App.Views;

/// <summary>Om-sidan: programmets beskrivning, version och länkar.</summary>
public partial class OmSida : UserControl
{
    public OmSida()
    {
        // This must run first, because the named fields set below only exist once the markup has
        // been loaded.
        InitializeComponent();
        BeskrivningText.Text = AppInfo.Beskrivning;
        VersionVärde.Text = AppInfo.Version;
        // Shows the build time as year-month-day with 24-hour time, to the minute.
        ByggdVärde.Text = $"{AppInfo.Byggd:yyyy-MM-dd HH:mm}";
        // Modules that are not yet available get " (kommer snart)" added, and names are joined
        // with comma and space. An empty register leaves the text empty.
        ModulerVärde.Text = string.Join(", ",
            ModulRegister.Alla.Select(m => m.ÄrTillgänglig ? m.Namn : m.Namn + " (kommer snart)"));
        KörmiljöVärde.Text = AppInfo.Körmiljö;
        AvaloniaVärde.Text = AppInfo.Avalonia;
        DataVärde.Text = AppInfo.DataMapp;
        CopyrightVärde.Text = AppInfo.Copyright;
    }

    private void Webbsida_Click(object? sender, RoutedEventArgs e)
        => Systemet.Öppna("https://exempelforetag.example/program/lannolio/");

    private void Nyheter_Click(object? sender, RoutedEventArgs e)
        => Systemet.Öppna("https://exempelforetag.example/program/lannolio/#nytt");

    /// <summary>
    /// Opens the same path that is shown in DataVärde.
    /// </summary>
    private void Datamapp_Click(object? sender, RoutedEventArgs e)
        => Systemet.Öppna(AppInfo.DataMapp);
}
