/*
 * Checks the rules of Broadcast.Core with xUnit facts, each built on fixed inputs so every
 * expected string and time can be worked out by hand. Most facts call static rule classes
 * directly, passing the shared clock Now and the UTC zone so rendered times match the UTC hours in
 * the inputs. The facts on engine requests, offline renewal and dev sign-in build real clients
 * over FakeRecorder or FakeHttp and check what those fakes received. The renewal fact works in its
 * own fresh temporary directory.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Broadcast.Core;
using Xunit;

/// <summary>The rules the jobs rest on, where a real fault would hide.</summary>
public class RuleTests
{
    /// <summary>
    /// Fixed clock at 18:00 UTC; every expected "6:00 PM", "Tonight" or "Tomorrow" below is worked
    /// out from this instant.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-12-10T18:00:00Z");
    static readonly TimeZoneInfo Utc = TimeZoneInfo.Utc;

    [Fact]
    public void EngineLinesAreReadAndWritten()
    {
        // The peacock entry, whose value "weird" is not a known sign-in state, is left out of
        // Services, so one unknown value doesn't fail the whole line.
        var state = Assert.IsType<EngineMessage.State>(EngineMessage.Parse("""{"type":"state","busy":true,"hold":"cooling_down","services":{"hulu":"signed_in","peacock":"weird"},"current":{"recordingId":"r1","service":"hulu","progress":{"programmeSeconds":30}}}""")).Value;
        Assert.Equal((true, EngineHold.CoolingDown), (state.Busy, state.Hold));
        Assert.Equal(ServiceId.Hulu, Assert.Single(state.Services).Key);
        Assert.Equal(30, state.Current!.Progress!.ProgrammeSeconds);
        // The profile whose name is only a space is dropped, leaving Ana as the single profile,
        // with Kids read as true.
        var reply = Assert.IsType<EngineMessage.Reply>(EngineMessage.Parse("""{"type":"reply","id":3,"ok":true,"profiles":[{"name":" "},{"name":"Ana","kids":true}],"preselected":"Ana"}"""));
        Assert.Equal(new ServiceProfile("Ana", Kids: true), Assert.Single(reply.Profiles!));
        // The pid arrives as 42.0 and is still read as the whole number 42.
        var e = Assert.IsType<EngineMessage.Event>(EngineMessage.Parse("""{"type":"event","event":{"type":"sign_in_window","service":"hulu","pid":42.0}}""")).Value;
        Assert.Equal(42, e.Pid);
        // A reply with no id, text that isn't JSON and an event with an empty body all yield null
        // rather than throwing.
        Assert.Null(EngineMessage.Parse("""{"type":"reply","ok":true}"""));
        Assert.Null(EngineMessage.Parse("not json"));
        Assert.Null(EngineMessage.Parse("""{"type":"event","event":{}}"""));

        // The window bounds are written as a nested object; width is the third constructor
        // argument, hence 3.
        var signIn = JsonNode.Parse(EngineRequest.SignIn(7, ServiceId.Hulu, new EngineWindowBounds(1, 2, 3, 4)))!;
        Assert.Equal((7, "hulu", 3), ((int)signIn["id"]!, (string?)signIn["service"], (int)signIn["window"]!["width"]!));
        // Requests end in a newline, so each request is one line to the engine.
        Assert.EndsWith("\n", EngineRequest.State());
        // A null hold is written so that reading it back as a string gives null.
        var conditions = JsonNode.Parse(EngineRequest.Conditions(new EngineConditions(null, true, false)))!;
        Assert.Equal((null, true, false), ((string?)conditions["hold"], (bool)conditions["abort"]!, (bool)conditions["uploads"]!));

        var buffer = new LineBuffer();
        // Text without a newline returns no lines and is held until a later append completes it.
        Assert.Empty(buffer.Append("{\"a\":"));
        // The held prefix joins the new text into one line, the "\r" of the CRLF ending is
        // stripped, and "y" stays held because no newline follows it yet.
        Assert.Equal(["{\"a\":1}", "x"], buffer.Append("1}\r\nx\ny"));
        Assert.Equal(["y"], buffer.Append("\n"));
    }

    [Fact]
    public void TheRecorderIsFoundBesideTheAppOrThroughTheEnvironment()
    {
        var env = new Dictionary<string, string?> { ["BROADCAST_NODE"] = "/n", ["BROADCAST_ENGINE_HELPER"] = "/h.js", ["HOME_RECORDER_DIR"] = "/state" };
        // When every path exists, the helper beside the app under engine/app/dist wins over
        // BROADCAST_ENGINE_HELPER.
        var beside = EngineLocation.Find("/app", k => env.GetValueOrDefault(k), _ => true)!;
        Assert.Equal(Path.Combine("/app", "engine", "app", "dist", "helper.js"), beside.Helper);
        // When only the environment paths exist, Node and Helper come from the environment,
        // StateDir from HOME_RECORDER_DIR, and ToolsDir stays null.
        var fromEnv = EngineLocation.Find("/app", k => env.GetValueOrDefault(k), f => f.StartsWith("/n") || f == "/h.js")!;
        Assert.Equal(("/n", "/h.js", "/state", null), (fromEnv.Node, fromEnv.Helper, fromEnv.StateDir, fromEnv.ToolsDir));
        // If no candidate exists, Find returns null.
        Assert.Null(EngineLocation.Find("/app", k => env.GetValueOrDefault(k), _ => false));
    }

    [Fact]
    public async Task AnUnansweredRequestExpiresAndTheReplyLimitIsPerRequest()
    {
        // Completing this source ends the reply wait, which expires the requests still waiting on
        // it.
        var expire = new TaskCompletionSource();
        var recorder = new FakeRecorder();
        // The dispatcher runs each posted action at once on the calling thread, so replies are
        // handled inline.
        var engine = new EngineClient(new EngineLocation("n", "h", "s", null), new Uri("http://127.0.0.1"), a => a())
        {
            StartChild = (_, _, line, _) => { recorder.Line = line; return recorder; },
            ReplyWait = _ => expire.Task,
        };
        // Before Start, a request fails at once with the not-running message instead of waiting.
        Assert.Equal("The recorder isn't running. Try again in a moment.", (await Assert.ThrowsAsync<EngineFailure>(() => engine.CheckSignIns())).Message);
        engine.Start();
        var signIn = engine.SignIn(ServiceId.Hulu, new EngineWindowBounds(0, 0, 1, 1));
        var check = engine.CheckSignIns();
        expire.SetResult();
        Assert.Equal("The recorder didn't answer. Try again.", (await Assert.ThrowsAsync<EngineFailure>(() => check)).Message);
        // The same expiry ended the check, yet the sign-in is still pending, so expiring one
        // request leaves the others waiting.
        Assert.False(signIn.IsCompleted);
        // The reply reuses the id of the last sign_in request the fake saw, so it matches that
        // pending request.
        recorder.Says($$"""{"type":"reply","id":{{(int)recorder.Last("sign_in")["id"]!}},"ok":false,"message":"closed"}""");
        // An ok:false reply surfaces as an EngineFailure marked Refused.
        Assert.True((await Assert.ThrowsAsync<EngineFailure>(() => signIn)).Refused);
    }

    [Fact]
    public void ServiceRowsAndTheirSections()
    {
        var states = new Dictionary<ServiceId, SignInState> { [ServiceId.Hulu] = SignInState.NeedsSignIn };
        // Hulu, in NeedsSignIn, becomes Reconnect; Disney+, with no state, becomes Connect;
        // Peacock is appended as ComingSoon after the listed services.
        var pc = ServiceRows.OnThisPC([ServiceId.Peacock], states, [ServiceId.Hulu, ServiceId.DisneyPlus], new HashSet<ServiceId> { ServiceId.Hulu });
        Assert.Equal([(ServiceId.Hulu, ServiceRow.Kind.Reconnect), (ServiceId.DisneyPlus, ServiceRow.Kind.Connect), (ServiceId.Peacock, ServiceRow.Kind.ComingSoon)],
            pc.Select(r => (r.Service, r.Status)));
        Assert.All(pc, r => Assert.True(r.SignsInHere));
        // The footnote is produced because a Hulu row is present.
        Assert.Equal("Hulu signs in with your MyDisney account.", ServiceRows.HuluFootnote(pc));

        var me = new MeResponse
        {
            User = new("u", "e", "n"),
            SelectedServices = [ServiceId.Max, ServiceId.Netflix, new ServiceId("starz")],
            ConnectedServices = [new(ServiceId.Netflix, "connected"), new(new ServiceId("starz"), "needs_reauth")],
        };
        // Netflix, connected, comes before Max, which still needs connecting. Starz, which needs
        // reauth, is not among these rows.
        Assert.Equal([(ServiceId.Netflix, ServiceRow.Kind.Connected), (ServiceId.Max, ServiceRow.Kind.Connect)],
            ServiceRows.OnEither(me, states, [], new HashSet<ServiceId>()).Select(r => (r.Service, r.Status)));
        // Starz appears as a cloud Reconnect row that does not sign in on this PC.
        Assert.Equal((new ServiceId("starz"), ServiceRow.Kind.Reconnect, false), ServiceRows.InTheCloud(me).Select(r => (r.Service, r.Status, r.SignsInHere)).Single());

        var list = ServiceRows.List([.. pc, .. ServiceRows.OnEither(me, states, [], new HashSet<ServiceId>()), .. ServiceRows.InTheCloud(me)], me.SelectedServices, me, [ServiceId.Hulu]);
        // Connected holds connected and needs-reconnect rows, in that order, but not Connect rows
        // such as Max or Disney+.
        Assert.Equal(["netflix", "starz", "hulu"], list.Connected.Select(r => r.Service.Raw));
        // Tubi appears in Free though no input row names it, so Free is filled from the known free
        // services.
        Assert.Contains(list.Free, r => r.Service == ServiceId.Tubi);
        Assert.Equal(ServiceId.Max, list.Add[0].Service);
        // fubo is offered under Add as ComingSoon even though no input mentions it.
        Assert.Equal(ServiceRow.Kind.ComingSoon, list.Add.Single(r => r.Service == new ServiceId("fubo")).Status);
        // Yours is the connected rows followed by the selected Max.
        Assert.Equal(["netflix", "starz", "hulu", "max"], list.Yours.Select(r => r.Service.Raw));
        // The match is on the shown name "Disney+", not on the raw id.
        Assert.Equal([ServiceId.DisneyPlus], list.Matching("disney+").All.Select(r => r.Service));

        Assert.Equal("$7.99/mo · Trial Available", new ServiceId("amc_plus").PriceLine);
        Assert.Equal("From $8.99/mo", ServiceId.Netflix.PriceLine);
        Assert.Null(ServiceId.Tubi.PriceLine);
        Assert.Equal(("Ready to record", true), new ServiceRow(ServiceId.Tubi, ServiceRow.Kind.Free).Detail);
        // A raw id with no known name is shown as its words, split at underscores and capitalized.
        Assert.Equal("Youtube Tv Kids", new ServiceId("youtube_tv_kids").Name);
        // Hulu's Reconnect row puts the recorder in NeedsYou.
        Assert.Equal(RecorderStatus.NeedsYou, RecorderStatusWords.Of(false, pc));
        Assert.Equal("Reconnect a Service", RecorderStatus.NeedsYou.Label());
    }

    [Fact]
    public void ConnectFlowsAskOnlyWhenThereIsAChoice()
    {
        // The locked profile is no choice, so with only Ana left the flow finishes at once with
        // her.
        Assert.Equal((ConnectStage.Done, "Ana"), Stage([new("Ana"), new("Locked", Locked: true)], null));
        // With a kids profile and Ana, the user is asked, and Ana is the default even though Kids
        // is listed first.
        Assert.Equal((ConnectStage.ChooseProfile, "Ana"), Stage([new("Kids", Kids: true), new("Ana")], null));
        // The preselected name overrides that default.
        Assert.Equal((ConnectStage.ChooseProfile, "Kids"), Stage([new("Kids", Kids: true), new("Ana")], "Kids"));
        // With no profiles the flow finishes with nothing chosen, even though a preselected name
        // is given.
        Assert.Equal((ConnectStage.Done, null), Stage([], "Ana"));

        static (ConnectStage, string?) Stage(IReadOnlyList<ServiceProfile> profiles, string? preselected)
        {
            var flow = new ConnectFlow(ServiceId.Hulu, ConnectOrigin.Connect, profiles, preselected);
            return (flow.Stage, flow.Chosen);
        }
    }

    [Fact]
    public void RecordCardsSayWhereARecordingStands()
    {
        // Capture is set only when captured seconds are given.
        TitleMine.Recording R(string status, string? updated = null, string? error = null, double? captured = null) =>
            new() { Id = "r", Status = status, EpisodeId = "e", UpdatedAt = updated, Error = error, Capture = captured is null ? null : new() { CapturedSeconds = captured.Value } };
        // Every card is for episode "e" on Hulu with a runtime of 1800 seconds and no queue.
        RecordCard? Card(params TitleMine.Recording[] mine) => RecordCards.For(mine, "e", null, ServiceId.Hulu, 1800, Now, Utc);

        Assert.Null(Card());
        // An active recording outranks both a ready one and a failed one.
        Assert.Equal(RecordCard.Kind.Recording, Card(R("failed"), R("ready", "2026-12-10T17:00:00Z"), R("recording", captured: 900))!.State);
        var recording = Card(R("recording", captured: 900))!;
        // 900 of 1800 seconds gives 50%, and the remaining 900 seconds read as 15 min.
        Assert.Equal(("Recording · 50%", "15 min left", RecordCard.Action.Watch), (recording.Title, recording.Aside, recording.Button));
        var starting = Card(R("recording", captured: 10))!;
        // With only 10 seconds captured, the card offers WatchLater rather than Watch.
        Assert.Equal((RecordCard.Kind.Recording, RecordCard.Action.WatchLater, "Watch on This PC at 6:00 PM"), (starting.State, starting.Button, starting.ButtonLabel));
        // Ready at 17:00 UTC renders as Finished 5:00 PM.
        Assert.Equal("Finished 5:00 PM", Card(R("ready", "2026-12-10T17:00:00Z"))!.Line);
        var failed = Card(R("failed", error: "needs_login"))!;
        // needs_login becomes a signed-out line naming the service, with a TryAgain button.
        Assert.Equal(("Signed out of Hulu", RecordCard.Action.TryAgain), (failed.Line, failed.Button));

        var queue = new RecordQueueResponse(null, [new QueueItem { RecordingId = "x", Name = "Abbott", StartsAt = "2026-12-10T20:00:00Z" }, new QueueItem { RecordingId = "r", Name = "Alien", StartsAt = "2026-12-11T20:00:00Z" }]);
        // Recording r is Alien, tomorrow at 20:00, so it starts Tomorrow 8:00 PM, waits after
        // Abbott, the item before it, and ends 3600 seconds later at 9:00 PM.
        var waiting = RecordCards.For([R("queued")], "e", queue, ServiceId.Hulu, 3600, Now, Utc)!;
        Assert.Equal(("Starts about Tomorrow 8:00 PM", "After Abbott", "Done about Tomorrow 9:00 PM"), (waiting.Title, waiting.Aside, waiting.Line));
        var pending = RecordCards.Pending(queue, 600, Now, Utc);
        // A pending card waits after the last queued item, Alien, and gives no end time.
        Assert.Equal((RecordCard.Kind.Waiting, "In Line", "After Alien", null), (pending.State, pending.Title, pending.Aside, pending.Line));
        // With no queue, the end time is Now plus 600 seconds, 6:10 PM.
        Assert.Equal("Done about 6:10 PM", RecordCards.Pending(null, 600, Now, Utc).Line);
    }

    [Fact]
    public void WordsForTimesAndErrors()
    {
        Assert.Equal("Tonight, 8:00 PM", Words.Airs("2026-12-10T20:00:00Z", "2026-12-10T21:00:00Z", Now, Utc));
        // An airing that spans Now reads "On now"; one that has already ended gives null.
        Assert.Equal("On now", Words.Airs("2026-12-10T17:30:00Z", "2026-12-10T18:30:00Z", Now, Utc));
        Assert.Null(Words.Airs("2026-12-10T17:00:00Z", "2026-12-10T17:30:00Z", Now, Utc));
        Assert.Equal("Tomorrow", Words.When("2026-12-11T09:00:00Z", Now, Utc));
        Assert.Equal("Dec 25", Words.When("2026-12-25T09:00:00Z", Now, Utc));
        // A time already past reads "Now".
        Assert.Equal("Now", Words.When("2026-12-10T17:00:00Z", Now, Utc));
        // 7020 seconds is 1 hr 57 min; a whole hour drops the minutes, and zero gives null.
        Assert.Equal(("1 hr 57 min", "1 hr", "45 min", null), (Words.Length(7020), Words.Length(3600), Words.Length(2700), Words.Length(0)));
        Assert.Equal(("Just now", "5 min ago", "3 days ago"), (Words.Ago(Now.AddSeconds(-5), Now, Utc), Words.Ago(Now.AddMinutes(-5), Now, Utc), Words.Ago(Now.AddDays(-3), Now, Utc)));
        // The service waited on is named, not the item's own service.
        Assert.Equal("Reconnect Disney+", Words.Waiting(new QueueItem { Service = ServiceId.Hulu, WaitingOn = "reconnect", WaitingOnService = ServiceId.DisneyPlus }));
        Assert.Null(Words.Waiting(new QueueItem { WaitingOn = "nothing" }));
        // Started at 17:50 with a 20-minute runtime, 10 minutes have passed at Now, leaving 10
        // minutes and a fraction of 0.5.
        Assert.Equal(("Recording · 10 min left", 0.5), Words.Recording(new QueueItem { StartsAt = "2026-12-10T17:50:00Z", RuntimeMinutes = 20 }, Now));

        Assert.Equal("Your library is full. Free up space in the Broadcast app.", Words.RecordError(new ApiException(403, "library_full")));
        Assert.Equal("This PC was signed out. Sign in again.", Words.RecordError(new ApiException(401, null)));
        Assert.Equal("Couldn't reach Broadcast. Check your connection and try again.", Words.RequestError(new HttpRequestException()));
        // A plain cancellation gives no message, while one caused by a timeout does.
        Assert.Null(Words.RequestError(new OperationCanceledException()));
        Assert.NotNull(Words.RequestError(new OperationCanceledException("timeout", new TimeoutException())));
        Assert.Equal("That's 10 downloads today. Try again tomorrow.", Words.DownloadError(new ApiException(429, "download_limit")));
        Assert.Equal(LoginWords.SendRateLimited, LoginWords.SendError(new ApiException(429, "over_email_send_rate_limit")));
        Assert.Equal(LoginWords.VerifyRateLimited, LoginWords.VerifyError(new ApiException(429, null)));
        // Both inputs are rejected and normalize to null.
        Assert.Equal((null, null), (LoginWords.NormalizeEmail("a@b"), LoginWords.NormalizeCode("12345")));
        Assert.Equal("Couldn't find your Hulu profile", RecordingFailure.Reason("profile_not_found", "Hulu"));
        Assert.Equal(RecordingFailure.Unknown, RecordingFailure.Reason(null, "Hulu"));
    }

    [Fact]
    public void SearchRowsPutYourListsFirstAndDropTheirRepeats()
    {
        var search = new SearchResponse
        {
            FromYourLists = [new() { Service = ServiceId.Netflix, ServiceTitleId = "80", Name = "Dark", Type = TitleType.Show }],
            Results =
            [
                new() { TmdbId = 1, Type = TitleType.Show, Name = "dark ", Availability = new([ServiceId.Netflix]) },
                new() { TmdbId = 2, Type = TitleType.Movie, Name = "Dark", Year = 2020, Availability = new([ServiceId.Max, ServiceId.Hulu]) },
                new() { TmdbId = 3, Type = TitleType.Movie, Name = "Darker" },
            ],
            OnTv = new() { Airings = [new() { Id = "a", Title = "Dark", Scheduled = "pending", StartsAt = "x", EndsAt = "y" }, new() { Id = "b", Title = "Gone", Recordable = false }] },
        };
        var rows = SearchRows.Rows(search, [ServiceId.Hulu], Now);
        // Result 1, a show named "dark " on Netflix, is dropped as a repeat of the list row
        // despite the case and the trailing space. Airing b is dropped because it isn't
        // recordable.
        Assert.Equal(["list:netflix:80", "tmdb:movie:2", "tmdb:movie:3", "airing:a"], rows.Select(r => r.Id));
        Assert.Equal("Show · Netflix", rows[0].Meta);
        Assert.Equal(new TitlePick.List(ServiceId.Netflix, "80"), rows[0].Pick);
        // Of Max and Hulu, the meta names Hulu, the service passed in as the user's.
        Assert.Equal("Movie · 2020 · Hulu", rows[1].Meta);
        // With no availability, the meta is just the type, and the row is still not marked
        // unavailable.
        Assert.Equal(("Movie", false), (rows[2].Meta, rows[2].Unavailable));
        Assert.Equal(new ResultRow.RowAction.Airing("a", true), rows[3].Action);

        var films = SearchRows.Films(new CollectionPageResponse { Items = [new() { TmdbId = 9, Type = TitleType.Movie, Name = "Alien 3" }] }, "Alien", []);
        // Every film row takes the section name given to Films.
        Assert.Equal(("Movie", "Alien"), (films[0].Meta, films[0].Section));
    }

    [Fact]
    public void OfflineRulesForPassesPlansAndRenewal()
    {
        // Thirty minutes apart, the first time is kept; when the second is two hours later, the
        // second is used.
        Assert.Equal(Now.AddMinutes(-30), OfflineRules.PassClock(Now.AddMinutes(-30), Now));
        Assert.Equal(Now.AddHours(-2), OfflineRules.PassClock(Now.AddHours(-2), Now.AddHours(-2)));
        Assert.Equal(Now.AddMinutes(30), OfflineRules.PassClock(Now.AddMinutes(-90), Now.AddMinutes(30)));
        var copy = new OfflineCopy { State = OfflineState.Saved, PassExpiresAt = "2026-12-11T00:00:00Z", Progress = 0.5, SizeBytes = 2_200_000_000 };
        Assert.True(OfflineRules.Playable(copy, Now));
        // A day later is past the pass expiry of Dec 11 00:00 UTC, so the copy reads as Expired.
        Assert.Equal(OfflineState.Expired, OfflineRules.Current(copy, Now.AddDays(1)));
        // 2,200,000,000 bytes shows as 2.2 GB, with progress 0.5 as 50%.
        Assert.Equal("Saving to PC · 50% of 2.2 GB", OfflineRules.Detail(copy with { State = OfflineState.Saving }, Now, Utc));
        Assert.Equal("On this PC · Until Dec 11", OfflineRules.Detail(copy, Now, Utc));
        Assert.True(OfflineRules.PlanEnded(new SubscriptionInfo("canceled", null), Now));
        // An active plan whose end date has already passed counts as ended; a past_due plan whose
        // end is still ahead does not.
        Assert.True(OfflineRules.PlanEnded(new SubscriptionInfo("active", "2026-12-01T00:00:00Z"), Now));
        Assert.False(OfflineRules.PlanEnded(new SubscriptionInfo("past_due", "2027-01-01T00:00:00Z"), Now));
        // Renewal is due with no time or with a time after Now, and not with one an hour before
        // Now.
        Assert.Equal((true, false, true), (OfflineRules.RenewDue(null, Now), OfflineRules.RenewDue(Now.AddHours(-1), Now), OfflineRules.RenewDue(Now.AddHours(1), Now)));
        Assert.Equal(OfflineRules.Limit, OfflineRules.PassNotice(OfflineRules.PassError(new ApiException(409, "device_limit"))!));
        Assert.Equal("not_entitled", OfflineRules.PassError(new ApiException(403, "whatever")));
        // Names sort case-insensitively, then by episode.
        Assert.Equal(["a", "b 1", "b 2"], OfflineRules.Sorted([new() { Name = "b", Episode = 2 }, new() { Name = "a" }, new() { Name = "B", Episode = 1 }])
            .Select(c => c.Name.ToLowerInvariant() + (c.Episode is { } e ? " " + e : "")));
    }

    [Fact]
    public async Task RenewalDropsWhatTheServerNoLongerHas()
    {
        var id = "5d7c9a2e-1111-4222-8333-444455556666";
        var dir = Path.Combine(Path.GetTempPath(), "broadcast-tests", Guid.NewGuid().ToString("N"));
        // Renewal reports the copy's id as revoked, and any new pass request gets a 404.
        var http = new FakeHttp()
            .On("POST", "/offline/passes/renew", $$"""{"passes":[],"revoked":["{{id}}"]}""")
            .On("POST", "/offline/passes", """{"error":"not_found"}""", 404);
        var client = new HttpClient(http);
        var store = new OfflineStore(Path.Combine(dir, "saved.json"));
        store.Save(new OfflineStore.State { Copies = [new OfflineCopy { RecordingId = id, Name = "Abbott", State = OfflineState.Failed }] });
        var library = new OfflineLibrary(new OfflineSaver(Path.Combine(dir, "Saved"), client, new AesGcmSealer(new byte[32])), store, () => Now);

        // The revoked copy is removed, and the notice names it.
        var notice = await library.Renew(new UserApi(new Uri(Rig.Api), "t", client), "device", null);
        Assert.Equal("Abbott was removed from this PC", notice!.Title);
        Assert.Empty(library.Copies);
        // A fresh store on the same file is also empty, so the removal was written to disk.
        Assert.Empty(new OfflineStore(Path.Combine(dir, "saved.json")).Load().Copies);
    }

    [Fact]
    public void HlsIsLocalizedAndOnlyItsOwnNamesAreRead()
    {
        // The variant with the highest bandwidth wins, even with a blank line before its URI and a
        // comma inside a quoted attribute.
        Assert.Equal("hi/index.m3u8", Hls.BestVariant("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=500,CODECS=\"a,b\"\nlo.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=900\n\nhi/index.m3u8\n"));
        // A media playlist has no variants, so the result is null.
        Assert.Null(Hls.BestVariant("#EXTM3U\n#EXTINF:4,\nseg.ts\n"));
        var (playlist, files) = Hls.Localize("#EXTM3U\r\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:4,\nseg.m4s?sig=1\n#EXTINF:4,\nseg.m4s?sig=1\n#EXTINF:4,\nhttp://cdn/x.weird");
        // Each distinct URI gets the next five-digit number; mp4 and m4s keep their extension and
        // anything else becomes bin.
        Assert.Equal([("init.mp4", "00000.mp4"), ("seg.m4s?sig=1", "00001.m4s"), ("http://cdn/x.weird", "00002.bin")], files);
        // The repeated URI reuses 00001.m4s, CRLF becomes LF, and a final newline is added.
        Assert.Equal("#EXTM3U\n#EXT-X-MAP:URI=\"00000.mp4\"\n#EXTINF:4,\n00001.m4s\n#EXTINF:4,\n00001.m4s\n#EXTINF:4,\n00002.bin\n", playlist);
        // An encryption key tag is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Hls.Localize("#EXT-X-KEY:METHOD=AES-128\nseg.ts\n"));
        Assert.True(Hls.SafeName("00001.m4s") && Hls.SafeName("index.m3u8"));
        // Parent paths, four-digit names and names with a misplaced dot are all refused.
        Assert.False(Hls.SafeName("../x.ts") || Hls.SafeName("0001.ts") || Hls.SafeName("00001./s"));
    }

    [Fact]
    public void SealedFilesOpenOnlyWithTheirKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var sealer = new AesGcmSealer(key);
        var one = sealer.Seal("hello"u8);
        // Sealing the same text twice gives different output.
        Assert.NotEqual(one, sealer.Seal("hello"u8));
        Assert.Equal("hello"u8.ToArray(), sealer.Open(one));
        // Flipping one bit of the sealed bytes makes Open fail.
        one[20] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => sealer.Open(one));
        // Bytes sealed under one key don't open with another.
        Assert.ThrowsAny<CryptographicException>(() => new AesGcmSealer(new byte[32]).Open(sealer.Seal("x"u8)));
        Assert.ThrowsAny<CryptographicException>(() => sealer.Open(new byte[27]));
        // A 16-byte key is rejected when the sealer is built.
        Assert.Throws<ArgumentException>(() => new AesGcmSealer(new byte[16]));
    }

    [Fact]
    public void PowerAndWakeRules()
    {
        QueueItem Item(string start, string service = "hulu") => new() { StartsAt = start, Service = new ServiceId(service) };
        Func<ServiceId, bool> here = s => s == ServiceId.Hulu;
        // The Max item isn't recorded here and is skipped; the earliest Hulu start, 19:00, gives a
        // wake five minutes before it, at 18:55.
        Assert.Equal(Now.AddMinutes(55), WakePlan.Next([Item("2026-12-10T20:00:00Z"), Item("2026-12-10T19:00:00Z"), Item("2026-12-10T18:10:00Z", "max")], Now, here));
        // A start two minutes away gives a wake one minute before it.
        Assert.Equal(Now.AddMinutes(1), WakePlan.Next([Item("2026-12-10T18:02:00Z")], Now, here));
        // A past start and an unparseable one both give no wake.
        Assert.Null(WakePlan.Next([Item("2026-12-10T17:00:00Z"), Item("soon")], Now, here));
        Assert.True(StartingSoon.Any([Item("2026-12-10T18:10:00Z")], Now, here));
        Assert.True(StartingSoon.Any([Item("2026-12-10T17:51:00Z")], Now, here));
        // Starts more than ten minutes from Now, either way, don't count, and neither do services
        // not recorded here.
        Assert.False(StartingSoon.Any([Item("2026-12-10T18:11:00Z"), Item("2026-12-10T17:49:00Z"), Item("2026-12-10T18:05:00Z", "max")], Now, here));
        Assert.Equal((true, false, false), (PowerWants.KeepAwake(true, true), PowerWants.KeepAwake(true, false), PowerWants.KeepAwake(false, true)));
        var live = new EngineJob { Title = "Game", Live = true };
        Assert.Null(LidRules.KeepOpenLine(live, laptop: true, displays: 2));
        Assert.Null(LidRules.KeepOpenLine(live with { Live = false }, laptop: true, displays: 1));
        Assert.Equal("Waiting for your PC to cool down", ConditionRules.StatusLine(EngineHold.CoolingDown, true));
        Assert.Equal("Upload waiting · Metered connection", ConditionRules.StatusLine(null, true));

        var watch = new PowerDrainWatch();
        Assert.False(watch.Sample(Now, 80, true, true));
        Assert.False(watch.Sample(Now.AddMinutes(1), 78, true, true));
        // On AC the charge falls from 80 to 77 in two minutes, and this third sample reports the
        // drain.
        Assert.True(watch.Sample(Now.AddMinutes(2), 77, true, true));
        // A sample off AC reports nothing, and none of the later samples report again.
        Assert.False(watch.Sample(Now.AddMinutes(3), 77, onAC: false, true));
        Assert.False(watch.Sample(Now.AddMinutes(4), 74, true, true));
        Assert.False(watch.Sample(Now.AddMinutes(40), 71, true, true));
    }

    [Fact]
    public void ConfigIsReadOnceAndSignInFollowsIt()
    {
        var config = AppConfig.From(new Dictionary<string, string> { ["BroadcastAPIURL"] = " http://127.0.0.1:8787/ ", ["BroadcastWebURL"] = "ftp://x", ["BroadcastDevUserID"] = "0f8fad5b-d9cb-469f-a165-70867728950e" });
        // The API URL is trimmed; the non-http web URL falls back to ProductionWeb.
        Assert.Equal(("http://127.0.0.1:8787/", AppConfig.ProductionWeb), (config.ApiUrl.ToString(), config.WebUrl));
        Assert.Equal(new AppConfig.SignInMethod.Dev("0f8fad5b-d9cb-469f-a165-70867728950e"), config.SignIn);
        // The dev sign-in is kept only with a local API URL.
        Assert.IsType<AppConfig.SignInMethod.Unavailable>((config with { ApiUrl = new Uri("https://api.example") }).SignIn);
        // A dev user id that isn't a GUID also makes sign-in unavailable.
        Assert.IsType<AppConfig.SignInMethod.Unavailable>((config with { DevUserId = "me" }).SignIn);
        // Without a dev id, a Supabase URL and key give email-code sign-in.
        Assert.IsType<AppConfig.SignInMethod.EmailCode>((config with { DevUserId = null, SupabaseUrl = new Uri("https://a"), SupabaseKey = "k" }).SignIn);
        Assert.Equal("https://vendor.example/onboarding/connect/disney_plus", config.ConnectUrl(ServiceId.DisneyPlus).ToString());
        // The space in the id is escaped as %20.
        Assert.Equal("https://vendor.example/watch/a%20b", config.WatchUrl("a b").AbsoluteUri);
    }

    [Fact]
    public async Task DevSignInSendsNoEmailAndNamesTheUser()
    {
        var http = new FakeHttp().On("POST", "/me/home-recorder/devices", """{"token":"t","recorderId":"r"}""");
        var config = AppConfig.From(new Dictionary<string, string> { ["BroadcastAPIURL"] = "http://localhost:8787", ["BroadcastDevUserID"] = "0f8fad5b-d9cb-469f-a165-70867728950e" });
        var auth = new AuthApi(config, new HttpClient(http));
        // In dev mode SendCode makes no request, and Verify returns the dev user id as the
        // session.
        await auth.SendCode("ana@example.com");
        var session = await auth.Verify("ana@example.com", "000000");
        await auth.CreateDevice(session, "PC");
        // Device creation is the only request FakeHttp saw.
        Assert.Equal(("POST", "/me/home-recorder/devices"), Route(http.Requests.Single()));
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", session);
        var unavailable = new AuthApi(config with { DevUserId = null }, new HttpClient(http));
        // Without a dev id or Supabase settings, SendCode throws sign_in_unavailable.
        Assert.Equal("sign_in_unavailable", (await Assert.ThrowsAsync<ApiException>(() => unavailable.SendCode("a@b.c"))).Code);

        static (string, string) Route((string Method, string Path, string? Body) r) => (r.Method, r.Path);
    }
}
