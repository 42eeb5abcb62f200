using System;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Point = System.Drawing.Point;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

/// <summary>
/// Drag over the picture to outline a region, click to place a text, double-click a text to edit
/// it. Save writes the picture with its annotations and closes with that path; Cancel closes with
/// none.
/// </summary>
public sealed partial class EditorWindow
{
    private const double DoubleClickMilliseconds = 500;
    private readonly string _filePath = string.Empty;
    private TextBlock? _statusText;
    private Rectangle? _dragFrame;

    /// <summary>
    /// Annotations are edited on the given bitmap, while the base picture shown is read again from
    /// filePath. The canvas takes the bitmap's size.
    /// </summary>
    public EditorWindow(System.Drawing.Bitmap bitmap, string filePath) : this()
    {
        _filePath = filePath;
        _viewModel.Load(bitmap);
        _originalBitmap = new Bitmap(filePath);
        _baseImage!.Source = _originalBitmap;
        _canvas!.Width = bitmap.Width;
        _canvas.Height = bitmap.Height;
        UpdateImageDisplay();
    }

    public string? ResultPath => EditorResult;

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        _canvas = this.FindControl<Canvas>("Canvas");
        _scrollViewer = this.FindControl<ScrollViewer>("ScrollViewer");
        _baseImage = this.FindControl<Image>("BaseImage");
        _editorImage = this.FindControl<Image>("EditorImage");
        _statusText = this.FindControl<TextBlock>("StatusText");
    }

    /// <summary>Shows the annotations, rendered as they will be saved, over the picture.</summary>
    private void UpdateImageDisplay()
    {
        if (_editorImage == null || _originalBitmap == null)
            return;
        // The overlay is encoded to PNG in memory and shown in a second image layer over the base
        // picture.
        using var overlay = _viewModel.RenderOverlay();
        using var stream = new MemoryStream();
        overlay.Save(stream, ImageFormat.Png);
        stream.Position = 0;
        // The old overlay bitmap is disposed only after the new one is set, so the image never
        // shows a disposed bitmap.
        var previous = _editorImage.Source as IDisposable;
        _editorImage.Source = new Bitmap(stream);
        previous?.Dispose();
    }

    private void ViewModel_StatusChanged(object? sender, string status)
    {
        if (_statusText != null)
            _statusText.Text = status;
    }

    private void Annotations_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateImageDisplay();

    private Point PositionOf(PointerEventArgs e)
    {
        var position = e.GetPosition(_canvas);
        // Canvas coordinates are truncated to whole pixels.
        return new Point((int)position.X, (int)position.Y);
    }

    private async void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed)
            return;
        _mouseDownPosition = PositionOf(e);
        _isMouseDown = true;
        _isDragging = false;
        _pressedText = _viewModel.TextAt(_mouseDownPosition);

        var now = DateTime.Now;
        // Two presses within 500 ms count as a double click.
        bool isDoubleClick = (now - _lastClickTime).TotalMilliseconds < DoubleClickMilliseconds;
        // After a double click the time is reset, so a third quick press starts a new pair instead
        // of firing again.
        _lastClickTime = isDoubleClick ? DateTime.MinValue : now;
        if (isDoubleClick && _pressedText is CaptureOptions text)
        {
            // Clears the press so the release does not also place a new text.
            _isMouseDown = false;
            await ShowTextInputDialog(text);
        }
    }

    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isMouseDown || _canvas == null)
            return;
        var position = PositionOf(e);
        // Moves under 4 pixels, summed over X and Y, stay a click. For example, 2 right and 1 down
        // is still a click.
        if (!_isDragging && Math.Abs(position.X - _mouseDownPosition.X) + Math.Abs(position.Y - _mouseDownPosition.Y) < 4)
            return;
        if (!_isDragging)
        {
            _isDragging = true;
            _currentDrawingAnnotation = new ModeController();
            _dragFrame = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 3 };
            _canvas.Children.Add(_dragFrame);
        }
        // Normalized so that dragging up or left still gives a positive width and height.
        var bounds = System.Drawing.Rectangle.FromLTRB(
            Math.Min(_mouseDownPosition.X, position.X), Math.Min(_mouseDownPosition.Y, position.Y),
            Math.Max(_mouseDownPosition.X, position.X), Math.Max(_mouseDownPosition.Y, position.Y));
        _currentDrawingAnnotation!.Bounds = bounds;
        Canvas.SetLeft(_dragFrame!, bounds.X);
        Canvas.SetTop(_dragFrame!, bounds.Y);
        _dragFrame!.Width = bounds.Width;
        _dragFrame.Height = bounds.Height;
    }

    private async void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isMouseDown)
            return;
        _isMouseDown = false;
        if (_isDragging)
        {
            _isDragging = false;
            // The red frame is only a drag preview. It is removed, and the drawn region goes to
            // the view model.
            _canvas!.Children.Remove(_dragFrame!);
            _dragFrame = null;
            var drawn = _currentDrawingAnnotation;
            _currentDrawingAnnotation = null;
            if (drawn != null)
                _viewModel.DrawNewAnnotation(drawn);
        }
        else if (_pressedText == null)
        {
            // A click on free space places a new text there.
            _textAnnotationStart = _mouseDownPosition;
            // The new text starts at the click point with zero size.
            var options = new CaptureOptions { TextAnnotationBoundaries = new System.Drawing.Rectangle(_textAnnotationStart, System.Drawing.Size.Empty) };
            _currentDrawingAnnotation = options;
            await ShowTextAnnotationInputDialog(options);
        }
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Without annotations, the original file is returned as is and nothing is written.
            if (_viewModel.Annotations.Count == 0)
            {
                EditorResult = _filePath;
            }
            else
            {
                // Written next to the original as "<name>_edited.png". The temp folder is used
                // only when GetDirectoryName gives null.
                var path = Path.Combine(Path.GetDirectoryName(_filePath) ?? Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(_filePath) + "_edited.png");
                _viewModel.Save(path);
                EditorResult = path;
            }
            Close(EditorResult);
        }
        catch (Exception ex)
        {
            // A failed save leaves the window open and shows the message.
            ViewModel_StatusChanged(this, $"Could not save: {ex.Message}");
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        EditorResult = null;
        // Closing with null tells the caller that nothing was saved.
        Close(null);
    }
}
