/*
 * Holds capture settings (editor-window flag, font, screenshot folder, text size) and switches a
 * new instance to screen capture mode.
 */
using Avalonia.Media;
using System.Text.Json;

public sealed partial class CaptureOptions : Annotation
{
    private bool _isEditorWindow;
    private string _selectedFont = string.Empty;
    private string _screenshotSaveFolder = "Valnorio_Screenshots";
    /// <summary>
    /// Default text size, in points.
    /// </summary>
    private int _textSize = 16;
	
    public CaptureOptions()
    {
        SetCaptureMode(CaptureMode.Screen);
    }
}
