namespace Broadcast.Core;

/// <summary>
/// Runs one copy of the recorder and keeps it running.
/// </summary>
public sealed class EngineClient : IEngine
{
    /// <summary>The exit code meaning another copy is already running.</summary>
    public const int AlreadyRunning = 3;

    readonly EngineLocation location;
    readonly Uri apiUrl;
    /// <summary>
    /// Child output, child exits, restarts and reply timeouts all come back through post, so the
    /// fields below are changed on whatever thread post runs them on.
    /// </summary>
    readonly Action<Action> post;
    readonly Action<string> log;

    IEngineTransport? transport;
    EngineState? lastState;
    DeviceCredential? credential;
    /// <summary>
    /// No hold, no abort, uploads allowed: what the first launch sends unless SetConditions changed
    /// it.
    /// </summary>
    EngineConditions conditions = new(null, false, true);
    bool stopping;
    int failures;
    /// <summary>
    /// Keeps a second restart timer from stacking on one already waiting.
    /// </summary>
    bool reconnectScheduled;

    /// <summary>
    /// Ids only grow, so a late reply can never match a newer request.
    /// </summary>
    int nextId = 1;
    readonly Dictionary<int, TaskCompletionSource<EngineMessage.Reply>> waiting = [];

    public EngineClient(EngineLocation location, Uri apiUrl, Action<Action> post, Action<string>? log = null)
    {
        this.location = location;
        this.apiUrl = apiUrl;
        this.post = post;
        this.log = log ?? (_ => { });
    }

    /// <summary>
    /// Starts a recorder. Overridable only so tests can supply a fake process
    /// and exercise the restart and wake paths without spawning anything.
    /// </summary>
    internal Func<EngineLocation, Uri, Action<string>, Action<int>, IEngineTransport>
        StartChild = (l, u, line, exit) => ChildTransport.Start(l, u, line, exit);

    /// <summary>
    /// Waits between restarts. Overridable so tests don't sit through real
    /// backoffs.
    /// </summary>
    internal Func<TimeSpan, Task> Pause = Task.Delay;

    /// <summary>
    /// Starts the recorder and sends it the token, the conditions and a state request.
    /// </summary>
    void Launch()
    {
        if (transport is not null || stopping)
            return;

        // The exit callback reads child when it runs, not when it is created, so it sees this
        // transport and ChildExited can drop exits from replaced children.
        IEngineTransport? child = null;
        child = StartChild(
            location,
            apiUrl,
            line => post(() => ReceiveLine(line)),
            code => post(() => ChildExited(child, code)));

        // A failed start counts as a failure and retries with backoff.
        if (child is null)
        {
            ScheduleRestart();
            return;
        }

        transport = child;
        // The token and conditions go first, so the state asked for last is computed with both in
        // place.
        Send(EngineRequest.Token(credential));
        Send(EngineRequest.Conditions(conditions));
        Send(EngineRequest.State());
    }

    void ChildExited(IEngineTransport? child, int code)
    {
        // A stale callback from an engine we already replaced.
        if (child is not null && child != transport)
            return;

        transport = null;
        // Replies from the dead child can't arrive, so everything still waiting fails now.
        FailWaiters();

        // Nothing is recording or uploading once the recorder is gone.
        if (lastState is { } last && (last.Current is not null || last.Busy || last.UploadWaiting))
            Message?.Invoke(new EngineMessage.State(lastState = last with
            {
                Current = null,
                Busy = false,
                UploadWaiting = false
            }));

        // After Stop the exit is final; no restart.
        if (stopping)
            return;

        log(code == AlreadyRunning
            ? "another engine is running; trying again"
            : $"engine exited ({code}); starting it again");
        ScheduleRestart();
    }

    /// <summary>
    /// Answers every request that can no longer be answered. A sign-in waiting
    /// on the progress it asked for must end rather than leave its window
    /// stuck on a spinner.
    /// </summary>
    void FailWaiters()
    {
        foreach (var (_, completion) in waiting)
            completion.TrySetException(new EngineFailure("The recorder stopped. Try again."));
        waiting.Clear();
    }

