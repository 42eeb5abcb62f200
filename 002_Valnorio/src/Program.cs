using System;
using Avalonia;

public static class Program
{
    // Windows Forms (hotkey window, screen bounds) needs a single-threaded apartment.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DesktopApp>().UsePlatformDetect().LogToTrace();
}
