/*
 * Signs the user in against the server's login endpoint and keeps the returned key when asked to.
 * A non-empty saved key takes the auto-login path instead of the form. Otherwise the Login command
 * checks the form, posts the credentials, stores the tier and key in the settings and raises
 * LoginSucceeded with the key.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

public sealed partial class LoginViewModel
{
    /// <summary>Verifies a saved key; without one the form is left to the user.</summary>
    public Task TryAutoLoginAsync()
    {
        if (string.IsNullOrEmpty(_config.ApiKey))
            return Task.CompletedTask;
        IsAutoLogging = true;
        return AutoLoginAsync();
    }

    [RelayCommand]
    private async Task Login()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            ShowStatus("Please enter your e-mail and password.", Brushes.OrangeRed);
            return;
        }

        IsLoading = true;
        LoginButtonText = "Signing in...";
        ShowStatus(string.Empty, Brushes.White);
        try
        {
            var response = await _httpClient.PostAsJsonAsync(_config.ServerUrl + "/api/auth/login", new { email = Email.Trim(), password = Password });
            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<LoginResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var user = result?.Data?.User;
            // A failed status, a success flag that is not true or an empty key each count as
            // failure. The server's message is shown, or else text such as "Sign-in failed
            // (401).".
            if (!response.IsSuccessStatusCode || result?.success != true || string.IsNullOrEmpty(user?.api_key))
            {
                ShowStatus(result?.message ?? $"Sign-in failed ({(int)response.StatusCode}).", Brushes.OrangeRed);
                return;
            }

            _config.AccountTier = user.account_tier ?? _config.AccountTier;
            // Without Remember me the stored key is cleared, so TryAutoLoginAsync returns early on
            // the next start.
            _config.ApiKey = RememberMe ? user.api_key : string.Empty;
            await SettingsStore.Save(_config);
            ShowStatus("Signed in.", Brushes.LightGreen);
            LoginSucceeded?.Invoke(this, user.api_key);
        }
        catch (Exception ex)
        {
            ShowStatus($"Sign-in failed: {ex.Message}", Brushes.OrangeRed);
        }
        finally
        {
            // Runs on every path, including the early return for a refused sign-in.
            IsLoading = false;
            LoginButtonText = "Sign In";
        }
    }

    private void ShowStatus(string message, IBrush color)
    {
        StatusMessage = message;
        StatusColor = color;
    }
}
