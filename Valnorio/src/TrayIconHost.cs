/*
 * Builds a tray icon whose menu entries and left click invoke settable callbacks. The owner
 * assigns the Action properties after construction, and an unset property makes its entry do
 * nothing. Clicking the icon itself does the same as the Show entry. Dispose disposes the icon.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

/// <summary>The tray icon and its menu; each entry calls the handler the view model sets.</summary>
public sealed class TrayIconHost : IDisposable
{
    private readonly TrayIcon _trayIcon;

    /// <summary>
    /// Read at click time, not when the menu is built, so handlers can be set or replaced at any
    /// time after construction.
    /// </summary>
    public Action? ShowWindowRequested { get; set; }
    public Action? CaptureRegionRequested { get; set; }
    public Action? CaptureFullscreenRequested { get; set; }
    public Action? RecordingRequested { get; set; }
    public Action? SettingsRequested { get; set; }
    public Action? ExitRequested { get; set; }

    public TrayIconHost()
    {
        var menu = new NativeMenu();
        // Each lambda reads its property when clicked, which is why the properties can stay null
        // until the owner fills them.
        menu.Items.Add(Item("Show Valnorio", () => ShowWindowRequested?.Invoke()));
        menu.Items.Add(Item("Capture region", () => CaptureRegionRequested?.Invoke()));
        menu.Items.Add(Item("Capture full screen", () => CaptureFullscreenRequested?.Invoke()));
        menu.Items.Add(Item("Start/stop recording", () => RecordingRequested?.Invoke()));
        menu.Items.Add(Item("Settings", () => SettingsRequested?.Invoke()));
        // The separator sets Exit apart from the capture and settings entries.
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item("Exit", () => ExitRequested?.Invoke()));
        _trayIcon = new TrayIcon { ToolTipText = "Valnorio", Menu = menu, IsVisible = true };
        _trayIcon.Clicked += (_, _) => ShowWindowRequested?.Invoke();
        // Without a current application the icon is created but not registered with any
        // application.
        if (Application.Current != null)
            TrayIcon.SetIcons(Application.Current, [_trayIcon]);
    }

    private static NativeMenuItem Item(string header, Action action)
    {
        var item = new NativeMenuItem(header);
        // Discards the event arguments, so handlers take no parameters.
        item.Click += (_, _) => action();
        return item;
    }

    public void Dispose() => _trayIcon.Dispose();
}
