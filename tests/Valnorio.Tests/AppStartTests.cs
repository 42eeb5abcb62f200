/*
 * Tests of app start-up under headless Avalonia: signing in against the local TestServer,
 * automatic sign-in with a saved key, settings defaults, the main view model loading saved history
 * and theme, and the crash handler. SettingsStore is shared by all tests, so each test first
 * resets it through TestApp.ResetSettings. Then it saves just the values it needs before building
 * the view model that reads them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Xunit;

namespace Valnorio.Tests;

public class AppStartTests
{
    /// <summary>
    /// The settings are saved before the view model is created, so that it sees this server and
    /// key.
    /// </summary>
    private static async Task<LoginViewModel> SignInForm(string serverUrl, string apiKey = "")
    {
        TestApp.ResetSettings();
        await SettingsStore.Save(new AppSettings { ServerUrl = serverUrl, ApiKey = apiKey });
        return new LoginViewModel();
    }

    [AvaloniaFact]
    public async Task SignIn_RefusesEmptyAndWrongPassword_ThenSavesKeyAndTier()
    {
        var login = await SignInForm(TestServer.Start());
        string? key = null;
        login.LoginSucceeded += (_, k) => key = k;

        // Empty e-mail and password must still produce some status message.
        await login.LoginCommand.ExecuteAsync(null);
        Assert.NotEmpty(login.StatusMessage);
        login.Email = TestServer.Email;
        login.Password = "wrong";
        await login.LoginCommand.ExecuteAsync(null);
        // A wrong password shows the refusal text and does not raise LoginSucceeded.
        Assert.Equal("Invalid e-mail or password", login.StatusMessage);
        Assert.Null(key);

        login.Password = TestServer.Password;
        await login.LoginCommand.ExecuteAsync(null);
        Assert.NotNull(key);
        var saved = SettingsStore.Load();
        Assert.Equal(key, saved.ApiKey);
        // The tier is saved along with the key the success event reported.
        Assert.Equal("Free", saved.AccountTier);
    }

    [AvaloniaFact]
    public async Task SignIn_BadServerReply_ShowsFailure()
    {
        // The path suffix sends the sign-in request under /files, where no sign-in reply comes
        // back.
        var login = await SignInForm(TestServer.Start() + "/files/none");
        login.Email = TestServer.Email;
        login.Password = TestServer.Password;
        await login.LoginCommand.ExecuteAsync(null);
        Assert.StartsWith("Sign-in failed", login.StatusMessage);
        // After the failure the button text is back to its idle label.
        Assert.Equal("Sign In", login.LoginButtonText);
    }

    [AvaloniaFact]
    public async Task AutoSignIn_ClearsRefusedKey_AndUsesSavedKey()
    {
        // The server refuses this saved key; auto sign-in must end and wipe it from the settings.
        var refused = await SignInForm(TestServer.Start(), "stale-key");
        await refused.TryAutoLoginAsync();
        Assert.False(refused.IsAutoLogging);
        Assert.Equal(string.Empty, SettingsStore.Load().ApiKey);

        var login = await SignInForm(TestServer.Start());
        login.Email = TestServer.Email;
        login.Password = TestServer.Password;
        await login.LoginCommand.ExecuteAsync(null);
        var saved = SettingsStore.Load().ApiKey;
        // A new view model stands in for a restart: auto sign-in must use the key saved by the
        // sign-in just before and report it.
        var restarted = new LoginViewModel();
        string? key = null;
        restarted.LoginSucceeded += (_, k) => key = k;
        await restarted.TryAutoLoginAsync();
        Assert.NotEmpty(saved);
        Assert.Equal(saved, key);
    }

    [Fact]
    public async Task Settings_MissingOrBrokenFile_GivesDefaults()
    {
        TestApp.ResetSettings();
        Assert.Equal("Dark", SettingsStore.Load().ThemeMode);
        // Load must not throw on unreadable JSON and falls back to defaults, including six
        // hotkeys.
        await File.WriteAllTextAsync(Path.Combine(SettingsStore.Folder, "settings.json"), "{ not json");
        Assert.Equal(6, SettingsStore.Load().Hotkeys.Count);
    }

    [AvaloniaFact]
    public async Task Start_ShowsHistoryAndTheme_CopyLinkFillsClipboard()
    {
        TestApp.ResetSettings();
        await SettingsStore.Save(new AppSettings { ThemeMode = "Light", AccountTier = "Free" });
        await HistoryStorage.SaveAsync([new MediaItem { Url = "http://127.0.0.1/files/a.png", FileName = "a.png" }]);
        var viewModel = DesktopApp.CreateMainViewModel();
        var window = TestApp.ShowAsMainWindow(new MainWindow { DataContext = viewModel });

        await viewModel.InitializeAsync();
        Assert.Equal("a.png", Assert.Single(viewModel.RecentUploads).FileName);
        Assert.Equal("Free", viewModel.AccountTier);
        Assert.False(viewModel.IsPremium);
        // The saved Light theme must have set this application resource.
        Assert.Equal(Color.FromUInt32(4294309365u), Application.Current!.FindResource(StringCache.GetString(1641697366)));

        // With nothing uploaded yet, copying the last link leaves the clipboard empty.
        await viewModel.CopyLastUrlCommand.ExecuteAsync(null);
        Assert.Null(await window.Clipboard!.TryGetTextAsync());
        await viewModel.CopyRecentUrlCommand.ExecuteAsync(viewModel.RecentUploads[0].Url);
        Assert.Equal("http://127.0.0.1/files/a.png", await window.Clipboard!.TryGetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public void UnhandledException_WritesCrashFile_AndShowsDialog()
    {
        var shown = new TaskCompletionSource<string>();
        // Install receives the callback that shows the dialog; it gets the path of the crash file.
        CrashHandler.Install(path => shown.TrySetResult(path));
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("boom"));
        // RunJobs runs the posted job now, so the exception is thrown inside this test.
        Dispatcher.UIThread.RunJobs();
        Assert.True(shown.Task.Wait(5000));
        Assert.Contains("boom", File.ReadAllText(shown.Task.Result));
        CrashHandler.StopHookThread();
    }
}
