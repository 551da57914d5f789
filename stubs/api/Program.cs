// Stand-in for the Broadcast API and its email-code sign-in (Supabase's auth/v1/otp and
// auth/v1/verify), which can't be had here. It answers the calls Broadcast.Core makes, from
// what it holds in memory and the small catalog.json beside it: the code it "emails" is
// written to its console, a recording moves from queued to recording to ready over
// --step seconds (20 unless told), and playback, saved copies and downloads are served as
// HLS playlists, small segments and a file of its own. Start: dotnet run --project stubs/api -- 8787
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

// Only the sign-in routes stand in for a public service, Supabase Auth, and they do less than it
// does: no apikey header is asked for, codes live only in this process's memory, and a verified
// code yields an opaque session string rather than a signed token.
var port = args.FirstOrDefault(a => int.TryParse(a, out _)) ?? "8787";
var stepIndex = Array.IndexOf(args, "--step");
var step = TimeSpan.FromSeconds(stepIndex >= 0 && stepIndex + 1 < args.Length ? double.Parse(args[stepIndex + 1]) : 20);
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")), web)!;
var opened = DateTimeOffset.UtcNow;

var codes = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, Account>();
var accounts = new ConcurrentDictionary<string, Account>();
var downloads = new ConcurrentDictionary<string, (Recording Recording, DateTimeOffset Asked)>();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

IResult Error(int status, string code, string message = "", object? more = null)
{
    var body = new JsonObject { ["error"] = code, ["message"] = message };
    if (more is not null) foreach (var (k, v) in JsonSerializer.SerializeToNode(more, web)!.AsObject()) body[k] = v?.DeepClone();
    return Results.Json(body, statusCode: status);
}
string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h[7..] : null;
Account? Who(HttpRequest r) => Bearer(r) is { } t && devices.TryGetValue(t, out var a) ? a : null;
async Task<JsonObject> Body(HttpRequest r) => await JsonNode.ParseAsync(r.Body) as JsonObject ?? [];
Title? TitleOf(string id) => catalog.Titles.FirstOrDefault(t => t.Id == id);
string Status(Recording r)
{
    var start = r.StartsAt ?? r.Created + step;
    var now = DateTimeOffset.UtcNow;
    return now < start ? "queued" : now < start + (r.StartsAt is null ? step : TimeSpan.FromMinutes(r.Minutes)) ? "recording" : "ready";
}
object TitleJson(Title t) => new { t.Id, t.Service, t.Type, t.Name, t.Year, artworkUrl = $"https://art.example/{t.Id}.jpg", t.Overview, runtimeSeconds = t.RuntimeMinutes * 60 };
object[] Episodes(Title t, int season) => (t.Seasons ?? []).Where(s => s.Season == season).SelectMany(s => s.Episodes.Select((name, i) =>
    (object)new { id = $"{t.Id}-s{season}e{i + 1}", season, episode = i + 1, name, runtimeSeconds = 22 * 60 })).ToArray();
