using System.Drawing;
using Avalonia.Controls;
using Avalonia.Threading;

/// <summary>
/// A notice about a selected region (one that reaches past the main screen), shown in a small
/// window until the action that selected it ends.
/// </summary>
public static class TextTables
{
    private static Window? _notice;

    public static string? DescribeRegion(int x, int y, int width, int height)
    {
        var screen = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
        return screen.Contains(new Rectangle(x, y, width, height))
            ? null
            : $"The selected area ({width} x {height} at {x}, {y}) reaches past the main screen; the part outside it may come out blank.";
    }

    public static void Show(string text) => Dispatcher.UIThread.Post(() =>
    {
        _notice?.Close();
        _notice = new Window
        {
            SystemDecorations = SystemDecorations.None,
            Topmost = true,
            ShowActivated = false,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new TextBlock { Text = text, Margin = new Avalonia.Thickness(12, 8) }
        };
        _notice.Show();
    });

    public static void Reset() => Dispatcher.UIThread.Post(() =>
    {
        _notice?.Close();
        _notice = null;
    });
}
