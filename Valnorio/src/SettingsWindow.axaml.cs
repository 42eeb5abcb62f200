/*
 * Settings dialog that hands hotkey capture to its RecordingSettingsViewModel. While capture is
 * on, a tunnelling key handler passes each key press to the view model before any control sees it.
 * Save awaits the view model's save before closing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

/// <summary>The settings dialog, bound to a RecordingSettingsViewModel.</summary>
public sealed partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // Registered on every DataContext change, so a view model assigned later also receives the
        // callback.
        DataContextChanged += (_, _) => (DataContext as RecordingSettingsViewModel)?.SetHotkeyCaptureCallback(OnHotkeyCaptureChanged);
    }

    private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

    /// <summary>While a combination is being recorded the window takes every key before its controls.</summary>
    private void OnHotkeyCaptureChanged(bool capturing)
    {
        if (capturing)
            AddHandler(KeyDownEvent, OnCaptureKeyDown, RoutingStrategies.Tunnel);
        else
            RemoveHandler(KeyDownEvent, OnCaptureKeyDown);
    }

    private void OnCaptureKeyDown(object? sender, KeyEventArgs e) =>
        e.Handled = ((RecordingSettingsViewModel)DataContext!).CaptureHotkey(e.Key, e.KeyModifiers);

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        await ((RecordingSettingsViewModel)DataContext!).SaveAsync();
        // Runs only after SaveAsync completes.
        Close();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
