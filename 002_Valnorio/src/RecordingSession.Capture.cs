using System;
using System.Drawing;
using System.Threading.Tasks;

public sealed partial class RecordingSession
{
    public bool IsRecording() => _isRecording;
    public void StopRecording() => throw new NotImplementedException();
    public Task<bool> StartAsync(Rectangle region, AppSettings settings) => throw new NotImplementedException();
    public Task<TransferState?> StopAsync() => StopRecordingInternalAsync();
    private void SetIsRecording(bool value) => _isRecording = value;
    private void SetIsPaused(bool value) => _isPaused = value;
    private void SetAudioMuted(bool value) => _audioMuted = value;
    private void SetCameraEnabled(bool value) => _isCameraEnabled = value;
    private void RecoverPendingRecordingInternal() => throw new NotImplementedException();
}
