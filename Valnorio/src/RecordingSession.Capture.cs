using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using ScreenRecorderLib;

public sealed partial class RecordingSession
{
    public bool IsRecording() => _isRecording;

    /// <summary>
    /// Records <paramref name="region"/> to a new MP4 in the temp folder with the settings' frame
    /// rate, bitrate and audio sources. True once the recorder reports it is recording. A paid frame
    /// rate (above the first preset, 30) is kept on the paid tier only, as the settings dialog rules.
    /// </summary>
    public async Task<bool> StartAsync(Rectangle region, AppSettings settings)
    {
        if (IsRecording())
            return false;

        _isMicEnabled = settings.RecordMicrophone;
        _isSystemAudioEnabled = settings.RecordDesktopAudio;
        _onRecordingError ??= message => Console.WriteLine($"[ScreenRecordingService] {message}");
        var isPremium = (settings.AccountTier ?? "Free").Equals("Premium", StringComparison.OrdinalIgnoreCase);
        _currentRecordingPath = Path.Combine(_tempFolder, $"Recording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        var options = new RecorderOptions
        {
            OutputOptions = new OutputOptions { SourceRect = new ScreenRect(region.X, region.Y, region.Width, region.Height) },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = _isMicEnabled || _isSystemAudioEnabled,
                IsInputDeviceEnabled = _isMicEnabled,
                IsOutputDeviceEnabled = _isSystemAudioEnabled,
                AudioInputDevice = settings.MicrophoneDevice
            },
            VideoEncoderOptions = new VideoEncoderOptions { Framerate = isPremium ? settings.RecordingFps : Math.Min(settings.RecordingFps, 30), Bitrate = settings.RecordingCrfCq * 1000 }
        };

        var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _recordingCompletedTcs = completed;
        _recorder = Recorder.CreateRecorder(options);
        _recorder.OnStatusChanged += (_, e) =>
        {
            if (e.Status == RecorderStatus.Recording)
                started.TrySetResult(true);
        };
        _recorder.OnRecordingComplete += (_, _) => completed.TrySetResult(true);
        _recorder.OnRecordingFailed += (_, e) =>
        {
            _onRecordingError?.Invoke($"Recording failed: {e.Error}");
            started.TrySetResult(false);
            completed.TrySetResult(false);
        };
        _recorder.Record(_currentRecordingPath);

        var first = await Task.WhenAny(started.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        if (first != started.Task || !started.Task.Result)
        {
            ReleaseRecorder();
            return false;
        }

        _recordingStartTime = DateTime.Now;
        SetIsRecording(true);
        return true;
    }

    public Task<TransferState?> StopAsync() => StopRecordingInternalAsync();

    /// <summary>Synchronous stop (on dispose): waits up to ten seconds for the file to be finished.</summary>
    public void StopRecording()
    {
        _recorder?.Stop();
        _recordingCompletedTcs?.Task.Wait(TimeSpan.FromSeconds(10));
        SetIsRecording(false);
    }

    private void SetIsRecording(bool value) => _isRecording = value;
    private void SetIsPaused(bool value) => _isPaused = value;
    private void SetAudioMuted(bool value) => _audioMuted = value;
    private void SetCameraEnabled(bool value) => _isCameraEnabled = value;

    /// <summary>
    /// Releases the recorder (ending an unfinished one) and its completion source; the recording
    /// path stays for the caller's file checks.
    /// </summary>
    private void ReleaseRecorder()
    {
        _recorder?.Dispose();
        _recorder = null;
        _recordingCompletedTcs = null;
        _isMicEnabled = false;
        _isSystemAudioEnabled = false;
    }
}
