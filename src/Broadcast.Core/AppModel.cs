/*
 * Keeps every piece of state the app's surfaces show: sign-in, the signed-in account, engine and
 * service states, search, the open title, downloads, offline copies and power. Each property
 * setter goes through Set, which raises Changed only when the value really differs; Notify raises
 * it for changes that no single field captures. Results arrive by three routes: from the API,
 * through a UserApi built from the stored credential; from the engine, whose messages land in
 * Receive; and from the system, through calls such as SystemChanged and SystemWillSleep. Launch
 * has to run before the refresh loop and the engine start. Every async path records generation, or
 * searchGeneration for searches, before it awaits and discards its answer if the counter has
 * moved. Forget clears everything tied to the account.
 */
using System.Text.Json;

namespace Broadcast.Core;

/// <summary>The app's one source of truth: API responses, engine state and operating-system state.
/// Every surface renders from here and every action lands here. When the network is down the last
/// answer stays and the app says it is offline.</summary>
public sealed class AppModel
{
    /// <summary>The one line for a Record All that succeeded: added, queued, or scheduled.</summary>
    public const string AddedMessage = "Added. It'll be in your library on your phone.";

    /// <summary>That line for airings a service is announcing.</summary>
    public const string ScheduledMessage = "Scheduled. It records when it airs.";

    /// <summary>
    /// Online follows this exact text. Report goes offline when Notice ends up holding it,
    /// ReachedApi clears it and goes back online, and QueryChanged leaves it in place so typing
    /// does not hide the offline message.
    /// </summary>
    const string Unreachable = "Couldn't reach Broadcast. Check your connection and try again.";

    readonly AuthApi auth;
    readonly ICredentialStore store;
    readonly ISystem system;
    readonly IPreferences prefs;
    readonly INotifier notifier;
    /// <summary>
    /// One client is shared by AuthApi, every UserApi that Api builds, and the default file
    /// downloader.
    /// </summary>
    readonly System.Net.Http.HttpClient http;
    readonly IFileDownloader files;

    /// <summary>The clock the app decides "now" by. A test can hold a time still and then
    /// advance it.</summary>
    internal Func<DateTimeOffset> Now;

    /// <summary>Every wait the app makes — the refresh loop, the debounce, a download's poll.
    /// A test completes it at once.</summary>
    internal Func<TimeSpan, Task> Pause = delay => Task.Delay(delay);

    /// <summary>The wait between looks at an open title, apart so a test can hold it.</summary>
    internal Func<TimeSpan, Task> TitlePause = delay => Task.Delay(delay);

    /// <summary>How often a download the server is preparing is asked about again.</summary>
    internal static readonly TimeSpan DownloadPoll = TimeSpan.FromSeconds(5);

    /// <summary>The longest the app waits for the server to prepare a download.</summary>
    internal static readonly TimeSpan DownloadPrepareLimit = TimeSpan.FromMinutes(90);

    /// <summary>
    /// DebouncedSearch waits this long through Pause. A keystroke inside the window cancels the
    /// pending search and moves searchGeneration, so only the last text is sent.
    /// </summary>
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>How often an open title is looked at afresh while anything in it is live.</summary>
    internal static readonly TimeSpan TitleWatchEvery = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Raised by Set on a real change and by Notify. The surfaces re-read the properties they show
    /// when it fires.
    /// </summary>
    public event Action? Changed;

    /// <summary>How many displays are attached.</summary>
    int displays = 1;

    public AppConfig Config { get; }
    public IEngine Engine { get; }

    DeviceCredential? credential;
    OnboardingStep step;
    string email = "";
    string code = "";
    bool sending;
    string? signInError;
    bool onboarding;
    bool showTip;
    DownloadedFile? downloaded;
    MeResponse? me;
    RecordQueueResponse? queue;
    bool engineBusy;
    EngineJob? current;
    bool uploadWaiting;
    /// <summary>
    /// Used until the engine's Hello names a non-empty list. An empty or missing list keeps these
    /// two.
    /// </summary>
    IReadOnlyList<ServiceId> supported = [ServiceId.DisneyPlus, ServiceId.Hulu];
    bool chromeInstalled;
    ServiceId? connecting;
    ServiceId? disconnecting;
    ConnectOrigin? connectingFrom;
    SignInStep? signInStep;
    ConnectFlow? connectFlow;
    readonly HashSet<ServiceId> letGo = []; // disconnected here deliberately — not "signed out"
    NetworkState network = new(true, false);
    EngineConditions conditions = new(null, false, true);
    bool energySaver;
    bool asleep;
    /// <summary>Whether this machine is a laptop, as last asked.</summary>
    bool laptop;
    /// <summary>
    /// Samples battery level and power source against the recording. SystemWillSleep resets it so
    /// samples taken before sleep are not compared with samples taken after.
    /// </summary>
    readonly PowerDrainWatch drainWatch = new();
    bool powerDraining;
    /// <summary>The recording a power warning was already posted for.</summary>
    string? drainNotified;

    /// <summary>
    /// Shown both when CanSignOut is false and when the engine refuses sign-out with a message
    /// beginning "recording now".
    /// </summary>
    public const string SignOutWhileRecording = "Broadcast is recording on this PC. Sign out once it finishes.";
    public const string SignOutFailed = "Signing out didn't finish. Try again.";

    /// <summary>Rises at every sign-out, so an await that finishes for an account that is no
    /// longer here changes nothing.</summary>
    int generation;

    PanelPage page;
    IReadOnlyList<LibraryRecording>? library;
    bool libraryHasMore;
    /// <summary>Whether Back from a title goes to Home rather than to the results it was
    /// opened from.</summary>
    bool backToHome;
    string query = "";
    IReadOnlyList<ResultRow> results = [];
    /// <summary>The results a collection's films took the place of, put back when it closes.</summary>
    IReadOnlyList<ResultRow> resultsBefore = [];
    string? openCollection;
    int? selection;
    bool searching;
    /// <summary>
    /// The token for the search in flight. QueryChanged and ClearSearch cancel it before they start
    /// anything new.
    /// </summary>
    CancellationTokenSource? searchCancel;
    /// <summary>
    /// Raised by each QueryChanged and ClearSearch. Each search captures it and drops its answer,
    /// error and Searching reset if the value has changed by the time the answer arrives.
    /// </summary>
    int searchGeneration;
    /// <summary>
    /// Ids of result rows and episodes recorded this session. It blocks a second RecordAiring for
    /// the same row and a second RecordEpisode unless the first one failed. Forget clears it.
    /// </summary>
    readonly HashSet<string> added = [];
    ShowPage? show;
    MoviePage? movie;
    (int Episodes, int Hours)? confirmRecordAll;
    /// <summary>Every title this session has looked at, so switching seasons is the one
    /// request a season actually costs.</summary>
    readonly Dictionary<string, TitleResponse> pages = [];
    /// <summary>
    /// Cancelled by WatchTitle before it starts a new watcher and by Back, so at most one title
    /// loop runs.
    /// </summary>
    CancellationTokenSource? titleWatch;
    /// <summary>
    /// Read once per pass of RefreshLoop. After Quit the loop ends at its next check and does not
    /// stop a pass already running.
    /// </summary>
    bool running;
    /// <summary>
    /// The last value sent to system.SetKeepAwake. UpdatePower calls the system only when the
    /// wanted value differs from it, and Quit and SystemWillSleep reset it after releasing the
    /// hold.
    /// </summary>
    bool keepingAwake;
    string? notice;
    bool startsWithWindows;
    PanelTab panelTab;
    IReadOnlyDictionary<ServiceId, SignInState> engineStates = new Dictionary<ServiceId, SignInState>();

    /// <summary>
    /// Keyed by title id. LoadLibrary adds entries without overwriting them, LoadArt overwrites
    /// with what it fetched, and Forget swaps in an empty dictionary. Entries are added in place,
    /// so Set sees no change and callers call Notify themselves.
    /// </summary>
    public Dictionary<string, TitleResponse.ArtInfo> Art { get; private set; } = [];

    /// <summary>
    /// Turned off by Report and by a Refresh where both calls fail without a 401. ReachedApi turns
    /// it back on. Each flip raises Notify once.
    /// </summary>
    public bool Online { get; private set; } = true;

    /// <summary>
    /// Raised by WatchHere with the request, the playback link and the started stream playback. The
    /// listener opens the player.
    /// </summary>
    public event Action<WatchSession>? WatchRequested;

