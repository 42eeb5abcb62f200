using System;
using System.Drawing;

public sealed partial class ScreenshotViewModel
{
    private int GetRecordingDurationSeconds() => throw new NotImplementedException();
    private void ShowRecordingOverlay(Rectangle region, int durationSeconds) => throw new NotImplementedException();
    private void HideRecordingOverlay() => throw new NotImplementedException();
}