    /// <summary>
    /// Restarts with backoff. A recorder that won't start forever would
    /// otherwise spin, and one that keeps dying should slow down, not hammer.
    /// </summary>
    void ScheduleRestart()
    {
        if (reconnectScheduled)
            return;
        reconnectScheduled = true;
        failures++;
        // Worked numbers: failures 1, 2, 3, 4 wait 2, 4, 8, 16 seconds; from 5 on, 2^5 = 32 is
        // capped to 30.
        var delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(failures, 5))));
        _ = RestartLater(delay);
    }

    async Task RestartLater(TimeSpan delay)
    {
        await Pause(delay);
        post(() =>
        {
            // Cleared before Launch so a launch that fails again can schedule the next restart.
            reconnectScheduled = false;
            if (!stopping)
                Launch();
        });
    }

    /// <summary>Applies one line from the recorder.</summary>
    /// <remarks>
    /// Internal rather than private only so tests can drive a client without a
    /// process behind it. Production reaches it through the transport.
    /// </remarks>
    internal void ReceiveLine(string line)
    {
        var message = EngineMessage.Parse(line);
        if (message is null)
            return;

        switch (message)
        {
            case EngineMessage.Reply reply:
                // A reply whose waiter already timed out or failed is dropped here but still
                // raised as a Message.
                if (waiting.Remove(reply.Id, out var completion))
                {
                    if (reply.Ok)
                        completion.TrySetResult(reply);
                    else
                        completion.TrySetException(
                            new EngineFailure(reply.Message ?? "That didn't work.", refused: true));
                }
                break;

            case EngineMessage.Log log:
                this.log(log.Text);
                break;

            case EngineMessage.State { Value: var value }:
                // A working recorder resets the backoff, so a later crash restarts after 2 seconds
                // again.
                failures = 0;
                lastState = value;
                break;

            case EngineMessage.Hello:
                failures = 0;
                break;
        }

        Message?.Invoke(message);
    }

    /// <summary>
    /// Dropped when no recorder runs; Launch resends the token and conditions on start.
    /// </summary>
    void Send(string line) => transport?.Send(line);

    /// <summary>Sends a request and waits for the reply carrying its id.</summary>
    /// <remarks>
    /// <paramref name="waits"/> is for requests the user answers on
    /// their own time, like choosing which signed-in profile to use. It can
    /// sit open as long as they're deliberating; cancelling, leaving the panel
    /// or the recorder stopping is what ends it, not a timer.
    /// </remarks>
    Task<EngineMessage.Reply> Ask(Func<int, string> make, bool waits = false)
    {
        // Fails at once rather than waiting out ReplyLimit for a reply that can't come.
        if (transport is null)
            return Task.FromException<EngineMessage.Reply>(
                new EngineFailure("The recorder isn't running. Try again in a moment."));

        var id = nextId++;
        var completion = new TaskCompletionSource<EngineMessage.Reply>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        waiting[id] = completion;
        Send(make(id));
        if (!waits)
            _ = Expire(id, completion);
        return completion.Task;
    }

    /// <summary>How long a button waits before saying the recorder didn't answer.</summary>
    internal TimeSpan ReplyLimit = TimeSpan.FromSeconds(60);

    /// <summary>Waits out <see cref="ReplyLimit"/>. Overridable so tests don't sit it out.</summary>
    internal Func<TimeSpan, Task> ReplyWait = Task.Delay;

    async Task Expire(int id, TaskCompletionSource<EngineMessage.Reply> completion)
    {
        await ReplyWait(ReplyLimit);
        post(() =>
        {
            // Only fails the request if this same completion still waits under the id; an answered
            // or failed one was already removed.
            if (waiting.TryGetValue(id, out var current) && current == completion)
            {
                waiting.Remove(id);
                completion.TrySetException(
                    new EngineFailure("The recorder didn't answer. Try again."));
            }
        });
    }

    /// <inheritdoc/>
    public bool Connected => transport is not null;

    /// <inheritdoc/>
    public event Action<EngineMessage>? Message;

    /// <inheritdoc/>
    public void Start()
    {
        // Clears stopping so a stopped client can be started again.
        stopping = false;
        Launch();
    }

    /// <inheritdoc/>
    public void SetCredential(DeviceCredential? credential)
    {
        this.credential = credential;
        // Sent now if a recorder runs; otherwise Launch sends the stored credential. A null
        // credential still sends a token message.
        Send(EngineRequest.Token(credential));
    }

    /// <inheritdoc/>
    public void SetConditions(EngineConditions conditions)
    {
        // Record equality: unchanged conditions aren't resent.
        if (conditions == this.conditions)
            return;
        this.conditions = conditions;
        Send(EngineRequest.Conditions(conditions));
    }

    /// <inheritdoc/>
    public async Task<SignInResult> SignIn(ServiceId service, EngineWindowBounds window)
    {
        var reply = await Ask(id => EngineRequest.SignIn(id, service, window), waits: true);
        // A reply without an outcome counts as "closed".
        return new SignInResult(reply.Outcome ?? "closed", reply.Profiles, reply.Preselected);
    }

    /// <inheritdoc/>
    public Task ChooseProfile(ServiceId service, string name) =>
        Ask(id => EngineRequest.ChooseProfile(id, service, name));

    /// <inheritdoc/>
    public void CancelSignIn() => Send(EngineRequest.CancelSignIn());

    /// <inheritdoc/>
    public void ConfirmSignIn() => Send(EngineRequest.ConfirmSignIn());

    /// <inheritdoc/>
    public Task CheckSignIns() => Ask(EngineRequest.Check);

    /// <inheritdoc/>
    public Task SignOut() => Ask(EngineRequest.SignOut);

    /// <inheritdoc/>
    public Task Disconnect(ServiceId service) =>
        Ask(id => EngineRequest.Disconnect(id, service));

    /// <inheritdoc/>
    public async Task SystemWillSleep()
    {
        // The recorder may well stop answering before the reply arrives, and
        // the state event is the real signal, so a failure here changes nothing.
        try { await Ask(EngineRequest.Sleep); }
        catch (EngineFailure) { }
    }

    /// <inheritdoc/>
    public async Task SystemDidWake()
    {
        // Relaunches a missing recorder first; if it still isn't running, Ask fails and the
        // failure is swallowed below.
        if (transport is null)
            Launch();
        try { await Ask(EngineRequest.Wake); }
        catch (EngineFailure) { }
    }

    /// <inheritdoc/>
    public void Stop()
    {
        // Set before closing so the child's exit doesn't schedule a restart.
        stopping = true;
        Send(EngineRequest.Quit());
        transport?.Close();
        // With transport null, the closed child's later exit is stale and ignored, including the
        // state reset.
        transport = null;
        FailWaiters();
    }
}
