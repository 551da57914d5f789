using System.Text.Json.Nodes;
using Broadcast.Core;
using Xunit;

/// <summary>One test a job, through AppModel as the app puts it together.</summary>
public class JobTests
{
    [Fact]
    public async Task SignInWithAnEmailCode()
    {
        var rig = new Rig(signedIn: false).Launched();
        rig.Http.On("POST", "/auth/v1/otp", "{}")
            .On("POST", "/auth/v1/verify", (_, body) => body!.Contains("\"123456\"")
                ? FakeHttp.Json("""{"access_token":"session"}""")
                : FakeHttp.Json("""{"error_code":"otp_expired"}""", 403))
            .On("POST", "/me/home-recorder/devices", """{"token":"device-token","recorderId":"rec-1"}""");
        var model = rig.Model;
        Assert.True(model.Onboarding);

        model.Email = " Ana@Example.com ";
        await model.SendCode();
        Assert.Equal(OnboardingStep.Code, model.Step);
        Assert.Contains("\"email\":\"ana@example.com\"", rig.Http.Sent("POST", "/auth/v1/otp").Single().Body);

        model.Code = "654 321";
        await model.VerifyCode();
        Assert.Equal(LoginWords.CodeRejected, model.SignInError);

        model.Code = "123-456";
        await model.VerifyCode();
        Assert.Null(model.SignInError);
        Assert.Equal(OnboardingStep.Services, model.Step);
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
        rig.State("""{"hulu":"needs_sign_in"}""");

        var connecting = model.Connect(ServiceId.Hulu);
        Assert.Equal(ServiceId.Hulu, model.Connecting);
        Assert.Equal("hulu", (string?)rig.Recorder.Last("sign_in")["service"]);
        rig.Recorder.Says("""{"type":"event","event":{"type":"sign_in_step","service":"hulu","step":"not_signed_in_yet"}}""");
        Assert.Equal(SignInStep.NotSignedInYet, model.SignInStep);

        model.ConfirmSignIn();
        Assert.True(rig.Recorder.Got("confirm_sign_in"));
        Assert.Equal(SignInStep.Checking, model.SignInStep);
        rig.State("""{"hulu":"signed_in","disney_plus":"signed_in"}""");
        rig.Recorder.Replies("sign_in", ""","outcome":"signed_in","profiles":[{"name":"Kids","kids":true},{"name":"Ana"},{"name":"Locked","locked":true}]""");
        await connecting;

        var flow = model.ConnectFlow!;
        Assert.Equal(ConnectStage.ChooseProfile, flow.Stage);
        Assert.Equal("Ana", flow.Chosen);
        model.SelectProfile("Locked");
        Assert.Equal("Ana", model.ConnectFlow!.Chosen);
        model.SelectProfile("Kids");
        var saving = model.RecordFromChosen();
        Assert.Equal("Kids", (string?)rig.Recorder.Last("choose_profile")["name"]);
        rig.Recorder.Replies("choose_profile");
        await saving;
        Assert.Equal(ConnectStage.Done, model.ConnectFlow!.Stage);
        model.FinishConnect();
        Assert.Null(model.ConnectFlow);
        Assert.True(model.ShowTip);
        Assert.Contains(model.PCRows, r => r.Service == ServiceId.Hulu && r.Status == ServiceRow.Kind.Connected);
    }

    [Fact]
    public async Task CancellingAConnectLeavesNoNotice()
    {
        var rig = new Rig().Launched();
        await rig.Model.Refresh();
        var connecting = rig.Model.Connect(ServiceId.DisneyPlus);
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
        rig.State("""{"hulu":"signed_in","disney_plus":"signed_in","espn_plus":"signed_in"}""");
        Assert.True(rig.Model.DisconnectsHere(ServiceId.Hulu));

        var leaving = rig.Model.Disconnect(ServiceId.Hulu);
        Assert.Equal("hulu", (string?)rig.Recorder.Last("disconnect")["service"]);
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

        var refused = rig.Model.SignOut();
        rig.Recorder.Says($$"""{"type":"reply","id":{{(int)rig.Recorder.Last("sign_out")["id"]!}},"ok":false,"message":"recording now: wait"}""");
        await refused;
        Assert.Equal(AppModel.SignOutWhileRecording, rig.Model.SignOutError);
        Assert.True(rig.Model.SignedIn);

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
        rig.Http.On("GET", "/me", Rig.Me(connected: """{"service":"netflix","status":"connected"}"""));
        await rig.Model.Refresh();
        rig.State("""{"hulu":"signed_in"}""");
        Assert.Equal(RecorderStatus.Ready, rig.Model.Status);
        Assert.Contains(rig.Model.ServiceList.Connected, r => r.Service == ServiceId.Netflix);

        rig.State("""{"hulu":"needs_sign_in"}""");
        Assert.Equal(RecorderStatus.NeedsYou, rig.Model.Status);
        Assert.Equal("hulu", rig.Notifier.Posted.OfType<AppNotice.SignedOut>().Single().Service.Raw);
        Assert.Equal(ServiceRow.Kind.Reconnect, rig.Model.ServiceRowList.Single(r => r.Service == ServiceId.Hulu).Status);

        rig.State("""{"hulu":"signed_in"}""", current: """{"recordingId":"r1","title":"Abbott","service":"hulu","startedAt":0}""");
        Assert.Equal(RecorderStatus.Recording, rig.Model.Status);

        rig.Http.Offline = true;
        await rig.Model.Refresh();
        Assert.False(rig.Model.Online);
        Assert.NotNull(rig.Model.Me);
        rig.Http.Offline = false;
        await rig.Model.Refresh();
        Assert.True(rig.Model.Online);
    }

