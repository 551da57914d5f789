using System.Globalization;

namespace Broadcast.Core;

/// <summary>
/// Limits for copies saved to this PC, and the rules that decide what to show,
/// so every surface says the same thing.
/// </summary>
public static class OfflineRules
{
    /// <summary>One computer holds this many recordings.</summary>
    public const int PerDevice = 25;

    /// <summary>
    /// How many receipts one device can renew in one call.
    /// </summary>
    public const int RenewBatch = 100;

    /// <summary>
    /// How long after the last renewal copies are due to be renewed again.
    /// </summary>
    public static readonly TimeSpan RenewEvery = TimeSpan.FromHours(24);

    /// <summary>
    /// Comfortably longer than the renewal cadence. The pass is renewed every 24
    /// hours, so it is always days from ending unless the device has been off for
    /// a month — in which case it plays again the moment it checks in.
    /// </summary>
    public static readonly TimeSpan PassLength = TimeSpan.FromDays(30);

    /// <summary>Limits, shortened — the catalogue's convention.</summary>
    public const string PlanEndTerms =
        "When your plan ends, we stop recording and you can't watch your recordings. " +
        "We keep them for 3 days in case you choose a plan again. After that, we delete them for good.";

    /// <summary>
    /// The clock to judge "have I renewed this recently" by: the system clock, but
    /// never better than an hour behind one already seen.
    ///
    /// A clock set back an hour renews a little early or late — the cadence has
    /// slack and the pass one last chance before it ends. A clock set back further
    /// is ignored in favour of the latest time already seen.
    /// </summary>
    public static DateTimeOffset PassClock(DateTimeOffset now, DateTimeOffset highWater) =>
        now < highWater - ClockSlack ? highWater : now;

    /// <summary>
    /// A missing or unreadable expiry counts as expired, and so does a clock exactly at the end
    /// instant. RoundtripKind keeps the offset written in the string.
    /// </summary>
    public static bool PassExpired(string? passExpiresAt, DateTimeOffset clock) =>
        passExpiresAt == null || !DateTimeOffset.TryParse(passExpiresAt,
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ends) ||
        clock >= ends;

    /// <summary>
    /// Expiry is read from the clock rather than rewritten, so a device that stays
    /// offline for weeks still flips to Expired the moment the window passes.
    /// </summary>
    public static OfflineState Current(OfflineCopy copy, DateTimeOffset clock)
    {
        // Only Saved copies can turn into Expired. Queued, Saving and Failed keep their stored
        // state whatever the clock says.
        if (copy.State == OfflineState.Saved && PassExpired(copy.PassExpiresAt, clock))
            return OfflineState.Expired;
        return copy.State;
    }

    /// <summary>Whether this copy can be played right now, which decides whether we play a local file.</summary>
    public static bool Playable(OfflineCopy? copy, DateTimeOffset clock) =>
        copy != null && Current(copy, clock) == OfflineState.Saved;

    /// <summary>
    /// True once the plan no longer allows watching, or its cancellation date
    /// has passed.
    ///
    /// When the end date is unknown we assume there's still time.
    /// </summary>
    public static bool PlanEnded(SubscriptionInfo? plan, DateTimeOffset clock)
    {
        // With no plan there is nothing to judge by, so it is not treated as ended.
        if (plan == null) return false;
        // A plan that can't watch has ended, whatever its cancellation date says.
        if (!plan.CanWatch) return true;
        // A cancellation date exactly at the clock counts as ended. A date that can't be parsed
        // falls through as unknown.
        if (plan.CancelAt is { } end && Words.ParseDate(end) is { } date) return date <= clock;
        return false;
    }

    /// <summary>
    /// Whether copies are due for renewal at <paramref name="now"/>: never renewed,
    /// renewed at least <see cref="RenewEvery"/> ago, or renewed at a time the
    /// clock is now behind.
    /// </summary>
    public static bool RenewDue(DateTimeOffset? last, DateTimeOffset now) =>
        last is not { } at || now - at >= RenewEvery || now < at;

    /// <summary>"Jun 16" — the date only, in the local timezone.</summary>
    public static string ShortDate(string iso, TimeZoneInfo? zone = null)
    {
        // Parse throws on text it can't read, so callers must pass a valid timestamp.
        var at = DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // Culture is fixed to en-US so month abbreviations don't follow the machine's locale.
        return TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("MMM d", CultureInfo.GetCultureInfo("en-US"));
    }

    /// <summary>"2.2 GB", "450 MB". The service sent bytes; the app owns every label.</summary>
    public static string? Bytes(long? bytes)
    {
        // Null, zero and negative sizes get no label at all.
        if (bytes is not { } n || n <= 0) return null;
        // Decimal units, not binary. 2_200_000_000 gives "2.2 GB", 12_400_000_000 gives "12 GB",
        // 450_000_000 gives "450 MB", and 300_000 rounds to 0 MB but shows as "1 MB".
        var gb = n / 1_000_000_000d;
        return gb >= 1
            ? (gb >= 10 ? $"{Math.Round(gb):0} GB" : $"{gb.ToString("0.0", CultureInfo.InvariantCulture)} GB")
            : $"{Math.Max(1, (long)Math.Round(n / 1_000_000d))} MB";
    }

