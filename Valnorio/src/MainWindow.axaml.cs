/*
 * Loads the main window's markup into this window when it is constructed.
 */
using Avalonia.Controls;

public sealed partial class MainWindow : Window
{
    public MainWindow() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
}
