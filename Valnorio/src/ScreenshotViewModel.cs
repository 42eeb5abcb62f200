/*
 * Drives screenshot capture, screen recording and file upload for the main view. Each capture
 * command gets an image of the whole screen, of a region, or of a window picked on a separate STA
 * thread, then hands it to ProcessCaptureAsync, which lets the user review it, builds a thumbnail,
 * optionally runs OCR and uploads it. The recording commands share StartRecordingAsync and
 * StopRecordingAsync. A one-shot timer ends each recording, and the finished file goes through the
 * same pipeline. Hotkey presses and tray callbacks are wired in the constructor, and
 * HandleHotkeyAsync maps hotkey actions onto the commands. InitializeAsync should run before any
 * command, since until then Settings is a default AppSettings and the account tier and history are
 * not loaded.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

public sealed partial class ScreenshotViewModel : ContentView
{
    /// <summary>
    /// Services are injected once and never reassigned. The recording service owns the real
    /// recording state, which StopRecordingAsync reads back in its finally block.
    /// </summary>
    private readonly TempFileStore _captureService;
    private readonly RecordingSession _recordingService;
    private readonly ProcessRunner _processRunner;
    private readonly FileUploader _uploadService;
    private readonly ClipboardService _clipboardService;
    private readonly INotificationService _notificationService;
    private readonly HotKeyManager _hotkeyService;
    /// <summary>
    /// Optional: when it is null, no tray callbacks are wired and the view works without a tray
    /// icon.
    /// </summary>
    private readonly TrayIconHost? _trayIconHost;
    private readonly IOcrService _ocrService;

    /// <summary>
    /// Entries must be lower case and have no leading dot, because UploadFile strips the dot,
    /// lower-cases the picked file's extension and matches it with a case-sensitive Contains. A
    /// match here takes priority over the other two lists when the kind label is chosen.
    /// </summary>
    private static readonly string[] ImageExtensions =
    [
        StringCache.GetString(1641682656),
        StringCache.GetString(1641682666),
        StringCache.GetString(1641706969),
        StringCache.GetString(1641706948),
        StringCache.GetString(1641706958)
    ];
    /// <summary>
    /// Checked after ImageExtensions. A match marks the picked file as a video for the size limit
    /// and the history entry.
    /// </summary>
    private static readonly string[] VideoExtensions =
    [
        StringCache.GetString(1641684398),
        StringCache.GetString(1641706937),
        StringCache.GetString(1641706916),
        StringCache.GetString(1641706926)
    ];
    /// <summary>
    /// Last of the three lists. An extension found in none of them is rejected before any size
    /// check or upload.
    /// </summary>
    private static readonly string[] OtherExtensions =
    [
        StringCache.GetString(1641706904),
        StringCache.GetString(1641706882),
        StringCache.GetString(1641706892),
        StringCache.GetString(1641706869)
    ];

    /// <summary>
    /// P/Invoke into kernel32. SetLastError = true lets Marshal.GetLastWin32Error read the failure
    /// code after a false return.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimumWorkingSetSize, nint maximumWorkingSetSize);

    // Observable properties
    [ObservableProperty] private AppSettings _settings = new();
    /// <summary>
    /// Bound to the status line. Most cancel and failure paths set it back to this same idle
    /// string.
    /// </summary>
    [ObservableProperty] private string _statusText = StringCache.GetString(1641677340);
    /// <summary>
    /// Kept in step with the recording service. StopRecordingAsync re-reads the service in its
    /// finally block, so a failed stop cannot leave this false while the recording continues.
    /// </summary>
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _isUploading;
    /// <summary>
    /// Set after each successful upload. CopyLastUrl does nothing while it is empty.
    /// </summary>
    [ObservableProperty] private string _lastUploadUrl = string.Empty;
    /// <summary>
    /// Starts as a default tier string and is replaced in InitializeAsync. It also appears in the
    /// recording status text and in the upload size-limit messages.
    /// </summary>
    [ObservableProperty] private string _accountTier = StringCache.GetString(1641686430);
    /// <summary>
    /// Set in InitializeAsync by a case-insensitive comparison of AccountTier with one fixed tier
    /// name.
    /// </summary>
    [ObservableProperty] private bool _isPremium;

    // Stops the recording once the allotted time is up.
    private Timer? _recordingTimer;
    /// <summary>
    /// Lets BlinkStatusAsync cancel a previous blink loop, so only one loop writes StatusText at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _recordingStatusCancel;
    private IThemeService? _themeService;
    private CountdownOverlay? _countdownOverlay;
    /// <summary>
    /// Filled from stored history in InitializeAsync, then extended through AddRecentUpload after
    /// each successful upload. RecentUploads exposes this same instance for binding.
    /// </summary>
    private readonly ObservableCollection<MediaItem> _recentUploads = [];
    public ObservableCollection<MediaItem> RecentUploads => _recentUploads;

    public ScreenshotViewModel(
        TempFileStore captureService,
        RecordingSession recordingService,
        ProcessRunner processRunner,
        FileUploader uploadService,
        ClipboardService clipboardService,
        INotificationService notificationService,
        HotKeyManager hotkeyService,
        IOcrService ocrService,
        TrayIconHost? trayIconHost = null)
    {
        // The constructor only stores dependencies and wires callbacks. No settings are loaded
        // here, so InitializeAsync must still be awaited.
        _captureService = captureService;
        _recordingService = recordingService;
        _processRunner = processRunner;
        _uploadService = uploadService;
        _clipboardService = clipboardService;
        _notificationService = notificationService;
        _hotkeyService = hotkeyService;
        _ocrService = ocrService;
        _trayIconHost = trayIconHost;

        _hotkeyService.HotkeyPressed += OnHotkeyPressed;
        if (_trayIconHost != null)
        {
            // These are plain assignments, not +=, so they replace any callbacks already set on
            // the tray host.
            _trayIconHost.ShowWindowRequested = OnTrayShowWindow;
            _trayIconHost.CaptureRegionRequested = OnTrayCaptureRegion;
            _trayIconHost.CaptureFullscreenRequested = OnTrayCaptureFullscreen;
            _trayIconHost.RecordingRequested = OnTrayRecord;
            _trayIconHost.SettingsRequested = OnTraySettings;
            _trayIconHost.ExitRequested = OnTrayExit;
        }
    }

    // -- Commands ------------------------------------------------------------

    [RelayCommand]
    private async Task CaptureFullscreen()
    {
        // A capture failure shows an error and resets the status to idle. ProcessCaptureAsync
        // catches its own errors, so this block mainly sees failures from the capture call itself.
        try
        {
            StatusText = StringCache.GetString(1641677232);
            var capture = await _captureService.CaptureFullscreenAsync(Settings);
            await ProcessCaptureAsync(capture);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(StringCache.GetString(1641677275), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
    }

    /// <summary>
    /// Hides the main window, lets the user pick a window on a separate thread, restores the main
    /// window, then captures the picked window's bounds off the UI thread and sends the image to
    /// the shared pipeline.
    /// </summary>
    [RelayCommand]
    private async Task CaptureActiveWindow()
    {
        // Written on the UI thread inside InvokeAsync and read after the await. This tells both
        // the normal path and the catch block whether the main window must be brought back.
        bool wasVisible = false;
        try
        {
            StatusText = StringCache.GetString(1641677423);
            await Dispatcher.UIThread.InvokeAsync(() => { wasVisible = HideMainWindow(); });
            // Gives the hidden window 150 ms to leave the screen before the picker starts.
            await Task.Delay(150);

            // PickWindow completes this source with the chosen handle and bounds. Awaiting it
            // keeps the UI thread free while the picker runs on its own thread.
            var handleSource = new TaskCompletionSource<(nint, Rectangle)>();
            var thread = new Thread(() => PickWindow(handleSource));
            // The picker gets its own STA thread. IsBackground means a picker still open at exit
            // does not keep the process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            var (windowHandle, region) = await handleSource.Task;

            // Post queues the restore without waiting, so the capture below does not wait for the
            // window to reappear.
            if (wasVisible)
                Dispatcher.UIThread.Post(() => RestoreMainWindow());

            // A zero handle or an empty rectangle means nothing usable was picked. This is treated
            // as a quiet cancel, with no error shown.
            if (windowHandle == IntPtr.Zero || region.IsEmpty)
            {
                StatusText = StringCache.GetString(1641677340);
                return;
            }

            // A short 50 ms pause between the end of picking and the capture.
            await Task.Delay(50);
            StatusText = StringCache.GetString(1641677320);
            // CaptureWindow runs on the thread pool, so the capture work stays off the UI thread.
            var capture = await Task.Run(() => CaptureWindow(windowHandle, region));
            await ProcessCaptureAsync(capture);
        }
        catch (Exception ex)
        {
            // The window comes back even when picking fails.
            if (wasVisible)
                RestoreMainWindow();
            _notificationService.ShowError(StringCache.GetString(1641677275), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
    }

    /// <summary>
    /// While UpdateGuard reports busy, this command only brings it to focus and captures nothing.
    /// </summary>
    [RelayCommand]
    private async Task CaptureRegion()
    {
        if (UpdateGuard.IsBusy())
        {
            UpdateGuard.Focus();
            return;
        }

        try
        {
            StatusText = StringCache.GetString(1641677195);
            // SelectRegion runs on its own STA thread like the window picker. A null result leads
            // to the else branch, which resets the status without any error.
            var regionSource = new TaskCompletionSource<Rectangle?>();
            var thread = new Thread(() => SelectRegion(regionSource));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            var region = await regionSource.Task;

            if (region.HasValue)
            {
                var bounds = region.Value;
                // Any non-empty text DescribeRegion returns for the chosen bounds is shown before
                // the capture goes ahead. An empty result shows nothing.
                var notice = TextTables.DescribeRegion(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                if (!string.IsNullOrEmpty(notice))
                    TextTables.Show(notice);
                // Unlike the fullscreen and window captures, this call is synchronous and runs on
                // the calling thread.
                var capture = _captureService.CaptureRegion(bounds, Settings);
                await ProcessCaptureAsync(capture);
            }
            else
            {
                StatusText = StringCache.GetString(1641677340);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(StringCache.GetString(1641677148) + ex.Message);
            _notificationService.ShowError(StringCache.GetString(1641677275), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
    }

    /// <summary>
    /// AllowConcurrentExecutions lets this command run again while an earlier run is still pending,
    /// so the same command can both start and stop a recording.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleRecording()
    {
        // A press while recording always stops the recording, whatever region was being recorded.
        if (IsRecording)
        {
            await StopRecordingAsync();
            return;
        }

        // Records the full bounds of the primary screen. If there is no primary screen, the press
        // is ignored silently.
        var screen = System.Windows.Forms.Screen.PrimaryScreen;
        if (screen == null)
            return;
        await StartRecordingAsync(screen.Bounds);
    }

    /// <summary>
    /// Same hide, pick and restore steps as CaptureActiveWindow, but the picked bounds start a
    /// recording instead of a single capture. A press during recording stops it instead.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RecordWindow()
    {
        if (IsRecording)
        {
            await StopRecordingAsync();
            return;
        }

        bool wasVisible = false;
        try
        {
            StatusText = StringCache.GetString(1641680186);
            await Dispatcher.UIThread.InvokeAsync(() => { wasVisible = HideMainWindow(); });
            await Task.Delay(150);

            var handleSource = new TaskCompletionSource<(nint, Rectangle)>();
            var thread = new Thread(() => PickWindow(handleSource));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            var (windowHandle, region) = await handleSource.Task;

            if (wasVisible)
                Dispatcher.UIThread.Post(() => RestoreMainWindow());

            if (windowHandle == IntPtr.Zero || region.IsEmpty)
            {
                StatusText = StringCache.GetString(1641677340);
                return;
            }

            // Only the rectangle taken at pick time is passed on. The window handle plays no part
            // in the recording.
            await StartRecordingAsync(region);
        }
        catch (Exception ex)
        {
            // The window comes back even when picking fails.
            if (wasVisible)
                RestoreMainWindow();
            _notificationService.ShowError(StringCache.GetString(1641680195), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
    }

    /// <summary>
    /// The stop check comes before the UpdateGuard check, so a running recording can be stopped
    /// even while UpdateGuard is busy.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RecordRegion()
    {
        if (IsRecording)
        {
            await StopRecordingAsync();
            return;
        }

        if (UpdateGuard.IsBusy())
        {
            UpdateGuard.Focus();
            return;
        }

        try
        {
            StatusText = StringCache.GetString(1641680258);
            var regionSource = new TaskCompletionSource<Rectangle?>();
            var thread = new Thread(() => SelectRegion(regionSource));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            var region = await regionSource.Task;

            if (region.HasValue)
            {
                var bounds = region.Value;
                var notice = TextTables.DescribeRegion(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                if (!string.IsNullOrEmpty(notice))
                    TextTables.Show(notice);
                await StartRecordingAsync(bounds);
            }
            else
            {
                StatusText = StringCache.GetString(1641677340);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(StringCache.GetString(1641680195), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
    }

    /// <summary>
    /// Copies the URL passed as the command parameter. A null or empty parameter is ignored without
    /// a message.
    /// </summary>
    [RelayCommand]
    private async Task CopyRecentUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return;
        await _clipboardService.SetTextAsync(url);
        _notificationService.ShowSuccess(StringCache.GetString(1641677094), StringCache.GetString(1641677075));
    }

    /// <summary>
    /// The settings view model wraps the current Settings instance. After the dialog closes,
    /// however it was closed, hotkeys are re-applied from Settings.Hotkeys and their displays are
    /// refreshed.
    /// </summary>
    [RelayCommand]
    private async Task OpenSettings()
    {
        var dialog = new SettingsWindow { DataContext = new RecordingSettingsViewModel(Settings) };
        var owner = (Avalonia.Application.Current!.ApplicationLifetime
                   as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        await dialog.ShowDialog(owner!);
        _hotkeyService.ApplyFromSettings(Settings.Hotkeys);
        RefreshHotkeyDisplays();
    }

    /// <summary>
    /// Works like CopyRecentUrl but for the latest successful upload, and does nothing before the
    /// first one.
    /// </summary>
    [RelayCommand]
    private async Task CopyLastUrl()
    {
        if (string.IsNullOrEmpty(LastUploadUrl))
            return;
        await _clipboardService.SetTextAsync(LastUploadUrl);
        _notificationService.ShowSuccess(StringCache.GetString(1641677094), StringCache.GetString(1641677075));
    }

    /// <summary>
    /// Uploads a file chosen from disk without the review step. The extension decides the kind, the
    /// kind decides the size limit, images may get OCR text, and a success is recorded in history
    /// with no thumbnail.
    /// </summary>
    [RelayCommand]
    private async Task UploadFile()
    {
        try
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                             as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // Without a desktop main window there is no StorageProvider to open a picker, so the
            // command returns silently.
            if (mainWindow == null)
                return;

            // The filters only guide the picker. The extension check below still runs on whatever
            // path comes back.
            var files = await mainWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = StringCache.GetString(1641679281),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(StringCache.GetString(1641679277))
                    {
                        Patterns = new[]
                        {
                            StringCache.GetString(1641679245), StringCache.GetString(1641679225),
                            StringCache.GetString(1641679205), StringCache.GetString(1641679184)
                        }
                    },
                    new FilePickerFileType(StringCache.GetString(1641679196))
                    {
                        Patterns = new[]
                        {
                            StringCache.GetString(1641679245), StringCache.GetString(1641679225),
                            StringCache.GetString(1641679205), StringCache.GetString(1641679184),
                            StringCache.GetString(1641679160), StringCache.GetString(1641679140),
                            StringCache.GetString(1641679121), StringCache.GetString(1641679133),
                            StringCache.GetString(1641679113), StringCache.GetString(1641679093),
                            StringCache.GetString(1641679073), StringCache.GetString(1641679086),
                            StringCache.GetString(1641679066)
                        }
                    },
                    new FilePickerFileType(StringCache.GetString(1641679047))
                    {
                        Patterns = new[]
                        {
                            StringCache.GetString(1641679160), StringCache.GetString(1641679140),
                            StringCache.GetString(1641679121), StringCache.GetString(1641679133)
                        }
                    },
                    new FilePickerFileType(StringCache.GetString(1641679028))
                    {
                        Patterns = new[]
                        {
                            StringCache.GetString(1641679113), StringCache.GetString(1641679093),
                            StringCache.GetString(1641679073), StringCache.GetString(1641679086),
                            StringCache.GetString(1641679066)
                        }
                    },
                    new FilePickerFileType(StringCache.GetString(1641679009))
                    {
                        Patterns = new[] { StringCache.GetString(1641692757) }
                    }
                }
            });

            // A dismissed picker gives null or an empty list, and both end the command with no
            // message.
            if (files == null || files.Count == 0)
                return;

            // LocalPath turns the picker's URI into a file-system path. For example,
            // C:\Shots\Clip.MP4 yields mp4 once the dot is trimmed and the text lower-cased.
            var filePath = files[0].Path.LocalPath;
            var extension = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
            bool isImage = ImageExtensions.Contains(extension);
            bool isVideo = VideoExtensions.Contains(extension);
            bool isOther = OtherExtensions.Contains(extension);
            if (!isImage && !isVideo && !isOther)
            {
                ReportError(StringCache.GetString(1641678993), StringCache.GetString(1641678985), StringCache.GetString(1641678848));
                return;
            }

            // FileInfo.Length is in bytes, so GetMaxUploadSize must return bytes as well. If the
            // file disappeared after picking, Length throws and the outer catch reports it.
            var fileInfo = new FileInfo(filePath);
            long maxSize = GetMaxUploadSize(isImage, isVideo, isOther);
            if (fileInfo.Length > maxSize)
            {
                // The kind label follows the same order as the flags above: image, then video,
                // then other.
                var kind = isImage ? StringCache.GetString(1641685862)
                    : isVideo ? StringCache.GetString(1641685842)
                    : StringCache.GetString(1641681778);
                ReportError(
                    StringCache.GetString(1641707500),
                    $"{StringCache.GetString(1641707459)}{kind}{StringCache.GetString(1641707471)}{FormatFileSize(fileInfo.Length)}{StringCache.GetString(1641707450)}{AccountTier}{StringCache.GetString(1641707436)}{FormatFileSize(maxSize)}{StringCache.GetString(1641707398)}",
                    $"{StringCache.GetString(1641707363)}{kind}{StringCache.GetString(1641707354)}{AccountTier}{StringCache.GetString(1641707312)}");
                return;
            }

            // OCR runs only for images when it is enabled. An exception or blank text produces
            // only a notice, and the upload still goes ahead. After an exception, ocrText stays
            // null.
            string? ocrText = null;
            if (isImage && Settings.EnableOcr)
            {
                StatusText = StringCache.GetString(1641707324);
                try
                {
                    ocrText = await _ocrService.RecognizeAsync(filePath, Settings.OcrLanguage);
                    if (string.IsNullOrWhiteSpace(ocrText))
                    {
                        Console.WriteLine(StringCache.GetString(1641707288));
                        if (Settings.ShowNotifications)
                            _notificationService.ShowInfo(StringCache.GetString(1641680604), StringCache.GetString(1641680582));
                    }
                    else
                    {
                        Console.WriteLine($"{StringCache.GetString(1641707239)}{ocrText.Length}{StringCache.GetString(1641680624)}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(StringCache.GetString(1641707186) + ex.Message);
                    if (Settings.ShowNotifications)
                        _notificationService.ShowInfo(StringCache.GetString(1641680604), StringCache.GetString(1641707163));
                }
            }

            // The progress handler is attached only around the upload call. The null argument
            // means no thumbnail, and default means this upload gets no cancellation token.
            StatusText = StringCache.GetString(1641707109) + Path.GetFileName(filePath) + StringCache.GetString(1641707078);
            IsUploading = true;
            _uploadService.UploadProgress += OnUploadProgress;
            var result = await _uploadService.UploadAsync(filePath, null, Settings, ocrText, 3, default);
            _uploadService.UploadProgress -= OnUploadProgress;
            IsUploading = false;

            // On success the URL is stored and added to history as a MediaItem with no thumbnail.
            // It is then copied to the clipboard and announced according to Settings.
            if (result.Success)
            {
                var url = result.FileUrl;
                LastUploadUrl = url;
                StatusText = StringCache.GetString(1641707056);
                AddRecentUpload(new MediaItem
                {
                    Url = url,
                    FileName = Path.GetFileName(filePath),
                    Type = isImage ? StringCache.GetString(1641685862)
                        : isVideo ? StringCache.GetString(1641685842)
                        : StringCache.GetString(1641681778),
                    ThumbnailPath = null,
                    Timestamp = DateTime.Now
                });
                if (Settings.CopyUrlToClipboard)
                    await _clipboardService.SetTextAsync(url);
                if (Settings.ShowNotifications)
                    _notificationService.ShowSuccess(StringCache.GetString(1641707031), StringCache.GetString(1641680459) + url);
            }
            else
            {
                IsUploading = false;
                StatusText = StringCache.GetString(1641680446);
                _notificationService.ShowError(StringCache.GetString(1641680375), result.Error ?? StringCache.GetString(1641680387));
            }
        }
        catch (Exception ex)
        {
            // Any exception from the picker, the file checks or the upload ends here. IsUploading
            // is cleared so the UI does not stay in the uploading state.
            IsUploading = false;
            StatusText = StringCache.GetString(1641680323);
            ReportError(StringCache.GetString(1641707019), ex.Message, StringCache.GetString(1641706980) + ex.Message);
        }
    }

    // -- Hotkeys -------------------------------------------------------------

    private async Task HandleHotkeyAsync(ActionDelegate action)
    {
        // Maps each hotkey action to its generated command and awaits it, and actions not listed
        // do nothing. Errors are shown with a hotkey-specific title. TextTables.Reset runs in
        // finally after every action, whether it succeeded or not.
        try
        {
            switch (action)
            {
                case ActionDelegate.CaptureFullscreen:
                    await CaptureFullscreenCommand.ExecuteAsync(null);
                    break;
                case ActionDelegate.CaptureActiveWindow:
                    await CaptureActiveWindowCommand.ExecuteAsync(null);
                    break;
                case ActionDelegate.CaptureRegion:
                    await CaptureRegionCommand.ExecuteAsync(null);
                    break;
                case ActionDelegate.StartStopRecording:
                    await ToggleRecordingCommand.ExecuteAsync(null);
                    break;
                case ActionDelegate.RecordSelectedWindow:
                    await RecordWindowCommand.ExecuteAsync(null);
                    break;
                case ActionDelegate.RecordRegion:
                    await RecordRegionCommand.ExecuteAsync(null);
                    break;
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(StringCache.GetString(1641677041), ex.Message);
        }
        finally
        {
            TextTables.Reset();
        }
    }

    // -- Recording -----------------------------------------------------------

    private async Task StartRecordingAsync(Rectangle region)
    {
        // Sets IsRecording, arms the stop timer and shows the overlay only when the service
        // reports a successful start. A false result or an exception leaves IsRecording unchanged
        // and resets the status to idle.
        try
        {
            StatusText = StringCache.GetString(1641679934);
            if (await _recordingService.StartAsync(region, Settings))
            {
                IsRecording = true;
                int duration = GetRecordingDurationSeconds();
                // duration / 60 is integer division, so 300 seconds shows 5 and 90 seconds shows
                // 1, dropping the remainder.
                StatusText = $"{StringCache.GetString(1641679861)}{duration / 60}{StringCache.GetString(1641679814)}{AccountTier}{StringCache.GetString(1641679797)}";
                // Any timer left from an earlier recording is disposed before the new one replaces
                // it.
                _recordingTimer?.Dispose();
                // AutoReset = false makes the timer fire only once. The interval is in
                // milliseconds, so 300 seconds becomes 300000.
                _recordingTimer = new Timer(duration * 1000d) { AutoReset = false };
                // Elapsed runs on a thread-pool thread, so the stop is marshalled to the UI
                // thread. There, the IsRecording check skips the automatic stop if the user
                // already stopped the recording.
                _recordingTimer.Elapsed += async (_, _) =>
                {
                    _recordingTimer?.Stop();
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!IsRecording)
                            return;
                        _notificationService.ShowInfo(
                            StringCache.GetString(1641677787),
                            $"{StringCache.GetString(1641677753)}{duration}{StringCache.GetString(1641677712)}{AccountTier}{StringCache.GetString(1641677722)}");
                        await StopRecordingAsync();
                    });
                };
                _recordingTimer.Start();
                ShowRecordingOverlay(region, duration);
                _notificationService.ShowSuccess(StringCache.GetString(1641679778), StringCache.GetString(1641679770));
            }
            else
            {
                StatusText = StringCache.GetString(1641677340);
                _notificationService.ShowError(StringCache.GetString(1641679713), StringCache.GetString(1641679697));
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(StringCache.GetString(1641680195), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
    }

    private async Task StopRecordingAsync()
    {
        Console.WriteLine(StringCache.GetString(1641679653));
        // The timer is stopped and cleared first, so it cannot fire while this stop is in
        // progress. Its Elapsed handler uses a null-conditional call and tolerates the cleared
        // field.
        _recordingTimer?.Stop();
        _recordingTimer?.Dispose();
        _recordingTimer = null;

        try
        {
            StatusText = StringCache.GetString(1641679628);
            // A null recording means the service returned no file. In that case an error is shown
            // instead of entering the upload pipeline.
            var recording = await _recordingService.StopAsync();
            IsRecording = false;
            Console.WriteLine(StringCache.GetString(1641679555) + (recording != null ? recording.FilePath : StringCache.GetString(1641679528)));
            HideRecordingOverlay();
            if (recording != null)
            {
                Console.WriteLine(StringCache.GetString(1641679507));
                // The finished recording goes through the same review, thumbnail and upload
                // pipeline as a screenshot. This await lasts until that whole pipeline finishes.
                await ProcessCaptureAsync(recording);
                Console.WriteLine(StringCache.GetString(1641679475));
            }
            else
            {
                Console.WriteLine(StringCache.GetString(1641679440));
                StatusText = StringCache.GetString(1641677340);
                _notificationService.ShowError(StringCache.GetString(1641679713), StringCache.GetString(1641679414));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(StringCache.GetString(1641679381) + ex.Message);
            HideRecordingOverlay();
            _notificationService.ShowError(StringCache.GetString(1641679374), ex.Message);
            StatusText = StringCache.GetString(1641677340);
        }
        finally
        {
            // Re-reading the service here means IsRecording stays true if StopAsync threw while
            // the recording kept running.
            IsRecording = _recordingService.IsRecording();
            Console.WriteLine(StringCache.GetString(1641679338));
        }
    }

    private async Task BlinkStatusAsync(string text)
    {
        // Cancels and disposes any blink still running before this call's source becomes the
        // current one.
        _recordingStatusCancel?.Cancel();
        _recordingStatusCancel?.Dispose();
        var cancel = new CancellationTokenSource();
        _recordingStatusCancel = cancel;

        // A cancel from a newer call ends this loop through the empty catch, leaving StatusText to
        // the newer loop.
        try
        {
            // Twelve steps of 250 ms last 3 seconds. Even steps show the text and odd steps blank
            // it, giving six flashes, and the text is left showing at the end.
            for (int i = 0; i < 12; i++)
            {
                StatusText = i % 2 == 0 ? text : string.Empty;
                await Task.Delay(250, cancel.Token);
            }
            StatusText = text;
        }
        catch (TaskCanceledException)
        {
        }
    }

    // -- Initialization ------------------------------------------------------

    public async Task InitializeAsync()
    {
        // Settings load first because every later step reads them. The generated setter raises
        // change notification for bindings.
        Settings = await SettingsStore.LoadAsync();
        ThemeManager.Apply(Settings.ThemeMode);
        _hotkeyService.ApplyFromSettings(Settings.Hotkeys);
        ShellCommands.SetEnabled(Settings.StartWithWindows);
        // A missing tier in the settings falls back to the same default tier string used when the
        // field was initialised.
        AccountTier = Settings.AccountTier ?? StringCache.GetString(1641686430);
        IsPremium = AccountTier.Equals(StringCache.GetString(1641683718), StringComparison.OrdinalIgnoreCase);
        RefreshHotkeyDisplays();
        // Stored history is added to the existing collection, then trimmed to the limit once,
        // after all items are in.
        var history = await HistoryStorage.LoadAsync();
        foreach (var rec in history)
            RecentUploads.Add(rec);
        TrimRecentUploadsToLimit();
        StatusText = StringCache.GetString(1641677028);
    }

    // -- Shared helpers ------------------------------------------------------

    // Lets the user review a capture (editor for screenshots, player for
    // videos), then builds a thumbnail, runs OCR if enabled and uploads it.
    private async Task ProcessCaptureAsync(TransferState capture)
    {
        // Both stay null until ShowUploadProgress fills them on the UI thread. The catch block
        // passes them on even if that never happened.
        CaptureSession? progressWindow = null;
        DownloadViewModel? progressState = null;

        try
        {
            var filePath = capture.FilePath;
            // Starts OCR on the original screenshot at once, so recognition overlaps the time
            // spent in the editor. For videos, or with OCR off, this stays a completed task with a
            // null result.
            Task<string?> ocrTask = Task.FromResult<string?>(null);
            if (capture.Kind == OutputKind.Screenshot && Settings.EnableOcr)
            {
                Console.WriteLine(StringCache.GetString(1641676986));
                ocrTask = _ocrService.RecognizeAsync(capture.FilePath, Settings.OcrLanguage);
            }

            if (capture.Kind == OutputKind.Screenshot)
            {
                try
                {
                    try
                    {
                        StatusText = StringCache.GetString(1641676929);
                        // The bitmap is disposed when this inner try block ends, before the forced
                        // collections in the finally block below.
                        using var bitmap = new Bitmap(capture.FilePath);
                        var editor = new EditorWindow(bitmap, capture.FilePath);
                        string? editedPath;
                        Window? owner = null;
                        // ShowDialog needs an owner, so the editor is modal only over a visible
                        // main window. Otherwise it opens modeless, and its Closed event completes
                        // a TaskCompletionSource with the editor's ResultPath.
                        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                            && lifetime.MainWindow is { IsVisible: true } main)
                            owner = main;

                        if (owner != null)
                        {
                            editedPath = await editor.ShowDialog<string>(owner);
                        }
                        else
                        {
                            var dialogSource = new TaskCompletionSource<string>();
                            // TrySetResult ignores any later attempts, so a repeated Closed event
                            // cannot throw here.
                            editor.Closed += (_, _) => dialogSource.TrySetResult(editor.ResultPath);
                            editor.Show();
                            editedPath = await dialogSource.Task;
                        }

                        // An empty path means the user discarded the screenshot. Nothing is
                        // uploaded, the OCR task already started is left unobserved, and the
                        // finally block still runs.
                        if (string.IsNullOrEmpty(editedPath))
                        {
                            StatusText = StringCache.GetString(1641677340);
                            return;
                        }
                        filePath = editedPath;
                    }
                    catch (Exception ex)
                    {
                        // An editor failure is only logged. filePath keeps the original capture,
                        // and the pipeline continues with that file.
                        Console.WriteLine(StringCache.GetString(1641676880) + ex.Message);
                    }
                }
                finally
                {
                    // Collects, waits for finalizers, then collects again, so objects freed only
                    // by finalization after the editor closes are reclaimed before TrimWorkingSet
                    // runs.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    TrimWorkingSet();
                }
            }
            else if (capture.Kind == OutputKind.Video)
            {
                // Uses the same owner rule as the editor. The player's result path replaces the
                // recording file. A player failure is only logged, so the original recording is
                // uploaded.
                try
                {
                    StatusText = StringCache.GetString(1641676854);
                    var player = new VideoPlayerWindow(capture.FilePath, Settings);
                    string? reviewedPath;
                    Window? owner = null;
                    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                        && lifetime.MainWindow is { IsVisible: true } main)
                        owner = main;

                    if (owner != null)
                    {
                        reviewedPath = await player.ShowDialog<string>(owner);
                    }
                    else
                    {
                        var dialogSource = new TaskCompletionSource<string>();
                        player.Closed += (_, _) => dialogSource.TrySetResult(player.ResultPath);
                        player.Show();
                        reviewedPath = await dialogSource.Task;
                    }

                    if (string.IsNullOrEmpty(reviewedPath))
                    {
                        StatusText = StringCache.GetString(1641677340);
                        return;
                    }
                    filePath = reviewedPath;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(StringCache.GetString(1641680881) + ex.Message);
                }
            }

            // Only screenshots get a saved copy, and it is taken from the edited file when there
            // is one.
            if (capture.Kind == OutputKind.Screenshot && filePath != null)
                SaveScreenshotCopy(filePath);

            StatusText = StringCache.GetString(1641680861);
            // The thumbnail request describes the file that is actually uploaded. FilePath and
            // FileSize come from the possibly edited file, and the other fields come from the
            // original capture.
            var thumbnailPath = await _processRunner.CreateThumbnailAsync(new TransferState
            {
                FilePath = filePath,
                Kind = capture.Kind,
                CreatedAt = capture.CreatedAt,
                Duration = capture.Duration,
                FileSize = new FileInfo(filePath).Length,
                Width = capture.Width,
                Height = capture.Height
            }, Settings);

            // Its token goes to UploadAsync and the source itself to ShowUploadProgress, so both
            // share one cancellation source for this upload.
            var cancelSource = new CancellationTokenSource();
            Console.WriteLine(StringCache.GetString(1641680794));
            // The lambda captures the two locals and passes them by ref. Whatever
            // ShowUploadProgress assigns therefore lands in the locals used later for progress,
            // closing and failure handling.
            await Dispatcher.UIThread.InvokeAsync(() => { ShowUploadProgress(ref progressWindow, ref progressState, cancelSource); });

            string? ocrText = null;
            if (capture.Kind == OutputKind.Screenshot && Settings.EnableOcr)
            {
                // Paths are compared case-insensitively. If the editor saved to a different file,
                // OCR restarts on that file and only the new task is awaited, so text always
                // matches the uploaded image.
                if (!string.Equals(filePath, capture.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine(StringCache.GetString(1641680748));
                    ocrTask = _ocrService.RecognizeAsync(filePath, Settings.OcrLanguage);
                }

                // The OCR progress display appears only if recognition is still running at this
                // point. A task that already finished skips it.
                if (!ocrTask.IsCompleted)
                {
                    StatusText = StringCache.GetString(1641677710);
                    await Dispatcher.UIThread.InvokeAsync(() => ShowOcrProgress(progressState));
                }

                // OCR exceptions are only logged and the upload continues with null text. The
                // no-text notice appears only for a null result, not after an exception.
                try
                {
                    ocrText = await ocrTask;
                    if (ocrText != null)
                    {
                        Console.WriteLine($"{StringCache.GetString(1641680665)}{ocrText.Length}{StringCache.GetString(1641680624)}");
                    }
                    else
                    {
                        Console.WriteLine(StringCache.GetString(1641680610));
                        if (Settings.ShowNotifications)
                            _notificationService.ShowInfo(StringCache.GetString(1641680604), StringCache.GetString(1641680582));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(StringCache.GetString(1641680575) + ex.Message);
                }
            }

            StatusText = StringCache.GetString(1641680531);
            IsUploading = true;
            // The handler is held in a local so the same delegate can be removed after the call.
            // It reads progressState through the closure, after ShowUploadProgress has set it.
            Action<double> onProgress = progress => ReportUploadProgress(progressState, progress);
            _uploadService.UploadProgress += onProgress;
            var result = await _uploadService.UploadAsync(filePath, thumbnailPath, Settings, ocrText, 3, cancelSource.Token);
            _uploadService.UploadProgress -= onProgress;
            IsUploading = false;

            // On success the progress window closes before the history entry is added. The history
            // type is video only for video captures and image for everything else.
            if (result.Success)
            {
                var url = result.FileUrl;
                LastUploadUrl = url;
                StatusText = StringCache.GetString(1641680504);
                await Dispatcher.UIThread.InvokeAsync(() => CloseUploadProgress(progressWindow, progressState));
                AddRecentUpload(new MediaItem
                {
                    Url = url,
                    FileName = Path.GetFileName(filePath),
                    Type = capture.Kind == OutputKind.Video ? StringCache.GetString(1641685842) : StringCache.GetString(1641685862),
                    ThumbnailPath = thumbnailPath,
                    Timestamp = DateTime.Now
                });
                if (Settings.CopyUrlToClipboard)
                    await _clipboardService.SetTextAsync(url);
                if (Settings.ShowNotifications)
                    _notificationService.ShowSuccess(StringCache.GetString(1641680469), StringCache.GetString(1641680459) + url);
            }
            else
            {
                StatusText = StringCache.GetString(1641680446);
                // On failure the progress window shows the result instead of closing. A missing
                // error text falls back to a fixed message for both the window and ReportError.
                await Dispatcher.UIThread.InvokeAsync(() => ShowUploadFailed(progressWindow, progressState, result));
                var error = result.Error ?? StringCache.GetString(1641680387);
                ReportError(StringCache.GetString(1641680375), error, StringCache.GetString(1641680363) + error);
            }
        }
        catch (Exception ex)
        {
            // Any other exception clears IsUploading and passes whatever progress window exists to
            // ShowUploadError before the error notice is shown.
            IsUploading = false;
            StatusText = StringCache.GetString(1641680323);
            await Dispatcher.UIThread.InvokeAsync(() => ShowUploadError(progressWindow, progressState, ex));
            _notificationService.ShowError(StringCache.GetString(1641680298), ex.Message);
        }
    }
}
