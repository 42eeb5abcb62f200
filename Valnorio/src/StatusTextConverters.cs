/*
 * Gives Avalonia bindings two bool-to-string converters that pick the zoom or play/pause button
 * label.
 */
using Avalonia.Data.Converters;

public static class StatusTextConverters
{
    public static readonly FuncValueConverter<bool, string> ZoomLabelConverter =
        new(isActive => isActive ? "ZOOM OUT" : "ZOOM IN");

    public static readonly FuncValueConverter<bool, string> PlayPauseLabelConverter =
        new(isPlaying => isPlaying ? "Pause" : "Play");
}
