// Stand-in for ScreenRecorderLib (Windows-only, not served): only the members RecordingSession calls.
namespace ScreenRecorderLib;

public sealed class Recorder
{
    public void Stop() => throw new NotImplementedException();
}
