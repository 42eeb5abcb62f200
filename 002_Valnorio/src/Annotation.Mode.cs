public enum CaptureMode
{
    Screen,
    Region
}

public abstract partial class Annotation
{
    protected void SetCaptureMode(CaptureMode mode) => _captureMode = mode;
}

public sealed partial class CaptureOptions
{
    public string? TextInput { get; set; }
    public int TextSize { get => _volumeLevel; set => _volumeLevel = value; }
    public string FontFamily => _selectedFont;
    public bool TextIsBold { get; set; }
    public System.Drawing.Rectangle TextAnnotationBoundaries { get; set; }
    public int UserInput { set => _volumeLevel = value; }
}