object Page(Title t, Account a)
{
    var latest = t.Seasons?.Max(s => s.Season);
    return new
    {
        title = TitleJson(t),
        episodes = latest is { } n ? Episodes(t, n) : [],
        episodesSeason = latest,
        seasons = (t.Seasons ?? []).Select(s => new { season = s.Season, episodeCount = s.Episodes.Count }),
        art = new { backdropUrl = $"https://art.example/{t.Id}-backdrop.jpg", logoUrl = (string?)null },
        mine = new
        {
            recordings = a.Recordings.Where(r => r.Title.Id == t.Id).Select(r => new
            {
                r.Id, status = Status(r), episodeId = r.EpisodeId, durationSeconds = r.Minutes * 60, updatedAt = r.Created.ToString("O"),
            }),
            library = new { keepRecording = a.Keep.GetValueOrDefault(t.Id, "off") },
        },
    };
}
object QueueItem(Recording r) => new
{
    recordingId = r.Id, titleId = r.Title.Id, name = r.Title.Name, service = r.Title.Service, runtimeMinutes = r.Minutes,
    episode = r.Season is { } s ? new { season = s, episode = r.Episode, name = r.EpisodeName } : null,
    startsAt = (r.StartsAt ?? r.Created + step).ToString("O"),
};
object LibraryItem(Recording r) => new
{
    r.Id, titleId = r.Title.Id, status = Status(r), createdAt = r.Created.ToString("O"), updatedAt = r.Created.ToString("O"),
    title = new { r.Title.Id, r.Title.Service, r.Title.Type, r.Title.Name, artworkUrl = $"https://art.example/{r.Title.Id}.jpg",
        backdropUrl = $"https://art.example/{r.Title.Id}-backdrop.jpg", facts = new { year = r.Title.Year } },
    episode = r.Season is { } s ? new { id = r.EpisodeId, season = s, episode = r.Episode, name = r.EpisodeName } : null,
    durationSeconds = r.Minutes * 60, positionSeconds = r.Position,
};
Recording Record(Account a, Title t, string? episodeId, DateTimeOffset? startsAt = null, string? airing = null)
{
    var parts = episodeId?.Split("-s").Last().Split('e');
    var season = parts is { Length: 2 } ? int.Parse(parts[0]) : (int?)null;
    var episode = parts is { Length: 2 } ? int.Parse(parts[1]) : (int?)null;
    var name = season is { } sn && episode is { } en ? t.Seasons?.FirstOrDefault(s => s.Season == sn)?.Episodes.ElementAtOrDefault(en - 1) : null;
    var r = new Recording(Guid.NewGuid().ToString(), t, episodeId, season, episode, name, DateTimeOffset.UtcNow, startsAt,
        t.RuntimeMinutes ?? 22, airing);
    lock (a.Recordings) a.Recordings.Add(r);
    Console.WriteLine($"recording {r.Id}: {t.Name} {episodeId}");
    return r;
}

// ---- Sign-in (Supabase's email code) ----
app.MapPost("/auth/v1/otp", async (HttpRequest r) =>
{
    var email = (string?)(await Body(r))["email"] ?? "";
    var code = Random.Shared.Next(0, 1_000_000).ToString("D6");
    // A second request for the same email replaces the earlier code. A code is kept until it is
    // verified and never runs out, while Supabase's one-time codes expire.
    codes[email] = code;
    Console.WriteLine($"email to {email}: your Broadcast code is {code}");
    return Results.Json(new { });
});
app.MapPost("/auth/v1/verify", async (HttpRequest r) =>
{
    var body = await Body(r);
    var email = (string?)body["email"] ?? "";
    // Supabase's verify needs a type field in the body to tell an email code from other kinds, but
    // this stub never reads it and compares only email and token. A wrong token leaves the stored
    // code in place, so the same code can be tried again.
    if (!codes.TryGetValue(email, out var code) || code != (string?)body["token"])
        return Results.Json(new { code = 403, error_code = "otp_expired", msg = "Token has expired or is invalid" }, statusCode: 403);
    codes.TryRemove(email, out _);
    var session = "session-" + Guid.NewGuid();
    sessions[session] = email;
    // Supabase answers a good code with a JWT access token along with expires_in, refresh_token
    // and the user. This gives only a "session-" string and its type, and that string is accepted
    // solely by the devices route below, which trades it for a device token.
    return Results.Json(new { access_token = session, token_type = "bearer" });
});
app.MapPost("/me/home-recorder/devices", async (HttpRequest r) =>
{
    var bearer = Bearer(r) ?? "";
    // A session from the email code, or the dev user's own id against this local API.
    var email = sessions.TryGetValue(bearer, out var e) ? e : Guid.TryParse(bearer, out _) ? $"dev-{bearer[..8]}@localhost" : null;
    if (email is null) return Error(401, "unauthorized", "Sign in again.");
    var account = accounts.GetOrAdd(email, _ => new Account(Guid.NewGuid().ToString(), email));
    var token = "device-" + Guid.NewGuid();
    devices[token] = account;
    var name = (string?)(await Body(r))["name"];
    return Results.Json(new { token, recorderId = Guid.NewGuid().ToString(), computer = new { name, platform = "windows" } });
});

