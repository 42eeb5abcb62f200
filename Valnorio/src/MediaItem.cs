/*
 * Describes one media entry by URL, file name, type, optional thumbnail path and timestamp, and
 * derives an icon and a formatted time for display.
 */
using System;

public sealed class MediaItem
{
    public string Url { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string Type { get; set; } = StringCache.GetString(1641685862);

    public string? ThumbnailPath { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// One icon string for one type value, another for every other type.
    /// </summary>
    public string TypeIcon => Type == StringCache.GetString(1641685842)
        ? StringCache.GetString(1641685814)
        : StringCache.GetString(1641685854);

    public string FormattedTime => Timestamp.ToString(StringCache.GetString(1641685806));
}
