/*
 * Loads the login window's markup into this window when it is constructed.
 */
using Avalonia.Controls;

public sealed partial class LoginWindow : Window
{
    public LoginWindow() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
}
