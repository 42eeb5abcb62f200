using Avalonia.Controls;

/// <summary>The upload-progress window, bound to a DownloadViewModel.</summary>
public sealed partial class CaptureSession : Window
{
    public CaptureSession() => InitializeComponent();

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
}
