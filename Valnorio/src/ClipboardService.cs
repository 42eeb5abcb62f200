using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

/// <summary>Puts text on the clipboard of the main window.</summary>
public sealed class ClipboardService
{
    public async Task SetTextAsync(string text)
    {
        // Clipboard access runs on the UI thread. With no main window or clipboard, the text is
        // silently dropped.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window?.Clipboard != null)
                await window.Clipboard.SetTextAsync(text);
        });
    }
}
