/*
 * Shows error, success and information toasts in the bottom-right of the desktop main window, at
 * most three at a time, and writes each one to the console. Show can be called from any thread
 * because the display work is posted to the UI thread, where one manager is kept for the current
 * main window.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;

public interface INotificationService
{
    void ShowError(string title, string message);
    void ShowSuccess(string title, string message);
    void ShowInfo(string title, string message);
}

/// <summary>Shows notifications in the corner of the main window, and logs them.</summary>
public sealed class NotificationService : INotificationService
{
    private WindowNotificationManager? _manager;
    private Avalonia.Controls.Window? _host;

    public void ShowError(string title, string message) => Show(title, message, NotificationType.Error);

    public void ShowSuccess(string title, string message) => Show(title, message, NotificationType.Success);

    public void ShowInfo(string title, string message) => Show(title, message, NotificationType.Information);

    private void Show(string title, string message, NotificationType type)
    {
        Console.WriteLine($"[{type}] {title}: {message}");
        Dispatcher.UIThread.Post(() =>
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window == null)
                return;
            // A manager belongs to one window, so a different main window instance gets a new
            // manager.
            if (_manager == null || _host != window)
            {
                _manager = new WindowNotificationManager(window) { Position = NotificationPosition.BottomRight, MaxItems = 3 };
                _host = window;
            }
            // A new manager takes notifications once its template is applied, after the next layout.
            var manager = _manager;
            Dispatcher.UIThread.Post(() => manager.Show(new Notification(title, message, type)), DispatcherPriority.Background);
        });
    }
}
