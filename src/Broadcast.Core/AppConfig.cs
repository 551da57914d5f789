using System.Text.RegularExpressions;

namespace Broadcast.Core;

/// <summary>
/// Build-time configuration, read from Properties/config-&lt;build&gt;.properties
/// (written once by build/configure-ios, or copied from runtime/app/local.example and
/// committed). A key a build leaves out behaves exactly as the old release-only
/// build did. Every
/// build talks to production unless a config file names a server. Two URLs,
/// kept apart on purpose: the API answers JSON at /v1 and has no pages to
/// browse, so sign-up and Connect open on the Web host — which, if it
/// didn't, would be a blank JSON response Chrome can't render at all.
/// </summary>
public sealed record AppConfig
{
    public static readonly Uri ProductionApi = new("https://api.vendor.example");
    public static readonly Uri ProductionWeb = new("https://vendor.example");
    public static readonly Uri ChromeDownloadUrl = new("https://www.google.com/chrome/");

    /// <summary>
    /// These defaults also cover an AppConfig built without From, so an unset URL always means
    /// production.
    /// </summary>
    public Uri ApiUrl { get; init; } = ProductionApi;
    public Uri WebUrl { get; init; } = ProductionWeb;
    public Uri? SupabaseUrl { get; init; }
    public string? SupabaseKey { get; init; }
    public string? DevUserId { get; init; }

    /// <summary>Pure: no reads, no environment. The caller does the reading.
    /// One rule applied three times (API, Web, Supabase): whitespace-trim
    /// WITH the trailing slash inside (a copy/paste lands with extra spaces
    /// just as often as from a trailing "/" — trailing-slash-only trimming
    /// let " http://127.0.0.1:8787 " fall through as a "remote" API and
    /// ship this device's own queued recordings UP to production across
    /// the hop, observed in the wild) → null when blank or not an
    /// http/https URL, so a bad override reads as absent rather than
    /// building against a relative path nothing can reach.</summary>
    public static AppConfig From(IReadOnlyDictionary<string, string> values)
    {
        static Uri? Url(string key, IReadOnlyDictionary<string, string> v) =>
            v.GetValueOrDefault(key)?.Trim().TrimEnd('/') is { Length: > 0 } raw &&
            Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http" ? uri : null;

        // This uses the same trim-to-null rule as Url but skips URL parsing, so a key or id made
        // only of spaces reads as absent.
        static string? Value(string key, IReadOnlyDictionary<string, string> v) =>
            v.GetValueOrDefault(key)?.Trim() is { Length: > 0 } raw ? raw : null;

        // Only the API and Web URLs fall back to production. The Supabase settings and the dev
        // user stay null when missing, and SignIn turns that into Unavailable.
        return new AppConfig
        {
            ApiUrl = Url("BroadcastAPIURL", values) ?? ProductionApi,
            WebUrl = Url("BroadcastWebURL", values) ?? ProductionWeb,
            SupabaseUrl = Url("BroadcastSupabaseURL", values),
            SupabaseKey = Value("BroadcastSupabaseKey", values),
            DevUserId = Value("BroadcastDevUserID", values),
        };
    }

    public bool IsLocalApi
    {
        get
        {
            var host = ApiUrl.Host;
            return host is "127.0.0.1" or "localhost" or "[::1]" or "::1";
        }
    }

    /// <summary>Local API = sign in as the seeded dev user
    /// (`X-Broadcast-User`, see AuthSignIn). There is NO automatic
    /// fallback to it: a device with no local server running is just
    /// signed out, not silently impersonating a seeded account — that
    /// fallback existed for convenience in dev and shipped, unfixed, as
    /// account-level data corruption (every phone on one installer writing
    /// into one shared postgres row, since dev-user is fixed). Dev sign-in
    /// is opt-in per device now: the local engine writes the user's id
    /// to its own posture.json (backend-reference.md's `devContext`) the
    /// moment it can actually mint one — whether via DEVELOPMENT_EMAIL or
    /// the Studio's bootstrap-development command — and Bootstrap
    /// picks that up through PlatformBackend::DevSession (see
    /// RemoteApiClient::ReadDevSession).
    /// A LOCAL API without a dev session AND without Supabase IS offline-
    /// only ("offline"), not signed-out — the app still works end to end:
    /// queue, record, preview, the Studio's own plumbing. SignupOptional
    /// covers the case where Supabase is also configured: that user
    /// doesn't need an "account" at all to use local recording.
    /// Requires the full URL need not be HTTPS: the local developer engine is
    /// deliberately plain HTTP at loopback.
    /// </summary>
    public SignInMethod SignIn =>
        DevUserId is not null && IsLocalApi && Regex.IsMatch(DevUserId, "^[0-9a-fA-F-]{36}$")
            ? new SignInMethod.Dev(DevUserId)
            : SupabaseUrl is { } url && SupabaseKey is { } key
                ? new SignInMethod.EmailCode(url, key)
                : new SignInMethod.Unavailable();

    /// <summary>Routes to Web, not the API this record describes:
    /// GET / on the engine answers {"broadcast":"local-api","docs":
    /// "/v1"} with no user, API, JSON 404 on /onboarding.</summary>
    Uri Web(params string[] parts) =>
        new(WebUrl.ToString().TrimEnd('/') + "/" + string.Join("/", parts.Select(Uri.EscapeDataString)));

    public Uri SignUpUrl => Web("onboarding", "start");

    public Uri ConnectUrl(ServiceId service) => Web("onboarding", "connect", service.Raw);

    public Uri WatchUrl(string recordingId) => Web("watch", recordingId);

    public Uri TitleUrl(string titleId) => Web("title", titleId);

    public Uri AccountUrl => Web("settings");

    public Uri LibraryUrl => Web("library");

    public Uri ServiceUrl(ServiceId service) => Web("services", service.Raw);

    /// <summary>What `request()` uses on EVERY API call and what the
    /// renderer half already knew. Atomic with SignIn — the two halves of
    /// one person's identity must come from the same normalisation,
    /// or an input only one of them handles goes silently half-signed-in.
    /// </summary>
    public abstract record SignInMethod
    {
        /// <summary>
        /// This is only built when both the Supabase URL and the key are present. A valid Dev user
        /// on a local API takes precedence over it.
        /// </summary>
        public sealed record EmailCode(Uri SupabaseUrl, string Key) : SignInMethod;

        /// <summary>Local-API developer mode: no Supabase session. The
        /// Rust client uses this as `X-Broadcast-User` on every request;
        /// the local server treats it as the active user (server.mjs's
        /// request()). Deliberately NOT a fallback for a Supabase
        /// session this device doesn't have — see RemoteApiClient's
        /// class doc, and DevSession for how it gets here now.</summary>
        public sealed record Dev(string UserId) : SignInMethod;

        /// <summary>Neither a dev session the device has picked up nor
        /// Supabase configured: the app still works end to end — queue,
        /// record, preview — just against this user's own empty library
        /// with no cross-device sync. See RemoteApiClient.</summary>
        public sealed record Unavailable : SignInMethod;
    }
}
