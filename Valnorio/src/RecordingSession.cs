/*
 * Stops a ScreenRecorderLib recording and turns the finished file into a TransferState. The stop
 * path has four steps. It asks the recorder to stop and waits up to ten seconds for a completion
 * signal. It then resets the session flags and releases the recorder. Finally it checks that the
 * output file exists and is not empty. Failures are written to the console and passed to the error
 * callback, and in those cases the method returns null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ScreenRecorderLib;

public sealed partial class RecordingSession : IDisposable
{
    private Recorder? _recorder;
    private string? _currentRecordingPath;
    private DateTime _recordingStartTime;
    private readonly string _tempFolder;
    private TaskCompletionSource<bool>? _recordingCompletedTcs;
    private bool _isRecording;
    private bool _isPaused;
    private bool _audioMuted;
    private bool _isCameraEnabled;
    private bool _isMicEnabled;
    private bool _isSystemAudioEnabled;
    private Action<string>? _onRecordingError;

    public RecordingSession()
    {
        // Recordings are written under a fixed folder inside the user's temp directory.
        // CreateDirectory does nothing if the folder already exists.
        _tempFolder = Path.Combine(Path.GetTempPath(), "Valnorio_Recordings");
        Directory.CreateDirectory(_tempFolder);
    }

    public async Task<TransferState?> StopRecordingInternalAsync()
    {
        if (!IsRecording() || _recorder == null || _currentRecordingPath == null)
        {
            Console.WriteLine($"[ScreenRecordingService] StopRecordingInternalAsync - Not recording: isRecording={IsRecording()}, hasRecorder={_recorder != null}, path={_currentRecordingPath}");
            return null;
        }

        Console.WriteLine($"[ScreenRecordingService]   outputPath: {_currentRecordingPath}");
        // Local copies keep the completion source and the path for the wait and the file checks
        // after the finally block has reset the session.
        var completionSource = _recordingCompletedTcs;
        var outputPath = _currentRecordingPath;

        try
        {
            _recorder.Stop();

            // Wait for the recording to complete, with timeout
            if (completionSource != null)
            {
                // A timeout is only logged. The method still goes on to inspect whatever file was
                // written.
                var completed = await Task.WhenAny(completionSource.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                if (completed != completionSource.Task)
                {
                    Console.WriteLine("[ScreenRecordingService]   Timeout waiting for recording to finish");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScreenRecordingService]   Error during stop: {ex.Message}");
            _onRecordingError?.Invoke($"Error during recording: {ex.Message}");
        }
        finally
        {
            // Running this in finally means the session flags are reset and the recorder is
            // released even when Stop throws.
            SetIsRecording(false);
            SetIsPaused(false);
            SetAudioMuted(false);
            SetCameraEnabled(false);
            ReleaseRecorder();
        }

        // Check if file exists
        if (!File.Exists(outputPath))
        {
            Console.WriteLine($"[ScreenRecordingService]   Recording file does not exist: {outputPath}");
            _onRecordingError?.Invoke("Recording file not found");
            return null;
        }

        var finfo = new FileInfo(outputPath);
        if (finfo.Length == 0)
        {
            Console.WriteLine($"[ScreenRecordingService]   Recording file is empty: {outputPath}");
            _onRecordingError?.Invoke("Recording file is empty");
            return null;
        }

        Console.WriteLine($"[ScreenRecordingService]   Recording file: {outputPath}, size: {finfo.Length} bytes");
        // The path is cleared only on success. The early-return branches leave it set.
        _currentRecordingPath = null;

        // Width and Height are left at 0 for video. Duration is measured at return time, so it
        // includes the stop wait. For example, a 30-second recording followed by a 2-second wait
        // reports 32.
        return new TransferState
        {
            FilePath = outputPath,
            Kind = OutputKind.Video,
            Width = 0,
            Height = 0,
            FileSize = finfo.Length,
            CreatedAt = _recordingStartTime,
            Duration = (float)(DateTime.Now - _recordingStartTime).TotalSeconds
        };
    }

    public void Dispose()
    {
        if (IsRecording())
        {
            StopRecording();
        }
        ReleaseRecorder();
    }
}