// ---- Everything else needs the device's token ----
var v = app.MapGroup("").AddEndpointFilter(async (context, next) =>
    Who(context.HttpContext.Request) is null ? Error(401, "unauthorized", "This device isn't signed in.") : await next(context));

v.MapGet("/me", (HttpRequest r) =>
{
    var a = Who(r)!;
    return Results.Json(new
    {
        user = new { a.Id, a.Email, name = a.Email.Split('@')[0] },
        connectedServices = new[] { new { service = "netflix", status = "connected" } },
        selectedServices = new[] { "hulu", "disney_plus", "peacock", "netflix" },
        computerServices = new[] { "hulu", "disney_plus", "espn_plus", "peacock", "crunchyroll" },
        canRecordLive = true, canDownload = true,
        subscription = new { status = "active", cancelAt = (string?)null },
    });
});
v.MapGet("/search", (string q, HttpRequest r) =>
{
    var text = q.Trim().ToLowerInvariant();
    var found = catalog.Titles.Where(t => t.Name.ToLowerInvariant().Contains(text)).ToList();
    var a = Who(r)!;
    return Results.Json(new
    {
        query = q,
        results = found.Select(t => new { t.TmdbId, t.Type, titleId = t.Id, t.Name, t.Year, posterUrl = $"https://art.example/{t.Id}.jpg",
            availability = new { services = new[] { t.Service } } }),
        collections = catalog.Collections.Where(c => c.Name.ToLowerInvariant().Contains(text) || c.Titles.Any(id => found.Any(t => t.Id == id)))
            .Select(c => new { c.Id, c.Name, artUrl = $"https://art.example/{c.Id}.jpg", count = c.Titles.Count }),
        onTv = new
        {
            channels = catalog.Channels,
            airings = catalog.Airings.Where(x => found.Any(t => t.Id == x.TitleId)).Select(x => new
            {
                x.Id, x.ChannelId, title = TitleOf(x.TitleId)!.Name, x.Season, x.Episode,
                startsAt = opened.AddMinutes(x.StartsInMinutes).ToString("O"), endsAt = opened.AddMinutes(x.StartsInMinutes + x.Minutes).ToString("O"),
                recordable = true, scheduled = a.Recordings.Any(rec => rec.Airing == x.Id) ? "pending" : null,
            }),
        },
    });
});
v.MapGet("/collections/{id}", (string id) => catalog.Collections.FirstOrDefault(c => c.Id == id) is { } c
    ? Results.Json(new { c.Id, items = c.Titles.Select(TitleOf).OfType<Title>().Select(t => new { t.TmdbId, t.Type, titleId = t.Id, t.Name, t.Year, services = new[] { t.Service } }) })
    : Error(404, "not_found"));
v.MapPost("/titles/open", async (HttpRequest r) =>
{
    var body = await Body(r);
    var t = catalog.Titles.FirstOrDefault(t => t.TmdbId == ((int?)body["tmdbId"] ?? -1) || t.Id == (string?)body["serviceTitleId"]);
    return t is null ? Error(404, "not_found", "That title isn't in the catalog.") : Results.Json(new { titleId = t.Id, page = Page(t, Who(r)!) });
});
v.MapGet("/titles/{id}", (string id, HttpRequest r) => TitleOf(id) is { } t ? Results.Json(Page(t, Who(r)!)) : Error(404, "not_found"));
v.MapGet("/titles/{id}/seasons/{season:int}", (string id, int season) =>
    TitleOf(id) is { } t ? Results.Json(new { titleId = id, season, episodes = Episodes(t, season) }) : Error(404, "not_found"));
