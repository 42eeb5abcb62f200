using System.Drawing;

public sealed partial class CaptureOptions
{
    public string? TextInput { get; set; }
    public int TextSize { get => _textSize; set => _textSize = value; }
    public string FontFamily => _selectedFont;
    public bool TextIsBold { get; set; }
    /// <summary>
    /// Alias of Bounds. Drawing uses only its top-left corner.
    /// </summary>
    public Rectangle TextAnnotationBoundaries { get => Bounds; set => Bounds = value; }
    /// <summary>
    /// Write-only. It sets the same field as TextSize.
    /// </summary>
    public int UserInput { set => _textSize = value; }

    /// <summary>Folder name, under the user's pictures, of the local screenshot copies.</summary>
    public string ScreenshotSaveFolder => _screenshotSaveFolder;

    public override void Draw(Graphics graphics)
    {
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(TextInput))
            return;
        using var font = new Font(FontFamily, TextSize, TextIsBold ? FontStyle.Bold : FontStyle.Regular);
        using var brush = new SolidBrush(Color);
        // Text is offset 2 pixels right and down from the corner.
        graphics.DrawString(TextInput, font, brush, TextAnnotationBoundaries.X + 2, TextAnnotationBoundaries.Y + 2);
    }
}
