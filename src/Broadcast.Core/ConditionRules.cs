namespace Broadcast.Core;

/// <summary>
/// Pure decisions — NOTHING here reads the OS. The platform edges (reading
/// `GetSystemPowerStatus`, the display count, a WinRT metered-connection
/// check) observe and hand the values in. That keeps this testable,
/// same-input-same-output, and identical on every platform.
///
/// A platform that can't observe a signal passes the value as unknown
/// (null) — the rule then holds off the high-cost parts and leaves the rest
/// alone. Unknown never acts.
/// </summary>
public static class ConditionRules
{
    /// <summary>Uploads hold off while the connection is metered.</summary>
    public static bool UploadsAllowed(NetworkState network) => !network.Metered;

    /// <summary>
    /// Only Energy Saver is actionable from outside the app — the
    /// "Background efficiency" mode IS Energy Saver, not a separate flag.
    /// Battery and thermal states are logged, never shown or acted on: the
    /// test is whether it saves a watt on a real machine, not whether there
    /// is anything to do about it.
    /// </summary>
    public static EngineConditions Conditions(bool energySaver, NetworkState network) => new(
        energySaver ? EngineHold.LowPower : null,
        false,
        UploadsAllowed(network));

    /// <summary>
    /// A hold outranks the metered-upload line, so at most one status shows. With no hold and
    /// nothing waiting there is no line at all.
    /// </summary>
    public static string? StatusLine(EngineHold? hold, bool uploadWaiting) => hold switch
    {
        EngineHold.CoolingDown => "Waiting for your PC to cool down",
        EngineHold.LowPower => "Waiting for Energy Saver to turn off",
        _ => uploadWaiting ? "Upload waiting · Metered connection" : null,
    };
}

/// <summary>
/// What the PC should be doing for us right now.
///
/// Only recording matters for power. Uploading still wants a laptop plugged
/// in — SourceHost.busy() holds off on battery — but that work MINIMISES
/// itself when there's nothing to upload, so there's no need to block sleep
/// all day on the off-chance something lands. A queued recording that's
/// about to start is different: sleeping it out means missing it.
/// </summary>
public static class PowerWants
{
    /// <summary>
    /// The setting gates both cases, so with it off the PC may sleep even in the middle of a
    /// recording.
    /// </summary>
    public static bool KeepAwake(
        bool recording,
        bool keepAwakeSetting,
        bool startingSoon = false) =>
        (recording || startingSoon) && keepAwakeSetting;
}

/// <summary>
/// The same window the row itself says "Starting soon" inside — this flag
/// feeds the row badge and the Home page's next-up copy so the two never
/// disagree about when a queued show counts as starting soon.
/// </summary>
public static class StartingSoon
{
    /// <summary>Longer than <see cref="WakePlan.Lead"/>: being
    /// merely eligible to record isn't reason enough to interrupt someone's
    /// session, so nothing appears the instant the PC is woken early — only
    /// once the program is actually conceivable. See WakePlan.</summary>
    public static readonly TimeSpan Lead = TimeSpan.FromMinutes(10);

    /// <summary>Covers a recording that's slightly late starting, and the
    /// five-minute wake margin, so the indicator doesn't blink off the
    /// moment the PC is already up but the program hasn't begun.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The window is inclusive at both ends: a show at 20:00 counts from 19:50 through 20:10.
    /// </summary>
    public static bool Any(
        IEnumerable<QueueItem> items,
        DateTimeOffset now,
        Func<ServiceId, bool> recordsHere)
    {
        // Any stops at the first match, and an empty queue gives false.
        return items.Any(item =>
        {
            // An item with no start time, an unparseable one, or a service this device can't
            // record never counts. The callback only runs once a date has parsed.
            if (item.StartsAt is not { } raw) return false;
            if (Words.ParseDate(raw) is not { } start) return false;
            if (!recordsHere(item.Service)) return false;
            var starting = start - now;
            // starting goes negative once the show has begun, so the Lead test keeps holding after
            // the start and only Grace ends the window.
            if (starting <= Lead && now - start <= Grace) return true;
            return false;
        });
    }
}

