/*
 * Plays a recording with LibVLC and lets the user seek, mark trim points and drag crop rectangles
 * over the video. A 250 ms timer mirrors the player's time into the slider except while the user
 * drags it. Crop areas are stored in video pixels and redrawn with the same fit-and-centre scale
 * used to capture them. Each new area pushes a copy of the list onto an undo stack.
 * CleanupResources releases the player; BuildArguments and RunProcess prepare and run ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Icon = Projektanker.Icons.Avalonia.Icon;

/// <summary>What the player was doing when the user took hold of the timeline; restored on release.</summary>
public enum SeekState
{
    /// <summary>
    /// None means no seek is in progress.
    /// </summary>
    None,
    Playing,
    Paused
}

/// <summary>A marked crop area, in video pixels.</summary>
public sealed record MediaEntry(int X, int Y, int Width, int Height);

public sealed partial class VideoPlayerWindow
{
    private Slider? _seekSlider;
    private CheckBox? _cropCheckBox;
    /// <summary>
    /// Canvas point where the current drag began; DragRect measures from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Yellow rectangle shown during a drag; null when no drag is active, which the move and
    /// release handlers test.
    /// </summary>
    private Rectangle? _dragRectangle;

    /// <summary>
    /// Playback waits for Opened. The slider handlers pass handledEventsToo, so BeginSeek and
    /// EndSeek run even when the slider marks the pointer events handled. The press is caught while
    /// tunnelling, before the slider acts on it.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _videoView = this.FindControl<VideoView>("VideoView");
        _cropCanvas = this.FindControl<Canvas>("CropCanvas");
        _statusText = this.FindControl<TextBlock>("StatusText");
        _trimInfoText = this.FindControl<TextBlock>("TrimInfoText");
        _cropInfoText = this.FindControl<TextBlock>("CropInfoText");
        _timeText = this.FindControl<TextBlock>("TimeText");
        _playPauseIcon = this.FindControl<Icon>("PlayPauseIcon");
        _playPauseButton = this.FindControl<Button>("PlayPauseButton");
        _setStartButton = this.FindControl<Button>("SetStartButton");
        _setEndButton = this.FindControl<Button>("SetEndButton");
        _undoButton = this.FindControl<Button>("UndoButton");
        _seekSlider = this.FindControl<Slider>("SeekSlider");
        _cropCheckBox = this.FindControl<CheckBox>("CropCheckBox");

        _playPauseButton!.Click += (_, _) => TogglePlayback();
        _setStartButton!.Click += (_, _) => SetTrimPoint(true);
        _setEndButton!.Click += (_, _) => SetTrimPoint(false);
        _undoButton!.Click += (_, _) => UndoCropArea();
        _cropCheckBox!.IsCheckedChanged += (_, _) => _isCropEnabled = _cropCheckBox.IsChecked == true;
        _seekSlider!.AddHandler(PointerPressedEvent, (_, _) => BeginSeek(), RoutingStrategies.Tunnel, true);
        _seekSlider.AddHandler(PointerReleasedEvent, (_, _) => EndSeek(), RoutingStrategies.Bubble, true);
        _cropCanvas!.PointerPressed += CropCanvas_PointerPressed;
        _cropCanvas.PointerMoved += CropCanvas_PointerMoved;
        _cropCanvas.PointerReleased += CropCanvas_PointerReleased;
        Opened += (_, _) => StartPlayback();
    }

    /// <summary>Plays the recording through LibVLC (the system's libvlc) inside the VideoView.</summary>
    private void StartPlayback()
    {
        // With a missing file no player or timer is created; the player stays null, and the
        // handlers below check for that.
        if (!File.Exists(_videoPath))
        {
            _statusText!.Text = $"Video not found: {_videoPath}";
            return;
        }

        try
        {
            // Loads the native libvlc before any LibVLC object is created.
            Core.Initialize();
            _libVLC = new LibVLC();
            // With mouse and key input off, VLC does not react to clicks and keys on the view
            // itself.
            _mediaPlayer = new MediaPlayer(_libVLC) { EnableMouseInput = false, EnableKeyInput = false };
            _videoView!.MediaPlayer = _mediaPlayer;
            using var media = new Media(_libVLC, _videoPath, FromType.FromPath);
            // _isPlaying takes Play's result, so a failed start shows the play icon.
            _isPlaying = _mediaPlayer.Play(media);
            _statusText!.Text = _videoPath;
            // At background priority every 250 ms, the slider and time text trail the player by
            // roughly a quarter second.
            _positionTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => UpdatePosition());
            _positionTimer.Start();
        }
        catch (Exception ex)
        {
            // Failures leave their message in the status line; the icon is still updated below.
            _statusText!.Text = $"Playback unavailable: {ex.Message}";
        }
        UpdatePlayPauseIcon();
    }

    private void TogglePlayback()
    {
        if (_mediaPlayer != null)
        {
            if (_isPlaying)
            {
                _mediaPlayer.SetPause(true);
            }
            else
            {
                // An ended player is stopped first, then played again, to restart it.
                if (_mediaPlayer.State == VLCState.Ended)
                    _mediaPlayer.Stop();
                _mediaPlayer.Play();
            }
            // The flag flips after either branch, so it follows the command sent. UpdatePosition
            // clears it when playback ends.
            _isPlaying = !_isPlaying;
        }
        UpdatePlayPauseIcon();
    }

    private void UpdatePlayPauseIcon()
    {
        _playPauseIcon!.Value = _isPlaying ? "fa-solid fa-pause" : "fa-solid fa-play";
        // The icon is always updated; IsChecked is set only when the button is a ToggleButton.
        if (_playPauseButton is ToggleButton toggle)
            toggle.IsChecked = _isPlaying;
    }

    private void UpdatePosition()
    {
        if (_mediaPlayer == null)
            return;
        // Clearing the flag at the end makes the next toggle play again instead of pausing.
        if (_isPlaying && _mediaPlayer.State == VLCState.Ended)
        {
            _isPlaying = false;
            UpdatePlayPauseIcon();
        }

        // Length is floored at 0 and time is clamped into [0, length]. For example, Length -1 and
        // Time 500 give 0 and 0.
        long length = Math.Max(0, _mediaPlayer.Length), time = Math.Clamp(_mediaPlayer.Time, 0, length);
        // The slider is left alone while it is dragged or the length is unknown, so the thumb does
        // not jump under the pointer.
        if (length > 0 && !_isSeeking)
        {
            _seekSlider!.Maximum = length;
            _seekSlider.Value = time;
        }
        _timeText!.Text = $"{FormatTime(time)} / {FormatTime(length)}";
    }

    private void BeginSeek()
    {
        _isSeeking = true;
        // Remembers whether playback was running, so EndSeek resumes only in that case.
        _seekState = _isPlaying ? SeekState.Playing : SeekState.Paused;
        if (_isPlaying)
            _mediaPlayer?.SetPause(true);
    }

    private void EndSeek()
    {
        // A release with no matching press changes nothing.
        if (!_isSeeking)
            return;
        if (_mediaPlayer != null)
        {
            // The slider value is in milliseconds, because UpdatePosition sets its Maximum to the
            // length.
            _mediaPlayer.Time = (long)_seekSlider!.Value;
            if (_seekState == SeekState.Playing)
                _mediaPlayer.SetPause(false);
        }
        _isSeeking = false;
        _seekState = SeekState.None;
    }

    /// <summary>Marks the current position as the start or the end of the part to keep.</summary>
    private void SetTrimPoint(bool start)
    {
        // Without a player the time is 0, and negative times are clamped to 0.
        long time = Math.Max(0, _mediaPlayer?.Time ?? 0);
        if (start)
            _trimStartMs = time;
        else
            _trimEndMs = time;
        // An end of 0 counts as unset. For example, start 5000 with end 0 shows "Trim: 00:05.0 to
        // the end".
        _trimInfoText!.Text = $"Trim: {FormatTime(_trimStartMs)} to {(_trimEndMs > 0 ? FormatTime(_trimEndMs) : "the end")}";
    }

    /// <summary>
    /// Hours are not shown, so 3,700,000 ms (1:01:40) displays as "01:40.0". 65,000 ms gives
    /// "01:05.0".
    /// </summary>
    private static string FormatTime(long ms) => TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss\.f", CultureInfo.InvariantCulture);

    // -- Crop areas ------------------------------------------------------------

    private void CropCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _dragStart = e.GetPosition(_cropCanvas);
        _dragRectangle = new Rectangle { Stroke = Brushes.Yellow, StrokeThickness = 2 };
        _cropCanvas!.Children.Add(_dragRectangle);
        // Capture keeps move and release events coming to the canvas even when the pointer leaves
        // it.
        e.Pointer.Capture(_cropCanvas);
    }

    private void CropCanvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragRectangle != null)
            Place(_dragRectangle, DragRect(e.GetPosition(_cropCanvas)));
    }

    private void CropCanvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragRectangle == null)
            return;
        // The yellow rectangle is removed on every release, whether or not an area is kept.
        _cropCanvas!.Children.Remove(_dragRectangle);
        _dragRectangle = null;
        e.Pointer.Capture(null);

        // Canvas units to video pixels: the video is fitted and centred in the view.
        uint videoWidth = 0, videoHeight = 0;
        var rect = DragRect(e.GetPosition(_cropCanvas));
        // Drags under 4 units in either direction, or made before the video size is known, add
        // nothing.
        if (_mediaPlayer == null || !_mediaPlayer.Size(0, ref videoWidth, ref videoHeight) || videoWidth == 0 || rect.Width < 4 || rect.Height < 4)
            return;
        var (scale, offsetX, offsetY) = VideoFrame(videoWidth, videoHeight);
        // Example: canvas 800x600 with video 1920x1080 gives scale 0.4167 and offsets (0, 75). A
        // drag from (100,175) to (300,375) gives left 240, top 240, right 720, bottom 720.
        // Clamping pulls parts drawn in the bars onto the frame.
        int left = (int)Math.Clamp((rect.Left - offsetX) / scale, 0, videoWidth), top = (int)Math.Clamp((rect.Top - offsetY) / scale, 0, videoHeight);
        int right = (int)Math.Clamp((rect.Right - offsetX) / scale, 0, videoWidth), bottom = (int)Math.Clamp((rect.Bottom - offsetY) / scale, 0, videoHeight);
        // Areas narrower than 2 video pixels after clamping, such as those drawn inside the bars,
        // are dropped.
        if (right - left < 2 || bottom - top < 2)
            return;

        // The snapshot is taken before the add, so Undo restores the list as it was.
        _undoCropingAreas.Push(new List<MediaEntry>(_cropingAreas));
        _cropingAreas.Add(new MediaEntry(left, top, right - left, bottom - top));
        OnCropAreasChanged();
    }

    private void UndoCropArea()
    {
        if (_undoCropingAreas.Count == 0)
            return;
        _cropingAreas = _undoCropingAreas.Pop();
        OnCropAreasChanged();
    }

    /// <summary>Redraws the marked areas; marking one turns cropping on, undoing the last turns it off.</summary>
    private void OnCropAreasChanged()
    {
        // Setting IsChecked raises IsCheckedChanged, which writes the same value back to
        // _isCropEnabled.
        _isCropEnabled = _cropingAreas.Count > 0;
        _cropCheckBox!.IsChecked = _isCropEnabled;
        _undoButton!.IsEnabled = _undoCropingAreas.Count > 0;
        _cropCanvas!.Children.Clear();
        uint videoWidth = 0, videoHeight = 0;
        if (_mediaPlayer != null && _mediaPlayer.Size(0, ref videoWidth, ref videoHeight) && videoWidth > 0)
        {
            var (scale, offsetX, offsetY) = VideoFrame(videoWidth, videoHeight);
            foreach (var area in _cropingAreas)
            {
                var shape = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 2, Fill = new SolidColorBrush(Colors.Red, 0.15) };
                // Inverse of the mapping in PointerReleased: video pixels times scale, plus the
                // offset.
                Place(shape, new Rect(offsetX + area.X * scale, offsetY + area.Y * scale, area.Width * scale, area.Height * scale));
                _cropCanvas.Children.Add(shape);
            }
        }
        // CropBounds is called only when at least one area exists, because Min on an empty
        // sequence throws.
        var crop = _cropingAreas.Count > 0 ? CropBounds() : null;
        _cropInfoText!.Text = crop == null
            ? "Drag on the video to mark the area to keep."
            : $"Crop: {_cropingAreas.Count} area(s), keeping {crop.Width}x{crop.Height} at {crop.X},{crop.Y}";
    }

    /// <summary>
    /// Normalises the rectangle, so any drag direction gives a non-negative width and height.
    /// </summary>
    private Rect DragRect(Point end) => new(Math.Min(_dragStart.X, end.X), Math.Min(_dragStart.Y, end.Y), Math.Abs(end.X - _dragStart.X), Math.Abs(end.Y - _dragStart.Y));

    private (double scale, double offsetX, double offsetY) VideoFrame(uint videoWidth, uint videoHeight)
    {
        var bounds = _cropCanvas!.Bounds;
        // The smaller ratio makes the whole frame fit. The offsets centre it, and at least one of
        // them is 0.
        double scale = Math.Min(bounds.Width / videoWidth, bounds.Height / videoHeight);
        return (scale, (bounds.Width - videoWidth * scale) / 2, (bounds.Height - videoHeight * scale) / 2);
    }

    private static void Place(Rectangle shape, Rect rect)
    {
        Canvas.SetLeft(shape, rect.X);
        Canvas.SetTop(shape, rect.Y);
        shape.Width = rect.Width;
        shape.Height = rect.Height;
    }

    /// <summary>The part of the frame kept: the box around all marked areas, even-sized for yuv420p.</summary>
    private MediaEntry CropBounds()
    {
        int left = _cropingAreas.Min(a => a.X), top = _cropingAreas.Min(a => a.Y);
        // Union box of all areas, with & ~1 clearing the low bit. For example, areas
        // (10,10,100,100) and (200,50,51,60) give left 10, top 10, width 241→240, height 100.
        return new MediaEntry(left, top, (_cropingAreas.Max(a => a.X + a.Width) - left) & ~1, (_cropingAreas.Max(a => a.Y + a.Height) - top) & ~1);
    }

    // -- Saving ----------------------------------------------------------------

    private void CleanupResources()
    {
        // The timer stops first so UpdatePosition cannot run against a disposed player. The view
        // is detached before the player is disposed, and LibVLC, which the player was created
        // from, is disposed last.
        _positionTimer?.Stop();
        _positionTimer = null;
        if (_videoView != null)
            _videoView.MediaPlayer = null;
        _mediaPlayer?.Stop();
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
        _libVLC?.Dispose();
        _libVLC = null;
        _isPlaying = false;
    }

    /// <summary>
    /// ffmpeg arguments writing the trimmed (-ss/-to) and cropped part of the video as MP4. A
    /// supported encoder found in ffmpeg's list is used, else libx264.
    /// </summary>
    private string BuildArguments(string outputPath, bool hasPreferredEncoder)
    {
        var crop = CropBounds();
        // -ss is added only when start > 0 and goes before -i. Invariant culture gives a '.'
        // separator, so 1500 ms becomes " -ss 1.5".
        string trim = _trimStartMs > 0 ? FormattableString.Invariant($" -ss {_trimStartMs / 1000.0:0.###}") : string.Empty;
        // An unset end of 0 never exceeds the start, so no -to is added for it.
        if (_trimEndMs > _trimStartMs)
            trim += FormattableString.Invariant($" -to {_trimEndMs / 1000.0:0.###}");
        // Uses the name from StringCache when hasPreferredEncoder is true, otherwise libx264.
        string encoder = hasPreferredEncoder ? StringCache.GetString(1641705180) : "libx264";
        // crop=w:h:x:y comes from CropBounds, whose even sizes suit yuv420p. Audio is copied
        // unchanged, and -y overwrites an existing output.
        return $"-hide_banner -v error -y{trim} -i \"{_videoPath}\" -vf crop={crop.Width}:{crop.Height}:{crop.X}:{crop.Y} " +
               $"-c:v {encoder} -pix_fmt yuv420p -c:a copy -f mp4 \"{outputPath}\"";
    }

    /// <summary>Runs ffmpeg; the output is what it wrote to stdout and stderr.</summary>
    private (int exitCode, string output) RunProcess(string arguments)
    {
        // With shell execution off, "ffmpeg" is resolved through PATH.
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        })!;
        // Stderr is drained asynchronously while stdout is read synchronously, so a full buffer on
        // one pipe cannot stall ffmpeg.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The result is stdout followed by stderr, combined into one string.
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>ffmpeg's list of encoders.</summary>
    private string ReadEncoderList() => RunProcess("-hide_banner -encoders").output;
}
