using System.Drawing;

public enum CaptureMode
{
    Screen,
    Region
}

/// <summary>
/// A mark on a screenshot. A Region annotation (ModeController) outlines its bounds; a Screen
/// annotation (CaptureOptions) writes its text there.
/// </summary>
public abstract partial class Annotation
{
    public Rectangle Bounds { get => _bounds; set => _bounds = value; }

    protected void SetCaptureMode(CaptureMode mode) => _captureMode = mode;

    /// <summary>Draws the annotation in image pixels.</summary>
    public virtual void Draw(Graphics graphics)
    {
        using var pen = new Pen(_color, _thickness);
        graphics.DrawRectangle(pen, _bounds);
    }

    protected Color Color => _color;
}

public sealed partial class CaptureOptions
{
    public string? TextInput { get; set; }
    public int TextSize { get => _textSize; set => _textSize = value; }
    public string FontFamily => _selectedFont;
    public bool TextIsBold { get; set; }
    public Rectangle TextAnnotationBoundaries { get => Bounds; set => Bounds = value; }
    public int UserInput { set => _textSize = value; }

    /// <summary>Folder name, under the user's pictures, of the local screenshot copies.</summary>
    public string ScreenshotSaveFolder => _screenshotSaveFolder;

    public override void Draw(Graphics graphics)
    {
        if (string.IsNullOrEmpty(TextInput))
            return;
        using var font = new Font(FontFamily, TextSize, TextIsBold ? FontStyle.Bold : FontStyle.Regular);
        using var brush = new SolidBrush(Color);
        graphics.DrawString(TextInput, font, brush, TextAnnotationBoundaries.X + 2, TextAnnotationBoundaries.Y + 2);
    }
}
