/*
 * Supplies the headless Avalonia application for the spreadsheet tests; the assembly attribute
 * makes the test runner start TestApp through BuildAvaloniaApp.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(LannoLio.Kalkyl.Tests.TestApp))]

namespace LannoLio.Kalkyl.Tests;

/// Ett program utan skärm med Fluent-temat och Cores ikoner, som i App.axaml.
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The icon dictionary is merged from the Core assembly, so views that look up its icons
        // find them.
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LannoLio.Core"))
            { Source = new Uri("avares://LannoLio.Core/src/Ui/Ikoner.axaml") });
    }
}
