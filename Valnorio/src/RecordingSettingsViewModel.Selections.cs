using System;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

public sealed partial class RecordingSettingsViewModel
{
    /// <summary>Shows each action's combination as saved; a paid frame rate on the free tier is refused.</summary>
    private void InitializeSelections()
    {
        foreach (var action in Enum.GetValues<ActionDelegate>())
        {
            var binding = Settings.Hotkeys.FirstOrDefault(b => b.Action == action);
            SetHotkeyText(action, binding is { IsEnabled: true } && binding.Key != KeyCode.None ? HotKeyManager.Format(binding) : "Not set");
        }
        if (IsRefused(SelectedFps))
            SelectedFps = FpsOptions[0];
    }

    private void SetHotkeyText(ActionDelegate action, string text)
    {
        switch (action)
        {
            case ActionDelegate.CaptureFullscreen: FullscreenHotkeyText = text; break;
            case ActionDelegate.CaptureActiveWindow: ActiveWindowHotkeyText = text; break;
            case ActionDelegate.CaptureRegion: RegionHotkeyText = text; break;
            case ActionDelegate.StartStopRecording: RecordingHotkeyText = text; break;
            case ActionDelegate.RecordSelectedWindow: RecordWindowHotkeyText = text; break;
            case ActionDelegate.RecordRegion: RecordRegionHotkeyText = text; break;
        }
    }

    /// <summary>60 fps is a paid preset: on the free tier the choice goes back to the first preset.</summary>
    private bool IsRefused(FpsOption fps) => !IsPremium && fps.Fps > FpsOptions[0].Fps;

    // Put back after the binding has written the choice, so the view shows the refusal too.
    partial void OnSelectedFpsChanged(FpsOption value)
    {
        if (IsRefused(value))
            Dispatcher.UIThread.Post(() => SelectedFps = FpsOptions[0]);
    }

    /// <summary>The view's hook, told when a capture starts (true) and ends (false).</summary>
    public void SetHotkeyCaptureCallback(Action<bool> callback) => _hotkeyCaptureChanged = callback;

    partial void OnIsRecordingHotkeyChanged(bool value) => _hotkeyCaptureChanged?.Invoke(value);

    /// <summary>Waits for the next key combination for <paramref name="action"/> (an ActionDelegate name).</summary>
    [RelayCommand]
    private void RecordHotkey(string action)
    {
        InitializeSelections();
        var kind = Enum.Parse<ActionDelegate>(action);
        _capturingBinding = Settings.Hotkeys.FirstOrDefault(b => b.Action == kind) ?? new HotKeyBinding { Action = kind };
        SetHotkeyText(kind, "Press a key combination (Esc cancels)...");
        IsRecordingHotkey = true;
    }

    /// <summary>
    /// A key pressed while capturing: Escape cancels, a modifier alone waits for the key, a
    /// combination another action uses is refused. Returns whether the key was taken.
    /// </summary>
    public bool CaptureHotkey(Key key, KeyModifiers modifiers)
    {
        if (!IsRecordingHotkey || _capturingBinding is null)
            return false;
        if (key == Key.Escape)
        {
            EndHotkeyCapture();
            return true;
        }
        var code = key == Key.PrintScreen ? KeyCode.PrintScreen : Enum.TryParse<KeyCode>(key.ToString(), out var parsed) ? parsed : KeyCode.None;
        if (code == KeyCode.None)
            return true;

        var mods = HostContext.None;
        if (modifiers.HasFlag(KeyModifiers.Control)) mods |= HostContext.Control;
        if (modifiers.HasFlag(KeyModifiers.Alt)) mods |= HostContext.Alt;
        if (modifiers.HasFlag(KeyModifiers.Shift)) mods |= HostContext.Shift;
        if (modifiers.HasFlag(KeyModifiers.Meta)) mods |= HostContext.Windows;

        var candidate = new HotKeyBinding { Action = _capturingBinding.Action, Modifiers = mods, Key = code, IsEnabled = true };
        var taken = Settings.Hotkeys.FirstOrDefault(b => b != _capturingBinding && b.IsEnabled && b.Key == code && b.Modifiers == mods);
        if (taken != null)
        {
            SetHotkeyText(candidate.Action, $"{HotKeyManager.Format(candidate)} is already used by {taken.Action}; press another");
            return true;
        }

        _capturingBinding.Modifiers = mods;
        _capturingBinding.Key = code;
        _capturingBinding.IsEnabled = true;
        if (!Settings.Hotkeys.Contains(_capturingBinding))
            Settings.Hotkeys.Add(_capturingBinding);
        EndHotkeyCapture();
        return true;
    }

    private void EndHotkeyCapture()
    {
        _capturingBinding = null;
        IsRecordingHotkey = false;
        InitializeSelections();
    }

    /// <summary>
    /// Writes the choices into the settings file and into the caller's settings, which then
    /// applies the hotkeys again.
    /// </summary>
    public async Task SaveAsync()
    {
        Settings.MicrophoneDevice = SelectedMicrophoneDevice?.DisplayName ?? Settings.MicrophoneDevice;
        foreach (var target in new[] { Settings, _store })
        {
            target.RecordMicrophone = RecordMicrophone;
            target.RecordDesktopAudio = RecordDesktopAudio;
            target.MicrophoneDevice = Settings.MicrophoneDevice;
            target.RecordingFps = SelectedFps.Fps;
            target.RecordingCrfCq = SelectedBitrate.CrfCq;
            target.StartWithWindows = Settings.StartWithWindows;
            target.Hotkeys = Settings.Hotkeys;
        }
        await SettingsStore.Save(Settings);
        ShellCommands.SetEnabled(Settings.StartWithWindows);
    }
}
