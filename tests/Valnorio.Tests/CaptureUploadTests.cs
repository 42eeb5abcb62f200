/*
 * End-to-end tests of capture, edit and upload through the main view model under headless
 * Avalonia. They are joined by direct tests of FileUploader, FileShare reply parsing, upload
 * limits and thumbnails. A capture command is started without being awaited, because it waits for
 * the windows it opens. Open<T> polls the windows recorded by the static constructor until the
 * editor, text dialog or progress window appears, and the test drives it with mouse events and
 * button clicks. After the final click the command is awaited and the results are checked on the
 * server's files and the clipboard.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Xunit;

namespace Valnorio.Tests;

public class CaptureUploadTests
{
    /// <summary>
    /// Grows for the whole class; Open takes the most recently opened visible window of the asked
    /// type.
    /// </summary>
    private static readonly List<Window> Opened = [];

    static CaptureUploadTests()
    {
        // Local screenshot copies go under the home folder; keep them out of the real one.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("valnorio-home").FullName);
        // A class handler fires for every Window of any subclass that opens.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));
    }

    private static async Task<string> ApiKey(string server)
    {
        using var http = new HttpClient();
        var reply = await http.PostAsJsonAsync(server + "/api/auth/login", new { email = TestServer.Email, password = TestServer.Password });
        // The key is read from data.user.api_key in the sign-in reply.
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("user").GetProperty("api_key").GetString()!;
    }

    private static async Task<(ScreenshotViewModel, MainWindow)> SignedIn(bool ocr, string? serverUrl = null)
    {
        TestApp.ResetSettings();
        var server = TestServer.Start();
        var viewModel = DesktopApp.CreateMainViewModel();
        // serverUrl lets a test upload to another address while still holding a valid key from the
        // test server.
        viewModel.Settings = new AppSettings { ServerUrl = serverUrl ?? server, ApiKey = await ApiKey(server), EnableOcr = ocr };
        return (viewModel, TestApp.ShowAsMainWindow(new MainWindow { DataContext = viewModel }));
    }

    private static async Task<T> Open<T>() where T : Window
    {
        // 1500 polls of 20 ms give a window about 30 s to appear.
        for (int i = 0; i < 1500; i++)
        {
            var window = Opened.OfType<T>().LastOrDefault(w => w.IsVisible);
            if (window != null)
                return window;
            await Task.Delay(20);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    private static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Canvas coordinates are translated into window coordinates, which the headless mouse events
    /// take.
    /// </summary>
    private static Point OnCanvas(EditorWindow editor, int x, int y) =>
        editor.FindControl<Canvas>("Canvas")!.TranslatePoint(new Point(x, y), editor)!.Value;

    private static void Press(EditorWindow editor, Point at)
    {
        editor.MouseDown(at, MouseButton.Left);
        editor.MouseUp(at, MouseButton.Left);
    }

    private static async Task EnterText(string text, int size)
    {
        var dialog = await Open<TextSizeDialog>();
        dialog.FindControl<TextBox>("TextInput")!.Text = text;
        dialog.FindControl<NumericUpDown>("SizeInput")!.Value = size;
        Click(dialog, "OkButton");
    }

    [AvaloniaFact]
    public async Task CaptureFullscreen_DrawAndText_UploadsAnnotatedPictureWithOcr()
    {
        var (viewModel, window) = await SignedIn(ocr: true);
        // Not awaited: the command finishes only after the editor is saved and the upload
        // completes.
        var command = viewModel.CaptureFullscreenCommand.ExecuteAsync(null);
        var editor = await Open<EditorWindow>();
        editor.UpdateLayout();

        // This drag from (20, 20) to (120, 100) spans the pixel (20, 60) that is checked below for
        // red in the uploaded picture.
        editor.MouseDown(OnCanvas(editor, 20, 20), MouseButton.Left);
        editor.MouseMove(OnCanvas(editor, 60, 50));
        editor.MouseMove(OnCanvas(editor, 120, 100));
        editor.MouseUp(OnCanvas(editor, 120, 100), MouseButton.Left);
        Press(editor, OnCanvas(editor, 200, 200));
        await EnterText("HELLO", 30);
        // The pause separates the earlier press from the two quick presses that follow.
        await Task.Delay(600);
        // Two quick presses on the placed text must reopen the dialog holding its current text.
        Press(editor, OnCanvas(editor, 205, 210));
        Press(editor, OnCanvas(editor, 205, 210));
        var edit = await Open<TextSizeDialog>();
        Assert.Equal("HELLO", edit.FindControl<TextBox>("TextInput")!.Text);
        await EnterText("HELLO WORLD", 48);
        Click(editor, "SaveButton");
        await command;

        var url = viewModel.LastUploadUrl;
        // Start is called again here only to get the server's base URL.
        Assert.StartsWith(TestServer.Start() + "/files/", url);
        Assert.Equal(url, viewModel.RecentUploads[0].Url);
        Assert.True(File.Exists(viewModel.RecentUploads[0].ThumbnailPath));
        Assert.Equal(url, await window.Clipboard!.TryGetTextAsync());
        Assert.False(viewModel.IsUploading);
        // MyPictures can be empty on systems without that folder; the code then falls back to the
        // user profile.
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var copy = Path.Combine(pictures.Length > 0 ? pictures : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Valnorio_Screenshots", viewModel.RecentUploads[0].FileName);
        Assert.True(File.Exists(copy));

        using var http = new HttpClient();
        using var served = new System.Drawing.Bitmap(new MemoryStream(await http.GetByteArrayAsync(url)));
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), served.GetPixel(20, 60).ToArgb());
        // With OCR on, the recognized text is stored next to the upload and served under the same
        // name plus ".ocr.txt".
        Assert.Contains("HELLO WORLD", await http.GetStringAsync(url + ".ocr.txt"));
        Assert.DoesNotContain(Opened.OfType<CaptureSession>(), w => w.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EditorCancel_UploadsNothing_UneditedSaveUploadsCaptureWithoutOcrWhenOff()
    {
        var (viewModel, window) = await SignedIn(ocr: false);
        // The count before the run shows that the cancelled edit adds no file on the server.
        int files = Directory.GetFiles(TestServer.Data).Length;
        var command = viewModel.CaptureFullscreenCommand.ExecuteAsync(null);
        var editor = await Open<EditorWindow>();
        Press(editor, OnCanvas(editor, 50, 50));
        var dialog = await Open<TextSizeDialog>();
        // The text dialog is cancelled first, then the editor itself.
        Click(dialog, "CancelButton");
        Click(editor, "CancelButton");
        await command;
        Assert.Equal(StringCache.GetString(1641677340), viewModel.StatusText);
        Assert.Equal(files, Directory.GetFiles(TestServer.Data).Length);

        command = viewModel.CaptureFullscreenCommand.ExecuteAsync(null);
        Click(await Open<EditorWindow>(), "SaveButton");
        await command;
        // An unedited save keeps the capture's own file name.
        Assert.DoesNotContain("_edited", viewModel.RecentUploads[0].FileName);
        // With OCR off, no text file is sent along with the upload.
        Assert.False(File.Exists(Path.Combine(TestServer.Data, Path.GetFileName(viewModel.LastUploadUrl) + ".ocr.txt")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ServerDown_UploadWindowCancel_ShowsFailureAndLeavesUploading()
    {
        // Nothing listens on port 1, so every connection attempt fails.
        var (viewModel, window) = await SignedIn(ocr: false, serverUrl: "http://127.0.0.1:1");
        var command = viewModel.CaptureFullscreenCommand.ExecuteAsync(null);
        Click(await Open<EditorWindow>(), "SaveButton");
        var progress = await Open<CaptureSession>();
        var state = (DownloadViewModel)progress.DataContext!;
        // The cancel from the progress window's view model ends the pending upload.
        state.CancelCommand.Execute(null);
        await command;

        Assert.False(viewModel.IsUploading);
        Assert.Equal(StringCache.GetString(1641680363) + "Upload cancelled.", viewModel.StatusText);
        Assert.True(state.IsFinished);
        Assert.Equal("Upload failed: Upload cancelled.", state.StatusText);
        // Once the upload has finished, the same command closes the progress window.
        state.CancelCommand.Execute(null);
        Assert.False(progress.IsVisible);
        Assert.Empty(viewModel.RecentUploads);
        window.Close();
    }

    [Fact]
    public async Task Upload_RetriesServerErrors_NotRefusals_AndReportsServerDown()
    {
        int requests = 0;
        // Replies in order: an HTML 500, an empty 502, then a JSON 401 refusal; a request beyond
        // these would find the queue empty.
        var replies = new Queue<(int, string)>([(500, "<html>oops</html>"), (502, ""), (401, "{\"success\":false,\"message\":\"Invalid API key\"}")]);
        using var listener = new HttpListener();
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                requests++;
                var (status, body) = replies.Dequeue();
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "data");
        var settings = new AppSettings { ServerUrl = url, ApiKey = "bad" };
        using var uploader = new FileUploader();
        double progress = 0;
        uploader.UploadProgress += p => progress = p;

        // The fifth argument bounds the attempts: the 500 and the 502 use up both, and the error
        // describes the last reply.
        var result = await uploader.UploadAsync(file, null, settings, null, 2, default);
        Assert.Equal(2, requests);
        // Progress reaches 100 even though the upload failed.
        Assert.Equal(100, progress);
        Assert.False(result.Success);
        Assert.Equal("Unexpected reply from the server (502 Bad Gateway).", result.Error);

        // Although three attempts are allowed, the 401 refusal is not retried: only one more
        // request arrives, and the server's message becomes the error.
        result = await uploader.UploadAsync(file, null, settings, null, 3, default);
        Assert.Equal(3, requests);
        Assert.Equal("Invalid API key", result.Error);

        listener.Stop();
        // With the listener stopped, the connection is refused; the error text says so.
        result = await uploader.UploadAsync(file, null, settings, "text", 1, default);
        Assert.False(result.Success);
        Assert.Contains("refused", result.Error, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void UploadReply_ParsesLinks_FailureMessages()
    {
        // The second argument is used as the error when the reply cannot be read as JSON.
        var ok = new FileShare("{\"success\":true,\"message\":\"Uploaded\",\"url\":\"u\",\"file_url\":\"f\",\"thumbnail_url\":\"t\",\"share_key\":\"k\"}", "x");
        Assert.True(ok.Success);
        Assert.Null(ok.Error);
        Assert.Equal(("u", "f", "t", "k"), (ok.Url, ok.FileUrl, ok.ThumbnailUrl, ok.ShareKey));
        Assert.Equal("No file", new FileShare("{\"success\":false,\"message\":\"No file\"}", "x").Error);
        var broken = new FileShare("not json", "Unexpected reply");
        Assert.False(broken.Success);
        // An unreadable reply leaves the links empty and takes the fallback text as its error.
        Assert.Equal((string.Empty, "Unexpected reply"), (broken.FileUrl, broken.Error));
    }

    [AvaloniaFact]
    public void UploadLimits_ByTierAndKind_AndSizeText()
    {
        var viewModel = DesktopApp.CreateMainViewModel();
        const long MB = 1024 * 1024;
        // Each call sets exactly one of the three kind flags; Free gives 10, 100 and 25 MB, and
        // Premium 50, 2048 and 500 MB.
        Assert.Equal(new[] { 10 * MB, 100 * MB, 25 * MB },
            new[] { viewModel.GetMaxUploadSize(true, false, false), viewModel.GetMaxUploadSize(false, true, false), viewModel.GetMaxUploadSize(false, false, true) });
        viewModel.IsPremium = true;
        Assert.Equal(new[] { 50 * MB, 2048 * MB, 500 * MB },
            new[] { viewModel.GetMaxUploadSize(true, false, false), viewModel.GetMaxUploadSize(false, true, false), viewModel.GetMaxUploadSize(false, false, true) });
        // Whole values drop the decimals: 1536 B is 1.5 KB, 10·2^20 B is "10 MB".
        Assert.Equal(new[] { "512 B", "1.5 KB", "10 MB", "2 GB" },
            new[] { 512L, 1536L, 10 * MB, 2048 * MB }.Select(ScreenshotViewModel.FormatFileSize));
    }

    [Fact]
    public async Task Thumbnails_OfPictureAndVideo_AreAtMost320Wide()
    {
        var folder = Directory.CreateTempSubdirectory("valnorio-thumbs").FullName;
        var video = Path.Combine(folder, "clip.mp4");
        // ffmpeg must be on PATH; it writes a one-second 640×360 test clip.
        using (var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", $"-y -loglevel error -f lavfi -i testsrc=size=640x360:rate=10 -t 1 -pix_fmt yuv420p {video}"))
            await ffmpeg.WaitForExitAsync();
        var picture = Path.Combine(folder, "shot.png");
        using (var bitmap = new System.Drawing.Bitmap(1000, 500))
            bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);

        var runner = new ProcessRunner();
        // Thumbnails keep the aspect ratio at 320 wide: 640×360 gives 320×180, and 1000×500 gives
        // 320×160.
        foreach (var (path, kind, height) in new[] { (video, OutputKind.Video, 180), (picture, OutputKind.Screenshot, 160) })
        {
            var thumbnail = await runner.CreateThumbnailAsync(new TransferState { FilePath = path, Kind = kind, Duration = 1 }, new AppSettings());
            using var image = new System.Drawing.Bitmap(thumbnail!);
            Assert.Equal((320, height), (image.Width, image.Height));
        }
        // A video file that does not exist gives no thumbnail rather than an exception.
        Assert.Null(await runner.CreateThumbnailAsync(new TransferState { FilePath = Path.Combine(folder, "none.mp4"), Kind = OutputKind.Video }, new AppSettings()));
    }
}
