/*
 * Wraps the Broadcast user API for one signed-in device token. Every method goes through Call,
 * which builds the request against the base url with an optional query and body, sets the token as
 * bearer, and decodes the response into the requested type. Calls whose result is ignored decode
 * into Empty. Playback and offline-pass urls that come back root-relative are rebased onto the
 * base url. Title and OpenTitle share PageQuery.
 */
using System.Net.Http.Headers;

namespace Broadcast.Core;

/// The user/device surface.
public sealed class UserApi
{
    private readonly Uri _base;
    private readonly string _token;
    private readonly HttpClient _http;

    public UserApi(Uri baseUrl, string token, HttpClient http)
    {
        _base = baseUrl;
        _token = token;
        _http = http;
    }

    /// <summary>
    /// The cancellation token reaches both the send and the decode. Most public methods pass none,
    /// so those calls cannot be cancelled.
    /// </summary>
    private async Task<T> Call<T>(HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>>? query = null, object? body = null,
        CancellationToken ct = default)
    {
        using var request = Http.Request(method, Http.Join(_base, path, query), body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var response = await _http.SendAsync(request, ct);
        return await Http.Decode<T>(response, ct);
    }

    /// <summary>
    /// Shorthand for one query pair, used to build the query arrays below.
    /// </summary>
    private static KeyValuePair<string, string> Q(string k, string v) => new(k, v);

    public Task<MeResponse> Me(CancellationToken ct = default) =>
        Call<MeResponse>(HttpMethod.Get, "me", ct: ct);

    public Task<SearchResponse> Search(string query, CancellationToken ct = default) =>
        Call<SearchResponse>(HttpMethod.Get, "search", new[] { Q("q", query.Length > 100 ? query[..100] : query) }, ct: ct);

    /// <summary>
    /// Ids are escaped so each stays one path segment; for example, "a/b" becomes "a%2Fb".
    /// </summary>
    public Task RecordAiring(string airingId) =>
        Call<Empty>(HttpMethod.Post, $"guide/airings/{Uri.EscapeDataString(airingId)}/record");

    // Browse
    public Task<CollectionPageResponse> Collection(string id) =>
        Call<CollectionPageResponse>(HttpMethod.Get, $"collections/{Uri.EscapeDataString(id)}");

    public Task<OpenTitleResponse> OpenTitle(TitlePick pick) =>
        Call<OpenTitleResponse>(HttpMethod.Post, "titles/open", PageQuery, pick.Body());

    public Task<TitleResponse> Title(string id) =>
        Call<TitleResponse>(HttpMethod.Get, $"titles/{Uri.EscapeDataString(id)}", PageQuery);

    public Task<TitleSeasonResponse> Season(string titleId, int season) =>
        Call<TitleSeasonResponse>(HttpMethod.Get, $"titles/{Uri.EscapeDataString(titleId)}/seasons/{season}");

    /// <summary>
    /// Both ids go in the body, and episodeId defaults to null.
    /// </summary>
    public Task Record(string titleId, string? episodeId = null) =>
        Call<Empty>(HttpMethod.Post, "recordings", body: new { titleId, episodeId });

    public Task RecordNewEpisodes(string titleId) =>
        Call<Empty>(HttpMethod.Put, $"library/titles/{Uri.EscapeDataString(titleId)}", body: new { record = "new" });

    /// <summary>
    /// The bool? cast turns false into null, so confirm carries only true or null; whether null is
    /// written depends on Json.Options.
    /// </summary>
    public Task RecordAll(string titleId, bool confirm) =>
        Call<Empty>(HttpMethod.Put, $"library/titles/{Uri.EscapeDataString(titleId)}", body: new { record = "all", confirm = (bool?)(confirm ? true : null) });

    /// Upcoming-recording summaries.
    public Task<RecordQueueResponse> Queue(CancellationToken ct = default) =>
        Call<RecordQueueResponse>(HttpMethod.Get, "recordings/queue", ct: ct);

    /// Completed recordings.
    public Task<RecordingsResponse> Recordings(int limit) =>
        Call<RecordingsResponse>(HttpMethod.Get, "recordings", new[] { Q("art", "1"), Q("limit", limit.ToString()) });

    // Playback, offline, and position.
    public Task<RecordingDownload> RequestDownload(string recordingId) =>
        Call<RecordingDownload>(HttpMethod.Post, $"recordings/{Uri.EscapeDataString(recordingId)}/download", body: new { wait = false });

    public Task<RecordingDownload> Download(string id) =>
        Call<RecordingDownload>(HttpMethod.Get, $"downloads/{Uri.EscapeDataString(id)}");

    /// Offline stream. A root-relative url it returns gets the base url prepended.
    public async Task<OfflinePass> CreateOfflinePass(string recordingId, string deviceId)
    {
        var pass = await Call<OfflinePass>(HttpMethod.Post, "offline/passes", body: new { recordingId, deviceId });
        // PlaylistUrl must not be null here. When it starts with '/', the base url loses its
        // trailing slash and the path is appended, so a base ending "/v1/" with "/p.m3u8" gives
        // ".../v1/p.m3u8" and keeps the base path. Absolute urls pass through unchanged.
        return pass.PlaylistUrl.StartsWith('/') ? pass with { PlaylistUrl = _base.ToString().TrimEnd('/') + pass.PlaylistUrl } : pass;
    }

    /// <summary>
    /// Renews several recordings for one device in a single request.
    /// </summary>
    public Task<RenewOfflinePassesResponse> RenewOfflinePasses(string deviceId, IReadOnlyList<string> recordingIds) =>
        Call<RenewOfflinePassesResponse>(HttpMethod.Post, "offline/passes/renew", body: new { deviceId, recordingIds });

    /// Start streaming. Same rebasing as CreateOfflinePass.
    public async Task<PlaybackLink> StartPlayback(string recordingId, CancellationToken ct = default)
    {
        var link = await Call<PlaybackLink>(HttpMethod.Post, $"recordings/{Uri.EscapeDataString(recordingId)}/playback", ct: ct);
        // Uses the same rebasing on PlaylistPath, so callers get a full url when the server
        // returns a root-relative path.
        return link.PlaylistPath.StartsWith('/') ? link with { PlaylistPath = _base.ToString().TrimEnd('/') + link.PlaylistPath } : link;
    }

    public Task SavePosition(string recordingId, double positionSeconds) =>
        Call<Empty>(HttpMethod.Put, $"recordings/{Uri.EscapeDataString(recordingId)}/position",
            body: new { positionSeconds });

    /// Release this device's copy on the server.
    public Task DeleteOfflinePass(string recordingId, string deviceId) =>
        Call<Empty>(HttpMethod.Delete, $"offline/passes/{Uri.EscapeDataString(recordingId)}", new[] { Q("deviceId", deviceId) });

    /// <summary>
    /// One static array, read by both OpenTitle and Title; changing it changes both requests.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] PageQuery = { Q("seasons", "current"), Q("include", "mine") };
}

/// <summary>
/// Placeholder result type for calls whose response content is never read by callers.
/// </summary>
internal sealed record Empty;
