using System;
using Avalonia.Controls;
using Avalonia.Threading;

/// <summary>Recording overlay: counts down the time left until the recording stops by itself.</summary>
public sealed partial class CountdownOverlay : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TextBlock? _timeLeftText;
    private DateTime _endsAt = DateTime.Now;

    public CountdownOverlay()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => UpdateTimeLeft();
        // Stops the timer so ticks no longer update a closed window.
        Closed += (_, _) => _timer.Stop();
    }

    public CountdownOverlay(int durationSeconds) : this()
    {
        _endsAt = DateTime.Now.AddSeconds(durationSeconds);
        // Shows the full time at once instead of waiting for the first one-second tick.
        UpdateTimeLeft();
        _timer.Start();
    }

    private void UpdateTimeLeft()
    {
        // Rounded up and clamped at zero, so 59.2 s left shows 01:00 and a passed deadline shows
        // 00:00.
        int seconds = (int)Math.Ceiling(Math.Max(0, (_endsAt - DateTime.Now).TotalSeconds));
        _timeLeftText!.Text = $"{seconds / 60:00}:{seconds % 60:00}";
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        _timeLeftText = this.FindControl<TextBlock>("TimeLeftText");
    }
}
