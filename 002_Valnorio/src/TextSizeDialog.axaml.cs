using Avalonia.Controls;

public sealed partial class TextSizeDialog : Window
{
    public TextSizeDialog() => InitializeComponent();

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    public TextSizeDialog(string? text, int size) : this() => throw new NotImplementedException();
}
