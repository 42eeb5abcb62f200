using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Threading;

public partial class DesktopApp
{
    /// <summary>Crash files are shown in a dialog as they are written.</summary>
    private void RegisterCrashFileDialog()
    {
        CrashHandler.Install(path => Dispatcher.UIThread.Post(() => new Window
        {
            Title = "Valnorio crashed",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new TextBlock
            {
                Text = $"Valnorio ran into an unexpected error. The details were saved to:\n{path}",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(20)
            }
        }.Show()));
    }

    /// <summary>The main view model with the services it runs on.</summary>
    internal static ScreenshotViewModel CreateMainViewModel() =>
        new(new TempFileStore(), new RecordingSession(), new ProcessRunner(), new FileUploader(), new ClipboardService(),
            new NotificationService(), new HotKeyManager(), new TesseractOcrService(), new TrayIconHost());

    /// <summary>
    /// Signs in (with the saved key, else through the form), then builds the services and the
    /// main window and completes start-up. Closing the sign-in form ends the app.
    /// </summary>
    private async Task InitializeApplicationAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var login = new LoginViewModel();
            var loginWindow = new LoginWindow { DataContext = login };
            var signedIn = new TaskCompletionSource<string>();
            login.LoginSucceeded += (_, apiKey) => signedIn.TrySetResult(apiKey);
            loginWindow.Closed += (_, _) =>
            {
                if (!signedIn.Task.IsCompleted)
                    desktop.Shutdown();
            };
            desktop.MainWindow = loginWindow;
            loginWindow.Show();
            await login.TryAutoLoginAsync();
            var key = await signedIn.Task;

            var viewModel = CreateMainViewModel();
            var mainWindow = new MainWindow { DataContext = viewModel };
            mainWindow.Closed += (_, _) => desktop.Shutdown();
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            loginWindow.Close();

            await CompleteStartupAsync(viewModel);
            // A key that was not remembered is kept for this session only.
            viewModel.Settings.ApiKey = key;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Start-up failed: {ex}");
        }
    }
}
