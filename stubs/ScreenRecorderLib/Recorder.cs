// Stand-in for ScreenRecorderLib (Windows-only, not served): only the members RecordingSession calls.
// Record hands the work to Debian's ffmpeg (x11grab of the screen area asked for, the microphone as
// the ALSA device the settings dialog listed it under, else pulse's default input, desktop audio from
// pulse's monitor; MP4 with libx264 yuv420p); status, completion and failure come as the library's events.
using System.Diagnostics;

namespace ScreenRecorderLib;

public enum RecorderStatus { Idle, Recording, Finishing }

public sealed record ScreenRect(double Left, double Top, double Width, double Height);

public sealed class OutputOptions
{
    public ScreenRect? SourceRect { get; set; }
}

public sealed class AudioOptions
{
    public bool? IsAudioEnabled { get; set; }
    public bool? IsInputDeviceEnabled { get; set; }
    public bool? IsOutputDeviceEnabled { get; set; }
    public string? AudioInputDevice { get; set; }
}

public sealed class VideoEncoderOptions
{
    /// <summary>Bits per second.</summary>
    public int Bitrate { get; set; } = 4000 * 1000;
    public int Framerate { get; set; } = 30;
}

public sealed class RecorderOptions
{
    public OutputOptions OutputOptions { get; set; } = new();
    public AudioOptions AudioOptions { get; set; } = new();
    public VideoEncoderOptions VideoEncoderOptions { get; set; } = new();
}

public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs
{
    public RecorderStatus Status { get; } = status;
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error, string filePath) : EventArgs
{
    public string Error { get; } = error;
    public string FilePath { get; } = filePath;
}

public sealed class Recorder : IDisposable
{
    private readonly RecorderOptions _options;
    private Process? _process;
    private string _lastError = string.Empty;

    private Recorder(RecorderOptions options) => _options = options;

    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// <summary>The ffmpeg arguments for one recording to <paramref name="path"/>.</summary>
    private string BuildArguments(string path)
    {
        var rect = _options.OutputOptions.SourceRect ?? new ScreenRect(0, 0, 1920, 1080);
        var audio = _options.AudioOptions;
        var video = _options.VideoEncoderOptions;
        var display = Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";
        // yuv420p needs even sizes.
        var args = $"-hide_banner -y -f x11grab -framerate {video.Framerate} -video_size {(int)rect.Width & ~1}x{(int)rect.Height & ~1} -i {display}+{(int)rect.Left},{(int)rect.Top}";
        int audioInputs = 0;
        if (audio.IsAudioEnabled == true && audio.IsInputDeviceEnabled == true)
        {
            var alsa = AlsaDevice(audio.AudioInputDevice);
            args += alsa != null ? $" -f alsa -i {alsa}" : $" -f pulse -i \"{audio.AudioInputDevice ?? "default"}\"";
            audioInputs++;
        }
        if (audio.IsAudioEnabled == true && audio.IsOutputDeviceEnabled == true)
        {
            args += " -f pulse -i @DEFAULT_MONITOR@";
            audioInputs++;
        }
        if (audioInputs == 2)
            args += " -filter_complex amix=inputs=2";
        args += $" -c:v libx264 -preset veryfast -b:v {video.Bitrate / 1000}k -pix_fmt yuv420p";
        if (audioInputs > 0)
            args += " -c:a aac";
        return args + $" \"{path}\"";
    }

    /// <summary>
    /// ALSA's hw:card,device for a capture device named as the settings dialog lists it from
    /// /proc/asound/pcm ("00-00: id : name : playback 1 : capture 1"); null when none is listed.
    /// </summary>
    private static string? AlsaDevice(string? name)
    {
        if (name == null || !File.Exists("/proc/asound/pcm"))
            return null;
        var fields = File.ReadAllLines("/proc/asound/pcm").Select(l => l.Split(" : "))
            .FirstOrDefault(f => f.Length > 1 && f[1].Trim() == name && f.Any(p => p.Trim().StartsWith("capture")));
        var ids = fields?[0].Split(':')[0].Split('-');
        return ids == null ? null : $"hw:{int.Parse(ids[0])},{int.Parse(ids[1])}";
    }

    public void Record(string path)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg", BuildArguments(path))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;
            // ffmpeg says "Press [q] to stop" once the screen is open and the file is being written.
            if (e.Data.StartsWith("Press [q]", StringComparison.Ordinal))
                OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Recording));
            else if (!e.Data.StartsWith("frame=", StringComparison.Ordinal))
                _lastError = e.Data.Trim();
        };
        process.Exited += (_, _) =>
        {
            process.WaitForExit();
            OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Idle));
            if (process.ExitCode == 0)
                OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path));
            else
                OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(_lastError, path));
        };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex.Message, path));
            return;
        }
        _process = process;
        process.BeginErrorReadLine();
    }

    /// <summary>Asks ffmpeg to finish the file; completion is reported by OnRecordingComplete.</summary>
    public void Stop()
    {
        if (_process == null || _process.HasExited)
            return;
        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Finishing));
        _process.StandardInput.Write('q');
        _process.StandardInput.Flush();
    }

    public void Dispose()
    {
        // Killed, not disposed: its Exited handler still reads the exit code.
        if (_process is { HasExited: false })
            _process.Kill();
        _process = null;
    }
}
