using Avalonia.Controls;

public sealed partial class CaptureSession : Window
{
    public CaptureSession() => InitializeComponent();

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
}
