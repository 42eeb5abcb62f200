using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class ScreenshotViewModel
{
    private bool HideMainWindow() => throw new NotImplementedException();
    private void RestoreMainWindow() => throw new NotImplementedException();
    private void PickWindow(TaskCompletionSource<(nint, Rectangle)> source) => throw new NotImplementedException();
    private void SelectRegion(TaskCompletionSource<Rectangle?> source) => throw new NotImplementedException();
    private TransferState CaptureWindow(nint windowHandle, Rectangle region) => throw new NotImplementedException();
    private void SaveScreenshotCopy(string filePath) => throw new NotImplementedException();
    private void TrimWorkingSet() => throw new NotImplementedException();
    private void ReportError(string title, string message, string statusText) => throw new NotImplementedException();
    private long GetMaxUploadSize(bool isImage, bool isVideo, bool isOther) => throw new NotImplementedException();
    private string FormatFileSize(long bytes) => throw new NotImplementedException();
    private void OnUploadProgress(double progress) => throw new NotImplementedException();
    private void ShowUploadProgress(ref CaptureSession? window, ref DownloadViewModel? state, CancellationTokenSource cancel) => throw new NotImplementedException();
    private void ShowOcrProgress(DownloadViewModel? state) => throw new NotImplementedException();
    private void ReportUploadProgress(DownloadViewModel? state, double progress) => throw new NotImplementedException();
    private void CloseUploadProgress(CaptureSession? window, DownloadViewModel? state) => throw new NotImplementedException();
    private void ShowUploadFailed(CaptureSession? window, DownloadViewModel? state, FileShare result) => throw new NotImplementedException();
    private void ShowUploadError(CaptureSession? window, DownloadViewModel? state, Exception ex) => throw new NotImplementedException();
}
