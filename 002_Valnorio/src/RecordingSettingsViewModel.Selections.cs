using System;

public sealed partial class RecordingSettingsViewModel
{
    private void InitializeSelections() => throw new NotImplementedException();
}
