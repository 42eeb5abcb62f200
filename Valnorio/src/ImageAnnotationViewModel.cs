using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

/// <summary>The annotations of one screenshot, and their rendering onto it.</summary>
public sealed partial class ImageAnnotationViewModel : ContentView, IDisposable
{
    // The picture being edited; owned by the caller of the editor.
    private Bitmap? _image;

    public event EventHandler<string>? StatusChanged;
    public ObservableCollection<Annotation> Annotations { get; } = new();

    public void Load(Bitmap image)
    {
        _image = image;
        StatusChanged?.Invoke(this, $"{image.Width} x {image.Height}");
    }

    public void DrawNewAnnotation(Annotation annotation)
    {
        Annotations.Add(annotation);
        StatusChanged?.Invoke(this, $"{Annotations.Count} annotation(s)");
    }

    /// <summary>The topmost text under <paramref name="point"/>, if any.</summary>
    public CaptureOptions? TextAt(Point point) => Annotations.OfType<CaptureOptions>().LastOrDefault(a => a.Bounds.Contains(point));

    /// <summary>The annotations alone on a transparent image of the picture's size.</summary>
    public Bitmap RenderOverlay()
    {
        var overlay = new Bitmap(_image!.Width, _image.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(overlay);
        foreach (var annotation in Annotations)
            annotation.Draw(graphics);
        return overlay;
    }

    /// <summary>Writes the picture with its annotations drawn in to <paramref name="path"/> (PNG).</summary>
    public void Save(string path)
    {
        using var result = new Bitmap(_image!);
        using (var graphics = Graphics.FromImage(result))
        {
            foreach (var annotation in Annotations)
                annotation.Draw(graphics);
        }
        result.Save(path, ImageFormat.Png);
        StatusChanged?.Invoke(this, $"Saved {Path.GetFileName(path)}");
    }

    public void Dispose()
    {
        Annotations.Clear();
        _image = null;
    }
}
