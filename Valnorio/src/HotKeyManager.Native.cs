using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>The action a global hotkey runs.</summary>
public enum ActionDelegate
{
    CaptureFullscreen,
    CaptureActiveWindow,
    CaptureRegion,
    StartStopRecording,
    RecordSelectedWindow,
    RecordRegion
}

/// <summary>Modifier keys of a hotkey, as RegisterHotKey takes them.</summary>
[Flags]
public enum HostContext
{
    None = 0,
    Alt = 0x1,
    Control = 0x2,
    Shift = 0x4,
    Windows = 0x8
}

/// <summary>Key of a hotkey: the Windows virtual-key code.</summary>
public enum KeyCode
{
    None = 0,
    PrintScreen = 0x2C,
    D0 = 0x30, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 0x41, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}

public static class NativeWindowApi
{
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    /// <summary>A Windows hook, released with UnhookWindowsHookEx.</summary>
    public sealed class HookHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public HookHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle() => UnhookWindowsHookEx(handle);
    }
}

public sealed partial class HotKeyManager
{
    private int _nextId = 1;

    public event Action<ActionDelegate> HotkeyPressed
    {
        add => _hotKeyAction += value;
        remove => _hotKeyAction -= value;
    }

    /// <summary>"Ctrl+Shift+D1" style text of a binding.</summary>
    public static string Format(HotKeyBinding binding)
    {
        var parts = new[] { HostContext.Control, HostContext.Alt, HostContext.Shift, HostContext.Windows }
            .Where(m => binding.Modifiers.HasFlag(m))
            .Select(m => m == HostContext.Control ? "Ctrl" : m == HostContext.Windows ? "Win" : m.ToString())
            .Append(binding.Key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Registers each enabled binding with the hotkey window. Where the system refuses one (or
    /// has no user32, as off Windows) it is logged and left out.
    /// </summary>
    public void ApplyFromSettings(List<HotKeyBinding> hotkeys)
    {
        UnregisterAll();
        foreach (var binding in hotkeys.Where(b => b.IsEnabled && b.Key != KeyCode.None))
        {
            var id = _nextId++;
            try
            {
                if (!NativeWindowApi.RegisterHotKey(_window.Handle, id, (uint)binding.Modifiers, (uint)binding.Key))
                {
                    Console.WriteLine($"Hotkey {Format(binding)} not registered: error {Marshal.GetLastWin32Error()}");
                    continue;
                }
                _bindingsById[id] = binding;
                _bindings.Add(binding);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Hotkey {Format(binding)} not registered: {ex.Message}");
            }
        }
    }

    public void UnregisterAll()
    {
        foreach (var id in _bindingsById.Keys)
        {
            try
            {
                NativeWindowApi.UnregisterHotKey(_window.Handle, id);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Hotkey {id} not unregistered: {ex.Message}");
            }
        }
        _bindingsById.Clear();
        _bindings.Clear();
    }

    /// <summary>WM_HOTKEY with the id of a registered binding raises HotkeyPressed with its action.</summary>
    private void OnHotKeyPressed(int id)
    {
        if (_bindingsById.TryGetValue(id, out var binding))
            _hotKeyAction?.Invoke(binding.Action);
    }

    private sealed partial class HotKeyWindow
    {
        public void SetCallback(Action<int> callback) => _hotKeyPressed = callback;
    }
}
