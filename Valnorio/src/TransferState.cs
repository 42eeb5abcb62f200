/*
 * One saved capture: its file, kind, pixel size, byte size and creation time, plus a Duration that
 * the screenshot path leaves at zero.
 */
using System;

public enum OutputKind
{
    Screenshot,
    Video
}

/// <summary>A finished capture or recording on disk.</summary>
public sealed class TransferState
{
    public string FilePath { get; set; } = string.Empty;
    public OutputKind Kind { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public float Duration { get; set; }
}
