/*
 * Provides the Win32 and Windows Forms helpers for taking screenshots and reporting uploads.
 * Window picking polls the mouse and Escape keys and resolves the clicked top-level window. Region
 * selection runs a dimmed full-desktop form in its own message loop. Both hand their answer to a
 * TaskCompletionSource that the caller awaits. The remaining methods keep a local copy, trim
 * memory, set tier upload limits, format sizes and drive a progress window whose state object is
 * passed between the show, report and close methods.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Form = System.Windows.Forms.Form;

public sealed partial class ScreenshotViewModel
{
    /// <summary>
    /// Binary megabyte (1,048,576 bytes), used by the upload limits and the size text.
    /// </summary>
    private const long MB = 1024 * 1024;
    private const int VkLButton = 0x01;
    private const int VkEscape = 0x1B;
    /// <summary>
    /// GA_ROOT flag for GetAncestor, which climbs to the top-level window.
    /// </summary>
    private const uint GaRoot = 2;

    /// <summary>
    /// Sequential layout keeps the fields in the order user32 expects for POINT and RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);

    /// <summary>Hides the main window so it stays out of the capture; true if it was showing.</summary>
    private bool HideMainWindow()
    {
        // The result tells the caller whether to call RestoreMainWindow afterwards.
        if (Lifetime?.MainWindow is not { IsVisible: true } main)
            return false;
        main.Hide();
        return true;
    }

    private void RestoreMainWindow() => Lifetime?.MainWindow?.Show();

    /// <summary>
    /// Waits for a left click (Escape cancels) and reports the top-level window under the cursor
    /// with its screen rectangle; (0, empty) when cancelled or where user32 is missing.
    /// </summary>
    private void PickWindow(TaskCompletionSource<(nint, Rectangle)> source)
    {
        try
        {
            // The high bit 0x8000 is set while a key is down. Polling every 20 ms blocks this
            // thread until a click or Escape.
            while ((GetAsyncKeyState(VkLButton) & 0x8000) == 0)
            {
                if ((GetAsyncKeyState(VkEscape) & 0x8000) != 0)
                {
                    source.TrySetResult((0, Rectangle.Empty));
                    return;
                }
                Thread.Sleep(20);
            }
            GetCursorPos(out var point);
            // WindowFromPoint can return a child control; its root ancestor gives the rectangle of
            // the whole window.
            var window = GetAncestor(WindowFromPoint(point), GaRoot);
            if (window == 0 || !GetWindowRect(window, out var rect))
            {
                source.TrySetResult((0, Rectangle.Empty));
                return;
            }
            // Converts edges to a size, so (100, 50, 900, 650) becomes 800 x 600 at (100, 50).
            source.TrySetResult((window, Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)));
        }
        catch (Exception ex)
        {
            // Where user32 is missing the calls throw, and this path gives the cancelled answer.
            Console.WriteLine($"Window picking failed: {ex.Message}");
            source.TrySetResult((0, Rectangle.Empty));
        }
    }

    /// <summary>
    /// Covers the screens with a dimmed form to drag a rectangle on; Escape or an empty drag
    /// reports null.
    /// </summary>
    private void SelectRegion(TaskCompletionSource<Rectangle?> source)
    {
        Rectangle? selection = null;
        try
        {
            // Spans all monitors; its origin can be negative when a monitor sits left of or above
            // the primary one.
            var screens = System.Windows.Forms.SystemInformation.VirtualScreen;
            var start = Point.Empty;
            var frame = Rectangle.Empty;
            using var form = new Form
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Bounds = screens,
                TopMost = true,
                ShowInTaskbar = false,
                BackColor = Color.Black,
                Opacity = 0.35,
                Cursor = System.Windows.Forms.Cursors.Cross,
                KeyPreview = true
            };
            form.MouseDown += (_, e) => start = e.Location;
            form.MouseMove += (_, e) =>
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Left)
                    return;
                // Normalised so a drag in any direction gives a positive size: dragging from (300,
                // 200) back to (100, 50) gives 200 x 150 at (100, 50).
                frame = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
                form.Invalidate();
            };
            form.MouseUp += (_, _) =>
            {
                // A click without a drag leaves the selection null. Form coordinates are shifted
                // by the desktop origin into screen coordinates, so with the origin at x = -1920,
                // 100 becomes -1820.
                if (frame.Width > 0 && frame.Height > 0)
                    selection = new Rectangle(frame.X + screens.X, frame.Y + screens.Y, frame.Width, frame.Height);
                form.Close();
            };
            form.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.Red, 2);
                e.Graphics.DrawRectangle(pen, frame);
            };
            form.KeyDown += (_, e) =>
            {
                if (e.KeyCode == System.Windows.Forms.Keys.Escape)
                    form.Close();
            };
            // The Leave in the finally block pairs with this Enter even when the loop throws.
            UpdateGuard.Enter(form);
            // Blocks this thread in a message loop until the form closes.
            System.Windows.Forms.Application.Run(form);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Region selection failed: {ex.Message}");
        }
        finally
        {
            UpdateGuard.Leave();
            // Set on every path, so the awaiting caller always resumes.
            source.TrySetResult(selection);
        }
    }

    private TransferState CaptureWindow(nint windowHandle, Rectangle region) => _captureService.CaptureRegion(region, Settings);

    /// <summary>Keeps a copy of the screenshot in the user's pictures (else home) folder.</summary>
    private void SaveScreenshotCopy(string filePath)
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Empty when the system has no pictures folder, in which case the home folder is used.
            if (string.IsNullOrEmpty(root))
                root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folder = Path.Combine(root, new CaptureOptions().ScreenshotSaveFolder);
            Directory.CreateDirectory(folder);
            // Overwrites a file of the same name.
            File.Copy(filePath, Path.Combine(folder, Path.GetFileName(filePath)), true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not keep a local copy: {ex.Message}");
        }
    }

    private void TrimWorkingSet()
    {
        try
        {
            // Asks Windows to remove as many pages as it can from the process's working set.
            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Working set not trimmed: {ex.Message}");
        }
    }

    private void ReportError(string title, string message, string statusText)
    {
        _notificationService.ShowError(title, message);
        StatusText = statusText;
    }

    /// <summary>The largest upload the account's tier allows for this kind of file.</summary>
    internal long GetMaxUploadSize(bool isImage, bool isVideo, bool isOther) =>
        IsPremium
            ? isImage ? 50 * MB : isVideo ? 2048 * MB : 500 * MB
            : isImage ? 10 * MB : isVideo ? 100 * MB : 25 * MB;

    /// <summary>
    /// Picks the largest unit reached and shows at most one decimal: 1,572,864 gives 1.5 MB, and
    /// 1023 gives 1023 B.
    /// </summary>
    internal static string FormatFileSize(long bytes) =>
        bytes >= 1024 * MB ? $"{bytes / (1024d * MB):0.#} GB"
        : bytes >= MB ? $"{bytes / (double)MB:0.#} MB"
        : bytes >= 1024 ? $"{bytes / 1024d:0.#} KB"
        : $"{bytes} B";

    // Progress of an upload from disk, which has no progress window.
    private void OnUploadProgress(double progress) => Dispatcher.UIThread.Post(() =>
    {
        // The post can run after the upload has ended, and this check keeps it from overwriting
        // the final status.
        if (IsUploading)
            StatusText = $"Uploading... {progress:0}%";
    });

    /// <summary>
    /// The window and its state go back through ref so the caller can pass them to the report and
    /// close methods. CloseRequested lets the state close its own window.
    /// </summary>
    private void ShowUploadProgress(ref CaptureSession? window, ref DownloadViewModel? state, CancellationTokenSource cancel)
    {
        var progressState = new DownloadViewModel(cancel);
        var progressWindow = new CaptureSession { DataContext = progressState };
        progressState.CloseRequested += progressWindow.Close;
        progressWindow.Show();
        window = progressWindow;
        state = progressState;
    }

    private void ShowOcrProgress(DownloadViewModel? state)
    {
        if (state == null)
            return;
        // Text recognition reports no percentage, so the bar turns indeterminate.
        state.IsIndeterminate = true;
        state.StatusText = "Recognising text...";
    }

    private void ReportUploadProgress(DownloadViewModel? state, double progress) => Dispatcher.UIThread.Post(() =>
    {
        // Progress posted after Finish is dropped, so the final text stays.
        if (state == null || state.IsFinished)
            return;
        state.IsIndeterminate = false;
        state.Progress = progress;
        state.StatusText = $"Uploading... {progress:0}%";
    });

    private void CloseUploadProgress(CaptureSession? window, DownloadViewModel? state)
    {
        state?.Finish("Uploaded");
        window?.Close();
    }

    /// <summary>
    /// The window stays open and shows the failure text.
    /// </summary>
    private void ShowUploadFailed(CaptureSession? window, DownloadViewModel? state, FileShare result) =>
        state?.Finish($"Upload failed: {result.Error}");

    private void ShowUploadError(CaptureSession? window, DownloadViewModel? state, Exception ex) =>
        state?.Finish($"Upload failed: {ex.Message}");
}
