/*
 * Tests of the recording settings dialog and its view model: hotkey display and capture,
 * microphone and desktop-audio status, preset matching, the free-tier frame-rate cap, and saving.
 * Each test starts from settings that Open writes to disk and reads back, so the view model sees
 * them as the app would after loading. Some tests show the dialog headless and press keys. Others
 * call the view model directly and run queued UI-thread jobs before checking.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Valnorio.Windows;
using Xunit;

namespace Valnorio.Tests;

public class SettingsTests
{
    /// <summary>The dialog's view model as OpenSettings creates it, on the settings the app loaded.</summary>
    private static async Task<(AppSettings App, RecordingSettingsViewModel Vm)> Open(Action<AppSettings>? edit = null)
    {
        TestApp.ResetSettings();
        // The tier is Free by default, so frame-rate tests start capped; edit changes this copy
        // before it is saved.
        var saved = new AppSettings { AccountTier = "Free" };
        edit?.Invoke(saved);
        await SettingsStore.Save(saved);
        var app = await SettingsStore.LoadAsync();
        return (app, new RecordingSettingsViewModel(app));
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
            await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Open_ShowsSavedHotkeys_Microphones_AndDesktopAudioStatus()
    {
        // Slot 2 is given the region action. The other two texts show that the default bindings
        // are left as they were.
        var (_, vm) = await Open(s => s.Hotkeys[2] = new HotKeyBinding { Action = ActionDelegate.CaptureRegion, Modifiers = HostContext.Alt, Key = KeyCode.F5, IsEnabled = true });
        Assert.Equal("Ctrl+Shift+D1", vm.FullscreenHotkeyText);
        Assert.Equal("Alt+F5", vm.RegionHotkeyText);
        Assert.Equal("Ctrl+Shift+D6", vm.RecordRegionHotkeyText);

        // The audio check finishes in the background; 500 polls of 10 ms allow about 5 seconds.
        await Until(() => vm.DesktopAudioStatus != "Checking FFmpeg availability...");
        Assert.Equal("System audio capture available via: FFmpeg", vm.DesktopAudioStatus);
        Assert.Equal(vm.MicrophoneDevices.Count == 0 ? "No microphones detected" : "Select microphone", vm.MicrophonePlaceholder);

        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // PATH is process-wide, so it is restored in finally; later tests, which run one at a
            // time, still need to find ffmpeg.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            Assert.Equal("FFmpeg was not found on PATH.", ProfileKeys.GetUnavailabilityReason());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task RecordCombination_Save_Reopen_KeepsChoices_InFileAndCaller()
    {
        var (app, vm) = await Open();
        var dialog = new SettingsWindow { DataContext = vm };
        dialog.Show();

        vm.RecordHotkeyCommand.Execute("RecordSelectedWindow");
        Assert.True(vm.IsRecordingHotkey);
        // A modifier alone keeps capture open; only a combination with a non-modifier key ends it.
        dialog.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
        Assert.True(vm.IsRecordingHotkey);
        dialog.KeyPress(Key.R, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.R, "r");
        Assert.False(vm.IsRecordingHotkey);
        Assert.Equal("Ctrl+Alt+R", vm.RecordWindowHotkeyText);

        vm.SelectedBitrate = vm.BitrateOptions[2];
        vm.RecordDesktopAudio = true;
        vm.Settings.StartWithWindows = true;
        dialog.FindControl<Button>("SaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !dialog.IsVisible);

        // Saving writes into the AppSettings instance given to the view model. The caller sees the
        // new binding, and bitrate option 2 as 6000, without reloading.
        var caller = app.Hotkeys.Single(b => b.Action == ActionDelegate.RecordSelectedWindow);
        Assert.Equal((HostContext.Control | HostContext.Alt, KeyCode.R), (caller.Modifiers, caller.Key));
        Assert.Equal(6000, app.RecordingCrfCq);

        var reopened = new RecordingSettingsViewModel(app);
        Assert.Equal("Ctrl+Alt+R", reopened.RecordWindowHotkeyText);
        // Same instance: a saved value is matched back to its preset object.
        Assert.Same(reopened.BitrateOptions[2], reopened.SelectedBitrate);
        Assert.True(reopened.RecordDesktopAudio);
        Assert.True(reopened.Settings.StartWithWindows);
    }

    [Fact]
    public async Task SavedValuesMatchingNoPreset_ShowFirstPreset()
    {
        var (_, vm) = await Open(s => { s.RecordingFps = 45; s.RecordingCrfCq = 5000; });
        // 45 fps and 5000 match no preset, so the selection falls back to index 0.
        Assert.Same(vm.FpsOptions[0], vm.SelectedFps);
        Assert.Same(vm.BitrateOptions[0], vm.SelectedBitrate);
    }

    [AvaloniaFact]
    public async Task SixtyFps_RefusedOnFreeTier_KeptOnPremium()
    {
        var (_, vm) = await Open(s => s.RecordingFps = 60);
        Assert.True(vm.IsFreeTier);
        Assert.Same(vm.FpsOptions[0], vm.SelectedFps);
        vm.SelectedFps = vm.FpsOptions[1];
        // Runs any UI-thread jobs the change queued, so a deferred revert to index 0 is applied
        // before the check.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(vm.FpsOptions[0], vm.SelectedFps);

        vm.IsPremium = true;
        vm.SelectedFps = vm.FpsOptions[1];
        Dispatcher.UIThread.RunJobs();
        await vm.SaveAsync();
        Assert.Equal(60, SettingsStore.Load().RecordingFps);
    }

    [Fact]
    public async Task CombinationTakenByAnotherAction_IsRefused_EscapeRestores()
    {
        var (_, vm) = await Open();
        vm.RecordHotkeyCommand.Execute("CaptureRegion");
        // True means the key was handled. Capture stays on because Ctrl+Shift+D1 already belongs
        // to the fullscreen action, and the region binding keeps D3.
        Assert.True(vm.CaptureHotkey(Key.D1, KeyModifiers.Control | KeyModifiers.Shift));
        Assert.True(vm.IsRecordingHotkey);
        Assert.Equal("Ctrl+Shift+D1 is already used by CaptureFullscreen; press another", vm.RegionHotkeyText);
        Assert.Equal(KeyCode.D3, vm.Settings.Hotkeys.Single(b => b.Action == ActionDelegate.CaptureRegion).Key);

        // Escape cancels capture and puts back the text of the unchanged binding.
        vm.CaptureHotkey(Key.Escape, KeyModifiers.None);
        Assert.False(vm.IsRecordingHotkey);
        Assert.Equal("Ctrl+Shift+D3", vm.RegionHotkeyText);
    }
}
