/*
 * Captures a screen rectangle to a timestamped PNG in the store's folder and describes the file as
 * a TransferState. The full-screen variant runs the same capture for the primary screen's bounds
 * on a thread-pool thread.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

public sealed partial class TempFileStore
{
    public Task<TransferState> CaptureFullscreenAsync(AppSettings settings) =>
        Task.Run(() => CaptureRegion(System.Windows.Forms.Screen.PrimaryScreen!.Bounds, settings));

    /// <summary>Copies the screen area to a PNG in the store's folder.</summary>
    public TransferState CaptureRegion(Rectangle region, AppSettings settings)
    {
        var createdAt = DateTime.Now;
        // Milliseconds in the name keep two captures taken in the same second from overwriting
        // each other.
        var path = Path.Combine(_directory, $"Screenshot_{createdAt:yyyyMMdd_HHmmss_fff}.png");
        using (var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb))
        {
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(region.Location, Point.Empty, region.Size);
            bitmap.Save(path, ImageFormat.Png);
        }
        // FileSize is read after the bitmap is saved and disposed, so it is the PNG's size on
        // disk.
        return new TransferState
        {
            FilePath = path,
            Kind = OutputKind.Screenshot,
            Width = region.Width,
            Height = region.Height,
            FileSize = new FileInfo(path).Length,
            CreatedAt = createdAt
        };
    }
}
