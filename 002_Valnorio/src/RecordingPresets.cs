using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public sealed class CompositeKey2
{
    public CompositeKey2(int fps, string label) { Fps = fps; Label = label; }
    public int Fps { get; }
    public string Label { get; }
}

public sealed class NamedId
{
    public NamedId(int crfCq, string label) { CrfCq = crfCq; Label = label; }
    public int CrfCq { get; }
    public string Label { get; }
}

public static class ProfileKeys
{
    public sealed class Key
    {
        public string DisplayName { get; set; } = string.Empty;
    }

    public static Task<IEnumerable<Key>> GetMicrophonesAsync() => throw new NotImplementedException();
    public static string? GetUnavailabilityReason() => throw new NotImplementedException();
}

public static class DesktopAudioCaptureService
{
    public static string DisplayName => throw new NotImplementedException();
}
