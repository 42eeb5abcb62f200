/*
 * Creates a controller that starts in region capture mode by calling SetCaptureMode.
 */
using System.Windows.Forms;
using Microsoft.Win32;

public sealed class ModeController : Annotation
{
  private bool _enabled;

    public ModeController()
    {
        SetCaptureMode(CaptureMode.Region);
    }
}
