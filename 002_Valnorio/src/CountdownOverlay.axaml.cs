using Avalonia.Controls;

public sealed partial class CountdownOverlay : Window
{
    public CountdownOverlay() => InitializeComponent();

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
}
