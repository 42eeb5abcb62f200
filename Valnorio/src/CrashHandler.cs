using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

/// <summary>
/// Writes a crash file for every unhandled exception and hands its path to a hook thread, which
/// shows the crash dialog.
/// </summary>
public static class CrashHandler
{
    private static readonly BlockingCollection<string> _crashFiles = new();
    private static Thread? _hookThread;

    public static void Install(Action<string> showCrashFile)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception);
            e.SetObserved();
        };
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Report(e.Exception);
            e.Handled = true;
        };
        _hookThread = new Thread(() =>
        {
            foreach (var path in _crashFiles.GetConsumingEnumerable())
                showCrashFile(path);
        }) { IsBackground = true, Name = "CrashHook" };
        _hookThread.Start();
    }

    /// <summary>Writes the crash file and queues it for the dialog; returns its path.</summary>
    public static string Report(Exception? exception)
    {
        var folder = Path.Combine(SettingsStore.Folder, "crashes");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
        File.WriteAllText(path, $"{DateTime.Now:O}{Environment.NewLine}{exception}");
        Console.WriteLine($"Crash written to {path}");
        if (!_crashFiles.IsAddingCompleted)
            _crashFiles.Add(path);
        return path;
    }

    public static void StopHookThread()
    {
        _crashFiles.CompleteAdding();
        _hookThread?.Join(TimeSpan.FromSeconds(2));
    }
}
