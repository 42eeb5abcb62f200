using System;
using Avalonia;

public static class Program
{
    // Windows Forms (hotkey window, screen bounds) needs a single-threaded apartment.
    [STAThread]
    public static void Main(string[] args)
    {
        // The hotkey window is a Windows Forms form on Avalonia's UI thread: Avalonia's
        // synchronization context must stay in place there, or awaits resume on a Forms loop
        // that never runs.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DesktopApp>().UsePlatformDetect().LogToTrace();
}
