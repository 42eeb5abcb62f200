/*
 * Hosts an image annotation editor around an ImageAnnotationViewModel, which is its data context,
 * and listens to the model's status events and annotation collection changes while open. Two text
 * dialogs ask for text and size and measure the text with GDI+ to size the annotation box. One
 * then refreshes the display, and the other has the view model draw a new annotation first.
 * Closing detaches those handlers and frees the bitmaps and the view model.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Point = System.Drawing.Point;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

public sealed partial class EditorWindow : Window
{
    private readonly ImageAnnotationViewModel _viewModel;
    private Canvas? _canvas;
    private ScrollViewer? _scrollViewer;
    private Image? _baseImage;
    private Image? _editorImage;
    private Point _textAnnotationStart;
    private Point _mouseDownPosition;
    private bool _isMouseDown;
    private bool _isDragging;
    private Annotation? _currentDrawingAnnotation;
    private Annotation? _pressedText;
    private Bitmap? _originalBitmap;
    private bool _isBoundsUpdate;
    private string? _editorResult;
    private DateTime _lastClickTime = DateTime.MinValue;

    public string? EditorResult
    {
        get => _editorResult;
        private set => _editorResult = value;
    }
    public EditorWindow()
    {
        _viewModel = new ImageAnnotationViewModel();
        // Set before InitializeComponent so bindings created while the markup loads find the view
        // model.
        DataContext = _viewModel;

        InitializeComponent();

        _viewModel.StatusChanged += ViewModel_StatusChanged;
        _viewModel.Annotations.CollectionChanged += Annotations_CollectionChanged;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Detached first so no status or collection event reaches this window while the view model
        // is disposed below.
        _viewModel.StatusChanged -= ViewModel_StatusChanged;
        _viewModel.Annotations.CollectionChanged -= Annotations_CollectionChanged;
        _originalBitmap?.Dispose();
        _originalBitmap = null;
        // Frees whatever image the editor shows, if it is disposable, and clears the reference.
        if (_editorImage != null)
        {
            (_editorImage.Source as IDisposable)?.Dispose();
            _editorImage.Source = null;
        }
        _viewModel.Dispose();
        base.OnClosing(e);
    }

    async Task ShowTextInputDialog(CaptureOptions options)
    {
        // Opens prefilled with the current text; a null result or blank text leaves the options
        // untouched.
        TextSizeDialog textInput = new TextSizeDialog(options.TextInput, options.TextSize);
        ConfigOptions? properties = await textInput.ShowDialog<ConfigOptions?>(this);
        if (properties != null && !string.IsNullOrWhiteSpace(properties.Text))
        {
            options.TextInput = properties.Text;
            options.UserInput = properties.Size;
            // A 1x1 bitmap only supplies a Graphics to measure with, using the options' font
            // family, TextSize and bold flag.
            using (var tempBmp = new System.Drawing.Bitmap(1, 1))
            {
                using (var g = System.Drawing.Graphics.FromImage(tempBmp))
                using (var font = new System.Drawing.Font(options.FontFamily, options.TextSize, options.TextIsBold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular))
                {
                    var size = g.MeasureString(options.TextInput, font);

                    // Keeps X and Y and sets width and height to the rounded-up measured size plus
                    // 4, e.g. 57.3 by 18.1 gives 62 by 23.
                    options.TextAnnotationBoundaries =
                        new System.Drawing.Rectangle(
                            options.TextAnnotationBoundaries.X,
                            options.TextAnnotationBoundaries.Y,
                            (int)Math.Ceiling(size.Width) + 4,
                            (int)Math.Ceiling(size.Height) + 4
                        );
                }
            }

            UpdateImageDisplay();
        }
    }

    async Task ShowTextAnnotationInputDialog(CaptureOptions options)
    {
        // Opens with no text, for a new annotation rather than editing an existing one.
        TextSizeDialog textInput = new TextSizeDialog(null, options.TextSize);
        ConfigOptions? properties = await textInput.ShowDialog<ConfigOptions?>(this);
        if (properties != null && !string.IsNullOrWhiteSpace(properties.Text))
        {
            options.TextInput = properties.Text;
            options.UserInput = properties.Size;
            using (var tempBmp = new System.Drawing.Bitmap(1, 1))
            {
                using (var g = System.Drawing.Graphics.FromImage(tempBmp))
                using (var font = new System.Drawing.Font(options.FontFamily, options.TextSize, options.TextIsBold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular))
                {
                    var size = g.MeasureString(options.TextInput, font);

                    options.TextAnnotationBoundaries =
                        new System.Drawing.Rectangle(
                            options.TextAnnotationBoundaries.X,
                            options.TextAnnotationBoundaries.Y,
                            (int)Math.Ceiling(size.Width) + 4,
                            (int)Math.Ceiling(size.Height) + 4
                        );
                }
            }
            // The new annotation is drawn only after its boundaries have been measured.
            _viewModel.DrawNewAnnotation(options);
            UpdateImageDisplay();
        }
        // Cleared whether or not the dialog returned text.
        _currentDrawingAnnotation = null;
    }
}
