using System.Globalization;

namespace Broadcast.Core;

/// <summary>
/// Plainness rules, shared across surfaces. "SxxEyy", raw failure codes, and ISO
/// timestamps are built rather than quoted, so both shells read the same.
/// </summary>
public static class Words
{
    /// <summary>
    /// A fixed culture keeps "AM"/"PM" and day names the same whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Both parts are needed. Season 2, episode 5 gives "S2 E5".
    /// </summary>
    public static string? Episode(int? season, int? episode)
        => season is { } s && episode is { } e ? $"S{s} E{e}" : null;

    /// <summary>
    /// What is said aloud about a recording: its episode, when it has one, and the
    /// service it is on.
    /// </summary>
    public static string? Detail(int? season, int? episode, ServiceId service)
        => string.Join(" · ", new[] { Episode(season, episode), service.Name }.OfType<string>());

    /// <summary>
    /// When a programme aired, from the library's ISO 8601 timestamp. Unparseable
    /// input is simply no date.
    /// </summary>
    public static DateTimeOffset? ParseDate(string iso)
        => DateTimeOffset.TryParse(
            iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;

    private static string Clock(DateTime local) => local.ToString("h:mm tt", US);

    /// <summary>
    /// Negative when to falls on an earlier day than from.
    /// </summary>
    private static int DaysBetween(DateTime from, DateTime to) => (int)(to.Date - from.Date).TotalDays;

    /// <summary>
    /// When a programme airs, named the way a person would say it: the day (today,
    /// tonight, tomorrow, or the weekday otherwise) and a time. "On now" once it has
    /// started but not ended, and nothing at all when it has already passed or the
    /// start does not parse.
    /// </summary>
    public static string? Airs(string startsAt, string endsAt, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        if (ParseDate(startsAt) is not { } start) return null;
        if (start <= now)
        {
            // A start at or before now is on air unless an end parses and has also passed. A
            // missing or unreadable end keeps it "On now".
            return ParseDate(endsAt) is { } end && end <= now ? null : "On now";
        }
        var local = TimeZoneInfo.ConvertTime(start, zone).DateTime;
        // Counts calendar days in the zone, not 24-hour spans. A start at 1 AM seen at 11 PM is 1,
        // so it reads "Tomorrow".
        var days = DaysBetween(TimeZoneInfo.ConvertTime(now, zone).DateTime, local);
        // Same-day starts from 5 PM on read "Tonight".
        return days switch
        {
            0 => (local.Hour >= 17 ? "Tonight" : "Today") + ", " + Clock(local),
            1 => "Tomorrow, " + Clock(local),
            _ => local.ToString("ddd", US) + ", " + Clock(local),
        };
    }

    /// <summary>
    /// What a queued item is waiting on, said out loud. Null for anything that needs
    /// no explanation, so a plain queue has no extra line. The service named is the
    /// one that is actually blocked, falling back to the row's own.
    /// </summary>
    public static string? Waiting(QueueItem item)
    {
        // A row that names no blocked service falls back to its own.
        var name = (item.WaitingOnService ?? item.Service).Name;
        // Codes not listed give null, so the row shows no extra line.
        return item.WaitingOn switch
        {
            "needs_sign_in_on_computer" => "Connect " + name,
            "reconnect" => "Reconnect " + name,
            "waiting_for_computer" => "Waiting for Your Computer",
            "library_full" => "Library Full",
            "paused" => "Paused",
            "connect_open" => "Signing In",
            "service_blocked" => "Waiting on " + name,
            "slot" => "Next in Line",
            _ => null,
        };
    }

    /// <summary>
    /// When something is due, named by day: today or tonight with a time, tomorrow,
    /// the weekday within a week, and the date after that. "Now" once it has passed.
    /// </summary>
    public static string? When(string? iso, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        if (iso is null || ParseDate(iso) is not { } date) return null;
        // Due is always later than now past this point, so days below is never negative.
        if (date <= now) return "Now";
        var local = TimeZoneInfo.ConvertTime(date, zone).DateTime;
        var days = DaysBetween(TimeZoneInfo.ConvertTime(now, zone).DateTime, local);
        return days switch
        {
            < 7 => days == 0 ? (local.Hour >= 17 ? "Tonight" : "Today") + ", " + Clock(local)
                : days == 1 ? "Tomorrow"
                : local.ToString("dddd", US),
            _ => local.ToString("MMM d", US),
        };
    }

    public static (string Label, double? Fraction) Recording(EngineJob job, DateTimeOffset now)
    {
        // Progress times and StartedAt are in milliseconds, so now is turned into fractional
        // seconds before it is subtracted.
        var nowSeconds = now.ToUnixTimeMilliseconds() / 1000d;
        // Elapsed time comes from the last progress report when there is one, and from the start
        // otherwise. During an ad the report is taken as-is. Otherwise the time since the report
        // is added, but never more than 120 s, so a stale report cannot run far ahead. For
        // example, 600 s reported 30 s ago gives 630 s.
        var elapsed = job.Progress is { } reported
            ? reported.ProgrammeSeconds + (reported.Ad ? 0 : Math.Min(120, Math.Max(0, nowSeconds - reported.At / 1000d)))
            : Math.Max(0, nowSeconds - job.StartedAt / 1000d);
        var runtime = job.Progress?.RuntimeSeconds ?? job.ExpectedRuntimeSeconds ?? 0;
        // With no known runtime there is nothing to measure against, so no fraction is shown.
        if (runtime <= 0) return ("Recording", null);
        if (elapsed >= runtime) return ("Recording · finishing", 1);
        // Never less than 1, so an unfinished recording never reads "0 min left". For example, 10
        // s left of 1800 rounds up to 1 min.
        var remaining = Math.Max(1, (int)Math.Ceiling((runtime - elapsed) / 60));
        return ($"Recording · {remaining} min left", Math.Min(1, elapsed / runtime));
    }

    /// <summary>
    /// A queued recording that has no job beside it yet, counted from its own schedule.
    /// </summary>
    public static (string Label, double? Fraction) Recording(QueueItem item, DateTimeOffset now)
    {
        // A missing or unreadable start, or a runtime that is missing or not positive, gives the
        // plain label.
        if (item.StartsAt is not { } startsAt || ParseDate(startsAt) is not { } start ||
            item.RuntimeMinutes is not { } minutes || minutes <= 0)
            return ("Recording", null);
        var runtime = minutes * 60.0;
        // Before the start, elapsed stays 0, so the full runtime is left.
        var elapsed = Math.Max(0, (now - start).TotalSeconds);
        if (elapsed >= runtime) return ("Recording · finishing", 1);
        var remaining = Math.Max(1, (int)Math.Ceiling((runtime - elapsed) / 60));
        return ($"Recording · {remaining} min left", Math.Min(1, elapsed / runtime));
    }

    public static string? Length(int? seconds)
    {
        // Null, zero and negative lengths all give no text.
        if (seconds is not > 0) return null;
        // Half minutes round up. 90 s gives 2 min, and 3570 s gives 60 min, which reads "1 hr".
        var minutes = (int)Math.Round(seconds.Value / 60.0, MidpointRounding.AwayFromZero);
        if (minutes < 60) return $"{minutes} min";
        var rest = minutes % 60;
        return rest != 0
            ? $"{minutes / 60} hr {rest} min"
            : $"{minutes / 60} hr";
    }

    /// <summary>
    /// True when the error is the user backing out of an in-flight request rather than
    /// the request failing. Any surface that flashes a request error should skip these.
    /// A cancellation caused by a timeout is not one of them.
    /// </summary>
    public static bool IsCancellation(Exception error) =>
        error is OperationCanceledException && error.InnerException is not TimeoutException;

    /// <summary>
    /// True when the request never reached a server, so no answer came back and none
    /// will until the connection does. A timeout surfaces as a cancellation wrapping a
    /// <see cref="TimeoutException"/>, so it counts as offline too. A refusal from the
    /// server is deliberately excluded.
    /// </summary>
    public static bool IsOffline(Exception error) =>
        error is HttpRequestException or IOException ||
        error is OperationCanceledException && error.InnerException is TimeoutException;

    /// <summary>
    /// The user-facing line for a request that did not resolve, or null when nothing
    /// should be shown (the user cancelled).
    /// </summary>
    public static string? RequestError(Exception error) =>
        IsCancellation(error) ? null : RecordError(error);

    /// <summary>
    /// Plain words for a failed record request.
    /// </summary>
    public static string RecordError(Exception error)
    {
        // Errors without an API code can only be told apart as offline or not.
        if (error is not ApiException api)
        {
            return IsOffline(error)
                ? "Couldn't reach Broadcast. Check your connection and try again."
                : "That didn't work. Try again.";
        }
        // Codes not listed fall back on the status. A 401 means this PC's sign-in no longer holds.
        return api.Code switch
        {
            "no_entitlement" => "Your plan doesn't record yet. Start it in the Broadcast app.",
            "plan_paused" => "Your plan is paused. Resume it in the Broadcast app to record.",
            "service_not_connected" => "Connect this service first.",
            "service_needs_reauth" => "Reconnect this service first.",
            "trial_cap_reached" => "Your trial's recording time is used up.",
            "library_full" => "Your library is full. Free up space in the Broadcast app.",
            "live_title" => "Record live TV from the Guide in the Broadcast app.",
            "rate_limited" => "Too many searches. Try again in a moment.",
            _ => api.Status == 401
                ? "This PC was signed out. Sign in again."
                : "That didn't work. Try again."
        };
    }

    /// <summary>
    /// The episode and service of a recording; one without an episode shows its year,
    /// when known, and its service.
    /// </summary>
    public static string RecordedDetail(LibraryRecording r) =>
        r.Episode is { } episode
            ? Detail(episode.Season, episode.Episode, r.Title.Service)!
            : string.Join(" · ", new[] { r.Title.Facts?.Year?.ToString(), r.Title.Service.Name }.OfType<string>());

    /// <summary>
    /// When a recording arrived, in terms a person means rather than a calendar date for
    /// anything recent. "Just now" rather than "0 min ago".
    /// </summary>
    public static string? Ago(DateTimeOffset? date, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        if (date is not { } value) return null;
        var seconds = (now - value).TotalSeconds;
        // A date in the future also reads "Just now".
        if (seconds < 60) return "Just now";
        // Minutes are cut, not rounded: 119 s reads "1 min ago".
        if (seconds < 3600) return $"{(int)(seconds / 60)} min ago";
        // Past the first hour the calendar day in the zone decides. Something 90 minutes old that
        // arrived before midnight reads "Yesterday".
        var days = DaysBetween(TimeZoneInfo.ConvertTime(value, zone).DateTime, TimeZoneInfo.ConvertTime(now, zone).DateTime);
        return days switch
        {
            0 => $"{(int)(seconds / 3600)} hr ago",
            1 => "Yesterday",
            < 7 => $"{days} days ago",
            _ => TimeZoneInfo.ConvertTime(value, zone).DateTime.ToString("MMM d", US),
        };
    }

    public static string DownloadError(Exception error)
    {
        if (error is not ApiException api)
        {
            return IsOffline(error)
                ? "Couldn't reach Broadcast. Check your connection and try again."
                : "The download didn't finish. Try again.";
        }
        return api.Code switch
        {
            "download_limit" => "That's 10 downloads today. Try again tomorrow.",
            "download_busy" => "Two downloads are being prepared. Try again in a few minutes.",
            "not_entitled" => "Downloads come with a Broadcast plan.",
            "pending_deletion" => "This recording is about to be deleted, so it can't be downloaded.",
            "not_ready" => "This recording isn't ready yet.",
            "downloads_unavailable" => "Downloads aren't available right now.",
            _ => "The download didn't finish. Try again."
        };
    }
}
