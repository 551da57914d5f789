using System.IO;

namespace Broadcast.Core;

/// <summary>
/// The app's offline copies: keep the store in step with its files, keep their
/// passes alive and their finished watching passed back, work out what the
/// library shows and what the player may play. No window is involved.
/// </summary>
public sealed class OfflineLibrary
{
    private readonly OfflineStore store;
    private readonly Func<DateTimeOffset> now;
    private OfflineStore.State state;
    private readonly HashSet<string> unsentRemoves;
    private readonly SemaphoreSlim line = new(1, 1);
    private readonly Dictionary<string, CancellationTokenSource> saving = new();
    private readonly Dictionary<string, Task> runs = new();
    /// <summary>
    /// Recordings with a pass request outstanding. Save and ResumeInterrupted skip them, so one
    /// recording never has two requests at once.
    /// </summary>
    private readonly HashSet<string> asking = [];
    /// <summary>
    /// RemoveAll bumps this. Awaited work captures it first and discards its result if it has
    /// moved, so an answer arriving after sign-out never writes into the cleared library.
    /// </summary>
    private int epoch;

    public event Action? Changed;

    public OfflineSaver Saver { get; }

    public OfflineLibrary(OfflineSaver saver, OfflineStore store, Func<DateTimeOffset>? now = null)
    {
        Saver = saver;
        this.store = store;
        this.now = now ?? (() => DateTimeOffset.Now);
        state = store.Load();
        unsentRemoves = store.LoadRemoves();
        // Copies left Queued or Saving by an earlier run cannot still be downloading. They fail
        // with Interrupted set so ResumeInterrupted may restart them; Set leaves the write to the
        // single Persist below.
        foreach (var c in state.Copies.Where(c => c.State is OfflineState.Queued or OfflineState.Saving).ToList())
            Set(c with { State = OfflineState.Failed, Progress = 0, Interrupted = true });
        // A saved copy whose files are missing, or cannot be checked, is dropped and its removal
        // queued for its pass.
        foreach (var c in state.Copies.Where(c => c.State == OfflineState.Saved && !Has(c.RecordingId)).ToList())
        {
            state = state with { Copies = state.Copies.Where(x => x.RecordingId != c.RecordingId).ToList() };
            unsentRemoves.Add(c.RecordingId);
        }
        try { saver.Sweep(state.Copies.Select(c => c.RecordingId)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        Persist();
        PersistRemoves();
    }

    private bool Has(string id) { try { return Saver.Has(id); } catch (Exception) { return false; } }

    /// <summary>The moment today, never earlier than the furthest moment seen.</summary>
    public DateTimeOffset Clock
    {
        get
        {
            var t = now();
            if (t > state.HighWater) state = state with { HighWater = t };
            return OfflineRules.PassClock(t, state.HighWater);
        }
    }

    public IReadOnlyList<OfflineCopy> Copies => OfflineRules.Sorted(state.Copies);
    public OfflineCopy? Copy(string recordingId) => state.Copies.FirstOrDefault(c => c.RecordingId == recordingId);
    public bool Full => state.Copies.Count >= OfflineRules.PerDevice;
    public bool PlanOver => OfflineRules.PlanEnded(state.Plan, Clock);
    /// <summary>Watchable on disk: its pass answers and the plan has not ended.</summary>
    public bool Playable(string recordingId) => OfflineRules.Playable(Copy(recordingId), Clock) && !PlanOver;
    /// <summary>True while the library must not be changed: a request is waiting on an answer, or a copy is still arriving.</summary>
    public bool Busy => asking.Count > 0 || state.Copies.Any(c => c.State is OfflineState.Queued or OfflineState.Saving);

    /// <summary>Removed copies whose pass is yet to be told.</summary>
    public IReadOnlyCollection<string> UnsentRemoves => unsentRemoves;

    /// <summary>Save a recording for offline watching.</summary>
    public async Task<OfflineNotice?> Save(UserApi api, string deviceId, LibraryRecording r, bool online = true)
    {
        if (state.Copies.Any(c => c.RecordingId == r.Id && c.State is OfflineState.Queued or OfflineState.Saving) || asking.Contains(r.Id)) return null;
        if (!online) return OfflineRules.Offline;
        var existing = Copy(r.Id);
        // An existing copy may be saved again on a full device; only a new copy needs a free
        // place.
        if (existing == null && Full) return OfflineRules.Limit;
        // The pending removal is withdrawn first so it is not sent against the pass about to be
        // made. It is put back if the request fails.
        var unsent = unsentRemoves.Remove(r.Id);
        if (unsent) PersistRemoves();
        var at = epoch;
        asking.Add(r.Id);
        OfflinePass pass;
        try { pass = await api.CreateOfflinePass(r.Id, deviceId); }
        catch (Exception ex)
        {
            // When the server refuses, a failed copy is dropped and its removal queued. Any other
            // error leaves the copy as it was.
            if (at == epoch && ex is ApiException && Copy(r.Id) is { State: OfflineState.Failed } gone)
            {
                await Drop(gone.RecordingId);
                unsentRemoves.Add(r.Id);
                PersistRemoves();
            }
            else if (at == epoch && unsent) { unsentRemoves.Add(r.Id); PersistRemoves(); }
            return OfflineRules.PassNotice(OfflineRules.PassError(ex));
        }
        finally { asking.Remove(r.Id); }
        if (at != epoch) return null;
        existing = Copy(r.Id);
        Put(new OfflineCopy
        {
            RecordingId = r.Id,
            TitleId = r.TitleId,
            Name = r.Title.Name,
            Service = r.Title.Service,
            Season = r.Episode?.Season,
            Episode = r.Episode?.Episode,
            EpisodeName = r.Episode?.Name,
            PosterUrl = r.Episode?.StillUrl ?? r.Title.BackdropUrl ?? r.Title.ArtworkUrl,
            DurationSeconds = r.DurationSeconds,
            State = OfflineState.Queued,
            SizeBytes = pass.SizeBytes ?? existing?.SizeBytes,
            PassExpiresAt = pass.ExpiresAt,
            AddedAt = existing?.AddedAt ?? now(),
            PositionSeconds = existing?.PositionSeconds ?? r.PositionSeconds
        });
        Start(api, deviceId, r.Id, pass);
        return null;
    }

    /// <summary>After a connection: for an interrupted save whose pass still
    /// answers, start it again. A copy whose pass is refused is no longer
    /// retried.</summary>
    public async Task ResumeInterrupted(UserApi api, string deviceId)
    {
        var at = epoch;
        foreach (var c in state.Copies.Where(c => c is { State: OfflineState.Failed, Interrupted: true }).ToList())
        {
            if (asking.Contains(c.RecordingId)) continue;
            asking.Add(c.RecordingId);
            OfflinePass pass;
            try { pass = await api.CreateOfflinePass(c.RecordingId, deviceId); }
            catch (ApiException)
            {
                if (at == epoch && Copy(c.RecordingId) is { State: OfflineState.Failed } gone)
                    Put(gone with { Interrupted = false });
                continue;
            }
            catch (Exception) { continue; }
            finally { asking.Remove(c.RecordingId); }
            if (at != epoch) return;
            var current = Copy(c.RecordingId);
            if (current is { State: OfflineState.Failed, Interrupted: true })
            {
                Put(current with { State = OfflineState.Queued, Progress = 0, Interrupted = false, PassExpiresAt = pass.ExpiresAt, SizeBytes = pass.SizeBytes ?? current.SizeBytes });
                Start(api, deviceId, c.RecordingId, pass);
            }
        }
    }

    private void Start(UserApi api, string deviceId, string id, OfflinePass pass)
    {
        var run = Run(api, deviceId, id, pass);
        // A run that completed synchronously has already passed its finally, so storing it would
        // leave an entry nothing removes.
        if (!run.IsCompleted) runs[id] = run;
    }

    private async Task Run(UserApi api, string deviceId, string id, OfflinePass pass)
    {
        // This is made before waiting on the line but only put in saving once the line is held.
        // StopRun therefore cannot cancel a run still waiting; that run finds its copy gone or
        // changed and returns.
        using var cancel = new CancellationTokenSource();
        await line.WaitAsync();
        try
        {
            var current = Copy(id);
            if (current is not { State: OfflineState.Queued }) return;
            saving[id] = cancel;
            Put(current with { State = OfflineState.Saving });
            // Both attempts share this, so a retry stays silent until its progress passes what was
            // already shown.
            var lastShown = 0d;
            long size;
            try
            {
                size = await Saver.Save(id, new Uri(pass.PlaylistUrl), p =>
                {
                    var latest = Copy(id);
                    if (latest is not { State: OfflineState.Saving }) return;
                    state = state with { Copies = state.Copies.Select(x => x.RecordingId == id ? latest with { Progress = p } : x).ToList() };
                    // Progress is kept in memory without saving. Changed fires per 1% step or at
                    // the end: after 0.30 was shown, 0.305 is silent and 0.312 fires.
                    if (p - lastShown >= 0.01 || p >= 1) { lastShown = p; Changed?.Invoke(); }
                }, cancel.Token);
            }
            catch (OfflineLinkException)
            {
                var fresh = await api.CreateOfflinePass(id, deviceId);
                size = await Saver.Save(id, new Uri(fresh.PlaylistUrl), p =>
                {
                    var latest = Copy(id);
                    if (latest is not { State: OfflineState.Saving }) return;
                    state = state with { Copies = state.Copies.Select(x => x.RecordingId == id ? latest with { Progress = p } : x).ToList() };
                    if (p - lastShown >= 0.01 || p >= 1) { lastShown = p; Changed?.Invoke(); }
                }, cancel.Token);
            }
            var finished = Copy(id);
            if (finished is { State: OfflineState.Saving })
                Put(finished with { State = OfflineState.Saved, Progress = 1, SizeBytes = size, SavedAt = now() });
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception)
        {
            var left = Copy(id);
            if (left is { State: OfflineState.Saving }) Put(left with { State = OfflineState.Failed, Progress = 0 });
        }
        finally
        {
            saving.Remove(id);
            runs.Remove(id);
            line.Release();
        }
    }

    private async Task StopRun(string id)
    {
        if (!saving.TryGetValue(id, out var cancel)) return;
        cancel.Cancel();
        // Waits for the run to end so its files are not deleted while still being written. The
        // run's errors are already handled inside it.
        if (runs.TryGetValue(id, out var run)) { try { await run; } catch (Exception) { } }
    }

    private async Task Drop(string id)
    {
        // The copy is removed and persisted before the run is stopped, so the run's own checks
        // find it gone and write nothing back.
        state = state with { Copies = state.Copies.Where(c => c.RecordingId != id).ToList() };
        Persist();
        Changed?.Invoke();
        await StopRun(id);
        DeleteFiles(id);
    }

    private void DeleteFiles(string id)
    {
        try { Saver.Remove(id); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Remove a saved copy: its files deleted, its space free again,
    /// the removal told to its pass. Persisted before the pass is told,
    /// so no lack of connection and no shutdown can lose the removal.</summary>
    public async Task Remove(UserApi? api, string deviceId, string recordingId)
    {
        await Drop(recordingId);
        // The removal reaches disk before any network call. If sending fails it stays queued for
        // Renew to send.
        unsentRemoves.Add(recordingId);
        PersistRemoves();
        if (api != null) await SendRemoves(api, deviceId, recordingId);
    }

    /// <summary>Sign out: stop every download, delete the files, clear the index.</summary>
    public async Task RemoveAll()
    {
        epoch++;
        state = state with { Copies = [], LastRenewAt = null, Plan = null };
        unsentRemoves.Clear();
        Persist();
        PersistRemoves();
        Changed?.Invoke();
        foreach (var id in saving.Keys.ToList()) await StopRun(id);
        try { Saver.RemoveAll(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Keep the saved copies legitimate, and learn any change of plan. Tell the
    /// removals still unsent; once the passes are due, renew every copy's pass,
    /// and remove any copy whose plan has lapsed.
    /// </summary>
    public async Task<OfflineNotice?> Renew(UserApi? api, string deviceId, SubscriptionInfo? plan, bool force = false, bool planKnown = true)
    {
        await SendRemoves(api, deviceId);
        if (planKnown && plan != state.Plan) { state = state with { Plan = plan }; Persist(); Changed?.Invoke(); }
        if (state.Copies.Count == 0) return null;
        // The moment the plan ran out, every copy is checked at once, whatever
        // the renewal interval says.
        if (PlanOver) force = true;
        if (!force && !OfflineRules.RenewDue(state.LastRenewAt, now())) return null;
        var at = epoch;
        var ids = state.Copies.Select(c => c.RecordingId).ToList();
        var renewed = new Dictionary<string, string>();
        var issued = new List<DateTimeOffset>();
        var revoked = new List<string>();
        // Passes renew in batches of RenewBatch. Any failure other than not_entitled abandons the
        // sweep without setting LastRenewAt, so the next call retries all of it.
        foreach (var batch in ids.Chunk(OfflineRules.RenewBatch))
        {
            RenewOfflinePassesResponse answer;
            try { answer = await api.RenewOfflinePasses(deviceId, batch); }
            catch (Exception ex) when (OfflineRules.Says(ex, "not_entitled"))
            {
                if (at != epoch) return null;
                await RemoveAll();
                return OfflineRules.Removed;
            }
            catch (Exception) { return null; }
            if (at != epoch) return null;
            foreach (var p in answer.Passes)
            {
                renewed[p.RecordingId] = p.ExpiresAt;
                // The issue time is derived: a pass expiring at T counts as issued at T minus
                // PassLength.
                if (Words.ParseDate(p.ExpiresAt) is { } until) issued.Add(until - OfflineRules.PassLength);
            }
            revoked.AddRange(answer.Revoked);
        }
        OfflineNotice? notice = null;
        foreach (var id in revoked.Distinct())
        {
            var copy = Copy(id);
            if (copy is null || renewed.ContainsKey(id)) continue;
            try
            {
                var fresh = await api.CreateOfflinePass(id, deviceId);
                renewed[id] = fresh.ExpiresAt;
                if (Words.ParseDate(fresh.IssuedAt) is { } issuedAt) issued.Add(issuedAt);
            }
            catch (Exception ex) when (OfflineRules.Says(ex, "not_entitled"))
            {
                if (at != epoch) return null;
                await RemoveAll();
                return OfflineRules.Removed;
            }
            catch (Exception ex) when (OfflineRules.Says(ex, "not_found"))
            {
                await Drop(id);
                notice ??= OfflineRules.Gone(copy.EpisodeName ?? copy.Name);
            }
            catch (Exception ex) when (OfflineRules.Says(ex, "not_ready") || OfflineRules.Says(ex, "plan_paused"))
            {
                await Drop(id);
            }
            catch (Exception) { }
            if (at != epoch) return null;
        }
        // The moment is the latest issue time the server reported for the
        // passes, or this machine's own clock when none was reported.
        var today = issued.Count > 0 ? issued.Max() : now();
        state = state with
        {
            Copies = state.Copies.Select(c => renewed.TryGetValue(c.RecordingId, out var e) ? c with { PassExpiresAt = e } : c).ToList(),
            LastRenewAt = now(),
            HighWater = today
        };
        Persist();
        Changed?.Invoke();
        return notice;
    }

    /// <summary>True once the plan shown ran out.</summary>
    public bool PlanEnded(SubscriptionInfo? plan) => OfflineRules.PlanEnded(plan, Clock);

    /// <summary>Tell each recording's pass that its copy is gone for good.</summary>
    private async Task SendRemoves(UserApi api, string deviceId, string? only = null)
    {
        var changed = false;
        foreach (var id in unsentRemoves.Where(id => only == null || id == only).ToList())
        {
            // A recording saved again since its removal keeps its pass, and the removal is
            // withdrawn unsent.
            if (Copy(id) != null) { changed |= unsentRemoves.Remove(id); continue; }
            try
            {
                await api.DeleteOfflinePass(id, deviceId);
                changed |= unsentRemoves.Remove(id);
            }
            catch (ApiException ex) when (ex.Status is >= 400 and < 500 && ex.Status is not 401 and not 408 and not 429)
            { changed |= unsentRemoves.Remove(id); }
            catch (Exception) { break; }
        }
        if (changed) PersistRemoves();
    }

    /// <summary>Keep watching: remember a position locally so it survives a
    /// dead connection; send it to the pass when one answers. One told
    /// position is left out of the next batch.</summary>
    public async Task SavePosition(UserApi? api, string recordingId, double seconds)
    {
        var copy = Copy(recordingId);
        if (copy is null) return;
        Put(copy with { PositionSeconds = seconds, PositionUnsent = true });
        if (api == null) return;
        try
        {
            await api.SavePosition(recordingId, seconds);
            // Cleared only when no newer position arrived during the call; a newer one stays
            // unsent.
            if (Copy(recordingId) is { } latest && latest.PositionSeconds == seconds) Put(latest with { PositionUnsent = false });
        }
        catch (Exception) { }
    }

    /// <summary>On reconnect: tell every held position to its own pass, so a
    /// watch since the last telling is banked. Answers are never applied
    /// locally.</summary>
    public async Task SendPositions(UserApi api)
    {
        foreach (var c in state.Copies.Where(c => c.PositionUnsent && c.PositionSeconds != null).ToList())
            await SavePosition(api, c.RecordingId, c.PositionSeconds!.Value);
    }

    private void Set(OfflineCopy copy)
    {
        state = state with { Copies = state.Copies.Where(c => c.RecordingId != copy.RecordingId).Append(copy).ToList() };
    }

    private void Put(OfflineCopy copy)
    {
        Set(copy);
        Persist();
        Changed?.Invoke();
    }

    private void Persist()
    {
        _ = Clock; // the watermark must not stay behind the machine's clock
        try { store.Save(state); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void PersistRemoves()
    {
        try { store.SaveRemoves(unsentRemoves); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
