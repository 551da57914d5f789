/*
 * End-to-end scenarios that drive AppModel through the Rig's fake HTTP, recorder, system and
 * notifier, one job per test. A test scripts server answers with Http.On and plays recorder
 * messages with Says, State and Replies, then asserts on model state, on the requests sent and on
 * the notices posted. A reply can only be built after the request it answers has gone out, so many
 * tests start an operation, check what was sent, reply, and only then await. Awaiting first would
 * hang, because the Rig's reply waits never time out.
 */
using System.Text.Json.Nodes;
using Broadcast.Core;
using Xunit;

/// <summary>One test a job, through AppModel as the app puts it together.</summary>
public class JobTests
{
    [Fact]
    public async Task SignInWithAnEmailCode()
    {
        // The test starts signed out, so Onboarding is true and the store holds no credential.
        var rig = new Rig(signedIn: false).Launched();
        // verify accepts only a body containing 123456 and otherwise answers 403 otp_expired, so
        // one route drives both the rejected and the accepted code.
        rig.Http.On("POST", "/auth/v1/otp", "{}")
            .On("POST", "/auth/v1/verify", (_, body) => body!.Contains("\"123456\"")
                ? FakeHttp.Json("""{"access_token":"session"}""")
                : FakeHttp.Json("""{"code":403,"error_code":"otp_expired","msg":"Token has expired or is invalid"}""", 403))
            .On("POST", "/me/home-recorder/devices", """{"token":"device-token","recorderId":"rec-1"}""");
        var model = rig.Model;
        Assert.True(model.Onboarding);

        // Spaces and capitals around the email; the otp request is expected to carry it trimmed
        // and lowercased.
        model.Email = " Ana@Example.com ";
        await model.SendCode();
        Assert.Equal(OnboardingStep.Code, model.Step);
        Assert.Contains("\"email\":\"ana@example.com\"", rig.Http.Sent("POST", "/auth/v1/otp").Single().Body);

        // This code reaches verify but doesn't match, so the model is expected to show
        // CodeRejected.
        model.Code = "654 321";
        await model.VerifyCode();
        Assert.Equal(LoginWords.CodeRejected, model.SignInError);

        // The dash has to be stripped before sending, since the route only accepts a body
        // containing the six digits run together.
        model.Code = "123-456";
        await model.VerifyCode();
        Assert.Null(model.SignInError);
        Assert.Equal(OnboardingStep.Services, model.Step);
        // After verification, the device registration's token and recorderId are expected in the
        // store with the normalized email, and the recorder is expected to receive a token message
        // carrying the same token.
        Assert.Equal(new DeviceCredential("device-token", "rec-1", "ana@example.com"), rig.Store.Load());
        Assert.Equal("device-token", (string?)rig.Recorder.Last("token")["token"]);
        Assert.NotNull(model.Me);
        model.FinishOnboarding();
        Assert.False(model.Onboarding);
    }

    [Fact]
    public async Task ConnectAServiceAndRecordFromAProfile()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        await model.Refresh();
        // Hulu starts as needs_sign_in, so Connect has a sign-in to run.
        rig.State("""{"hulu":"needs_sign_in"}""");

        // Connect is not awaited yet: it waits for the recorder's reply to sign_in, which is sent
        // further down.
        var connecting = model.Connect(ServiceId.Hulu);
        Assert.Equal(ServiceId.Hulu, model.Connecting);
        Assert.Equal("hulu", (string?)rig.Recorder.Last("sign_in")["service"]);
        // A step event needs no reply; the model is expected to mirror it in SignInStep at once.
        rig.Recorder.Says("""{"type":"event","event":{"type":"sign_in_step","service":"hulu","step":"not_signed_in_yet"}}""");
        Assert.Equal(SignInStep.NotSignedInYet, model.SignInStep);

        model.ConfirmSignIn();
        Assert.True(rig.Recorder.Got("confirm_sign_in"));
        Assert.Equal(SignInStep.Checking, model.SignInStep);
        // The state arrives before the reply, so the new statuses are already known when Connect
        // finishes.
        rig.State("""{"hulu":"signed_in","disney_plus":"signed_in"}""");
        // The profiles are a kids profile, a plain one and a locked one; the default choice is
        // expected to be the plain profile.
        rig.Recorder.Replies("sign_in", ""","outcome":"signed_in","profiles":[{"name":"Kids","kids":true},{"name":"Ana"},{"name":"Locked","locked":true}]""");
        await connecting;

