/*
 * Makes a JPEG thumbnail, at most 320 pixels wide, for a capture in a temp subfolder. Pictures are
 * scaled with System.Drawing on a worker thread. Videos go to an ffmpeg process that grabs one
 * frame. Any failure is logged and gives null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

/// <summary>Makes the small preview image that goes with an upload.</summary>
public sealed class ProcessRunner
{
    private const int ThumbnailWidth = 320;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "Valnorio_Thumbnails");

    /// <summary>
    /// A JPEG at most 320 px wide: the picture scaled down, or for a video a frame from its first
    /// second (through ffmpeg). Null when none could be made.
    /// </summary>
    public async Task<string?> CreateThumbnailAsync(TransferState capture, AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // Named after the capture, so shot.png gives shot_thumb.jpg; a later capture with the
            // same name overwrites it.
            var path = Path.Combine(_folder, Path.GetFileNameWithoutExtension(capture.FilePath) + "_thumb.jpg");
            if (capture.Kind == OutputKind.Video)
                return await ExtractFrameAsync(capture, path) ? path : null;

            await Task.Run(() =>
            {
                using var image = new Bitmap(capture.FilePath);
                // The scale never enlarges: 1920x1080 scales by 1/6 to 320x180, and a
                // 200-pixel-wide image keeps its size. Max(1) keeps a very thin image at least 1
                // pixel on each side.
                double scale = Math.Min(1d, (double)ThumbnailWidth / image.Width);
                using var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                thumbnail.Save(path, ImageFormat.Jpeg);
            });
            return path;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Thumbnail not made: {ex.Message}");
            return null;
        }
    }

    private static async Task<bool> ExtractFrameAsync(TransferState capture, string path)
    {
        // Seeks to half the duration for clips under two seconds, so 0.8 s gives 0.4. The
        // invariant culture keeps the decimal point a dot for ffmpeg.
        var seconds = Math.Min(1d, capture.Duration / 2d).ToString("0.###", CultureInfo.InvariantCulture);
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // -y overwrites an existing thumbnail; the filter caps the width at 320 and picks an even
        // height that keeps the aspect ratio.
        foreach (var argument in new[] { "-y", "-hide_banner", "-loglevel", "error", "-ss", seconds, "-i", capture.FilePath,
                     "-frames:v", "1", "-vf", $"scale='min({ThumbnailWidth},iw)':-2", path })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall ffmpeg.
        var errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode == 0 && File.Exists(path))
            return true;
        Console.WriteLine($"ffmpeg could not take a frame: {errors}");
        return false;
    }
}
