using Avalonia.Media;
using System.Text.Json;

public sealed partial class CaptureOptions : Annotation
{
    private bool _isEditorWindow;
    private string _selectedFont = string.Empty;
    private string _screenshotSaveFolder = "Valnorio_Screenshots";
    /// <summary>
    /// Default volume level; the range it is measured in is not defined here.
    /// </summary>
    private int _volumeLevel = 16;
	
    public CaptureOptions()
    {
        // New options start in whole-screen capture mode.
        SetCaptureMode(CaptureMode.Screen);
    }
}
