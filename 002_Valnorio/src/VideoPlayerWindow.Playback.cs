using System;

public enum SeekState
{
    None
}

public sealed class MediaEntry
{
}

public sealed partial class VideoPlayerWindow
{
    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    private void CleanupResources() => throw new NotImplementedException();
    private void UpdatePlayPauseIcon() => throw new NotImplementedException();
    private string BuildArguments(string outputPath, bool isSupported) => throw new NotImplementedException();
    private (int exitCode, string output) RunProcess(string arguments) => throw new NotImplementedException();
    private string ReadToolOutput() => throw new NotImplementedException();
}
