using Avalonia.Controls;

public sealed partial class EditorWindow2 : Window
{
    public EditorWindow2() => InitializeComponent();

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
}
