/*
 * Holds the sign-in screen's form and status state as observable properties, and checks a stored
 * API key against the server's /api/auth/me endpoint. The constructor loads the settings object
 * and an HttpClient. AutoLoginAsync sends the stored key and reads the response. On success it may
 * record the account tier, then raises LoginSucceeded with the key. On a non-success status it
 * clears and saves the key. The settings object is the shared state, written back through
 * SettingsStore.Save.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class LoginViewModel : ContentView
{
    /// <summary>
    /// The CommunityToolkit source generator turns each marked field into a public property (here
    /// Email) that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe = true;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isAutoLogging;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private IBrush _statusColor = Brushes.White;

    [ObservableProperty]
    private string _loginButtonText = "Sign In";

    [ObservableProperty]
    private string _loginIconValue = "mdi-login";

    /// <summary>
    /// Reads through to the loaded settings, so it reflects _config as it is at each call.
    /// </summary>
    public string ServerUrl => _config.ServerUrl;
    private readonly HttpClient _httpClient;
    private readonly AppSettings _config;

    // Raised after successful login or auto-login.
    public event EventHandler<string>? LoginSucceeded;

    public LoginViewModel()
    {
        // If loading settings throws, both readonly fields still get assigned, falling back to
        // default AppSettings, so the object stays usable.
        try
        {
            Console.WriteLine("🔧 LoginPageViewModel constructed");
            _httpClient = new HttpClient();
            _config = SettingsStore.Load();
            Console.WriteLine($"🔗 ServerUrl={_config.ServerUrl}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Init error: {ex}");
            _httpClient = new HttpClient();
            _config = new AppSettings();
        }
    }

    private async Task AutoLoginAsync()
    {
        try
        {
            Console.WriteLine("🔄 Verifying existing API key via /api/auth/me");
            var req = new HttpRequestMessage(HttpMethod.Get, _config.ServerUrl + "/api/auth/me");
            req.Headers.Add("X-API-Key", _config.ApiKey);
            var response = await _httpClient.SendAsync(req);
            // The body is read before the status check so it is available for parsing on success.
            var jsonString = await response.Content.ReadAsStringAsync();

            Console.WriteLine($"📨 HTTP {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                Console.WriteLine("✅ Login success");

                // Parse account_tier from /me response
                try
                {
                    // Case-insensitive matching lets the PascalCase Data and User properties bind
                    // to lowercase JSON keys.
                    var meResult = JsonSerializer.Deserialize<UserResponse>(jsonString,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (meResult?.success == true)
                    {
                        // The stored tier is replaced and saved only when the response carries
                        // one; otherwise the previous tier stays.
                        if (meResult.Data?.User?.account_tier != null)
                        {
                            _config.AccountTier = meResult.Data.User.account_tier;
                            await SettingsStore.Save(_config);
                        }
                    }
                }
                catch { /* tier parse optional */ }

                // Tier parsing or saving errors are swallowed above, so they never stop this event
                // from firing.
                LoginSucceeded?.Invoke(this, _config.ApiKey);
            }
            else
            {
                Console.WriteLine("❌ Login failed — clearing API key");
                // A rejected key is blanked and persisted so it is removed from saved settings.
                _config.ApiKey = string.Empty;
                await SettingsStore.Save(_config);
                IsAutoLogging = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("💥 Exception: " + ex.Message);
            // Network or save exceptions leave the stored key unchanged and only end the
            // auto-login state.
            IsAutoLogging = false;
        }
    }

    // System.Text.Json map
    private class LoginResponse { public bool success { get; set; } public string? message { get; set; } public LoginData? Data { get; set; } }
    private class LoginData { public UserData? User { get; set; } public string? session_token { get; set; } }
    private class UserData { public int Id { get; set; } public string? username { get; set; } public string? email { get; set; } public string? api_key { get; set; } public string? account_tier { get; set; } }
    private class UserResponse { public bool success { get; set; } public string? message { get; set; } public UserPayload? Data { get; set; } }
    private class UserPayload { public UserData? User { get; set; } }
}
