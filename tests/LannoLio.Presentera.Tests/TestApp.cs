using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(LannoLio.Presentera.Tests.TestApp))]

namespace LannoLio.Presentera.Tests;

/// Ett program utan skärm med Fluent-temat och Cores ikoner, som i App.axaml; Skia ritar, så att
/// bilderna kan rastreras till PDF.
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LannoLio.Core"))
            { Source = new Uri("avares://LannoLio.Core/src/Ui/Ikoner.axaml") });
    }
}
