using System.Net.Http;
using System.Reflection;

namespace Broadcast.App.Platform;

/// <summary>What the app says about itself, and the one HTTP client it talks through.</summary>
internal static class AppInfo
{
    /// <summary>
    /// Build metadata after "+" is dropped, so "1.2.3+abc" becomes "1.2.3". Falls back to the
    /// assembly version, then "0.0.0".
    /// </summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public static HttpClient NewHttpClient()
    {
        // 100 seconds matches the HttpClient default, set explicitly here.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"BroadcastHomeRecorder/{Version} (Windows)");
        return http;
    }
}