    /// <summary>
    /// Takes in the injected services and loads any stored credential. A missing credential starts
    /// onboarding. The engine's messages are routed to Receive here, but the engine itself is
    /// started by Launch.
    /// </summary>
    public AppModel(AppConfig config, ICredentialStore store, IEngine engine, ISystem system, IPreferences prefs, INotifier notifier, System.Net.Http.HttpClient http, IFileDownloader? files = null, Func<DateTimeOffset>? now = null, OfflineLibrary? offline = null)
    {
        Offline = offline;
        if (offline is not null) offline.Changed += Notify;
        Config = config;
        this.store = store;
        Engine = engine;
        this.system = system;
        this.prefs = prefs;
        this.notifier = notifier;
        this.http = http;
        // Without an injected downloader, files come down through the same HttpClient the API
        // uses.
        this.files = files ?? new HttpFileDownloader(http);
        Now = now ?? (() => DateTimeOffset.Now);
        auth = new AuthApi(config, http);
        panelTab = prefs.PanelTab;
        startsWithWindows = system.StartsWithWindows;
        chromeInstalled = system.ChromeInstalled();
        credential = store.Load();
        // A device with a saved credential skips onboarding. Forget turns it back on.
        onboarding = credential is null;
        // Engine messages can arrive from this point on, so Receive can run before Launch.
        engine.Message += Receive;
    }

    /// <summary>
    /// One entry per recording id. It moves from Preparing to Downloading(fraction) to Done(file),
    /// and a failure removes it. While an entry exists, Download will not start the same recording
    /// again.
    /// </summary>
    public Dictionary<string, DownloadProgress> Downloads { get; } = [];

