/*
 * Fakes for HTTP, for the recorder's line protocol, for the operating system and for
 * notifications, plus Rig, which wires them into an AppModel with a fixed clock. FakeHttp answers
 * requests from routes and logs every request. FakeRecorder keeps each line the app sends as a
 * JSON object and lets a test push lines back through the callbacks that EngineClient hands to
 * StartChild. Rig's waits make retries and backoff return at once while the sixty-second refresh
 * never fires, and Until polls for work the model finishes in the background.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Broadcast.Core;

/// <summary>The test's own answers for HTTP: one handler a route, every request kept.</summary>
sealed class FakeHttp : HttpMessageHandler
{
    /// <summary>
    /// Each request is logged before the offline check and route matching, so Sent also counts
    /// calls that failed or got the default 404; the lock guards sends that run at the same time.
    /// </summary>
    public readonly List<(string Method, string Path, string? Body)> Requests = [];
    /// <summary>
    /// The newest route is inserted first, so a later On for the same method and path overrides an
    /// earlier one; tests use this to change the /me or /recordings/queue answer mid-test.
    /// </summary>
    readonly List<(string Method, string Path, Func<HttpRequestMessage, string?, HttpResponseMessage>)> routes = [];
    public bool Offline;

    /// <summary>Answers METHOD on a path (without the host); a path ending in * takes any rest.</summary>
    public FakeHttp On(string method, string path, Func<HttpRequestMessage, string?, HttpResponseMessage> answer)
    {
        routes.Insert(0, (method, path, answer));
        return this;
    }

    public FakeHttp On(string method, string path, string json, int status = 200) =>
        On(method, path, (_, _) => Json(json, status));

    public static HttpResponseMessage Json(string json, int status = 200) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public IEnumerable<(string Method, string Path, string? Body)> Sent(string method, string path) =>
        Requests.Where(r => r.Method == method && r.Path == path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before logging so tests can inspect the JSON the model posted; a
        // request without content logs null.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.AbsolutePath;
        lock (Requests) Requests.Add((request.Method.Method, path, body));
        // With Offline set, the request is still logged but then fails with HttpRequestException,
        // as a lost network would.
        if (Offline) throw new HttpRequestException("offline");
        // Only the absolute path is compared, so query strings are ignored, and the first match in
        // list order wins; for example, the pattern /hls/x/seg* takes both /hls/x/seg0.ts and
        // /hls/x/seg1.ts.
        foreach (var (method, pattern, answer) in routes)
            if (method == request.Method.Method && (pattern.EndsWith('*') ? path.StartsWith(pattern[..^1]) : path == pattern))
                return answer(request, body);
        // An unrouted request gets a 404 JSON error rather than an exception.
        return Json("""{"error":"not_found"}""", 404);
    }
}

/// <summary>The recorder's end of the line protocol, held by the test.</summary>
sealed class FakeRecorder : IEngineTransport
{
    /// <summary>
    /// Each sent line is parsed into a JsonObject, so a line that isn't a JSON object throws inside
    /// Send and fails the test.
    /// </summary>
    public readonly List<JsonObject> Sent = [];
    /// <summary>
    /// StartChild replaces Line and Exit with EngineClient's callbacks on every start, so Says and
    /// Exit always reach the latest session.
    /// </summary>
    public Action<string> Line = _ => { };
    public Action<int> Exit = _ => { };
    public bool Closed;

    public void Send(string line) { lock (Sent) Sent.Add(JsonNode.Parse(line)!.AsObject()); }
    public void Close() => Closed = true;

    /// <summary>
    /// Last throws when no message of that type was sent, which makes a missing request fail the
    /// test.
    /// </summary>
    public JsonObject Last(string type) { lock (Sent) return Sent.Last(o => (string?)o["type"] == type); }
    public bool Got(string type) { lock (Sent) return Sent.Any(o => (string?)o["type"] == type); }
    public void Says(string json) => Line(json);
    /// <summary>
    /// Answers the most recent request of the given type by echoing its id with ok true; extra is
    /// spliced raw and must begin with a comma, as in ,"outcome":"cancelled".
    /// </summary>
    public void Replies(string type, string extra = "") =>
        Says($$"""{"type":"reply","id":{{(int)Last(type)["id"]!}},"ok":true{{extra}}}""");
}

/// <summary>
/// Records what the model asks of the operating system. The defaults are AC power, a desktop
/// machine, 80 percent battery and a Downloads path under the temp folder that is unique to each
/// instance and is only created when a test creates it.
/// </summary>
sealed class FakeSystem : ISystem
{
    public readonly List<Uri> Opened = [];
    public readonly List<string> Revealed = [];
    public readonly List<DateTimeOffset?> WakeTimers = [];
    public bool KeepingAwake, Startup, StartupRefused, OnAC = true, Laptop;
    public int? Battery = 80;
    public string Downloads = Path.Combine(Path.GetTempPath(), "broadcast-tests", Guid.NewGuid().ToString("N"));

    public void Open(Uri url) => Opened.Add(url);
    /// <summary>
    /// StartupRefused throws before Startup is assigned, so the previous value survives.
    /// </summary>
    public void SetStartWithWindows(bool on) { if (StartupRefused) throw new UnauthorizedAccessException(); Startup = on; }
    public bool StartsWithWindows => Startup;
    public bool OnACPower => OnAC;
    public bool IsLaptop => Laptop;
    public int DisplayCount => 1;
    public int? BatteryPercent => Battery;
    public string ComputerName => "TEST-PC";
    public EngineWindowBounds SignInWindowBounds() => new(0, 0, 480, 720);
    public void BringToFront(int pid) { }
    public void ActivateApp() { }
    public string DownloadsFolder => Downloads;
    public void Reveal(string file) => Revealed.Add(file);
    public bool ChromeInstalled() => true;
    /// <summary>
    /// Every call is appended, with null for a cleared timer, so tests read the latest through
    /// Last.
    /// </summary>
    public void SetWakeTimer(DateTimeOffset? at) => WakeTimers.Add(at);
    public void SetKeepAwake(bool on) => KeepingAwake = on;
}

sealed class FakeNotifier : INotifier
{
    /// <summary>
    /// Notices are kept in posting order, under the same kind of lock as the other fakes' lists.
    /// </summary>
    public readonly List<AppNotice> Posted = [];
    public void Post(AppNotice notice) { lock (Posted) Posted.Add(notice); }
}

/// <summary>AppModel put together the way App.OnLaunched does it, with the test's answers behind it.</summary>
sealed class Rig
{
    public const string Api = "http://127.0.0.1:8787";
    public readonly FakeHttp Http = new();
    public readonly FakeRecorder Recorder = new();
    public readonly FakeSystem System = new();
    public readonly FakeNotifier Notifier = new();
    public readonly MemoryPreferences Prefs = new();
    public readonly MemoryCredentialStore Store;
    public readonly EngineClient Engine;
    public readonly AppModel Model;
    public readonly string StateDir = Path.Combine(Path.GetTempPath(), "broadcast-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Tests move the fixed clock by assigning Now; AppModel and OfflineLibrary both read it
    /// through lambdas, so a change takes effect at once.
    /// </summary>
    public DateTimeOffset Now = DateTimeOffset.Parse("2026-12-10T18:00:00Z");
    /// <summary>
    /// StartChild increments this on every recorder start; the restart tests wait on it.
    /// </summary>
    public int Starts;

    public static readonly DeviceCredential Device = new("device-token", "9b2f5c1e-0000-4000-8000-000000000001", "ana@example.com");

    public Rig(bool signedIn = true, Dictionary<string, string>? config = null)
    {
        Store = new MemoryCredentialStore(signedIn ? Device : null);
        // Without a config, the API points at Rig.Api and the web, auth and key settings get fixed
        // test values.
        var values = config ?? new() { ["BroadcastAPIURL"] = Api, ["BroadcastWebURL"] = "https://web.example",
            ["BroadcastSupabaseURL"] = "https://auth.example", ["BroadcastSupabaseKey"] = "anon" };
        var appConfig = AppConfig.From(values);
        var http = new HttpClient(Http);
        Engine = new EngineClient(new EngineLocation("node", "helper.js", StateDir, null), appConfig.ApiUrl, a => a())
        {
            StartChild = (_, _, line, exit) => { Starts++; Recorder.Line = line; Recorder.Exit = exit; return Recorder; },
            Pause = _ => Task.CompletedTask,
            ReplyWait = _ => new TaskCompletionSource().Task,
        };
        var key = new byte[32];
        // Backoff of zero makes the saver's retries immediate; saved copies and saved.json live
        // under this Rig's own StateDir.
        var offline = new OfflineLibrary(new OfflineSaver(Path.Combine(StateDir, "Saved"), http, new AesGcmSealer(key)) { Backoff = _ => TimeSpan.Zero },
            new OfflineStore(Path.Combine(StateDir, "saved.json")), () => Now);
        Model = new AppModel(appConfig, Store, Engine, System, Prefs, Notifier, http, now: () => Now, offline: offline)
        {
            // The minute's refresh waits for ever; every other wait is over at once.
            Pause = d => d == TimeSpan.FromSeconds(60) ? new TaskCompletionSource().Task : Task.CompletedTask,
            TitlePause = _ => new TaskCompletionSource().Task,
        };
        // Baseline answers that every launched model needs: the account, an empty queue and a
        // renew call with nothing in it. Routes a test adds later take priority over these.
        Http.On("GET", "/me", Me()).On("GET", "/recordings/queue", """{"now":null,"queued":[]}""")
            .On("POST", "/offline/passes/renew", """{"passes":[],"revoked":[]}""");
    }

    /// <summary>
    /// Builds a /me body; selected and connected are spliced raw into JSON arrays, extra must begin
    /// with a comma, and computerServices is always hulu and disney_plus.
    /// </summary>
    public static string Me(string selected = "\"hulu\",\"netflix\"", string connected = "", string extra = "") =>
        $$"""{"user":{"id":"u1","email":"ana@example.com","name":"Ana"},"selectedServices":[{{selected}}],"connectedServices":[{{connected}}],"canDownload":true,"computerServices":["hulu","disney_plus"],"subscription":{"status":"active","cancelAt":null}{{extra}}}""";

    public Rig Launched()
    {
        Model.Launch();
        // Plays the recorder's hello with its supported services, so tests begin with a recorder
        // that has greeted the app.
        Recorder.Says("""{"type":"hello","version":"1","supported":["hulu","disney_plus","espn_plus"],"chromeInstalled":true}""");
        return this;
    }

    /// <summary>
    /// Pushes a state message; services is a raw JSON object of service to status, and current is a
    /// raw JSON value, where null means nothing is recording.
    /// </summary>
    public void State(string services, string current = "null", bool busy = false) =>
        Recorder.Says($$"""{"type":"state","paired":true,"busy":{{(busy ? "true" : "false")}},"services":{{services}},"current":{{current}}}""");

    public static async Task Until(Func<bool> done, string what = "the condition")
    {
        // Polls every 10 ms for at most 500 tries, about five seconds, then asserts once more so a
        // timeout fails with the given description.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Xunit.Assert.True(done(), "timed out waiting for " + what);
    }
}