    /// <summary>
    /// The line under a title on the list. It leads with the copy's own state, so a
    /// copy that has quietly expired says so rather than showing a date.
    ///
    /// The date is the pass's end — the end of the window the copy keeps playing
    /// for, which is also the end of the window it has to renew inside.
    /// </summary>
    public static string Detail(OfflineCopy copy, DateTimeOffset clock, TimeZoneInfo? zone = null) =>
        Current(copy, clock) switch
        {
            OfflineState.Queued      => "Waiting to save",
            OfflineState.Saving      => "Saving to PC · " + $"{(int)Math.Floor(copy.Progress * 100)}%"
                                        + (Bytes(copy.SizeBytes) is { } size ? " of " + size : ""),
            OfflineState.Failed      => OfflineWords.Failed,
            OfflineState.Expired     => OfflineWords.Expired,
            _                        => copy.PassExpiresAt is { } ends ? "On this PC · Until " + ShortDate(ends, zone) : OfflineWords.OnThisPc,
        };

    /// <summary>
    /// The line under the theatre header while a local copy is what's playing.
    /// </summary>
    public static string PlayerLine(OfflineCopy copy, TimeZoneInfo? zone = null)
    {
        // Without a known end date the line can't name one, so it falls back to the shared
        // wording.
        if (copy.PassExpiresAt is not { } ends) return OfflineWords.OnThisPc;
        return "On this PC · Plays offline until " + ShortDate(ends, zone);
    }

    /// <summary>Alphabetical, then oldest episode first, so a show's copies read in order.</summary>
    public static IReadOnlyList<OfflineCopy> Sorted(IEnumerable<OfflineCopy> copies) =>
        copies.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
              .ThenBy(c => c.Season ?? 0)
              .ThenBy(c => c.Episode ?? 0)
              .ToList();

    // ---- Notices ----------------------------------------------------------

    public static readonly OfflineNotice Limit = new(
        $"You have {PerDevice} recordings on this PC",
        "That's as many as one computer can hold. Remove one from this PC to save another.");

    /// <summary>
    /// Static initializers run in textual order, so PassLength must stay declared above this line.
    /// If it moved below, the text would read "every 0 days".
    /// </summary>
    public static readonly OfflineNotice Expired = new(
        "Connect to the internet to keep watching this",
        $"Recordings on this PC need a connection every {PassLength.Days} days. It stays saved and plays again once you're online.");

    public static readonly OfflineNotice Offline = new(
        "You're offline",
        "Connect to the internet to save this to your PC.");

    public static readonly OfflineNotice Paused = new(
        "Your DVR is paused",
        "Save to PC picks up when you resume. What's saved still plays.");

    /// <summary>
    /// Removed and PlanOver share the same terms text, so both screens state the limits
    /// identically.
    /// </summary>
    public static readonly OfflineNotice Removed = new(
        "Recordings on this PC were removed",
        PlanEndTerms);

    public static readonly OfflineNotice PlanOver = new(
        "Your plan has ended",
        PlanEndTerms);

    /// <summary>The notice for a title that is no longer in the library at all.</summary>
    public static OfflineNotice Gone(string name) => new(
        $"{name} was removed from this PC",
        "It's no longer in your library.");

    /// <summary>Everything a save can be refused with, in the app's own words.</summary>
    public static OfflineNotice PassNotice(string code) => code switch
    {
        "plan_paused"         => Paused,
        "device_limit"        => Limit,
        "not_ready"           => new("This recording isn't ready yet", "You can save it to your PC once it finishes recording."),
        "not_entitled"        => new("Your membership isn't active", "Recordings can be saved to your PC while you're a member."),
        "not_found"           => new("This recording isn't in your library", "It may have been removed."),
        "offline_unavailable" => new("Saving isn't available yet", "You can still watch this while you're online."),
        _                     => new("We couldn't save that", "Check your connection and try again."),
    };

    /// <summary>A failure carrying this service code.</summary>
    public static bool Says(Exception e, string code) => e is ApiException a && a.Code is { } c && c == code;

    /// <summary>The code an offline pass is refused with, or null when this wasn't one of those.</summary>
    public static string? PassError(Exception e)
    {
        // Exceptions that aren't service errors are never a refusal code.
        if (e is not ApiException a) return null;
        // A known code passes straight through. Otherwise the HTTP status stands in: 404, 403 and
        // 503 map to codes, anything else gives null. "invalid_request" has no arm in PassNotice,
        // so it gets the default wording.
        return a.Code switch
        {
            "plan_paused" or "invalid_request" or "not_found" or "not_ready" or "device_limit"
                or "not_entitled" or "offline_unavailable" => a.Code,
            _ => a.Status switch
            {
                404 => "not_found",
                403 => "not_entitled",
                503 => "offline_unavailable",
                _ => null,
            },
        };
    }

    /// <summary>
    /// Used by PassClock. With a high water of 10:30, a clock reading 09:45 is kept, but 09:00 is
    /// more than an hour behind and 10:30 is used instead.
    /// </summary>
    private static readonly TimeSpan ClockSlack = TimeSpan.FromHours(1);
}
