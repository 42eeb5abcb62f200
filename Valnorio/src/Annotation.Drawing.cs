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