v.MapPost("/recordings", async (HttpRequest r) =>
{
    var body = await Body(r);
    if (TitleOf((string?)body["titleId"] ?? "") is not { } t) return Error(404, "not_found");
    var rec = Record(Who(r)!, t, (string?)body["episodeId"]);
    return Results.Json(new { rec.Id, status = Status(rec) });
});
v.MapPut("/library/titles/{id}", async (string id, HttpRequest r) =>
{
    var body = await Body(r);
    var a = Who(r)!;
    if (TitleOf(id) is not { } t) return Error(404, "not_found");
    if ((string?)body["record"] == "all")
    {
        var missing = (t.Seasons ?? []).SelectMany(s => Enumerable.Range(1, s.Episodes.Count).Select(n => $"{t.Id}-s{s.Season}e{n}"))
            .Where(e => !a.Recordings.Any(rec => rec.EpisodeId == e)).ToList();
        if ((bool?)body["confirm"] != true)
            return Error(409, "confirm_required", "Record every episode?", new { episodes = missing.Count, hours = Math.Max(1, (int)Math.Ceiling(missing.Count * 22 / 60.0)) });
        foreach (var e in missing) Record(a, t, e);
    }
    a.Keep[id] = (string?)body["record"] ?? "off";
    return Results.Json(new { });
});
v.MapPost("/guide/airings/{id}/record", (string id, HttpRequest r) =>
{
    if (catalog.Airings.FirstOrDefault(x => x.Id == id) is not { } x || TitleOf(x.TitleId) is not { } t) return Error(404, "not_found");
    Record(Who(r)!, t, $"{t.Id}-s{x.Season}e{x.Episode}", opened.AddMinutes(x.StartsInMinutes), x.Id);
    return Results.Json(new { });
});
v.MapGet("/recordings/queue", (HttpRequest r) =>
{
    var mine = Who(r)!.Recordings.ToList();
    var running = mine.Where(x => Status(x) == "recording").Select(QueueItem).ToList();
    return Results.Json(new { now = running.FirstOrDefault(), recording = running, queued = mine.Where(x => Status(x) == "queued").Select(QueueItem) });
});
v.MapGet("/recordings", (HttpRequest r, int? limit) =>
{
    var ready = Who(r)!.Recordings.Where(x => Status(x) == "ready").OrderByDescending(x => x.Created).ToList();
    return Results.Json(new { recordings = ready.Take(limit ?? 100).Select(LibraryItem), nextCursor = ready.Count > (limit ?? 100) ? "more" : null });
});
Recording? Mine(HttpRequest r, string id) => Who(r)!.Recordings.FirstOrDefault(x => x.Id == id);
v.MapPost("/recordings/{id}/playback", (string id, HttpRequest r) => Mine(r, id) is not { } rec || Status(rec) == "queued"
    ? Error(404, "not_found", "This recording hasn't started.")
    : Results.Json(new
    {
        recordingId = id, playlistPath = $"/hls/{id}/master.m3u8", expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToString("O"),
        live = Status(rec) == "recording", durationSeconds = rec.Minutes * 60, positionSeconds = rec.Position,
    }));
v.MapPut("/recordings/{id}/position", async (string id, HttpRequest r) =>
{
    if (Mine(r, id) is not { } rec) return Error(404, "not_found");
    rec.Position = (double?)(await Body(r))["positionSeconds"] ?? 0;
    return Results.Json(new { });
});
v.MapPost("/recordings/{id}/download", (string id, HttpRequest r) =>
{
    if (Mine(r, id) is not { } rec || Status(rec) != "ready") return Error(409, "not_ready", "This recording isn't ready yet.");
    var download = Guid.NewGuid().ToString();
    downloads[download] = (rec, DateTimeOffset.UtcNow);
    return Results.Json(new { id = download, state = "preparing", fileName = rec.Title.Name + ".mp4" });
});
v.MapGet("/downloads/{id}", (string id, HttpRequest r) =>
{
    if (!downloads.TryGetValue(id, out var d)) return Error(404, "not_found");
    var ready = DateTimeOffset.UtcNow - d.Asked >= step / 4;
    var name = d.Recording.Title.Name + (d.Recording.Season is { } s ? $" S{s} E{d.Recording.Episode}" : "") + ".mp4";
    return Results.Json(new { id, state = ready ? "ready" : "preparing", fileName = name, sizeBytes = Segment.Length * 10L,
        url = ready ? $"http://127.0.0.1:{port}/files/{id}.mp4" : null });
});
v.MapPost("/offline/passes", async (HttpRequest r) =>
{
    var body = await Body(r);
    var id = (string?)body["recordingId"] ?? "";
    if (Mine(r, id) is not { } rec) return Error(404, "not_found");
    if (Status(rec) != "ready") return Error(409, "not_ready");
    Who(r)!.Passes.Add(id);
    return Results.Json(new
    {
        recordingId = id, deviceId = (string?)body["deviceId"], issuedAt = DateTimeOffset.UtcNow.ToString("O"),
        expiresAt = DateTimeOffset.UtcNow.AddDays(30).ToString("O"), playlistUrl = $"/hls/{id}/master.m3u8", sizeBytes = Segment.Length * 10L,
    });
});
v.MapPost("/offline/passes/renew", async (HttpRequest r) =>
{
    var a = Who(r)!;
    var ids = ((await Body(r))["recordingIds"] as JsonArray ?? []).Select(n => (string?)n).OfType<string>().ToList();
    return Results.Json(new
    {
        passes = ids.Where(a.Passes.Contains).Select(id => new { recordingId = id, expiresAt = DateTimeOffset.UtcNow.AddDays(30).ToString("O") }),
        revoked = ids.Where(id => !a.Passes.Contains(id)),
    });
});
v.MapDelete("/offline/passes/{id}", (string id, HttpRequest r) => { Who(r)!.Passes.Remove(id); return Results.Json(new { }); });

