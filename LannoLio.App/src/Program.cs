/*
 * Installs process-wide error logging first, so even faults during startup are recorded, and then
 * starts the Avalonia desktop app only when the single-instance check lets this process go on.
 */
using Avalonia;
using LannoLio.Core;

namespace LannoLio.App;

static class Program
{
    /// <summary>
    /// STAThread gives the main thread a single-threaded apartment, which desktop UI on Windows
    /// expects.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Fel som inte fångas får aldrig slå ihjäl programmet tyst: de loggas.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Logg.Fel("Oväntat fel", e.ExceptionObject as Exception);
        // SetObserved marks the faulted task's exception as handled once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        { Logg.Fel("Fel i bakgrunden", e.Exception); e.SetObserved(); };

        // Dubbelklickar man ytterligare en fil ska den hamna i det programmet
        // som redan är öppet – inte i ett till. Fanns inget att skicka till
        // startar programmet som vanligt.
        if (!EnInstans.FörsökBliEnsam(args)) return;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();
}