/// <summary>
/// When to bring the PC out of sleep so the next queued recording can
/// actually run — or <c>null</c> when there's nothing worth waking for.
/// Pure: the caller feeds in the queue and what the local engine can
/// record, so Linux and Windows agree on which show counts.
/// </summary>
public static class WakePlan
{
    /// <summary>Up this far ahead of a queued show's start — early enough
    /// that the PC is awake and recording by the time it begins, even
    /// waking from a cold suspend.</summary>
    public static readonly TimeSpan Lead = TimeSpan.FromMinutes(5);

    /// <summary>When the next recordable queue item starts (minus
    /// <see cref="Lead"/>, with a floor so an item due any moment just
    /// means "shortly"), or null when nothing recordable is queued.</summary>
    public static DateTimeOffset? Next(
        IEnumerable<QueueItem> items,
        DateTimeOffset now,
        Func<ServiceId, bool> recordsHere)
    {
        // The earliest strictly future start wins. A show starting exactly now, or already
        // running, is not woken for.
        DateTimeOffset? best = null;
        foreach (var item in items)
        {
            if (item.StartsAt is not { } raw) continue;
            if (Words.ParseDate(raw) is not { } start) continue;
            if (!recordsHere(item.Service) || start <= now) continue;
            if (best is not { } b || start < b) best = start;
        }
        if (best is not { } nextStart) return null;
        var wake = nextStart - Lead;
        // With now at 20:00, a start at 20:30 gives a wake at 20:25. A start at 20:03 would give
        // 19:58, which is already past, so the wake is set one minute out at 20:01.
        return wake > now ? wake : now.AddMinutes(1);
    }
}

/// <summary>
/// The one place the "keep your PC open until it finishes" rule lives. A
/// recording still ends on time while the lid is closed —
/// SdrRecorder.RecordOnce computes its own `ends` and the device's internal
/// timeout stops it (see Recording.md and Journey.md's "Keep your PC open"
/// row), so sleeping isn't what ends it; it's what can starve the file
/// write and lose the whole take, and interrupt a still-running decode.
///
/// Only a laptop being laptop-powered is covered — a desktop has no lid to
/// close (LidSleeps), and a docked laptop staying plugged in and weighted
/// to its monitor already keeps the lid action suppressed by the platform
/// itself (SystemPowerManager::ConfigureLidAndSleepLocked). LidSleeps and
/// KeepOpenLine hold the rule; each platform wires its own lid/power
/// observation (Linux: lid watcher + DBus Inhibit(handle-lid-switch)
/// reacting live; Windows: NotifyUserActivity, see
/// SystemPowerManager::SetLidAwakeLocked) and its own wording.
/// </summary>
public static class LidRules
{
    public const string PowerWarning =
        "Your PC is using more power than it's getting. Plug into a " +
        "stronger charger so recording doesn't stop.";

    /// <summary>
    /// Two or more displays means an external monitor is attached. Zero or one counts as the lid
    /// being the only screen, and a non-laptop never qualifies.
    /// </summary>
    public static bool LidSleeps(bool laptop, int displays) => laptop && displays <= 1;

    /// <summary>Null when the lid isn't the concern: nothing's recording,
    /// or LidSleeps doesn't hold — the same line reads either way, so
    /// "stayed awake but not lid-aware" (an external monitor hid the chip,
    /// or always-on work like a HomeFree tunnel keeps the keep-awake
    /// session held anyway) never drifts out of sync with a lid
    /// command that isn't actually being honored.</summary>
    public static string? KeepOpenLine(EngineJob? job, bool laptop, int displays) =>
        job is null || !job.Live || !LidSleeps(laptop, displays)
            ? null
            : $"Recording {job.Title} · Keep your PC open until it finishes";
}
