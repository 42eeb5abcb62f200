using System;
using System.Drawing;
using Avalonia;
using Avalonia.Threading;

public sealed partial class ScreenshotViewModel
{
    /// <summary>The tier's recording limit: 30 minutes for premium, 5 minutes otherwise.</summary>
    private int GetRecordingDurationSeconds() => IsPremium ? 1800 : 300;

    /// <summary>Shows the time left in a small topmost window at the top right of the recorded area.</summary>
    private void ShowRecordingOverlay(Rectangle region, int durationSeconds)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _countdownOverlay?.Close();
            _countdownOverlay = new CountdownOverlay(durationSeconds)
            {
                Position = new PixelPoint(Math.Max(region.Left, region.Right - 160), region.Top + 10)
            };
            _countdownOverlay.Show();
        });
    }

    private void HideRecordingOverlay()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _countdownOverlay?.Close();
            _countdownOverlay = null;
        });
    }
}
