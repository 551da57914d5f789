/*
 * Signs a user in and registers this machine with the Broadcast API. Under the email-code method,
 * SendCode asks the auth service (at the configured url and key) to mail a code, and Verify trades
 * that code for an access token. Under dev sign-in, SendCode sends nothing and Verify returns the
 * configured user id as the token without any request. CreateDevice then uses that token to obtain
 * a device token.
 */
namespace Broadcast.Core;

/// Sends the code, verifies it, and gets a device token.
public sealed class AuthApi
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;

    public AuthApi(AppConfig config, HttpClient http)
    {
        _config = config;
        _http = http;
    }

    /// <summary>
    /// Posts to the auth service under "auth/v1/". It sends the configured key both as the apikey
    /// header and as the bearer token, and returns the raw body text. Other sign-in methods get
    /// ApiException with status 0.
    /// </summary>
    private async Task<string> Supabase(string path, object body)
    {
        if (_config.SignIn is not AppConfig.SignInMethod.EmailCode(var url, var key))
        {
            throw new ApiException(0, "sign_in_unavailable");
        }

        using var request = Http.Request(HttpMethod.Post, Http.Join(url, "auth/v1/" + path), body);
        request.Headers.Add("apikey", key);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            AuthErrorBody? err = null;
            // A body that isn't JSON is ignored, so the HTTP status is still reported. The reason
            // is error_code if present, otherwise the text of code, otherwise null.
            try { err = System.Text.Json.JsonSerializer.Deserialize<AuthErrorBody>(text, Json.Options); } catch (System.Text.Json.JsonException) { }
            throw new ApiException((int)response.StatusCode, err?.Error_code ?? err?.Code?.ToString());
        }
        return text;
    }

    /// Send the signup code. Dev sign-in has no emails.
    public async Task SendCode(string email)
    {
        if (_config.SignIn is AppConfig.SignInMethod.Dev) { return; }
        // create_user is true, so an unknown email gets an account as well as a code.
        await Supabase("otp", new Dictionary<string, object> { ["email"] = email, ["create_user"] = true });
    }

    /// Exchange the code for the token.
    public async Task<string> Verify(string email, string code)
    {
        if (_config.SignIn is AppConfig.SignInMethod.Dev(var userId))
        {
            return userId;
        }

        var text = await Supabase("verify", new Dictionary<string, object>
        {
            ["type"] = "email",
            ["email"] = email,
            ["token"] = code,
        });
        // A body without access_token raises JsonException instead of returning null.
        var token = System.Text.Json.JsonSerializer.Deserialize<Session>(text, Json.Options)?.Access_token;
        return token ?? throw new System.Text.Json.JsonException("no access_token");
    }

    /// <summary>
    /// Code is typed object so that any JSON value deserializes; its ToString text is the fallback
    /// reason.
    /// </summary>
    private sealed record AuthErrorBody(string? Error_code, object? Code);
    private sealed record Session(string Access_token);

    /// Turns the sign-in token into a Broadcast device token.
    public async Task<DeviceResponse> CreateDevice(string accessToken, string name)
    {
        using var request = Http.Request(HttpMethod.Post, Http.Join(_config.ApiUrl, "me/home-recorder/devices"),
            new { name, type = "windows" });
        // Authenticates with the sign-in access token rather than the service key, and declares
        // the device type as windows.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request);
        return await Http.Decode<DeviceResponse>(response);
    }
}
