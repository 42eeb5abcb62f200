using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>The user's settings, kept as one JSON file by SettingsStore.</summary>
public sealed class AppSettings
{
    public string ServerUrl { get; set; } = "https://valnorio.com";
    public string ApiKey { get; set; } = string.Empty;
    public string? AccountTier { get; set; }
    public string ThemeMode { get; set; } = "Dark";
    public bool StartWithWindows { get; set; }
    public bool EnableOcr { get; set; }
    public string OcrLanguage { get; set; } = "eng";
    public bool ShowNotifications { get; set; } = true;
    public bool CopyUrlToClipboard { get; set; } = true;
    public bool RecordMicrophone { get; set; }
    public bool RecordDesktopAudio { get; set; }
    public string? MicrophoneDevice { get; set; }
    public int RecordingFps { get; set; } = 30;
    public int RecordingCrfCq { get; set; } = 3000;

    /// <summary>
    /// Defaults are Ctrl+Shift with 1 to 6. A saved Hotkeys list replaces this list as a whole.
    /// </summary>
    public List<HotKeyBinding> Hotkeys { get; set; } =
    [
        Binding(ActionDelegate.CaptureFullscreen, KeyCode.D1),
        Binding(ActionDelegate.CaptureActiveWindow, KeyCode.D2),
        Binding(ActionDelegate.CaptureRegion, KeyCode.D3),
        Binding(ActionDelegate.StartStopRecording, KeyCode.D4),
        Binding(ActionDelegate.RecordSelectedWindow, KeyCode.D5),
        Binding(ActionDelegate.RecordRegion, KeyCode.D6)
    ];

    /// <summary>A fresh copy of the settings as saved on disk.</summary>
    public AppSettings Load() => SettingsStore.Load();

    /// <summary>
    /// Every default binding uses Control+Shift and starts enabled.
    /// </summary>
    private static HotKeyBinding Binding(ActionDelegate action, KeyCode key) =>
        new() { Action = action, Modifiers = HostContext.Control | HostContext.Shift, Key = key, IsEnabled = true };
}

/// <summary>Reads and writes settings.json in the user's application-data folder.</summary>
public static class SettingsStore
{
    /// <summary>
    /// The same options are used for reading and writing. Indentation only affects writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valnorio");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A file holding just "null" deserializes to null and also gives the defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // Any read or parse error gives defaults. The unreadable file stays on disk until the
            // next Save overwrites it.
            Console.WriteLine($"Settings file unreadable, using defaults: {ex.Message}");
        }
        return new AppSettings();
    }

    /// <summary>
    /// Runs the synchronous load on the thread pool.
    /// </summary>
    public static Task<AppSettings> LoadAsync() => Task.Run(Load);

    public static async Task Save(AppSettings settings)
    {
        // Creates the folder on first save. The file is rewritten whole each time.
        Directory.CreateDirectory(Folder);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