    const string Show = """
        {"title":{"id":"t-show","service":"hulu","type":"show","name":"Abbott","year":2021,"overview":"School."},
         "episodesSeason":2,"seasons":[{"season":1,"episodeCount":1},{"season":2,"episodeCount":2}],
         "episodes":[{"id":"e21","season":2,"episode":1,"name":"Back","runtimeSeconds":1320},{"id":"e22","season":2,"episode":2,"runtimeSeconds":1320}],
         "mine":{"recordings":[],"library":{"keepRecording":"off"}}}
        """;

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

    [Fact]
    public async Task SearchResultsCollectionsAndTheKeyboard()
    {
        var rig = WithCatalog();
        var model = rig.Model;
        await model.Refresh();
        model.Query = "ab";
        model.QueryChanged();
        await Rig.Until(() => model.Results.Count == 3, "results");

        Assert.Equal(PanelPage.Results, model.Page);
        Assert.Equal("Show · 2021 · Hulu", model.Results[0].Meta);
        Assert.True(model.Results[1].Unavailable);
        Assert.Equal("Collections", model.Results[2].Section);
        Assert.Equal(0, model.Selection);
        model.MoveSelection(5);
        Assert.Equal(2, model.Selection);

        await model.ActivateSelection();
        Assert.Equal("Alien Collection", model.OpenCollection);
        Assert.Equal("Movie · 1979 · HBO Max", Assert.Single(model.Results).Meta);
        model.CloseCollection();
        Assert.Equal(3, model.Results.Count);

        model.Query = "";
        model.QueryChanged();
        Assert.Equal(PanelPage.Home, model.Page);
        Assert.Empty(model.Results);
    }

    [Fact]
    public async Task AShowsPageSeasonsBackAndTheWeb()
    {
        var rig = WithCatalog();
        var model = rig.Model;
        await model.Refresh();
        model.Query = "ab";
        model.QueryChanged();
        await Rig.Until(() => model.Results.Count == 3, "results");
        await model.ActivateSelection();

        Assert.Equal(PanelPage.Show, model.Page);
        var show = model.Show!;
        Assert.Equal(2, show.Season);
        Assert.Equal(["2 · Episode 2", "1 · Back"], show.Episodes.Select(e => e.Title));
        Assert.Equal("2021 · 2 Seasons", show.Facts);

        await model.ChooseSeason(1);
        Assert.Equal("1 · Pilot", Assert.Single(model.Show!.Episodes).Title);
        await model.ChooseSeason(2);
        Assert.Single(rig.Http.Sent("GET", "/titles/t-show/seasons/1"));
        Assert.Equal(2, model.Show!.Episodes.Count);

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
        rig.Http.On("POST", "/recordings", """{"id":"r-new"}""")
            .On("PUT", "/library/titles/t-show", (_, body) => body!.Contains("\"all\"") && !body.Contains("confirm")
                ? FakeHttp.Json("""{"error":"confirm_required","episodes":24,"hours":9}""", 409)
                : FakeHttp.Json("{}"));
        await model.Refresh();
        await model.OpenTitle("t-show");

        await model.RecordEpisode("e22");
        Assert.Contains("\"episodeId\":\"e22\"", rig.Http.Sent("POST", "/recordings").Single().Body);
        Assert.True(model.IsAdded(model.Show!.Episodes.Single(e => e.Id == "e22")));
        await model.RecordEpisode("e22");
        Assert.Single(rig.Http.Sent("POST", "/recordings"));

        await model.RecordNewEpisodes();
        Assert.Contains("\"record\":\"new\"", rig.Http.Sent("PUT", "/library/titles/t-show").Single().Body);
        Assert.True(model.Show!.NewEpisodesOn);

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
        rig.Http.On("GET", "/titles/t-movie", """{"title":{"id":"t-movie","service":"max","type":"movie","name":"Alien","year":1979,"runtimeSeconds":7020}}""")
            .On("POST", "/recordings", "{}")
            .On("GET", "/search", """{"onTv":{"channels":[{"id":"ch","name":"AMC"}],"airings":[{"id":"a1","channelId":"ch","title":"Alien","startsAt":"2026-12-10T20:00:00Z","endsAt":"2026-12-10T22:00:00Z"}]}}""")
            .On("POST", "/guide/airings/a1/record", "{}");
        await model.Refresh();

        await model.OpenTitle("t-movie");
        Assert.Equal("1979 · 1 hr 57 min", model.Movie!.Facts);
        Assert.Equal("Record", model.Movie.ButtonTitle);
        await model.RecordMovie();
        Assert.Contains("\"titleId\":\"t-movie\"", rig.Http.Sent("POST", "/recordings").Single().Body);
        Assert.DoesNotContain("episodeId", rig.Http.Sent("POST", "/recordings").Single().Body);
        Assert.Equal(MoviePage.MovieState.Queued, model.Movie!.State);

        model.Back();
        model.Query = "alien";
        model.QueryChanged();
        await Rig.Until(() => model.Results.Count == 1, "the airing");
        Assert.Equal("On TV", model.Results[0].Section);
        await model.ActivateSelection();
        Assert.Single(rig.Http.Sent("POST", "/guide/airings/a1/record"));
        Assert.Equal(AppModel.ScheduledMessage, model.Notice);
        await model.ActivateSelection();
        Assert.Single(rig.Http.Sent("POST", "/guide/airings/a1/record"));
    }
}
