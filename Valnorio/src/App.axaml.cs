/*
 * Sets up the Avalonia desktop app: it loads the XAML, registers the FontAwesome icon provider,
 * and sets up the desktop lifetime once the framework is ready. Shutdown only happens when
 * requested, and exiting stops the crash hook thread. Startup work runs without being awaited.
 * CompleteStartupAsync initializes the view model and then deletes old temp files, logging any
 * failure instead of throwing it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;

public partial class DesktopApp : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Required for XAML <i:Icon> to resolve.
        IconProvider.Current.Register<FontAwesomeIconProvider>();

        ThemeManager.Info("Avalonia Initialize");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            RegisterCrashFileDialog();

            // Closing the last window no longer ends the app by itself; Shutdown must be called.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => CrashHandler.StopHookThread();

            _ = InitializeApplicationAsync(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async System.Threading.Tasks.Task CompleteStartupAsync(ScreenshotViewModel viewModel)
    {
        try
        {
            await viewModel.InitializeAsync();
            // Runs only if InitializeAsync succeeds; a failure there skips the cleanup.
            BackgroundTasks.DeleteOldTempFiles();

            Console.WriteLine("Async initialization completed");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Async initialization failed: {ex}");
        }
    }
}
