/*
 * Routes tray-menu and hotkey events onto the Avalonia UI thread, where they run the view model's
 * commands or drive the desktop lifetime. It also keeps the recent-uploads list and the hotkey
 * summary current. Every handler posts its work rather than running it inline, so code on other
 * threads never touches UI objects directly.
 */
using System;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class ScreenshotViewModel
{
    /// <summary>
    /// Upper bound on RecentUploads; extra entries are dropped from the end, where the oldest ones
    /// sit.
    /// </summary>
    private const int MaxRecentUploads = 20;

    [ObservableProperty] private string _hotkeyDisplay = string.Empty;

    /// <summary>
    /// Null when no application is running or it is not a classic desktop one, and the tray
    /// handlers then do nothing.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? Lifetime =>
        Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// The hotkey action runs on the UI thread; its task is started and not awaited.
    /// </summary>
    private void OnHotkeyPressed(ActionDelegate action) => Dispatcher.UIThread.Post(() => _ = HandleHotkeyAsync(action));

    private void OnTrayShowWindow() => Dispatcher.UIThread.Post(() =>
    {
        // Show comes before Activate, so a hidden window is made visible before it is brought to
        // the front.
        Lifetime?.MainWindow?.Show();
        Lifetime?.MainWindow?.Activate();
    });

    private void OnTrayCaptureRegion() => Dispatcher.UIThread.Post(() => CaptureRegionCommand.Execute(null));

    private void OnTrayCaptureFullscreen() => Dispatcher.UIThread.Post(() => CaptureFullscreenCommand.Execute(null));

    private void OnTrayRecord() => Dispatcher.UIThread.Post(() => ToggleRecordingCommand.Execute(null));

    private void OnTraySettings() => Dispatcher.UIThread.Post(() => OpenSettingsCommand.Execute(null));

    private void OnTrayExit() => Dispatcher.UIThread.Post(() => Lifetime?.Shutdown());

    /// <summary>Shows the enabled hotkeys, one action each, in the main window.</summary>
    private void RefreshHotkeyDisplays()
    {
        // Disabled bindings are left out and entries are joined by three spaces; for example, two
        // enabled bindings give "A: x   B: y".
        HotkeyDisplay = string.Join("   ", Settings.Hotkeys.Where(b => b.IsEnabled)
            .Select(b => $"{b.Action}: {HotKeyManager.Format(b)}"));
    }

    private void TrimRecentUploadsToLimit()
    {
        // Removing from the last index keeps the newest items at the front.
        while (RecentUploads.Count > MaxRecentUploads)
            RecentUploads.RemoveAt(RecentUploads.Count - 1);
    }

    /// <summary>Puts the upload first in the recent list and saves the history.</summary>
    private void AddRecentUpload(MediaItem item)
    {
        // Inserting at index 0 keeps the list newest first.
        RecentUploads.Insert(0, item);
        TrimRecentUploadsToLimit();
        // Trimming happens before the save, so the saved history never exceeds MaxRecentUploads.
        // The save gets a new list from ToList and is not awaited.
        _ = HistoryStorage.SaveAsync(RecentUploads.ToList());
    }
}
