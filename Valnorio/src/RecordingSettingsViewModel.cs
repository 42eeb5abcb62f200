/*
 * Loads the saved settings from the store and turns them into bindable state for the recording
 * options: the account tier, the audio toggles, the FPS and bitrate choices, and the microphone
 * list. The CommunityToolkit source generator turns each [ObservableProperty] field into a
 * bindable property. The constructor writes the backing fields directly, calls
 * InitializeSelections, and then starts the device load without awaiting it. LoadAudioDevicesAsync
 * refills the microphone list, restores the saved choice, and reports whether desktop audio
 * capture is available.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed partial class RecordingSettingsViewModel : ContentView
{
    private readonly AppSettings _store;
    private HotKeyBinding? _capturingBinding;

    [ObservableProperty]
    private AppSettings _settings;

    private Action<bool>? _hotkeyCaptureChanged;

    [ObservableProperty]
    private string _fullscreenHotkeyText = string.Empty;

    [ObservableProperty]
    private string _activeWindowHotkeyText = string.Empty;

    [ObservableProperty]
    private string _regionHotkeyText = string.Empty;

    [ObservableProperty]
    private string _recordingHotkeyText = string.Empty;

    [ObservableProperty]
    private string _recordWindowHotkeyText = string.Empty;

    [ObservableProperty]
    private string _recordRegionHotkeyText = string.Empty;

    [ObservableProperty]
    private bool _isRecordingHotkey;

    [ObservableProperty]
    private ObservableCollection<ProfileKeys.Key> _microphoneDevices = new();

    [ObservableProperty]
    private string _microphonePlaceholder = "Loading microphones...";

    [ObservableProperty]
    private string _desktopAudioStatus = "Checking FFmpeg availability...";

    [ObservableProperty]
    private bool _recordMicrophone;

    [ObservableProperty]
    private bool _recordDesktopAudio;

    [ObservableProperty]
    private ProfileKeys.Key? _selectedMicrophoneDevice;

    [ObservableProperty]
    private bool _isPremium;

    /// <summary>
    /// Whether the account is on the free tier. Inverse of IsPremium.
    /// </summary>
    public bool IsFreeTier => !IsPremium;

    /// <summary>
    /// Frame rate presets the user can choose from.
    /// </summary>
    public IReadOnlyList<FpsOption> FpsOptions { get; } = new[]
    {
        new FpsOption(30, "30 fps - standard, smaller files"),
        new FpsOption(60, "60 fps - smoother motion (paid)")
    };

    /// <summary>
    /// Bitrate presets the user can choose from.
    /// </summary>
    public IReadOnlyList<NamedId> BitrateOptions { get; } = new[]
    {
        new NamedId(3000, "Balanced - recommended"),
        new NamedId(4000, "High quality - visually lossless"),
        new NamedId(6000, "Low size - slightly softer detail")
    };

    [ObservableProperty]
    private FpsOption _selectedFps = new(30, string.Empty);

    [ObservableProperty]
    private NamedId _selectedBitrate = new(3000, string.Empty);

    public RecordingSettingsViewModel(AppSettings store)
    {
        _store = store;
        // Settings are read from the store once, here. Later reads in this class go through the
        // Settings property.
        _settings = store.Load();
        // A null tier counts as "Free". Only "Premium" in any letter case turns premium on, so
        // "premium" gives true and null gives false.
        _isPremium = (_settings.AccountTier ?? "Free").Equals("Premium", StringComparison.OrdinalIgnoreCase);
        _recordMicrophone = _settings.RecordMicrophone;
        _recordDesktopAudio = _settings.RecordDesktopAudio;

        // Pre-populate the FPS / bitrate ComboBox selections from existing settings. Falls back
        // to the first option (30fps / 3Mbps) when the user has not picked an explicit value.
        _selectedFps = FpsOptions.FirstOrDefault(o => o.Fps == _settings.RecordingFps) ?? FpsOptions[0];
        // An unmatched stored value falls back to the first preset. For example, 4000 selects
        // "High quality", while 5000 matches nothing and gives 3000 "Balanced".
        _selectedBitrate = BitrateOptions.FirstOrDefault(o => o.CrfCq == _settings.RecordingCrfCq) ?? BitrateOptions[0];

        InitializeSelections();
        // The load is not awaited, so the constructor returns before any devices arrive. Until
        // then the collection stays empty and the placeholder reads "Loading microphones...".
        _ = LoadAudioDevicesAsync();
    }

    private async Task LoadAudioDevicesAsync()
    {
        var microphones = await ProfileKeys.GetMicrophonesAsync();
        // The list is cleared first so that a repeated load replaces the entries instead of
        // appending duplicates.
        MicrophoneDevices.Clear();
        foreach (var microphone in microphones)
        {
            MicrophoneDevices.Add(microphone);
        }

        MicrophonePlaceholder = MicrophoneDevices.Count == 0
            ? "No microphones detected"
            : "Select microphone";

        // A missing saved name becomes an empty string. The saved name is matched against display
        // names ignoring case; with no match the first device is chosen, and with no devices the
        // selection becomes null.
        var savedMicrophone = Settings.MicrophoneDevice ?? string.Empty;
        SelectedMicrophoneDevice = MicrophoneDevices.FirstOrDefault(d => d.DisplayName.Equals(savedMicrophone, StringComparison.OrdinalIgnoreCase))
            ?? MicrophoneDevices.FirstOrDefault();

        // A null reason means desktop audio capture is available.
        var desktopAudioStatus = ProfileKeys.GetUnavailabilityReason();
        DesktopAudioStatus = desktopAudioStatus is null
            ? $"System audio capture available via: {DesktopAudioCaptureService.DisplayName}"
            : $"System audio unavailable. {desktopAudioStatus}";
    }
}
