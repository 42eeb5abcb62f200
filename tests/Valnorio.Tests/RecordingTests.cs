/*
 * End-to-end tests of screen recording and the review window, run headless with ffmpeg and ffprobe
 * from PATH. A fullscreen recording goes through a server login, the tier-limited countdown, trim
 * and crop review, and upload. Other tests drive the review window's save path, its argument
 * builder and RecordingSession directly. Private fields and methods are set, read or called by
 * reflection, so renaming them breaks these tests at run time. Windows the app opens by itself are
 * found through a static list that a class handler fills.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Xunit;

namespace Valnorio.Tests;

public class RecordingTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// This list is never cleared, so it gathers every window opened across the run, and Last()
    /// picks the most recent of a type.
    /// </summary>
    private static readonly List<Window> Opened = [];

    static RecordingTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    /// <summary>
    /// With NonPublic and Instance, GetField finds only private fields declared on the runtime
    /// type; a wrong name yields null and then a NullReferenceException here.
    /// </summary>
    private static void Set(object target, string field, object? value) => target.GetType().GetField(field, Private)!.SetValue(target, value);
    private static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Private)!.GetValue(target)!;
    private static object? Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Private)!.Invoke(target, args);

    private static async Task Until(Func<bool> done)
    {
        // 1500 polls of 20 ms give about 30 seconds before the final assert fails, rather than
        // waiting forever.
        for (int i = 0; i < 1500 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done());
    }

    private static string Run(string tool, string arguments)
    {
        // Only standard output is returned, trimmed; the tool must be found on PATH.
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>Width, height and duration (s) of a video.</summary>
    private static (string size, double seconds) Probe(string path) => (
        Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=s=x:p=0 \"{path}\""),
        double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{path}\""), System.Globalization.CultureInfo.InvariantCulture));

    private static string TestVideo()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("valnorio-video").FullName, "clip.mp4");
        // A 3-second 320x240 test pattern goes in a new temp folder of its own, so a test can
        // count the files beside it.
        Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240:rate=25 -t 3 -pix_fmt yuv420p \"{path}\"");
        return path;
    }

    private static void Save(VideoPlayerWindow player) =>
        player.FindControl<Button>("SaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Mark(VideoPlayerWindow player, long startMs, long endMs, params MediaEntry[] areas)
    {
        // Trim bounds are in milliseconds; crop turns on only when at least one area is given.
        Set(player, "_trimStartMs", startMs);
        Set(player, "_trimEndMs", endMs);
        Set(player, "_cropingAreas", areas.ToList());
        Set(player, "_isCropEnabled", areas.Length > 0);
    }

    [AvaloniaFact]
    public async Task RecordFullscreen_StopsAtTierLimit_ReviewTrimsAndCrops_ThenUploads()
    {
        TestApp.ResetSettings();
        var server = TestServer.Start();
        using var http = new HttpClient();
        var login = await http.PostAsJsonAsync(server + "/api/auth/login", new { email = TestServer.Email, password = TestServer.Password });
        var key = JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("user").GetProperty("api_key").GetString()!;
        var viewModel = DesktopApp.CreateMainViewModel();
        viewModel.Settings = new AppSettings { ServerUrl = server, ApiKey = key };
        TestApp.ShowAsMainWindow(new MainWindow { DataContext = viewModel });

        await viewModel.ToggleRecordingCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsRecording);
        await Until(() => Opened.OfType<CountdownOverlay>().Any(o => o.IsVisible));
        // 05:00 is the 300-second free-tier limit that Rules_TierLimitAndFfmpegArguments checks.
        Assert.Equal("05:00", Opened.OfType<CountdownOverlay>().Last().FindControl<TextBlock>("TimeLeftText")!.Text);
        // A short limit, in this test only: the recording must stop by itself when it runs out.
        Get<System.Timers.Timer>(viewModel, "_recordingTimer").Interval = 2500;

        await Until(() => Opened.OfType<VideoPlayerWindow>().Any(w => w.IsVisible));
        await Until(() => !Opened.OfType<CountdownOverlay>().Any(o => o.IsVisible));
        var player = Opened.OfType<VideoPlayerWindow>().Last();
        var recording = Get<string>(player, "_videoPath");
        var (fullSize, fullSeconds) = Probe(recording);
        // The wide range allows for start-up delay around the 2.5 s interval set above.
        Assert.InRange(fullSeconds, 1.5, 6);

        // Areas (10,20,100,80) and (50,40,100,100) reach from x 10 to 150 and y 20 to 140, so the
        // checks expect their 140x120 bounding box. Trimming from 500 to 1500 ms gives 1.0 s.
        Mark(player, 500, 1500, new MediaEntry(10, 20, 100, 80), new MediaEntry(50, 40, 100, 100));
        Save(player);
        await Until(() => viewModel.RecentUploads.Count == 1 && !viewModel.IsRecording);
        Assert.Equal(("140x120", 1.0), (Probe(player.ResultPath!).size, Math.Round(Probe(player.ResultPath!).seconds, 1)));
        Assert.NotEqual("140x120", fullSize);
        // The server must return exactly the bytes of the trimmed and cropped file.
        Assert.Equal(File.ReadAllBytes(player.ResultPath!), await http.GetByteArrayAsync(viewModel.RecentUploads[0].Url));
    }

    [AvaloniaFact]
    public async Task Review_SaveWithoutArea_CropOff_AndFfmpegFailing()
    {
        var video = TestVideo();
        var player = new VideoPlayerWindow(video, new AppSettings());
        var info = player.FindControl<TextBlock>("CropInfoText")!;

        // With no crop area, saving shows a message and writes nothing, so the clip's folder still
        // holds one file.
        Save(player);
        Assert.Equal(StringCache.GetString(1641705161), info.Text);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(video)!));

        Mark(player, 0, 0, new MediaEntry(0, 0, 64, 64));
        Set(player, "_isCropEnabled", false);
        Save(player);
        // With crop turned off and zero trim bounds, saving hands back the input path itself.
        Assert.Equal(video, player.ResultPath);

        var missing = new VideoPlayerWindow(video + ".gone", new AppSettings());
        Mark(missing, 0, 0, new MediaEntry(0, 0, 64, 64));
        // The button is disabled beforehand so the final assert shows that a failed run turns the
        // editing buttons back on.
        missing.FindControl<Button>("UndoButton")!.IsEnabled = false;
        Save(missing);
        var text = missing.FindControl<TextBlock>("CropInfoText")!;
        await Until(() => text.Text!.StartsWith(StringCache.GetString(1641705057)));
        // The message carries ffmpeg's own error text for the missing input.
        Assert.Contains("No such file", text.Text);
        Assert.True(missing.FindControl<Button>("UndoButton")!.IsEnabled && missing.FindControl<Button>("SetEndButton")!.IsEnabled);
        Assert.Null(missing.ResultPath);
    }

    [AvaloniaFact]
    public void Rules_TierLimitAndFfmpegArguments()
    {
        var viewModel = DesktopApp.CreateMainViewModel();
        // The limit is in seconds: 300 on the free tier and 1800 once premium.
        Assert.Equal(300, Call(viewModel, "GetRecordingDurationSeconds"));
        viewModel.IsPremium = true;
        Assert.Equal(1800, Call(viewModel, "GetRecordingDurationSeconds"));

        var player = new VideoPlayerWindow("/v/in.mp4", new AppSettings());
        Mark(player, 1500, 4250, new MediaEntry(11, 20, 101, 81));
        var arguments = (string)Call(player, "BuildArguments", "/v/out", false)!;
        // Milliseconds become seconds (1500 to 1.5, 4250 to 4.25). The odd-sized 101x81 area comes
        // out as crop=100:80 at offset 11:20.
        Assert.Contains("-ss 1.5 -to 4.25 -i \"/v/in.mp4\" -vf crop=100:80:11:20 -c:v libx264", arguments);
        Assert.EndsWith("\"/v/out\"", arguments);
        Mark(player, 0, 0, new MediaEntry(0, 0, 64, 64));
        // Zero start and end mean no trim, so no seek option appears at all.
        Assert.DoesNotContain("-ss", (string)Call(player, "BuildArguments", "/v/out", false)!);
    }

    [AvaloniaFact]
    public async Task Record_PaidFrameRateFromSettings_KeptOnPaidTierOnly()
    {
        foreach (var (tier, frameRate) in new[] { ("Free", 30), ("premium", 60) })
        {
            using var session = new RecordingSession();
            // Both runs ask for 60 fps. "Free" gets 30, and the lower-case "premium" still counts
            // as paid and keeps 60.
            Assert.True(await session.StartAsync(new System.Drawing.Rectangle(0, 0, 320, 240), new AppSettings { RecordingFps = 60, AccountTier = tier }));
            await Task.Delay(500);
            var recording = (await session.StopAsync())!.FilePath;
            // r_frame_rate prints a fraction such as 30/1, so the numerator over the denominator
            // gives the rate.
            var rate = Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=r_frame_rate -of csv=p=0 \"{recording}\"").Split('/').Select(double.Parse).ToList();
            Assert.Equal(frameRate, Math.Round(rate[0] / rate[1]));
        }
    }

    [AvaloniaFact]
    public async Task StopRecording_FileMissingOrEmpty_GivesNothing()
    {
        // GetTempFileName creates a zero-byte file; the second path adds a suffix so it names no
        // existing file.
        var empty = Path.GetTempFileName();
        foreach (var path in new[] { empty, empty + ".missing" })
        {
            using var session = new RecordingSession();
            var errors = new List<string>();
            Set(session, "_onRecordingError", (Action<string>)errors.Add);
            Assert.True(await session.StartAsync(new System.Drawing.Rectangle(0, 0, 320, 240), new AppSettings()));
            // The path is swapped in after start, so stopping inspects this path instead of the
            // real output.
            Set(session, "_currentRecordingPath", path);

            Assert.Null(await session.StopAsync());
            Assert.False(session.IsRecording());
            Assert.Equal(path == empty ? "Recording file is empty" : "Recording file not found", errors.Last());
        }
    }
}
