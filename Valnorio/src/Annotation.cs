/*
 * Base annotation state: capture mode, bounds, selection, color (red) and thickness (3).
 */
using System.Drawing;

public abstract partial class Annotation
{
    private CaptureMode _captureMode;
    private Rectangle _bounds;
    private bool _isSelected;
    private Color _color = Color.Red;
    private int _thickness = 3;

    protected Annotation()
    {
    }
}
