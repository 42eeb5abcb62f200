/*
 * Plays a video with LibVLC and exports a cropped copy through a separate process. Saving needs at
 * least one crop area and returns the source path unchanged when cropping is off. Otherwise it
 * pauses playback, checks the encoder list for a preferred encoder, builds arguments and runs the
 * process off the UI thread. Success closes the window with the output path; failure shows the
 * error and re-enables the controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Linq;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Icon = Projektanker.Icons.Avalonia.Icon;

public sealed partial class VideoPlayerWindow : Window
{
    private readonly string _videoPath;
    private readonly AppSettings _settings;
    private LibVLC? _libVLC;
    private MediaPlayer? _mediaPlayer;
    private VideoView? _videoView;
    private Canvas? _cropCanvas;
    private TextBlock? _statusText;
    private TextBlock? _trimInfoText;
    private TextBlock? _cropInfoText;
    private TextBlock? _timeText;
    private Icon? _playPauseIcon;
    private Button? _playPauseButton;
    private Button? _setStartButton;
    private Button? _setEndButton;
    private Button? _undoButton;
    private DispatcherTimer? _positionTimer;
    private bool _isPlaying;
    private bool _isSeeking;
    private SeekState _seekState;
    private List<MediaEntry> _cropingAreas = new List<MediaEntry>();
    private Stack<List<MediaEntry>> _undoCropingAreas = new Stack<List<MediaEntry>>();
    private int _undoIndex = -1;
    private long _trimStartMs;
    private long _trimEndMs;
    /// <summary>
    /// Off by default, in which case saving hands back the original file.
    /// </summary>
    private bool _isCropEnabled = false;
    private string? _resultPath;
    /// <summary>
    /// Empty path and default settings, so the window can be constructed with no arguments.
    /// </summary>
    public VideoPlayerWindow()
    {
        _videoPath = string.Empty;
        _settings = new AppSettings();
        InitializeComponent();
    }

    public VideoPlayerWindow(string videoPath, AppSettings settings)
    {
        _videoPath = videoPath;
        _settings = settings;
        InitializeComponent();
    }
    public string? ResultPath
    {
        get => _resultPath;
        private set => _resultPath = value;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        CleanupResources();
        base.OnClosing(e);
    }

    async Task ProcessVideoAsync()
    {
        // Nothing is saved without at least one crop area.
        if (_cropingAreas.Count == 0)
        {
            _cropInfoText.Text = StringCache.GetString(1641705161);
            return;
        }

        // With cropping off no new file is made; the source path becomes the result.
        if (!_isCropEnabled)
        {
            ResultPath = _videoPath;
            CleanupResources();
            Close(ResultPath);
            return;
        }

        // Disabled during the export and enabled again on each failure path below.
        _setEndButton.IsEnabled = false;
        _undoButton.IsEnabled = false;
        _mediaPlayer?.Pause();
        _isPlaying = false;
        UpdatePlayPauseIcon();
        _cropInfoText.Text = StringCache.GetString(1641705128);

        try
        {
            // A bare name such as clip.mp4 has an empty directory, so the output goes to the temp
            // folder.
            string directory = Path.GetDirectoryName(_videoPath) is { Length: > 0 } videoDirectory ? videoDirectory : Path.GetTempPath();
            string fileName = Path.GetFileNameWithoutExtension(_videoPath);
            string outputPath = Path.Combine(directory, fileName + StringCache.GetString(1641705115));
            bool hasPreferredEncoder = await HasPreferredEncoderAsync();
            // The process is awaited on the thread pool, so the UI thread stays free while it
            // runs.
            string arguments = BuildArguments(outputPath, hasPreferredEncoder);
            (int exitCode, string output) = await Task.Run(() => RunProcess(arguments));
            if (exitCode != 0)
            {
                _cropInfoText.Text = StringCache.GetString(1641705101);
                _setEndButton.IsEnabled = true;
                _undoButton.IsEnabled = true;
                // Only the first 500 characters are searched; the last non-blank line among them
                // is shown, or a fallback text if there is none.
                string excerpt = output.Length > 500 ? output.Substring(0, 500) : output;
                _cropInfoText.Text = StringCache.GetString(1641705057) + (excerpt.Split('\n').LastOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? StringCache.GetString(1641680387));
                return;
            }

            ResultPath = outputPath;
            CleanupResources();
            // Closing with a value hands the output path to whoever awaited this window as a
            // dialog.
            Close(ResultPath);
        }
        catch (Exception ex)
        {
            _cropInfoText.Text = StringCache.GetString(1641705047) + ex.Message;
            _setEndButton.IsEnabled = true;
            _undoButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Async void because event handlers return void; errors inside the try of ProcessVideoAsync
    /// appear in the status text.
    /// </summary>
    async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        await ProcessVideoAsync();
    }

    async Task<bool> HasPreferredEncoderAsync()
    {
        try
        {
            // The list is read off the UI thread and matched case-insensitively; any exception
            // counts as no preferred encoder.
            string output = await Task.Run(ReadEncoderList);
            return output.Contains(StringCache.GetString(1641705180), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
