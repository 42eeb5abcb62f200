using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>A frame-rate preset of the settings dialog.</summary>
public sealed class FpsOption
{
    public FpsOption(int fps, string label) { Fps = fps; Label = label; }
    public int Fps { get; }
    public string Label { get; }
}

/// <summary>A bitrate preset of the settings dialog.</summary>
public sealed class NamedId
{
    public NamedId(int crfCq, string label) { CrfCq = crfCq; Label = label; }
    public int CrfCq { get; }
    public string Label { get; }
}

/// <summary>The audio devices recordings can take sound from.</summary>
public static class ProfileKeys
{
    public sealed class Key
    {
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// The capture devices the system lists: DirectShow audio devices through FFmpeg on Windows,
    /// the ALSA PCM devices with a capture side elsewhere. None found gives an empty list.
    /// </summary>
    public static Task<IEnumerable<Key>> GetMicrophonesAsync() => Task.Run(() =>
    {
        IEnumerable<string> names = [];
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -list_devices true -f dshow -i dummy")
                    { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
                names = Regex.Matches(ffmpeg.StandardError.ReadToEnd(), "\"([^\"]+)\" \\(audio\\)").Select(m => m.Groups[1].Value).ToList();
            }
            else if (File.Exists("/proc/asound/pcm"))
            {
                // Each line reads "00-00: id : name : playback 1 : capture 1".
                names = File.ReadAllLines("/proc/asound/pcm").Select(l => l.Split(" : "))
                    .Where(f => f.Any(p => p.Trim().StartsWith("capture"))).Select(f => f[1].Trim()).ToList();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Microphones not listed: {ex.Message}");
        }
        return names.Select(n => new Key { DisplayName = n });
    });

    /// <summary>Null when desktop audio can be captured (FFmpeg is on PATH), else why not.</summary>
    public static string? GetUnavailabilityReason() =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
            .Any(dir => File.Exists(Path.Combine(dir, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg")))
            ? null
            : "FFmpeg was not found on PATH.";
}

/// <summary>What records the system's own sound.</summary>
public static class DesktopAudioCaptureService
{
    public static string DisplayName => "FFmpeg";
}
