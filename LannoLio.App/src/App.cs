using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using LannoLio.Core;
using LannoLio.Core.Installningar;
using LannoLio.Core.Moduler;
using LannoLio.Kalkyl;
using LannoLio.Presentera;
using LannoLio.Skriv;
using System;
using System.IO;

namespace LannoLio.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Byter i förhand och visar direkt, utan att starta om
    public static void SättTema(string tema)
    {
        ThemeVariant variant;
        switch (tema)
        {
            case "Mörkt": variant = ThemeVariant.Dark; break;
            case "System": variant = ThemeVariant.Default; break;
            default: variant = ThemeVariant.Light; break;
        }
        Application.Current!.RequestedThemeVariant = variant;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        SättTema(Inställningar.Nuvarande.Tema);
        ModulRegister.Registrera(new KalkylModul());
        ModulRegister.Registrera(new SkrivModul());
        ModulRegister.Registrera(new PresenteraModul());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var fönster = new MainWindow();
            desktop.MainWindow = fönster;
            Logg.Info($"{AppInfo.Namn} {AppInfo.Version} startade");

            // Filer som låg till när programmet startades, öppnas i fönstret när det syns
            // (rutan om en okänd filtyp kan inte visas över ett fönster som inte syns än)
            fönster.Opened += async (_, _) =>
            {
                foreach (var fil in desktop.Args ?? Array.Empty<string>())
                    if (File.Exists(fil)) await fönster.ÖppnaSökvägAsync(fil);
            };

            // Läggs filer till när programmet redan är igång, i fönstret som redan
            // finns - inte ett nytt
            EnInstans.Lyssna(filer => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                if (fönster.WindowState == Avalonia.Controls.WindowState.Minimized)
                    fönster.WindowState = Avalonia.Controls.WindowState.Normal;
                fönster.Activate();
                foreach (var fil in filer) await fönster.ÖppnaSökvägAsync(fil);
            }));
        }
        base.OnFrameworkInitializationCompleted();
    }
}
