using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>State of the upload-progress window; Cancel stops the upload, then closes the window.</summary>
public sealed partial class DownloadViewModel : ContentView
{
    private readonly CancellationTokenSource _cancel;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = "Preparing upload...";
    [ObservableProperty] private bool _isIndeterminate = true;
    /// <summary>
    /// ButtonText is derived from IsFinished, so it is raised whenever IsFinished changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonText))] private bool _isFinished;

    public DownloadViewModel(CancellationTokenSource cancel) => _cancel = cancel;

    public string ButtonText => IsFinished ? "Close" : "Cancel";

    public event Action? CloseRequested;

    /// <summary>
    /// One command with two roles: before Finish it cancels the token, after Finish it closes the
    /// window.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        if (IsFinished)
        {
            CloseRequested?.Invoke();
            return;
        }
        // Only signals the token. The window closes only after Finish has run and the button is
        // pressed again.
        _cancel.Cancel();
        StatusText = "Cancelling...";
    }

    public void Finish(string status)
    {
        IsFinished = true;
        IsIndeterminate = false;
        StatusText = status;
    }
}