    /// <summary>
    /// EqualityComparer.Default compares records by value and lists by reference. Setting Selection
    /// to 0 when it is already 0 raises nothing, while a new list with the same rows still raises
    /// Changed.
    /// </summary>
    void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed?.Invoke();
    }

    /// <summary>For changes that are not one field's: a preference, a collection, the connection.</summary>
    void Notify() => Changed?.Invoke();

    public DeviceCredential? Credential { get => credential; private set => Set(ref credential, value); }
    public OnboardingStep Step { get => step; set => Set(ref step, value); }
    public string Email { get => email; set => Set(ref email, value); }
    public string Code { get => code; set => Set(ref code, value); }
    public bool Sending { get => sending; private set => Set(ref sending, value); }
    public string? SignInError { get => signInError; private set => Set(ref signInError, value); }
    public bool Onboarding { get => onboarding; private set => Set(ref onboarding, value); }
    public bool ShowTip { get => showTip; set => Set(ref showTip, value); }
    public string? Notice { get => notice; private set => Set(ref notice, value); }
    public DownloadedFile? Downloaded { get => downloaded; set => Set(ref downloaded, value); }
    public MeResponse? Me { get => me; private set => Set(ref me, value); }
    /// <summary>
    /// UpdatePower runs on every assignment, even an equal one, because whether something starts
    /// soon depends on both the queue and the clock.
    /// </summary>
    public RecordQueueResponse? Queue { get => queue; private set { Set(ref queue, value); UpdatePower(); } }
    public IReadOnlyDictionary<ServiceId, SignInState> EngineStates { get => engineStates; private set => Set(ref engineStates, value); }
    public IReadOnlyList<ServiceId> Supported { get => supported; private set => Set(ref supported, value); }
    public bool EngineBusy { get => engineBusy; private set => Set(ref engineBusy, value); }
    public EngineJob? Current { get => current; private set => Set(ref current, value); }
    public bool UploadWaiting { get => uploadWaiting; private set => Set(ref uploadWaiting, value); }

    /// <summary>Whether the last checks — the app's own and the engine's — found Chrome.</summary>
    public bool ChromeIsInstalled { get => chromeInstalled; private set => Set(ref chromeInstalled, value); }

    public ServiceId? Connecting { get => connecting; private set => Set(ref connecting, value); }
    public ServiceId? Disconnecting { get => disconnecting; private set => Set(ref disconnecting, value); }
    public ConnectOrigin? ConnectingFrom { get => connectingFrom; private set => Set(ref connectingFrom, value); }
    public SignInStep? SignInStep { get => signInStep; private set => Set(ref signInStep, value); }

    /// <summary>The connect window's state once a sign-in has succeeded: choosing a profile and
    /// saving it. Null in every other state.</summary>
    public ConnectFlow? ConnectFlow { get => connectFlow; private set => Set(ref connectFlow, value); }

    public EngineConditions Conditions { get => conditions; private set => Set(ref conditions, value); }

    /// <summary>The lid's line for the panel while recording; null when signed out or when there
    /// is nothing to say.</summary>
    public string? KeepOpenLine => SignedIn ? LidRules.KeepOpenLine(Current, laptop, displays) : null;
    public bool PowerDraining { get => powerDraining; private set => Set(ref powerDraining, value); }

    public string? PowerWarning => PowerDraining && Current is not null
        ? LidRules.PowerWarning
        : null;

    public string Query
    {
        get => query;
        set => Set(ref query, value);   // the caller searches
    }

    public PanelPage Page { get => page; private set => Set(ref page, value); }
    public IReadOnlyList<ResultRow> Results { get => results; private set => Set(ref results, value); }

    /// <summary>Which collection the current results are the films of; null while the search
    /// itself is showing.</summary>
    public string? OpenCollection { get => openCollection; private set => Set(ref openCollection, value); }
    public int? Selection { get => selection; set => Set(ref selection, value); }
    public bool Searching { get => searching; private set => Set(ref searching, value); }
    public ShowPage? Show { get => show; private set => Set(ref show, value); }
    public MoviePage? Movie { get => movie; private set => Set(ref movie, value); }
    public (int Episodes, int Hours)? ConfirmRecordAll { get => confirmRecordAll; set => Set(ref confirmRecordAll, value); }

    /// <summary>
    /// The tab is saved to preferences on every set. Moving onto Library from another tab starts
    /// LoadLibrary without awaiting it, and setting Library again while already there does not
    /// reload.
    /// </summary>
    public PanelTab PanelTab
    {
        get => panelTab;
        set
        {
            var was = panelTab;
            Set(ref panelTab, value);
            prefs.PanelTab = value;
            if (value is PanelTab.Library && was is not PanelTab.Library) _ = LoadLibrary();
        }
    }
    public IReadOnlyList<LibraryRecording>? Library { get => library; private set => Set(ref library, value); }
    public bool LibraryHasMore { get => libraryHasMore; private set => Set(ref libraryHasMore, value); }

    /// <summary>
    /// Stored only in preferences and not in a field, so Set is not used. Notify tells the
    /// surfaces, and UpdatePower re-evaluates the hold at once.
    /// </summary>
    public bool KeepAwake
    {
        get => prefs.KeepAwake;
        set { prefs.KeepAwake = value; Notify(); UpdatePower(); }
    }

    public bool WakeToRecord
    {
        get => prefs.WakeToRecord;
        set { prefs.WakeToRecord = value; Notify(); }
    }

    public bool NotifyWhenReady
    {
        get => prefs.NotifyWhenReady;
        set { prefs.NotifyWhenReady = value; Notify(); }
    }

    public bool StartsWithWindows { get => startsWithWindows; private set => Set(ref startsWithWindows, value); }
    public string? SettingsError { get => settingsError; private set => Set(ref settingsError, value); }
    public string? SignOutError { get => signOutError; private set => Set(ref signOutError, value); }
    string? settingsError;
    string? signOutError;

    /// <summary>
    /// Reads the laptop and display facts once here; WatchPower reads them again on each engine
    /// state and system change. The credential goes to the engine before Start, and the refresh
    /// loop is not awaited.
    /// </summary>
    public void Launch()
    {
        laptop = system.IsLaptop;
        displays = system.DisplayCount;
        Engine.SetCredential(credential);
        Engine.Start();
        running = true;
        _ = RefreshLoop();
    }

    /// <summary>
    /// Ticks every 60 seconds through Pause even while signed out, so an account that signs in
    /// later is refreshed without restarting the loop.
    /// </summary>
    async Task RefreshLoop()
    {
        while (running)
        {
            if (credential is not null) await Refresh();
            await Pause(TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Releases any keep-awake hold and resets keepingAwake before stopping the engine.
    /// </summary>
    public void Quit()
    {
        running = false;
        system.SetKeepAwake(false);
        keepingAwake = false;
        Engine.Stop();
    }

    /// <summary>
    /// Builds a new client with the current token on each read, or returns null when signed out.
    /// Methods read it once into a local so one operation uses one token even if a sign-out lands
    /// during its awaits.
    /// </summary>
    UserApi? Api => credential is { } signedIn ? new UserApi(Config.ApiUrl, signedIn.Token, http) : null;

    public bool SignedIn => credential is not null;

    /// <summary>
    /// The email is checked and normalized first; an invalid one sets the error and returns without
    /// touching Sending. The normalized form replaces what was typed, so ResendCode and VerifyCode
    /// use it.
    /// </summary>
    public async Task SendCode()
    {
        var normalized = LoginWords.NormalizeEmail(Email);
        if (normalized is null) { SignInError = LoginWords.InvalidEmail; return; }
        Email = normalized;
        Sending = true;
        SignInError = null;
        try
        {
            await auth.SendCode(normalized);
            Code = "";
            Step = OnboardingStep.Code;
        }
        catch (Exception error) { SignInError = LoginWords.SendError(error); }
        finally { Sending = false; }
    }

    /// <summary>
    /// Sends to Email as SendCode left it, without normalizing again. An earlier error stays on
    /// screen until this send succeeds.
    /// </summary>
    public async Task ResendCode()
    {
        Sending = true;
        try
        {
            await auth.SendCode(Email);
            Code = "";
            SignInError = null;
        }
        catch (Exception error) { SignInError = LoginWords.SendError(error); }
        finally { Sending = false; }
    }

    public void UseDifferentEmail()
    {
        Step = OnboardingStep.Email;
        Code = "";
        SignInError = null;
    }

    /// <summary>
    /// Works in two stages. A failure to verify the code gets VerifyError's wording and returns,
    /// with finally still clearing Sending. After that, creating the device: a 429 answer gets the
    /// rate-limited line, any other API status gets VerifyFailed, and anything else gets the
    /// unreachable line.
    /// </summary>
    public async Task VerifyCode()
    {
        var normalized = LoginWords.NormalizeCode(Code);
        if (normalized is null) { SignInError = LoginWords.InvalidCode; return; }
        Sending = true;
        SignInError = null;
        try
        {
            string session;
            // The session only lasts as long as this method and is used once, to create a device
            // named after this computer.
            try { session = await auth.Verify(Email, normalized); }
            catch (Exception error) { SignInError = LoginWords.VerifyError(error); return; }
            try
            {
                var device = await auth.CreateDevice(session, system.ComputerName);
                await SignInAs(new DeviceCredential(device.Token, device.RecorderId, Email));
            }
            catch (ApiException error)
            {
                SignInError = error.Status == 429
                    ? LoginWords.VerifyRateLimited
                    : LoginWords.VerifyFailed;
            }
            catch (Exception) { SignInError = Unreachable; }
        }
        finally { Sending = false; }
    }

    /// <summary>
    /// The credential is saved, then set on the model and the engine before Refresh, because
    /// Refresh builds its client from Credential.
    /// </summary>
    async Task SignInAs(DeviceCredential signedIn)
    {
        store.Save(signedIn);
        Credential = signedIn;
        Engine.SetCredential(signedIn);
        Step = OnboardingStep.Services;
        await Refresh();
    }

    public void FinishOnboarding()
    {
        Onboarding = false;
        ShowTip = true;
    }

    /// <summary>
    /// The switch is read back from the system whether the call succeeded or threw, so it shows
    /// what the system actually holds.
    /// </summary>
    public void SetStartWithWindows(bool on)
    {
        try
        {
            system.SetStartWithWindows(on);
            SettingsError = null;
        }
        catch (Exception)
        {
            SettingsError = "Windows didn't allow that. Check Settings › Apps › Startup.";
        }
        // The switch is read back from the system whether the call succeeded or threw, so it shows
        // what the system actually holds.
        StartsWithWindows = system.StartsWithWindows;
    }

    public void RecheckChrome() => ChromeIsInstalled = system.ChromeInstalled();

    public void Open(Uri url) => system.Open(url);

    /// <summary>
    /// Refuses up front while recording. An engine refusal keeps the credential and picks its
    /// message by the "recording now" prefix; any other engine error is swallowed and the account
    /// is still removed.
    /// </summary>
    public async Task SignOut()
    {
        if (!CanSignOut) { SignOutError = SignOutWhileRecording; return; }
        SignOutError = null;

        // If the engine is already gone there is nothing to tell, and the credential is
        // removed anyway.
        try { await Engine.SignOut(); }
        catch (EngineFailure engine) when (engine.Refused)
        {
            SignOutError = engine.Message.StartsWith("recording now", StringComparison.Ordinal)
                ? SignOutWhileRecording : SignOutFailed;
            return;
        }
        catch (Exception) { }
        // Reached when the engine agreed or failed in a way that is not a refusal.
        Forget();
    }

    /// <summary>Removes this user from this device.</summary>
    void Forget()
    {
        // Raised first, so every await already in flight for this account compares its captured
        // value, sees the change, and drops its result.
        generation++;
        store.Delete();
        Credential = null;
        Engine.SetCredential(null);
        Me = null;
        Queue = null;
        Art = [];
        Library = null;
        LibraryHasMore = false;
        Downloads.Clear();
        // Offline copies belong to the account, so they go with it.
        Offline?.RemoveAll();
        added.Clear();
        pages.Clear();
        letGo.Clear();
        SignOutError = null;
        EngineStates = new Dictionary<ServiceId, SignInState>();
        // The remembered services are wiped so the next account's rows start fresh.
        prefs.EverSignedIn = new HashSet<ServiceId>();
        ClearSearch();
        Email = "";
        Code = "";
        Step = OnboardingStep.Email;
        Onboarding = true;
        UpdatePower();
        Notify();
    }

    /// <summary>Signing out is offered only while nothing is recording here.</summary>
    public bool CanSignOut => current is null && !EngineBusy;

    public bool DisconnectsHere(ServiceId service)
        => EngineStates.TryGetValue(service, out var signed) && signed == SignInState.SignedIn;

    /// <summary>
    /// A service not signed in on this PC is managed on the web account page. A second disconnect
    /// or a connect in progress makes this a no-op.
    /// </summary>
    public async Task Disconnect(ServiceId service)
    {
        if (!DisconnectsHere(service))
        {
            OpenAccount();
            return;
        }
        if (disconnecting is not null || connecting is not null) return;

        Disconnecting = service;
        Notice = null;

        // Before the engine is asked, so a sign-out the disconnect causes is not reported.
        var sharing = DisconnectWords.Sharing(service);
        foreach (var shared in sharing) letGo.Add(shared);
        try
        {
            await Engine.Disconnect(service);

            // Forgotten after the disconnect, so a failure leaves them remembered.
            prefs.EverSignedIn = prefs.EverSignedIn.Except(sharing).ToHashSet();
            // Preferences are not Set fields, so Changed is raised by hand. RefreshSoon then picks
            // up the account's new service list.
            Changed?.Invoke();
            _ = RefreshSoon();
        }
        catch (EngineFailure refused)
        {
            Notice = refused.Message.StartsWith("recording now", StringComparison.Ordinal)
                ? DisconnectWords.Busy : DisconnectWords.Failed;
        }
        catch (Exception)
        {
            Notice = DisconnectWords.Failed;
        }
        finally { Disconnecting = null; }
    }

    /// <summary>
    /// Calls Me and Queue in parallel through Try, which turns any failure into null, and applies
    /// whichever succeeded. After each await it checks generation so a sign-out in the meantime
    /// changes nothing.
    /// </summary>
    public async Task Refresh()
    {
        var api = Api;
        if (api is null) return;
        var at = generation;
        var meTask = Try(api.Me());
        var queueTask = Try(api.Queue());

        // Both calls were started before either is awaited, so they overlap.
        var newMe = await meTask;
        var newQueue = await queueTask;
        if (at != generation) return;
        if (newMe is not null) Me = newMe;
        // Rebuild re-derives the open title's cards from the new queue.
        if (newQueue is not null) { Queue = newQueue; Rebuild(); }

        // For example, a revoked device fails both calls. The extra Me call tells that 401 apart
        // from no network, and the 401 signs out instead of going offline.
        if (newMe is null && newQueue is null)
        {
            // Neither request reached the server: check the credential rather than assume
            // it is fine — a revoked device is signed out, not reported as offline.
            try { await api.Me(); }
            catch (ApiException rejected) when (rejected.Status == 401)
            {
                if (at == generation) Forget();
                return;
            }
            catch (Exception)
            {
                if (Online && at == generation) { Online = false; Notify(); }
            }
            return;
        }

        // At least one call got through. After this, the offline copies are kept up, the library
        // is loaded if its tab is open, and art is fetched, in that order.
        ReachedApi();
        await KeepSaved(api, newMe is not null);
        if (at != generation) return;
        if (PanelTab == PanelTab.Library) await LoadLibrary();
        if (at != generation) return;
        await LoadArt();
    }

    /// <summary>
    /// Swallows every exception, cancellation included, and returns null. Callers read null as
    /// "didn't get through".
    /// </summary>
    static async Task<T?> Try<T>(Task<T> task) where T : class
    {
        try { return await task; }
        catch (Exception) { return null; }
    }

    public IReadOnlyList<QueueItem> RecordingNow => Queue?.Running ?? [];

    /// <summary>
    /// Everything running plus the first two queued. One running and five queued gives three items.
    /// </summary>
    public IReadOnlyList<QueueItem> UpNext
    {
        get
        {
            if (Queue is not { } queued) return [];
            return [.. queued.Running, .. queued.Queued.Take(2)];
        }
    }

    public IReadOnlyList<QueueItem> QueuedItems => Queue?.Queued ?? [];

    public (IReadOnlyList<LibraryEntry>, bool) Recorded
        => LibraryRows.Recorded(Library ?? [], LibraryHasMore, 50);

    public bool CanDownload => Me?.CanDownload == true;

    /// <summary>
    /// Loads the first 100 recordings. More exist when the answer carries a next cursor. Art that
    /// comes with the recordings is added without replacing art already known.
    /// </summary>
    public async Task LoadLibrary()
    {
        var api = Api;
        if (api is null) return;
        var at = generation;
        try
        {
            var response = await api.Recordings(100);
            if (at != generation) return;
            foreach (var (titleId, info) in LibraryRows.Art(response.Recordings)) Art.TryAdd(titleId, info);
            LibraryHasMore = response.NextCursor is not null;
            Library = response.Recordings;
            ReachedApi();
            await LoadArt();
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>The art behind the queue the panel shows — what's up next, or on the library
    /// tab the first twenty recording and queued — once per title.</summary>
    async Task LoadArt()
    {
        var api = Api;
        if (api is null) return;
        var at = generation;
        // Off the library tab only UpNext needs art. On it, the first twenty of running followed
        // by queued.
        IReadOnlyList<QueueItem> shown = PanelTab != PanelTab.Library
            ? UpNext
            : RecordingNow.Concat(QueuedItems).Take(20).ToList();
        // Skips titles whose art is already known and repeated ids, so each title is fetched at
        // most once until Forget.
        var wanted = shown.Select(i => i.TitleId).Distinct().Where(id => !Art.ContainsKey(id)).ToList();
        if (wanted.Count == 0) return;
        var found = await Task.WhenAll(wanted.Select(async id =>
        {
            try
            {
                var title = await api.Title(id);
                // A title without its own art falls back to its artwork URL with no second value.
                // A fetch that fails leaves that title out and it is tried again next time.
                return (id, title.Art ?? new TitleResponse.ArtInfo(title.Title.ArtworkUrl, null));
            }
            catch (Exception) { return (id, (TitleResponse.ArtInfo?)null); }
        }));
        // Results for an account that has since signed out are dropped.
        if (at != generation) return;
        var changed = false;
        foreach (var (id, info) in found)
        {
            if (info is not null) { Art[id] = info; changed = true; }
        }
        if (changed) Notify();
    }

    public IReadOnlyList<ServiceRow> PCRows
        => ServiceRows.OnThisPC(Me?.SelectedServices ?? [], EngineStates, Supported, prefs.EverSignedIn);

    public IReadOnlyList<ServiceRow> EitherRows
        => ServiceRows.OnEither(Me, EngineStates, Supported, prefs.EverSignedIn);

    public IReadOnlyList<ServiceRow> CloudRows => ServiceRows.InTheCloud(Me);

    /// <summary>The panel's service rows — on this PC, on either, in the cloud — as one list.</summary>
    public ServiceList ServiceList =>
        Me is null ? ServiceList.Empty
            : ServiceRows.List([.. PCRows, .. EitherRows, .. CloudRows], Me.SelectedServices, Me, Supported);

    public IReadOnlyList<ServiceRow> ServiceRowList => ServiceList.All;

    /// <summary>The one fact the menu bar is asked for while the panel is closed: what the icon
    /// reads.</summary>
    public RecorderStatus Status => RecorderStatusWords.Of(Current is not null || RecordingNow.Count > 0, ServiceRowList);

    public string StatusLine => ConditionRules.StatusLine(conditions.Hold, UploadWaiting);

    /// <summary>Opens the service's sign-in in Chrome through the engine and, once it is signed
    /// in, asks which profile to record from.</summary>
    public async Task Connect(ServiceId service, ConnectOrigin origin = ConnectOrigin.Connect)
    {
        // A service this PC doesn't sign into is connected through the web page instead.
        if (!ServiceRows.SignsInHere(service, Me, Supported)) { system.Open(Config.ConnectUrl(service)); return; }
        if (connecting is not null) return;

        Connecting = service;
        ConnectingFrom = origin;
        // Fully qualified because the property shares the type's name.
        this.SignInStep = global::Broadcast.Core.SignInStep.SigningIn;
        Notice = null;
        try
        {
            SignInResult result;
            try { result = await Engine.SignIn(service, system.SignInWindowBounds()); }
            catch (EngineFailure refused) { Notice = refused.Message; return; }
            catch (Exception) { Notice = "Couldn't open Chrome. Try again."; return; }

            // Success is judged by the engine's reported state, which State messages update during
            // the sign-in, and not by the result. The result only supplies the profiles to choose
            // from. A "cancelled" outcome is quiet.
            if (EngineStates.TryGetValue(service, out var signed) && signed == SignInState.SignedIn)
            {
                system.ActivateApp();
                ConnectFlow = new ConnectFlow(service, origin, result.Profiles, result.Preselected);
            }
            else if (result.Outcome != "cancelled") Notice = SignInWords.NotConnected(service);
        }
        finally { Connecting = null;  ConnectingFrom = null; this.SignInStep = null; }
        // Reached only when the engine answered. The early returns in the catch blocks skip this
        // refresh.
        await Refresh();
    }

    /// <summary>Cancel a sign-in in flight from the panel, the way the tray menu's Cancel does.</summary>
    public void CancelConnect() => Engine.CancelSignIn();

    /// <summary>The person names one of the profiles a sign-in offered; a locked one cannot be
    /// chosen.</summary>
    public void SelectProfile(string name)
    {
        // Only while choosing a profile; a name not offered or a locked profile is ignored.
        if (ConnectFlow is not { Stage: ConnectStage.ChooseProfile } flow) return;
        if (!flow.Profiles.Any(p => p.Name == name && !p.Locked)) return;

        ConnectFlow = flow with { Chosen = name, Error = null };
    }

    /// <summary>Record from the chosen profile: the engine saves it, and the flow says connected.</summary>
    public async Task RecordFromChosen()
    {
        // Ignored while a save is running or before a profile is chosen. The flow shows Saving
        // until the engine answers.
        if (ConnectFlow is not ({ Stage: ConnectStage.ChooseProfile } flow) || flow.Saving) return;
        if (flow.Chosen is not { } chosen) return;

        ConnectFlow = flow with { Saving = true, Error = null };
        ConnectFlow next;
        try { await Engine.ChooseProfile(flow.Service, chosen); next = flow with { Stage = ConnectStage.Done, Saving = false }; }
        catch (Exception)
        {
            next = flow with { Saving = false, Error = ConnectWords.ProfileNotSaved };
        }

        // Only the flow this answer belongs to takes it.
        if (ConnectFlow?.Service == flow.Service) ConnectFlow = next;
    }

    /// <summary>The connect window's Done.</summary>
    public void FinishConnect()
    {
        var flow = ConnectFlow;
        if (flow is null) return;
        ConnectFlow = null;
        if (flow.Origin == ConnectOrigin.Connect && !Onboarding) ShowTip = true;
    }

    /// <summary>
    /// The step moves to Checking before the engine is told, so the panel shows checking while the
    /// engine confirms. Without a connect in progress nothing happens.
    /// </summary>
    public void ConfirmSignIn()
    {
        if (Connecting is null) return;
        this.SignInStep = global::Broadcast.Core.SignInStep.Checking;
        Engine.ConfirmSignIn();
    }

    /// <summary>
    /// Handles three engine message kinds: Hello with capabilities, State with the full engine
    /// snapshot, and Event for single occurrences. Any other message is ignored.
    /// </summary>
    internal void Receive(EngineMessage message)
    {
        if (message is EngineMessage.Hello hello)
        {
            if (hello.Supported is { Count: > 0 } names) Supported = names;
            // Either check reporting the browser missing wins, because the engine's answer is
            // ANDed with the current value.
            ChromeIsInstalled = hello.ChromeInstalled && ChromeIsInstalled;
            return;
        }

        if (message is EngineMessage.State state)
        {
            EngineBusy = state.Value.Busy;
            var before = EngineStates;
            EngineStates = state.Value.Services;
            UploadWaiting = state.Value.UploadWaiting;
            var wasRecording = Current is not null;
            Current = state.Value.Current;

            // Every service reported signed in is remembered, and leaves letGo so a later sign-out
            // from elsewhere is reported again.
            var remembered = prefs.EverSignedIn.ToHashSet();
            foreach (var (service, signed) in state.Value.Services)
            {
                if (signed != SignInState.SignedIn) continue;
                remembered.Add(service);
                letGo.Remove(service);
            }
            // Preferences are written only when the remembered set actually changed.
            if (!remembered.SetEquals(prefs.EverSignedIn)) prefs.EverSignedIn = remembered;

            // Signed out from elsewhere: was signed in here, is not in the cloud, and was not let go here.
            var signedOut = state.Value.Services.Where(kv =>
                    kv.Value == SignInState.NeedsSignIn && before.TryGetValue(kv.Key, out var was) &&
                    was == SignInState.SignedIn &&
                    !CloudConnected(kv.Key) && !letGo.Contains(kv.Key))
                .Select(kv => kv.Key).Order().ToList();
            // For example, Hulu going from SignedIn to NeedsSignIn, not connected in the cloud and
            // not let go here, posts one notice. When several qualify, only the first in sorted
            // order is posted.
            if (signedOut.Count > 0) notifier.Post(new AppNotice.SignedOut(signedOut[0]));
            // Skipped on the first State (no earlier states) and while a connect is running,
            // because Connect refreshes when it ends.
            if (!SameStates(before, state.Value.Services) && before.Count > 0 && Connecting is null)
                _ = RefreshSoon();
            // Runs only when a recording starts or stops. The conditions are sent to the engine
            // again at those moments.
            if (wasRecording != (Current is not null))
            {
                _ = Refresh();        // history and the recorded library change with the job
                UpdateConditions();
            }
            UpdatePower();
            WatchPower();
            Notify(); return;
        }

        if (message is not EngineMessage.Event e) return;
        switch (e.Value.Type)
        {
            // The engine reports this device unpaired, so the account is removed as in a sign-out.
            case "unpaired":
                if (credential is not null) Forget();
                break;
            // Both job_finished cases post only when the person asked for notices; otherwise no
            // case matches and the event is dropped.
            case "job_finished" when e.Value.Outcome is "ready" && NotifyWhenReady:
                if (e.Value.RecordingId is { } ready)
                    notifier.Post(new AppNotice.RecordingReady(e.Value.Title ?? "Your recording", ready));
                break;
            case "job_finished" when e.Value.Outcome is "failed" && NotifyWhenReady:
            {
                var service = e.Value.Service?.Name ?? "the service";
                notifier.Post(new AppNotice.RecordingFailed(e.Value.Title ?? "Your recording", RecordingFailure.Reason(e.Value.Error, service)));
                break;
            }
            // Steps for any service other than the one connecting, or step names SignInWords
            // doesn't know, are ignored.
            case "sign_in_step" when e.Value.Service is { } signingIn && signingIn == Connecting && SignInWords.StepOf(e.Value.Step) is { } nextStep:
                this.SignInStep = nextStep;
                break;
            // Only for the connecting service and a positive process id.
            case "sign_in_window" when e.Value.Service is { } stepService && stepService == connecting && e.Value.Pid is > 0:
                system.BringToFront(e.Value.Pid.Value);
                break;
        }
    }

    /// <summary>
    /// Same count, and every key in a is in b with the same value.
    /// </summary>
    static bool SameStates(IReadOnlyDictionary<ServiceId, SignInState> a, IReadOnlyDictionary<ServiceId, SignInState> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var other) && other == kv.Value);

    /// <summary>
    /// The two-second pause lets the server catch up with a change the engine has just made.
    /// </summary>
    async Task RefreshSoon()
    {
        await Pause(TimeSpan.FromSeconds(2));
        await Refresh();
    }

    bool RecordsHere(ServiceId service) => ServiceRows.SignsInHere(service, Me, Supported);

    IEnumerable<QueueItem> AllQueued => RecordingNow.Concat(Queue?.Queued ?? []);

    /// <summary>
    /// An update may install only when nothing records or is busy, no connect is running, nothing
    /// of this PC's starts soon, nothing plays, and offline copies are idle. With no offline
    /// library, that part counts as idle.
    /// </summary>
    public bool UpdateCanInstall =>
        Current is null && !EngineBusy && Connecting is null
        && !StartingSoon.Any(AllQueued, Now(), RecordsHere) && !Playing && Offline?.Busy != true;

    /// <summary>
    /// Set by the player surface. It holds back UpdateCanInstall while something plays.
    /// </summary>
    public bool Playing { get; set; }

    /// <summary>Keeps the PC awake while it records, and, as the person chose, while something
    /// of its own starts soon.</summary>
    void UpdatePower()
    {
        // Nothing counts as starting soon while signed out or asleep.
        var soon = SignedIn && !asleep && StartingSoon.Any(AllQueued, Now(), RecordsHere);
        var keep = PowerWants.KeepAwake(SignedIn && current is not null && !asleep, KeepAwake, soon);
        // The system is called only on a real change of the wanted value.
        if (keep == keepingAwake) return;
        keepingAwake = keep;
        system.SetKeepAwake(keep);
    }

    /// <summary>Measures the battery against the job while one is recording, and says once per
    /// recording when the charger can't keep up.</summary>
    void WatchPower()
    {
        laptop = system.IsLaptop;
        displays = system.DisplayCount;
        // The keep-open notice is posted once ever, recorded in preferences, the first time there
        // is a lid line to show.
        if (KeepOpenLine is not null && !prefs.KeepOpenShown) { prefs.KeepOpenShown = true; notifier.Post(new AppNotice.KeepOpen()); }

        var recording = SignedIn && current is not null && !asleep;
        var draining = drainWatch.Sample(Now(), system.BatteryPercent, system.OnACPower, recording);
        PowerDraining = draining;
        // Posted once per recording id. drainNotified keeps a draining recording from posting
        // again on each sample.
        if (!draining || current?.RecordingId is not { } id || drainNotified == id) return;
        drainNotified = id;
        notifier.Post(new AppNotice.PowerDrain());
    }

    /// <summary>The machine's power-saving state or network changed: a network that came back
    /// refreshes, and the engine is told the new conditions.</summary>
    public void SystemChanged(bool energySaver, NetworkState network)
    {
        // The transition only.
        var backOnline = !this.network.Online && network.Online;
        this.energySaver = energySaver;
        this.network = network;
        // Fires only on the offline-to-online transition. It starts a refresh that is not awaited,
        // ahead of the conditions and power updates.
        if (backOnline) _ = Refresh();
        UpdateConditions();
        UpdatePower();
        WatchPower();
    }

    /// <summary>Tells the engine the conditions it records under.</summary>
    void UpdateConditions()
    {
        Conditions = ConditionRules.Conditions(energySaver, network);
        Engine.SetConditions(Conditions);
    }

    /// <summary>
    /// asleep goes up first so UpdatePower holds nothing. The wake timer is set from NextWake
    /// before the engine is told.
    /// </summary>
    public async Task SystemWillSleep()
    {
        asleep = true;
        keepingAwake = false;
        system.SetKeepAwake(false);
        drainWatch.Reset();
        PowerDraining = false;
        system.SetWakeTimer(NextWake());
        await Engine.SystemWillSleep();
    }

    /// <summary>When to wake the PC for the next recording of its own — null when the person
    /// turned that off or the PC is not plugged in.</summary>
    public DateTimeOffset? NextWake()
    {
        // Signed out, waking turned off, or running on battery all give null, which clears any
        // wake.
        if (!SignedIn || !WakeToRecord || !system.OnACPower) return null;
        return WakePlan.Next(AllQueued, Now(), RecordsHere);
    }

    /// <summary>Awake again: the wake timer is cleared and the engine is told.</summary>
    public async Task SystemDidWake()
    {
        // The timer is cleared before the engine is told, then the power hold is re-evaluated and
        // a refresh is awaited.
        asleep = false;
        system.SetWakeTimer(null);
        await Engine.SystemDidWake();
        UpdatePower();
        await Refresh();
    }

    /// <summary>
    /// Each change cancels the previous search and moves the generation. Whitespace-only text
    /// returns to Home but keeps what was typed; any other text shows Results, closes an open
    /// title, and starts the debounced search.
    /// </summary>
    public void QueryChanged()
    {
        searchCancel?.Cancel();
        searchGeneration++;
        if (Notice != Unreachable) Notice = null;
        var text = Query.Trim();
        if (text.Length == 0) { ClearSearch(keepQuery: true); return; }
        Page = PanelPage.Results;
        Show = null;
        Movie = null;
        var at = searchGeneration;
        var cancel = new CancellationTokenSource();
        searchCancel = cancel;
        _ = DebouncedSearch(text, at, cancel.Token);
    }

    /// <summary>
    /// Two checks after the wait: the token covers a later call's cancel, and the generation covers
    /// any newer search.
    /// </summary>
    async Task DebouncedSearch(string text, int generation, CancellationToken ct)
    {
        await Pause(SearchDebounce);
        if (ct.IsCancellationRequested || generation != searchGeneration) return;
        await Search(text, generation, ct);
    }

    /// <summary>
    /// Callers that don't pass a generation search as the current one. An answer is shown only if
    /// no newer search began and Query still trims to the same text.
    /// </summary>
    internal async Task Search(string text, int? generation = null, CancellationToken ct = default)
    {
        var api = Api;
        if (api is null) return;
        var gen = generation ?? searchGeneration;
        Searching = true;
        try
        {
            var response = await api.Search(text, ct);
            if (gen != searchGeneration || text != Query.Trim()) return;
            OpenCollection = null;
            Results = SearchRows.Rows(response, Yours, Now());
            Selection = Results.Count != 0 ? 0 : null;
            ReachedApi();
        }
        catch (Exception error)
        {
            if (gen != searchGeneration) return;
            Report(error);
        }
        finally
        {
            // Only the current search clears the spinner; ClearSearch or a newer search has
            // already set it.
            if (gen == searchGeneration) Searching = false;
        }
    }

    /// <summary>
    /// When RequestError returns null the previous notice is kept, so an error it chooses to ignore
    /// changes nothing.
    /// </summary>
    void Report(Exception error)
    {
        var message = Words.RequestError(error);
        if (message is not null) Notice = message;
        // Going offline depends on the notice being the unreachable text, whichever path put it
        // there.
        if (Notice == Unreachable && Online) { Online = false; Notify(); }
    }

    void ReachedApi()
    {
        if (Notice == Unreachable) Notice = null;
        if (!Online) { Online = true; Notify(); }
    }

    /// <summary>
    /// Counts only entries whose status is exactly "connected".
    /// </summary>
    internal bool CloudConnected(ServiceId service)
        => Me?.ConnectedServices.Any(c => c.Service == service && c.Status == "connected") == true;

    /// <summary>The person's services: connected in the cloud, then signed in here, then the
    /// rest they selected.</summary>
    internal IReadOnlyList<ServiceId> Yours
    {
        get
        {
            // For example, cloud [Hulu], DisneyPlus signed in here, and DisneyPlus selected give
            // [Hulu, DisneyPlus], with no repeats.
            var cloud = (Me?.ConnectedServices ?? []).Where(c => c.Status == "connected").Select(c => c.Service).ToList();
            var here = EngineStates.Where(kv => kv.Value == SignInState.SignedIn).Select(kv => kv.Key).Order()
                .Where(s => !cloud.Contains(s));
            var connected = cloud.Concat(here).ToList();
            return [.. connected, .. (Me?.SelectedServices ?? []).Where(s => !connected.Contains(s))];
        }
    }

    /// <summary>
    /// Also moves the generation and cancels any search, so a late answer can't bring results back.
    /// A caller can keep the typed text.
    /// </summary>
    public void ClearSearch(bool keepQuery = false)
    {
        searchCancel?.Cancel();
        searchGeneration++;
        Searching = false;
        if (!keepQuery) Query = "";
        Results = [];
        OpenCollection = null;
        resultsBefore = [];
        Selection = null;
        Show = null;
        Movie = null;
        ConfirmRecordAll = null;
        Page = PanelPage.Home;
    }

    /// <summary>
    /// Clamps to the list. With five results, null plus 1 gives 0, 4 plus 1 stays 4, and 0 minus 1
    /// stays 0.
    /// </summary>
    public void MoveSelection(int by)
    {
        if (Page != PanelPage.Results || Results.Count == 0) return;
        var next = (Selection ?? -1) + by;
        Selection = Math.Max(0, Math.Min(Results.Count - 1, next));
    }

    public async Task ActivateSelection()
    {
        // A missing or out-of-range selection does nothing.
        if (Page != PanelPage.Results || Selection is not { } index || index < 0 || index >= Results.Count) return;
        await Activate(Results[index]);
    }

    /// <summary>
    /// Unavailable rows do nothing, and an airing already scheduled matches no case and does
    /// nothing.
    /// </summary>
    public async Task Activate(ResultRow row)
    {
        if (row.Unavailable) return;
        switch (row.Action)
        {
            case ResultRow.RowAction.OpenTitle:
                await OpenRow(row);
                break;
            // Scheduled airings match no case and do nothing.
            case ResultRow.RowAction.Airing { Scheduled: false } airing:
                await RecordAiring(row, airing.Id);
                break;
            case ResultRow.RowAction.Collection collection:
                await ShowCollection(row, collection.Id);
                break;
        }
    }

    public async Task RecordAiring(ResultRow row, string id)
    {
        var api = Api;
        // A row already recorded this session is not sent again.
        if (api is null || added.Contains(row.Id)) return;
        try
        {
            await api.RecordAiring(id);
            added.Add(row.Id);
            Notice = ScheduledMessage;
            await Refresh();
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// The previous results are kept so CloseCollection can put them back, then the collection's
    /// films replace them and the first one is selected.
    /// </summary>
    async Task ShowCollection(ResultRow row, string id)
    {
        var api = Api;
        if (api is null) return;
        try
        {
            var collection = await api.Collection(id);
            resultsBefore = Results;
            OpenCollection = row.Name;
            Results = SearchRows.Films(collection, row.Name, Yours);
            Selection = Results.Count != 0 ? 0 : null;
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Restores the results the collection replaced and selects the first, or none when they are
    /// empty.
    /// </summary>
    public void CloseCollection()
    {
        if (OpenCollection is null) return;
        OpenCollection = null;
        Results = resultsBefore;
        resultsBefore = [];
        Selection = Results.Count != 0 ? 0 : null;
    }

    async Task OpenRow(ResultRow row)
    {
        var api = Api;
        if (api is null) return;
        try
        {
            TitleResponse titlePage;
            if (row.TitleId is { } titleId) titlePage = await api.Title(titleId);
            else
            {
                // A row without a title id is resolved from its pick, and the id that comes back
                // is written into the row so the next open fetches by id.
                var opened = await api.OpenTitle(row.Pick);
                titlePage = opened.Page;
                SetTitleId(row.Id, opened.TitleId);
            }
            ShowTitlePage(titlePage, added.Contains(row.Id));
            // Back from a title opened here returns to the results.
            backToHome = false;
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Opened from outside the results, so Back goes Home.
    /// </summary>
    public async Task OpenTitle(string titleId)
    {
        var api = Api;
        if (api is null) return;
        try
        {
            ShowTitlePage(await api.Title(titleId), false);
            backToHome = true;
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Caches the page for season switches and rebuilds, then shows it as a movie or a show and
    /// starts watching it if anything is live.
    /// </summary>
    void ShowTitlePage(TitleResponse titlePage, bool added)
    {
        pages[titlePage.Title.Id] = titlePage;
        if (titlePage.Title.Type == TitleType.Movie)
        {
            var moviePage = MoviePage.From(titlePage, Queue, Now());
            // A movie recorded from its result row shows Queued even when the page itself knows
            // nothing yet.
            if (moviePage.State == MoviePage.MovieState.None && added)
                moviePage = moviePage with { State = MoviePage.MovieState.Queued };
            Movie = moviePage;
            Show = null;
            Page = PanelPage.Movie;
        }
        else
        {
            Show = ShowPage.From(titlePage, null, Queue, Now());
            Movie = null;
            Page = PanelPage.Show;
        }
        WatchTitle();
    }

    /// <summary>
    /// Swaps in a new list so Set sees a different reference and raises Changed.
    /// </summary>
    void SetTitleId(string rowId, string titleId)
    {
        var rows = Results.ToList();
        var index = rows.FindIndex(r => r.Id == rowId);
        if (index < 0) return;
        rows[index] = rows[index] with { TitleId = titleId };
        Results = rows;
    }

    /// <summary>
    /// The card changes at once to a pending one (empty recording id), then the queue and title are
    /// reloaded. Rebuild keeps that card until the queue has a real one.
    /// </summary>
    public async Task RecordEpisode(string episodeId)
    {
        var api = Api;
        if (api is null || Show is not { } showPage) return;
        var failed = showPage.Episodes.FirstOrDefault(e => e.Id == episodeId)?.Status?.State == RecordCard.Kind.Failed;
        // An episode already added this session is sent again only when its last attempt failed.
        if (added.Contains(episodeId) && !failed) return;
        try
        {
            await api.Record(showPage.TitleId, episodeId);
            added.Add(episodeId);
            // Applied only if the same title is still open after the await.
            Show = Show is { } open && open.TitleId == showPage.TitleId
                ? open with
                {
                    Episodes = open.Episodes
                        .Select(e => e.Id == episodeId ? e with { Added = true, Status = RecordCards.Pending(Queue, null, Now(), null) } : e)
                        .ToList(),
                }
                : Show;
            await Refresh();
            await ReloadTitle();
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// On success the new-episodes switch turns on without waiting for the server's copy, and the
    /// added line is shown.
    /// </summary>
    public async Task RecordNewEpisodes()
    {
        var api = Api;
        if (api is null || Show is not { } showPage) return;
        try
        {
            await api.RecordNewEpisodes(showPage.TitleId);
            Show = Show is { } open ? open with { NewEpisodesOn = true } : null;
            Notice = AddedMessage;
            await Refresh();
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// A season is fetched only when the cached page has none of its episodes, and those episodes
    /// are appended to the cache. The shown page changes only if the same title is still open.
    /// </summary>
    public async Task ChooseSeason(int season)
    {
        var api = Api;
        if (api is null || Show is not { } showPage || !pages.TryGetValue(showPage.TitleId, out var title)) return;
        if (!title.Episodes.Any(e => e.Season == season))
        {
            try
            {
                var more = await api.Season(showPage.TitleId, season);
                title = title with { Episodes = [.. title.Episodes, .. more.Episodes] };
                pages[showPage.TitleId] = title;
            }
            catch (Exception error) { Report(error); return; }
        }
        if (Show?.TitleId != showPage.TitleId) return;
        Show = ShowPage.From(title, season, Queue, Now());
    }

    /// <summary>
    /// Recording is allowed when the movie has no state, or when its card shows a failure.
    /// </summary>
    public async Task RecordMovie()
    {
        var api = Api;
        if (api is null || Movie is not { } moviePage) return;
        if (moviePage.State != MoviePage.MovieState.None && moviePage.Card?.State != RecordCard.Kind.Failed) return;
        try
        {
            await api.Record(moviePage.TitleId, null);
            Movie = Movie is { } open
                ? open with { State = MoviePage.MovieState.Queued, Card = RecordCards.Pending(Queue, moviePage.RuntimeSeconds, Now(), null) }
                : null;
            // The matching result row, if any, is marked added so search shows it.
            var row = Results.FirstOrDefault(r => r.TitleId == moviePage.TitleId);
            if (row is not null) added.Add(row.Id);
            await Refresh();
            await ReloadTitle();
        }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// A 409 with code confirm_required asks first: the counts are stored, with 0 episodes and 1
    /// hour when missing, and the panel calls again with confirmed set.
    /// </summary>
    public async Task RecordAll(bool confirmed = false)
    {
        var api = Api;
        if (api is null || Show is not { } showPage) return;
        ConfirmRecordAll = null;
        try
        {
            await api.RecordAll(showPage.TitleId, confirmed);
            Show = Show is { } open ? open with { AllOn = true, NewEpisodesOn = true } : null;
            Notice = AddedMessage;
            await Refresh();
        }
        catch (ApiException asked) when (asked.Status == 409 && asked.Code == "confirm_required")
        {
            ConfirmRecordAll = (asked.Episodes ?? 0, asked.Hours ?? 1);
        }
        catch (Exception error) { Report(error); }
    }

    public void WatchInBrowser(string recordingId) => system.Open(Config.WatchUrl(recordingId));

    /// <summary>
    /// A playable offline copy plays with no network. Otherwise a stream link is requested; a 401
    /// falls back to the browser, and any other error becomes a notice.
    /// </summary>
    public async Task WatchHere(WatchRequest request)
    {
        if (Offline?.Playable(request.RecordingId) ?? false)
        {
            PlaySaved(request.RecordingId);
            return;
        }
        var api = Api;
        if (api is null) return;
        var at = generation;
        Notice = null;
        try
        {
            var link = await api.StartPlayback(request.RecordingId);
            if (at != generation) return;
            WatchRequested?.Invoke(new WatchSession(request, link, StreamPlayback.Start(link)));
        }
        catch (ApiException refused) when (refused.Status == 401)
        {
            WatchInBrowser(request.RecordingId);
        }
        catch (Exception error)
        {
            if (at != generation) return;
            Notice = StreamPlayback.Failure(error);
            Notify();
        }
    }

    /// <summary>
    /// Null when signed out or when the request fails, with the reason swallowed.
    /// </summary>
    public async Task<PlaybackLink?> NextPlaybackLink(string recordingId)
    {
        var api = Api;
        if (api is null) return null;
        try { return await api.StartPlayback(recordingId); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Positions that are not finite or not above zero are not sent, and a failed send is dropped.
    /// </summary>
    public async Task StreamPosition(string recordingId, double seconds)
    {
        var api = Api;
        if (api is null || !double.IsFinite(seconds) || seconds <= 0) return;
        try { await api.SavePosition(recordingId, seconds); }
        catch (Exception) { }
    }

    /// <summary>
    /// Cancels any current watcher and starts a new one only while a card on the open title is
    /// live.
    /// </summary>
    void WatchTitle()
    {
        titleWatch?.Cancel();
        if (!TitleIsLive()) return;
        var watch = titleWatch = new CancellationTokenSource();
        _ = Loop(Movie?.TitleId ?? Show?.TitleId, watch.Token);
    }

    /// <summary>
    /// Every 15 seconds it reloads the title without restarting itself. It stops on cancel, when
    /// another title is open, or once nothing is live.
    /// </summary>
    async Task Loop(string? id, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await TitlePause(TitleWatchEvery);
            if (stop.IsCancellationRequested || (Movie?.TitleId ?? Show?.TitleId) != id) return;
            await ReloadTitle(watch: false);
            if (!TitleIsLive()) return;
        }
    }

    bool TitleIsLive()
        => (Movie?.Card?.Live ?? false) || (Show?.Episodes.Any(e => e.Status?.Live ?? false) ?? false);

    /// <summary>
    /// Fetches the open title again and merges it with the cached page. Errors are swallowed. With
    /// watch set it then restarts the watcher, which Loop avoids by passing false.
    /// </summary>
    async Task ReloadTitle(bool watch = true)
    {
        var api = Api;
        if (api is null) return;
        var id = Movie?.TitleId ?? Show?.TitleId;
        if (id is null) return;
        try
        {
            var fresh = await api.Title(id);
            if ((Movie?.TitleId ?? Show?.TitleId) != id) return;
            if (pages.TryGetValue(id, out var known))
            {
                var newer = fresh;
                // Cached episodes missing from the fresh page, such as other seasons, are
                // appended. A fresh page of season 2 plus cached seasons 1 and 2 keeps season 1
                // from the cache.
                fresh = newer with { Episodes = [.. newer.Episodes, .. known.Episodes.Where(e => newer.Episodes.All(f => f.Id != e.Id))] };
            }
            pages[id] = fresh;
            Rebuild();
        }
        catch (Exception) { }
        if (watch) WatchTitle();
    }

    /// <summary>Rebuilds the open title from the page it came from and the queue now, keeping a
    /// card the app put there itself until the queue has one.</summary>
    void Rebuild()
    {
        // The movie keeps its pending card while the queue has none for it. A real card, or no
        // pending one, takes the fresh page as is.
        if (Movie is { } moviePage && pages.TryGetValue(moviePage.TitleId, out var title))
        {
            var fresh = MoviePage.From(title, Queue, Now());
            Movie = fresh.Card is not null || !IsPending(moviePage.Card)
                ? fresh
                : fresh with { State = moviePage.State, Card = moviePage.Card };
            return;
        }
        if (Show is { } showPage && pages.TryGetValue(showPage.TitleId, out var showTitle))
        {
            var fresh = ShowPage.From(showTitle, showPage.Season, Queue, Now());
            var before = showPage.Episodes.ToDictionary(e => e.Id);
            // Switches turned on here stay on, and each episode without a fresh status keeps a
            // pending card it had before.
            Show = fresh with
            {
                NewEpisodesOn = showPage.NewEpisodesOn || fresh.NewEpisodesOn,
                AllOn = showPage.AllOn || fresh.AllOn,
                Episodes = fresh.Episodes
                    .Select(e => e.Status is not null || !before.TryGetValue(e.Id, out var was) || !IsPending(was.Status)
                        ? e
                        : e with { Added = true, Status = was.Status })
                    .ToList(),
            };
        }
    }

    public void OpenOnWeb()
    {
        if ((Movie?.TitleId ?? Show?.TitleId) is { } id) system.Open(Config.TitleUrl(id));
    }

    public void OpenAccount() => system.Open(Config.AccountUrl);

    /// <summary>
    /// Stops the title watcher. The page falls back to Home with no results or when the title came
    /// from outside the search, and otherwise to Results.
    /// </summary>
    public void Back()
    {
        titleWatch?.Cancel();
        Show = null;
        Movie = null;
        ConfirmRecordAll = null;
        Page = Results.Count == 0 || backToHome ? PanelPage.Home : PanelPage.Results;
        backToHome = false;
    }

    /// <summary>
    /// Null when the app was built without offline saving; every offline method then does nothing.
    /// </summary>
    public OfflineLibrary? Offline { get; }

    /// <summary>
    /// Raised by PlaySaved with a copy that is playable now.
    /// </summary>
    public event Action<OfflineCopy>? PlayRequested;

    /// <summary>
    /// Needs an offline library, a credential and a client. A problem is shown as title and message
    /// joined by ". ", and an answer for a signed-out account is dropped.
    /// </summary>
    public async Task SaveToPc(LibraryRecording recording)
    {
        if (Offline is not { } offline || credential is not { } signedIn || Api is not { } api) return;
        var at = generation;
        Notice = null;
        var problem = await offline.Save(api, signedIn.RecorderId, recording, Online);
        if (at != generation) return;
        if (problem is not null) Notice = problem.Title + ". " + problem.Message;
        Notify();
    }

    /// <summary>
    /// The client is passed only while online; offline, the library is given null.
    /// </summary>
    public async Task RemoveFromPc(string recordingId)
    {
        if (Offline is not { } offline || credential is not { } signedIn) return;
        await offline.Remove(Online ? Api : null, signedIn.RecorderId, recordingId);
    }

    /// <summary>
    /// Checked in this order: a playable copy plays; then a plan that has ended explains itself;
    /// then an expired copy does. Any other unplayable case stays silent.
    /// </summary>
    public void PlaySaved(string recordingId)
    {
        var copy = Offline?.Copy(recordingId);
        if (copy is null) return;
        if (Offline!.Playable(recordingId))
        {
            PlayRequested?.Invoke(copy);
            return;
        }
        if (Offline.PlanOver)
        {
            Notice = OfflineRules.PlanOver.Title + ". " + OfflineRules.PlanOver.Message;
            Notify();
            return;
        }
        if (OfflineRules.Current(copy, Offline.Clock) == OfflineState.Expired)
        {
            Notice = OfflineRules.Expired.Title + ". " + OfflineRules.Expired.Message;
            Notify();
        }
    }

    public Task SavedPosition(string recordingId, double seconds)
        => Offline?.SavePosition(Online ? Api : null, recordingId, seconds) ?? Task.CompletedTask;

    /// <summary>
    /// Renews copies against the current plan; the plan counts as known only when Me just
    /// succeeded. Any removal is announced, positions are sent, and interrupted saves resume unless
    /// the plan has ended.
    /// </summary>
    async Task KeepSaved(UserApi api, bool planKnown)
    {
        if (Offline is not { } offline || credential is not { } signedIn) return;
        var at = generation;
        var removed = await offline.Renew(api, signedIn.RecorderId, Me?.Subscription, false, planKnown && Me is not null);
        if (at != generation) return;
        if (removed is not null) notifier.Post(new AppNotice.SavedRemoved(removed.Title, removed.Message));
        await offline.SendPositions(api);
        if (at != generation || offline.PlanOver) return;
        await offline.ResumeInterrupted(api, signedIn.RecorderId);
    }

    /// <summary>
    /// Needs download rights. A second call for the same recording reveals the file when it is done
    /// and otherwise does nothing.
    /// </summary>
    public async Task Download(LibraryRecording recording)
    {
        var api = Api;
        if (api is null || !CanDownload) return;
        if (Downloads.TryGetValue(recording.Id, out var progress))
        {
            if (progress is DownloadProgress.Done done) system.Reveal(done.File);
            return;
        }
        Downloads[recording.Id] = new DownloadProgress.Preparing();
        Notice = null;
        Notify();
        try
        {
            var download = await api.RequestDownload(recording.Id);
            var waited = TimeSpan.Zero;
            while (download.State == "preparing")
            {
                // Polls every 5 seconds for up to 90 minutes, which is 1080 polls, then fails as
                // timed out.
                if (waited >= DownloadPrepareLimit) throw new ApiException(0, "timed_out", null, null);
                await Pause(DownloadPoll);
                waited += DownloadPoll;
                download = await api.Download(download.Id);
            }
            // Anything but ready with an absolute URL fails, using the server's state as the error
            // code.
            if (download.State != "ready" || download.Url is null || !Uri.TryCreate(download.Url, UriKind.Absolute, out var url))
                throw new ApiException(0, download.State, null, null);
            var folder = system.DownloadsFolder;
            Directory.CreateDirectory(folder);
            // A unique name in the downloads folder keeps an existing file from being overwritten.
            var file = DownloadFiles.Unique(download.FileName, folder, null);
            Downloads[recording.Id] = new DownloadProgress.Downloading(0);
            Notify();
            var id = recording.Id;
            await files.Download(url, file, fraction =>
            {
                // Progress counts only while the entry is still downloading, so a late callback
                // can't overwrite Done or bring back a removed entry.
                if (Downloads.TryGetValue(id, out var now) && now is DownloadProgress.Downloading)
                {
                    Downloads[id] = new DownloadProgress.Downloading(fraction);
                    Notify();
                }
            }, default);
            Downloads[recording.Id] = new DownloadProgress.Done(file);
            var saved = DownloadedFile.From(recording, file);
            Downloaded = saved;
            notifier.Post(new AppNotice.Downloaded(saved.Name, file));
            Notify();
        }
        catch (Exception error)
        {
            // The entry is removed so the recording can be tried again. A cancellation shows no
            // notice.
            Downloads.Remove(recording.Id);
            if (!Words.IsCancellation(error)) Notice = Words.DownloadError(error);
            Notify();
        }
    }

    public void RevealDownload(DownloadedFile item) => system.Reveal(item.File);

    /// <summary>
    /// Added either on the page itself or earlier this session.
    /// </summary>
    public bool IsAdded(ShowPage.EpisodeRow episode) => episode.Added || added.Contains(episode.Id);

    public bool IsAdded(ResultRow row) => added.Contains(row.Id);

    /// <summary>Whether a card is one the app put there itself, before the queue has a recording for it.</summary>
    internal static bool IsPending(RecordCard? card) => card is not null && card.RecordingId == "";
}
