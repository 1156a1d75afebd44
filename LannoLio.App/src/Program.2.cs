using Avalonia;
using LannoLio.Core;

namespace LannoLio.App;

/// Startpunkten.
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Logg.Fel("Oväntat fel", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Logg.Fel("Fel i bakgrunden", e.Exception);
            e.SetObserved();
        };

        // Öppnar man en fil när programmet redan är igång öppnas den i det fönster som redan finns
        // i stället för i ännu ett.
        if (!EnInstans.FörsökBliEnsam(args))
            return;

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