        var flow = model.ConnectFlow!;
        Assert.Equal(ConnectStage.ChooseProfile, flow.Stage);
        Assert.Equal("Ana", flow.Chosen);
        // Picking the locked profile is expected to change nothing, while the kids profile can
        // still be chosen on purpose.
        model.SelectProfile("Locked");
        Assert.Equal("Ana", model.ConnectFlow!.Chosen);
        model.SelectProfile("Kids");
        // RecordFromChosen sends choose_profile and waits for its reply, so the test checks the
        // sent name before replying.
        var saving = model.RecordFromChosen();
        Assert.Equal("Kids", (string?)rig.Recorder.Last("choose_profile")["name"]);
        rig.Recorder.Replies("choose_profile");
        await saving;
        Assert.Equal(ConnectStage.Done, model.ConnectFlow!.Stage);
        model.FinishConnect();
        Assert.Null(model.ConnectFlow);
        // A finished connect is expected to clear the flow, turn on the tip and list Hulu as
        // connected among the PC rows.
        Assert.True(model.ShowTip);
        Assert.Contains(model.PCRows, r => r.Service == ServiceId.Hulu && r.Status == ServiceRow.Kind.Connected);
    }

    [Fact]
    public async Task CancellingAConnectLeavesNoNotice()
    {
        var rig = new Rig().Launched();
        await rig.Model.Refresh();
        var connecting = rig.Model.Connect(ServiceId.DisneyPlus);
        // CancelConnect sends cancel_sign_in; the recorder then settles the pending sign_in with
        // outcome cancelled, which is expected to leave no notice, flow or connecting service.
        rig.Model.CancelConnect();
        Assert.True(rig.Recorder.Got("cancel_sign_in"));
        rig.Recorder.Replies("sign_in", ""","outcome":"cancelled" """);
        await connecting;
        Assert.Null(rig.Model.Notice);
        Assert.Null(rig.Model.ConnectFlow);
        Assert.Null(rig.Model.Connecting);
    }

    [Fact]
    public async Task DisconnectingHuluLetsGoOfItsMyDisneySiblings()
    {
        var rig = new Rig().Launched();
        await rig.Model.Refresh();
        // All three services are signed in, and Hulu is expected to be one that disconnects here.
        rig.State("""{"hulu":"signed_in","disney_plus":"signed_in","espn_plus":"signed_in"}""");
        Assert.True(rig.Model.DisconnectsHere(ServiceId.Hulu));

        var leaving = rig.Model.Disconnect(ServiceId.Hulu);
        Assert.Equal("hulu", (string?)rig.Recorder.Last("disconnect")["service"]);
        // Disconnecting Hulu drops all three services; because the user asked for it, the change
        // is expected to post no SignedOut notice and to leave EverSignedIn empty.
        rig.State("""{"hulu":"needs_sign_in","disney_plus":"needs_sign_in","espn_plus":"needs_sign_in"}""");
        rig.Recorder.Replies("disconnect");
        await leaving;

        Assert.Empty(rig.Notifier.Posted.OfType<AppNotice.SignedOut>());
        Assert.Empty(rig.Prefs.EverSignedIn);
        Assert.Null(rig.Model.Disconnecting);
        Assert.Equal(ServiceRow.Kind.Connect, rig.Model.PCRows.Single(r => r.Service == ServiceId.Hulu).Status);
    }

    [Fact]
    public async Task SigningOutOfThePC()
    {
        var rig = new Rig().Launched();
        await rig.Model.Refresh();

        // The first sign-out is refused with ok false, so SignOutWhileRecording should show and
        // the model should stay signed in.
        var refused = rig.Model.SignOut();
        // The failure reply is written by hand because Replies only sends ok true.
        rig.Recorder.Says($$"""{"type":"reply","id":{{(int)rig.Recorder.Last("sign_out")["id"]!}},"ok":false,"message":"recording now: wait"}""");
        await refused;
        Assert.Equal(AppModel.SignOutWhileRecording, rig.Model.SignOutError);
        Assert.True(rig.Model.SignedIn);

        // The second attempt succeeds: the stored credential is expected to be gone, onboarding to
        // return, and the recorder to get a token message with a null token.
        var leaving = rig.Model.SignOut();
        rig.Recorder.Replies("sign_out");
        await leaving;
        Assert.False(rig.Model.SignedIn);
        Assert.Null(rig.Store.Load());
        Assert.True(rig.Model.Onboarding);
        Assert.Null((string?)rig.Recorder.Last("token")["token"]);
    }

    [Fact]
    public async Task TheServicesListTheTrayStatusAndOffline()
    {
        var rig = new Rig().Launched();
        // The account lists Netflix as connected on the server side, so it is expected among
        // ServiceList.Connected even though the recorder doesn't report it.
        rig.Http.On("GET", "/me", Rig.Me(connected: """{"service":"netflix","status":"connected"}"""));
        await rig.Model.Refresh();
        rig.State("""{"hulu":"signed_in"}""");
        Assert.Equal(RecorderStatus.Ready, rig.Model.Status);
        Assert.Contains(rig.Model.ServiceList.Connected, r => r.Service == ServiceId.Netflix);

        // Unlike a requested disconnect, a drop from signed_in to needs_sign_in is expected to set
        // NeedsYou, post one SignedOut notice for hulu and show a Reconnect row.
        rig.State("""{"hulu":"needs_sign_in"}""");
        Assert.Equal(RecorderStatus.NeedsYou, rig.Model.Status);
        Assert.Equal("hulu", rig.Notifier.Posted.OfType<AppNotice.SignedOut>().Single().Service.Raw);
        Assert.Equal(ServiceRow.Kind.Reconnect, rig.Model.ServiceRowList.Single(r => r.Service == ServiceId.Hulu).Status);

        // A current recording is expected to make the status Recording.
        rig.State("""{"hulu":"signed_in"}""", current: """{"recordingId":"r1","title":"Abbott","service":"hulu","startedAt":0}""");
        Assert.Equal(RecorderStatus.Recording, rig.Model.Status);

        // With the network off, Refresh is expected to mark the model offline but keep the last
        // Me; turning it back on and refreshing restores Online.
        rig.Http.Offline = true;
        await rig.Model.Refresh();
        Assert.False(rig.Model.Online);
        Assert.NotNull(rig.Model.Me);
        rig.Http.Offline = false;
        await rig.Model.Refresh();
        Assert.True(rig.Model.Online);
    }

    /// <summary>
    /// A show's title answer open on season 2: season 1 has one episode and season 2 two, the
    /// second without a name; there are no recordings and keepRecording is off.
    /// </summary>
    const string Show = """
        {"title":{"id":"t-show","service":"hulu","type":"show","name":"Abbott","year":2021,"overview":"School."},
         "episodesSeason":2,"seasons":[{"season":1,"episodeCount":1},{"season":2,"episodeCount":2}],
         "episodes":[{"id":"e21","season":2,"episode":1,"name":"Back","runtimeSeconds":1320},{"id":"e22","season":2,"episode":2,"runtimeSeconds":1320}],
         "mine":{"recordings":[],"library":{"keepRecording":"off"}}}
        """;

    /// <summary>
    /// Search, collection and title routes on a launched rig; search returns a Hulu show, a movie
    /// on no service and one collection, three rows in all.
    /// </summary>
    static Rig WithCatalog()
    {
        var rig = new Rig().Launched();
        rig.Http.On("GET", "/search", """
            {"query":"ab","results":[
              {"tmdbId":1,"type":"show","titleId":"t-show","name":"Abbott","year":2021,"availability":{"services":["hulu"]}},
              {"tmdbId":2,"type":"movie","name":"Abyss","year":1989,"availability":{"services":[]}}],
             "collections":[{"id":"c1","name":"Alien Collection","artUrl":"a.jpg","count":2}]}
            """)
            .On("GET", "/collections/c1", """{"id":"c1","items":[{"tmdbId":3,"type":"movie","name":"Alien","year":1979,"services":["max"]}]}""")
            .On("GET", "/titles/t-show", Show)
            .On("GET", "/titles/t-show/seasons/1", """{"titleId":"t-show","season":1,"episodes":[{"id":"e11","season":1,"episode":1,"name":"Pilot"}]}""");
        return rig;
    }

    /// <summary>
    /// Search results arrive in the background after QueryChanged, so the helper waits for all
    /// three rows before returning.
    /// </summary>
    static async Task<Rig> Searched()
    {
        var rig = WithCatalog();
        await rig.Model.Refresh();
        rig.Model.Query = "ab";
        rig.Model.QueryChanged();
        await Rig.Until(() => rig.Model.Results.Count == 3, "results");
        return rig;
    }

    [Fact]
    public async Task SearchResultsCollectionsAndTheKeyboard()
    {
        var rig = await Searched();
        var model = rig.Model;

        Assert.Equal(PanelPage.Results, model.Page);
        // The meta line joins type, year and the service's display name.
        Assert.Equal("Show · 2021 · Hulu", model.Results[0].Meta);
        // The movie lists no services, so its row is expected to be unavailable.
        Assert.True(model.Results[1].Unavailable);
        Assert.Equal("Collections", model.Results[2].Section);
        Assert.Equal(0, model.Selection);
        // Moving five rows down from row 0 is expected to stop at the last row, index 2, the
        // collection.
        model.MoveSelection(5);
        Assert.Equal(2, model.Selection);

        // Activating the collection row is expected to open it and replace the rows with its
        // single item, whose service shows by its display name; CloseCollection brings back the
        // three search rows.
        await model.ActivateSelection();
        Assert.Equal("Alien Collection", model.OpenCollection);
        Assert.Equal("Movie · 1979 · HBO Max", Assert.Single(model.Results).Meta);
        model.CloseCollection();
        Assert.Equal(3, model.Results.Count);

        // Clearing the query is expected to return to Home with no rows.
        model.Query = "";
        model.QueryChanged();
        Assert.Equal(PanelPage.Home, model.Page);
        Assert.Empty(model.Results);
    }

    [Fact]
    public async Task AShowsPageSeasonsBackAndTheWeb()
    {
        var rig = await Searched();
        var model = rig.Model;
        // Row 0 is the show, so activating it is expected to open the show page on season 2, the
        // season the title answer names.
        await model.ActivateSelection();

        Assert.Equal(PanelPage.Show, model.Page);
        var show = model.Show!;
        Assert.Equal(2, show.Season);
        // Episodes are expected newest first, and the unnamed one is labelled from its number.
        Assert.Equal(["2 · Episode 2", "1 · Back"], show.Episodes.Select(e => e.Title));
        // The facts are expected to be the year followed by the count of seasons in the answer.
        Assert.Equal("2021 · 2 Seasons", show.Facts);

        // Season 1 is fetched from its own route. Season 2 needs no fetch, because its episodes
        // came with the title answer and there is no seasons/2 route. The single season-1 request
        // proves that switching back did not fetch again.
        await model.ChooseSeason(1);
        Assert.Equal("1 · Pilot", Assert.Single(model.Show!.Episodes).Title);
        await model.ChooseSeason(2);
        Assert.Single(rig.Http.Sent("GET", "/titles/t-show/seasons/1"));
        Assert.Equal(2, model.Show!.Episodes.Count);

        // OpenOnWeb is expected to open the title's web page, and Back to return to the results
        // with Show cleared.
        model.OpenOnWeb();
        Assert.Equal("https://web.example/title/t-show", rig.System.Opened.Last().ToString());
        model.Back();
        Assert.Equal(PanelPage.Results, model.Page);
        Assert.Null(model.Show);
    }

    [Fact]
    public async Task RecordAnEpisodeNewEpisodesAndAllWithItsConfirmation()
    {
        var rig = WithCatalog();
        var model = rig.Model;
        // The library PUT answers 409 confirm_required with 24 episodes and 9 hours when all is
        // asked for without confirm, and succeeds otherwise.
        rig.Http.On("POST", "/recordings", """{"id":"r-new"}""")
            .On("PUT", "/library/titles/t-show", (_, body) => body!.Contains("\"all\"") && !body.Contains("confirm")
                ? FakeHttp.Json("""{"error":"confirm_required","episodes":24,"hours":9}""", 409)
                : FakeHttp.Json("{}"));
        await model.Refresh();
        await model.OpenTitle("t-show");

        // Recording an episode posts its id; recording it again is expected to send nothing,
        // because the episode already counts as added.
        await model.RecordEpisode("e22");
        Assert.Contains("\"episodeId\":\"e22\"", rig.Http.Sent("POST", "/recordings").Single().Body);
        Assert.True(model.IsAdded(model.Show!.Episodes.Single(e => e.Id == "e22")));
        await model.RecordEpisode("e22");
        Assert.Single(rig.Http.Sent("POST", "/recordings"));

        // Recording new episodes is expected to send record new and turn NewEpisodesOn.
        await model.RecordNewEpisodes();
        Assert.Contains("\"record\":\"new\"", rig.Http.Sent("PUT", "/library/titles/t-show").Single().Body);
        Assert.True(model.Show!.NewEpisodesOn);

        // The first RecordAll gets the 409, so the model is expected to hold (24, 9) for a
        // confirmation and leave AllOn off. Confirming resends with confirm true, then clears the
        // prompt, turns AllOn and shows AddedMessage.
        await model.RecordAll();
        Assert.Equal((24, 9), model.ConfirmRecordAll);
        Assert.False(model.Show!.AllOn);
        await model.RecordAll(confirmed: true);
        Assert.Contains("\"confirm\":true", rig.Http.Sent("PUT", "/library/titles/t-show").Last().Body);
        Assert.Null(model.ConfirmRecordAll);
        Assert.True(model.Show!.AllOn);
        Assert.Equal(AppModel.AddedMessage, model.Notice);
    }

    [Fact]
    public async Task RecordAMovieAndATvAiring()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // A movie of 7020 seconds: 7020 / 60 gives 117 minutes, shown as 1 hr 57 min. The search
        // route answers with a single On TV airing and nothing else.
        rig.Http.On("GET", "/titles/t-movie", """{"title":{"id":"t-movie","service":"max","type":"movie","name":"Alien","year":1979,"runtimeSeconds":7020}}""")
            .On("POST", "/recordings", "{}")
            .On("GET", "/search", """{"onTv":{"channels":[{"id":"ch","name":"AMC"}],"airings":[{"id":"a1","channelId":"ch","title":"Alien","startsAt":"2026-12-10T20:00:00Z","endsAt":"2026-12-10T22:00:00Z"}]}}""")
            .On("POST", "/guide/airings/a1/record", "{}");
        await model.Refresh();

        await model.OpenTitle("t-movie");
        Assert.Equal("1979 · 1 hr 57 min", model.Movie!.Facts);
        Assert.Equal("Record", model.Movie.ButtonTitle);
        // RecordMovie is expected to post the title id without an episodeId and to move the page
        // to Queued.
        await model.RecordMovie();
        Assert.Contains("\"titleId\":\"t-movie\"", rig.Http.Sent("POST", "/recordings").Single().Body);
        Assert.DoesNotContain("episodeId", rig.Http.Sent("POST", "/recordings").Single().Body);
        Assert.Equal(MoviePage.MovieState.Queued, model.Movie!.State);

        model.Back();
        model.Query = "alien";
        model.QueryChanged();
        await Rig.Until(() => model.Results.Count == 1, "the airing");
        Assert.Equal("On TV", model.Results[0].Section);
        // Activating the airing row records it once and shows ScheduledMessage; activating it
        // again is expected to post nothing more.
        await model.ActivateSelection();
        Assert.Single(rig.Http.Sent("POST", "/guide/airings/a1/record"));
        Assert.Equal(AppModel.ScheduledMessage, model.Notice);
        await model.ActivateSelection();
        Assert.Single(rig.Http.Sent("POST", "/guide/airings/a1/record"));
    }

    [Fact]
    public async Task TheNowTabRecordingUpNextWaitingAndConnectOffers()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // Queue: r1 is recording now; r2 waits on a sign-in on the computer; r3 has a start time;
        // r4 has neither a start time nor a wait.
        rig.Http.On("GET", "/recordings/queue", """
            {"now":{"recordingId":"r1","titleId":"t-show","name":"Abbott","service":"hulu","episode":{"season":2,"episode":1,"name":"Back"}},
             "queued":[{"recordingId":"r2","titleId":"t-show","name":"Abbott","service":"hulu","waitingOn":"needs_sign_in_on_computer"},
                       {"recordingId":"r3","titleId":"t-m","name":"Alien","service":"max","startsAt":"2026-12-11T20:00:00Z"},
                       {"recordingId":"r4","titleId":"t-m2","name":"Aliens","service":"max"}]}
            """)
            .On("GET", "/titles/t-show", Show.Replace("\"recordings\":[]", "\"recordings\":[{\"id\":\"r2\",\"status\":\"queued\",\"episodeId\":\"e22\"}]"));
        await model.Refresh();
        // The recording started ten minutes before the clock, with 1800 seconds expected: 30 minus
        // 10 leaves the 20 minutes the label shows.
        rig.State("""{"hulu":"signed_in"}""", current: $$"""{"recordingId":"r1","title":"Abbott","service":"hulu","startedAt":{{rig.Now.AddMinutes(-10).ToUnixTimeMilliseconds()}},"expectedRuntimeSeconds":1800}""");

        Assert.Equal("r1", Assert.Single(model.RecordingNow).RecordingId);
        // UpNext is expected to hold r1, r2 and r3 in that order, without r4.
        Assert.Equal(["r1", "r2", "r3"], model.UpNext.Select(i => i.RecordingId));
        // A sign-in wait is expected to read as a prompt to connect the service.
        Assert.Equal("Connect Hulu", Words.Waiting(model.QueuedItems[0]));
        Assert.Equal("r1", model.Current!.RecordingId);
        Assert.Equal("Recording · 20 min left", Words.Recording(model.Current, rig.Now).Label);

        // The title answer lists r2 as queued for e22, so that episode's card is expected to show
        // Waiting with a Connect button for Hulu, matching the queue's waitingOn.
        await model.OpenTitle("t-show");
        var card = model.Show!.Episodes.Single(e => e.Id == "e22").Status!;
        Assert.Equal(RecordCard.Kind.Waiting, card.State);
        Assert.Equal(RecordCard.Action.Connect, card.Button);
        Assert.Equal(ServiceId.Hulu, card.ConnectService);
    }

    [Fact]
    public async Task TheLibraryTabGroupsCapsAndLeansOnTheWeb()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // Builds a ready library item created one day before the rig's clock, with a backdrop
        // named after its title.
        static string Recording(string id, string title, string type, string episode = "") =>
            $$"""{"id":"{{id}}","titleId":"{{title}}","status":"ready","createdAt":"2026-12-09T18:00:00Z","title":{"id":"{{title}}","service":"hulu","type":"{{type}}","name":"{{title}}","backdropUrl":"{{title}}.jpg"}{{episode}}}""";
        // Items a (show), b (movie) and c (show), plus a nextCursor. Grouping is expected to give
        // two entries in first-seen order: the show holding a and c, then the movie. The cursor
        // alone makes capped true.
        rig.Http.On("GET", "/recordings", $$"""{"recordings":[{{Recording("a", "Show", "show", ",\"episode\":{\"season\":1,\"episode\":1}")}},{{Recording("b", "Film", "movie")}},{{Recording("c", "Show", "show")}}],"nextCursor":"more"}""");
        await model.Refresh();

        // Setting the Library tab is expected to save it in preferences and to load the library in
        // the background, hence the wait.
        model.PanelTab = PanelTab.Library;
        await Rig.Until(() => model.Library is not null, "the library");
        Assert.Equal(PanelTab.Library, rig.Prefs.PanelTab);
        var (entries, capped) = model.Recorded;
        Assert.True(capped);
        Assert.Equal(2, entries.Count);
        Assert.Equal(["a", "c"], Assert.IsType<LibraryEntry.Show>(entries[0]).Episodes.Select(e => e.Id));
        Assert.Equal("b", Assert.IsType<LibraryEntry.Movie>(entries[1]).Recording.Id);
        Assert.Equal("Show.jpg", model.Art["Show"].BackdropUrl);
        Assert.Equal("https://web.example/library", model.Config.LibraryUrl.ToString());
        // The item was created a day before the clock, so Ago is expected to read Yesterday in
        // UTC.
        Assert.Equal("Yesterday", Words.Ago(LibraryRows.RecordedAt(model.Library![0]), rig.Now, TimeZoneInfo.Utc));
    }

    [Fact]
    public async Task WatchHereOrInTheBrowser()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // r1 can be played, with a relative playlist path and a position of 600 seconds; r2 is
        // refused with 401.
        rig.Http.On("POST", "/recordings/r1/playback", """{"recordingId":"r1","playlistPath":"/hls/r1/index.m3u8","expiresAt":"2026-12-10T19:00:00Z","live":false,"durationSeconds":1300,"positionSeconds":600}""")
            .On("POST", "/recordings/r2/playback", """{"error":"unauthorized"}""", 401);
        await model.Refresh();
        WatchSession? session = null;
        model.WatchRequested += s => session = s;

        await model.WatchHere(new WatchRequest("r1", "Abbott", ServiceId.Hulu));
        // The relative playlist path is expected to be joined onto the API base, and playback to
        // start at the saved position.
        Assert.Equal("http://127.0.0.1:8787/hls/r1/index.m3u8", session!.Link.PlaylistPath);
        Assert.Equal(600, session.StartSeconds);

        // When playback here is refused, the model is expected to open the recording's web watch
        // page instead.
        await model.WatchHere(new WatchRequest("r2", "Alien", ServiceId.Max));
        Assert.Equal("https://web.example/watch/r2", rig.System.Opened.Last().ToString());
    }

    /// <summary>
    /// The id of the recording saved in the offline test; its saved files go in a folder named
    /// after it.
    /// </summary>
    const string Saved = "5d7c9a2e-1111-4222-8333-444455556666";

    /// <summary>
    /// A ready Hulu episode, season 2 episode 1, 1320 seconds long.
    /// </summary>
    static LibraryRecording Recording(string id) => new()
    {
        Id = id, TitleId = "t-show", Status = "ready", DurationSeconds = 1320,
        Title = new() { Id = "t-show", Service = ServiceId.Hulu, Type = TitleType.Show, Name = "Abbott" },
        Episode = new() { Season = 2, Episode = 1, Name = "Back" },
    };

    [Fact]
    public async Task SaveToThePcPlayOfflineRenewRemoveAndPlanEnd()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // Pass and HLS answers: a master playlist with a 100 and a 900 bandwidth variant, the
        // second with two four-second segments, and a renew that returns a later expiry.
        rig.Http.On("POST", "/offline/passes", $$"""{"recordingId":"{{Saved}}","deviceId":"d","issuedAt":"2026-12-10T18:00:00Z","expiresAt":"2027-01-09T18:00:00Z","playlistUrl":"/hls/{{Saved}}/master.m3u8"}""")
            .On("GET", $"/hls/{Saved}/master.m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=100\nlow.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=900\nhigh.m3u8\n")
            .On("GET", $"/hls/{Saved}/high.m3u8", "#EXTM3U\n#EXTINF:4,\nseg0.ts\n#EXTINF:4,\nseg1.ts\n#EXT-X-ENDLIST\n")
            .On("GET", $"/hls/{Saved}/seg*", "segment-bytes")
            .On("POST", "/offline/passes/renew", $$"""{"passes":[{"recordingId":"{{Saved}}","expiresAt":"2027-01-10T18:00:00Z"}],"revoked":[]}""")
            .On("DELETE", $"/offline/passes/{Saved}", "{}");
        await model.Refresh();

        await model.SaveToPc(Recording(Saved));
        // Saving runs in the background, so the test waits until the copy reports Saved.
        await Rig.Until(() => model.Offline!.Copy(Saved)?.State == OfflineState.Saved, "the saved copy");
        // Only the higher-bandwidth variant is expected to be fetched; the low one is never
        // requested.
        Assert.Empty(rig.Http.Sent("GET", $"/hls/{Saved}/low.m3u8"));
        // Read is expected to return the original bytes of the stored segment; the file on disk
        // must not contain them, since it is sealed.
        Assert.Equal("segment-bytes", System.Text.Encoding.UTF8.GetString(model.Offline!.Saver.Read(Saved, "00001.ts")!));
        Assert.DoesNotContain("segment-bytes", File.ReadAllText(Directory.GetFiles(Path.Combine(rig.StateDir, "Saved", Saved))[0]));

        OfflineCopy? playing = null;
        model.PlayRequested += c => playing = c;
        // With the network off, WatchHere is expected to play the saved copy through
        // PlayRequested.
        rig.Http.Offline = true;
        await model.WatchHere(new WatchRequest(Saved, "Abbott", ServiceId.Hulu));
        Assert.Equal(Saved, playing!.RecordingId);
        rig.Http.Offline = false;

        // Back online, Refresh is expected to renew the saved id's pass and keep the new expiry.
        await model.Refresh();
        Assert.Contains(Saved, rig.Http.Sent("POST", "/offline/passes/renew").Single().Body);
        Assert.Equal("2027-01-10T18:00:00Z", model.Offline.Copy(Saved)!.PassExpiresAt);

        // A canceled subscription is expected to block PlaySaved and show a notice beginning with
        // the PlanOver title.
        rig.Http.On("GET", "/me", Rig.Me().Replace("\"active\"", "\"canceled\""));
        await model.Refresh();
        playing = null;
        model.PlaySaved(Saved);
        Assert.Null(playing);
        Assert.StartsWith(OfflineRules.PlanOver.Title, model.Notice);

        // Removing is expected to delete the pass on the server, the copy record and its folder.
        await model.RemoveFromPc(Saved);
        Assert.Null(model.Offline.Copy(Saved));
        Assert.Contains(rig.Http.Requests, r => r.Method == "DELETE" && r.Path == $"/offline/passes/{Saved}");
        Assert.False(Directory.Exists(Path.Combine(rig.StateDir, "Saved", Saved)));
    }

    [Fact]
    public async Task DownloadARecordingsFileAndRevealIt()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        var polls = 0;
        // The download reports preparing on the first poll and ready on the second, pointing at a
        // ten-byte file.
        rig.Http.On("POST", "/recordings/r1/download", """{"id":"d1","state":"preparing","fileName":"x"}""")
            .On("GET", "/downloads/d1", (_, _) => FakeHttp.Json(++polls < 2
                ? """{"id":"d1","state":"preparing","fileName":"x"}"""
                : """{"id":"d1","state":"ready","fileName":"Abbott S2E1.mp4","url":"http://files.example/f/d1.mp4"}"""))
            .On("GET", "/f/d1.mp4", "0123456789");
        await model.Refresh();
        Directory.CreateDirectory(rig.System.Downloads);
        // A file with the same name already exists, so the model is expected to pick the next free
        // name, with (2) before the extension.
        File.WriteAllText(Path.Combine(rig.System.Downloads, "Abbott S2E1.mp4"), "older");

        await model.Download(Recording("r1"));
        var file = Path.Combine(rig.System.Downloads, "Abbott S2E1 (2).mp4");
        Assert.Equal(new DownloadProgress.Done(file), model.Downloads["r1"]);
        Assert.Equal("0123456789", File.ReadAllText(file));
        // The notice names the episode in S2 E1 form.
        Assert.Equal("Abbott S2 E1 is in your Downloads folder.", Assert.Single(rig.Notifier.Posted.OfType<AppNotice.Downloaded>()).Body);

        // A second Download of the finished file is expected to reveal it, without another POST.
        await model.Download(Recording("r1"));
        Assert.Equal(file, Assert.Single(rig.System.Revealed));
        Assert.Single(rig.Http.Sent("POST", "/recordings/r1/download"));
    }

    [Fact]
    public void SettingsKeepAwakeWakeNotifyAndStartWithWindows()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // A current recording turns keep-awake on; switching the setting off is expected to clear
        // both the preference and the system flag.
        rig.State("""{"hulu":"signed_in"}""", current: """{"recordingId":"r1","title":"Abbott","service":"hulu","startedAt":0}""");
        Assert.True(rig.System.KeepingAwake);
        model.KeepAwake = false;
        Assert.False(rig.Prefs.KeepAwake);
        Assert.False(rig.System.KeepingAwake);

        model.WakeToRecord = false;
        Assert.False(rig.Prefs.WakeToRecord);
        // With NotifyWhenReady off, a ready job is expected to post no RecordingReady notice.
        model.NotifyWhenReady = false;
        rig.Recorder.Says("""{"type":"event","event":{"type":"job_finished","recordingId":"r1","title":"Abbott","outcome":{"kind":"ready"}}}""");
        Assert.Empty(rig.Notifier.Posted.OfType<AppNotice.RecordingReady>());

        // When the system refuses the change, StartsWithWindows keeps its earlier value and
        // SettingsError is expected to be set.
        model.SetStartWithWindows(true);
        Assert.True(model.StartsWithWindows);
        rig.System.StartupRefused = true;
        model.SetStartWithWindows(false);
        Assert.True(model.StartsWithWindows);
        Assert.NotNull(model.SettingsError);
    }

    [Fact]
    public async Task NotificationsForReadyFailedSignedOutAndPower()
    {
        var rig = new Rig().Launched();
        await rig.Model.Refresh();
        rig.State("""{"hulu":"signed_in"}""");
        // A ready job, a failed job and a sign-out arrive in that order, so Posted is expected to
        // hold three notices in the same order.
        rig.Recorder.Says("""{"type":"event","event":{"type":"job_finished","recordingId":"r1","title":"Abbott","outcome":{"kind":"ready"}}}""");
        rig.Recorder.Says("""{"type":"event","event":{"type":"job_finished","recordingId":"r2","title":"Alien","service":"hulu","outcome":{"kind":"failed","error":"x"}}}""");
        rig.State("""{"hulu":"needs_sign_in"}""");

        var ready = Assert.IsType<AppNotice.RecordingReady>(rig.Notifier.Posted[0]);
        Assert.Equal(("Abbott is ready", "r1"), (ready.Heading, ready.RecordingId));
        Assert.Equal("Alien didn't record", rig.Notifier.Posted[1].Heading);
        Assert.Equal("Hulu signed you out", rig.Notifier.Posted[2].Heading);

        // On a laptop, a live recording is expected to post a single KeepOpen notice and set the
        // keep-open line.
        rig.System.Laptop = true;
        rig.State("""{"hulu":"signed_in"}""", current: """{"recordingId":"r3","title":"Live","service":"hulu","startedAt":0,"live":true}""");
        Assert.Single(rig.Notifier.Posted.OfType<AppNotice.KeepOpen>());
        Assert.Equal("Recording Live · Keep your PC open until it finishes", rig.Model.KeepOpenLine);
    }

    [Fact]
    public async Task PowerWakeTimerSleepWakeConditionsAndDrain()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        // Two queued items: a Hulu one an hour after the clock and a Max one thirty minutes after
        // it.
        rig.Http.On("GET", "/recordings/queue", """{"now":null,"queued":[{"recordingId":"r9","titleId":"t","name":"Late Show","service":"hulu","startsAt":"2026-12-10T19:00:00Z"},{"recordingId":"r8","titleId":"t","name":"Elsewhere","service":"max","startsAt":"2026-12-10T18:30:00Z"}]}""");
        await model.Refresh();

        var sleeping = model.SystemWillSleep();
        rig.Recorder.Replies("sleep");
        await sleeping;
        // The wake timer is expected five minutes before the Hulu item's start; the earlier Max
        // item does not set it.
        Assert.Equal(DateTimeOffset.Parse("2026-12-10T18:55:00Z"), rig.System.WakeTimers.Last());
        var waking = model.SystemDidWake();
        rig.Recorder.Replies("wake");
        // Waking is expected to clear the timer, which shows up as a null entry.
        await waking;
        Assert.Null(rig.System.WakeTimers.Last());

        // Energy Saver on with a metered network is expected to send conditions that hold on
        // low_power with uploads off, and to change the status line.
        model.SystemChanged(energySaver: true, new NetworkState(true, Metered: true));
        var conditions = rig.Recorder.Last("conditions");
        Assert.Equal(("low_power", false), ((string?)conditions["hold"], (bool)conditions["uploads"]!));
        Assert.Equal("Waiting for Energy Saver to turn off", model.StatusLine);

        // While r9 records, the clock moves five minutes and the battery falls from 80 to 76
        // percent; the model is expected to show PowerWarning and post one PowerDrain notice.
        rig.State("""{"hulu":"signed_in"}""", current: """{"recordingId":"r9","title":"Late Show","service":"hulu","startedAt":0}""");
        Assert.True(rig.System.KeepingAwake);
        rig.Now = rig.Now.AddMinutes(5);
        rig.System.Battery = 76;
        model.SystemChanged(energySaver: false, new NetworkState());
        Assert.Equal(LidRules.PowerWarning, model.PowerWarning);
        Assert.Single(rig.Notifier.Posted.OfType<AppNotice.PowerDrain>());
    }

    [Fact]
    public void LinksOpenSignInOrConnect()
    {
        // The account is parsed the way the app parses it, and Hulu is the only supported service.
        var me = System.Text.Json.JsonSerializer.Deserialize<MeResponse>(Rig.Me(), Json.Options);
        IReadOnlyList<ServiceId> supported = [ServiceId.Hulu];
        // Opening while signed out is expected to lead to sign-in. A connect link is expected to
        // match the service name regardless of case. A selected service the PC can't record shows
        // the flyout, and an unknown service parses as a plain Open. Another scheme or an unknown
        // path gives null.
        Assert.IsType<AppLink.LinkAction.SignIn>(AppLink.Parse("broadcast-recorder://open")!.ActionFor(false, me!, supported));
        Assert.Equal(new AppLink.LinkAction.ConnectService(ServiceId.Hulu), AppLink.Parse("broadcast-recorder://connect/HULU")!.ActionFor(true, me!, supported));
        Assert.IsType<AppLink.LinkAction.ShowFlyout>(AppLink.Parse("broadcast-recorder://connect/netflix")!.ActionFor(true, me!, supported));
        Assert.IsType<AppLink.Open>(AppLink.Parse("broadcast-recorder://connect/nowhere"));
        Assert.Null(AppLink.Parse("https://connect/hulu"));
        Assert.Null(AppLink.Parse("broadcast-recorder://delete"));
    }

    [Fact]
    public async Task UpdatesWaitUntilNothingRecordsOrStartsSoon()
    {
        var rig = new Rig().Launched();
        var model = rig.Model;
        await model.Refresh();
        // Installing is expected to be allowed at first, then held while anything records, while
        // something plays, and while a queued item starts within five minutes of the clock.
        Assert.True(model.UpdateCanInstall);
        rig.State("""{"hulu":"signed_in"}""", current: """{"recordingId":"r1","title":"Abbott","service":"hulu","startedAt":0}""");
        Assert.False(model.UpdateCanInstall);
        rig.State("""{"hulu":"signed_in"}""");
        model.Playing = true;
        Assert.False(model.UpdateCanInstall);
        model.Playing = false;
        rig.Http.On("GET", "/recordings/queue", """{"now":null,"queued":[{"recordingId":"r2","titleId":"t","name":"Soon","service":"hulu","startsAt":"2026-12-10T18:05:00Z"}]}""");
        await model.Refresh();
        Assert.False(model.UpdateCanInstall);
    }

    [Fact]
    public async Task TheRecorderRestartsWithBackoffAndFailsItsWaiters()
    {
        var rig = new Rig();
        var delays = new List<TimeSpan>();
        // Each restart delay is recorded, and the pause ends at once.
        rig.Engine.Pause = d => { delays.Add(d); return Task.CompletedTask; };
        // Launch is called without a hello, so the first three messages seen are token, conditions
        // and state.
        rig.Model.Launch();
        Assert.Equal(1, rig.Starts);
        Assert.Equal("device-token", (string?)rig.Recorder.Sent[0]["token"]);
        Assert.Equal(["token", "conditions", "state"], rig.Recorder.Sent.Take(3).Select(o => (string?)o["type"]));

        var asking = rig.Engine.CheckSignIns();
        // The recorder exits while CheckSignIns is still waiting, so that call is expected to fail
        // with EngineFailure.
        rig.Recorder.Exit(1);
        Assert.Equal("The recorder stopped. Try again.", (await Assert.ThrowsAsync<EngineFailure>(() => asking)).Message);
        await Rig.Until(() => rig.Starts == 2, "the restart");
        rig.Recorder.Exit(1);
        await Rig.Until(() => rig.Starts == 3, "the second restart");
        // Without a hello between exits, the backoff doubles: 2 seconds, then 4.
        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)], delays);

        // After a hello, the next restart is expected to wait 2 seconds again.
        rig.Recorder.Says("""{"type":"hello","version":"1","supported":[]}""");
        rig.Recorder.Exit(1);
        await Rig.Until(() => rig.Starts == 4, "the restart after a hello");
        Assert.Equal(TimeSpan.FromSeconds(2), delays.Last());

        // Quit is expected to send quit and close the transport.
        rig.Model.Quit();
        Assert.True(rig.Recorder.Got("quit"));
        Assert.True(rig.Recorder.Closed);
    }
}