// ---- What the links point at: playlists, segments, files ----
app.MapGet("/hls/{id}/master.m3u8", (string id) =>
    Results.Text("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\nmedia.m3u8\n", "application/vnd.apple.mpegurl"));
app.MapGet("/hls/{id}/media.m3u8", (string id) =>
{
    var rec = accounts.Values.SelectMany(a => a.Recordings).FirstOrDefault(x => x.Id == id);
    if (rec is null) return Error(404, "not_found");
    var live = Status(rec) == "recording";
    var count = live ? 3 : 10;
    var text = "#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:4\n#EXT-X-MEDIA-SEQUENCE:0\n"
        + string.Concat(Enumerable.Range(0, count).Select(i => $"#EXTINF:4.0,\nseg{i}.ts\n")) + (live ? "" : "#EXT-X-ENDLIST\n");
    return Results.Text(text, "application/vnd.apple.mpegurl");
});
app.MapGet("/hls/{id}/seg{n:int}.ts", (string id, int n) => Results.Bytes(Segment, "video/mp2t"));
app.MapGet("/files/{id}.mp4", (string id) => downloads.ContainsKey(id)
    ? Results.Bytes(Enumerable.Repeat(Segment, 10).SelectMany(b => b).ToArray(), "video/mp4") : Error(404, "not_found"));

Console.WriteLine($"Broadcast API stand-in on http://127.0.0.1:{port} (a recording's step: {step.TotalSeconds}s)");
app.Run();

sealed record SeasonInfo(int Season, List<string> Episodes);
sealed record Title(string Id, int TmdbId, string Type, string Service, string Name, int Year, string Overview, int? RuntimeMinutes, List<SeasonInfo>? Seasons);
sealed record Collection(string Id, string Name, List<string> Titles);
sealed record Channel(string Id, string Name);
sealed record AiringInfo(string Id, string ChannelId, string TitleId, int Season, int Episode, int StartsInMinutes, int Minutes);
sealed record Catalog(List<Title> Titles, List<Collection> Collections, List<Channel> Channels, List<AiringInfo> Airings);

sealed record Account(string Id, string Email)
{
    public List<Recording> Recordings { get; } = [];
    public Dictionary<string, string> Keep { get; } = [];
    public HashSet<string> Passes { get; } = [];
}

sealed record Recording(string Id, Title Title, string? EpisodeId, int? Season, int? Episode, string? EpisodeName,
    DateTimeOffset Created, DateTimeOffset? StartsAt, int Minutes, string? Airing)
{
    public double Position { get; set; }
}

static partial class Program
{
    /// <summary>Ten MPEG-TS null packets: a segment a player accepts and shows nothing from.</summary>
    public static readonly byte[] Segment = Enumerable.Range(0, 10)
        .SelectMany(_ => new byte[] { 0x47, 0x1F, 0xFF, 0x10 }.Concat(Enumerable.Repeat((byte)0xFF, 184))).ToArray();
}
