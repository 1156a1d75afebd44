using Avalonia.Platform;
using LannoLio.Core.Installningar;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LannoLio.App;

// Uppgifter om programmet: namn, versionsnummer, när det byggdes.
public static class AppInfo
{
    public const string Webbsida = "https://utvecklare.example/program/lannolio/";
    public const string NyheterSida = "https://utvecklare.example/program/lannolio/#nytt";

    public static string Namn => "LannoLio";
    public static string DataMapp => Datamapp.Sökväg;

    // Versionsnumret, utan + och det som kommer efter.
    private static readonly Assembly Asm = typeof(AppInfo).Assembly;

    public static string Version { get; } = LäsVersion();

    public static string VisningsVersion => $"v{Version}";

    public static string Copyright =>
        Asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    public static string Beskrivning =>
        Asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

    public static string Körmiljö => RuntimeInformation.FrameworkDescription;

    /// <summary>
    /// ToString(3) keeps only major.minor.build of the Avalonia assembly version.
    /// </summary>
    public static string Avalonia =>
        typeof(global::Avalonia.Application).Assembly.GetName().Version?.ToString(3) ?? "";

    private static string LäsVersion()
    {
        var info = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Build metadata after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2".
            int plus = info.IndexOf('+');
            return plus >= 0 ? info.Substring(0, plus) : info;
        }
        var v = Asm.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    // Byggtid, eftersom .NET inte sparar när programfilen byggdes. Programfilens
    // ändringstid används istället.
    public static DateTime Byggd { get; } = LäsByggdatum();

    private static DateTime LäsByggdatum()
    {
        try
        {
            var sökväg = Environment.ProcessPath;
            // With no process path, or if reading the file time throws, the current time is used,
            // so Byggd never throws.
            return string.IsNullOrEmpty(sökväg) ? DateTime.Now : File.GetLastWriteTime(sökväg);
        }
        catch { return DateTime.Now; }
    }
}
