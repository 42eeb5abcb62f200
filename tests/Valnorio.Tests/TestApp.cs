using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Valnorio.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valnorio.Tests;

/// <summary>Headless app with the Fluent theme and a desktop lifetime; settings go to a temp folder of the run.</summary>
public static class TestApp
{
    [ModuleInitializer]
    internal static void IsolateSettings()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("valnorio-tests").FullName);
        // As Program.Main does: the hotkey form must not replace the UI thread's context.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private sealed class TestApplication : Application
    {
        public override void RegisterServices()
        {
            ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
            base.RegisterServices();
        }

        public override void Initialize() => Styles.Add(new FluentTheme());
    }

    /// <summary>Makes <paramref name="window"/> the main window, as DesktopApp does after sign-in.</summary>
    public static T ShowAsMainWindow<T>(T window) where T : Window
    {
        ((ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow = window;
        window.Show();
        return window;
    }

    public static void ResetSettings()
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        foreach (var file in new[] { "settings.json", "history.json" })
            File.Delete(Path.Combine(SettingsStore.Folder, file));
    }
}

/// <summary>The stand-in server in this process, on a free port of 127.0.0.1.</summary>
public static class TestServer
{
    public const string Email = "user@example.com";
    public const string Password = "secret";

    public static string Data { get; } = Directory.CreateTempSubdirectory("valnorio-server").FullName;

    private static readonly Lazy<string> BaseUrl = new(() =>
    {
        var app = ValnorioServer.Build(["--urls", "http://127.0.0.1:0", "--email", Email, "--password", Password, "--data", Data]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    public static string Start() => BaseUrl.Value;
}
