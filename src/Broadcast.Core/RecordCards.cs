using System.Globalization;
using System.Text.RegularExpressions;

namespace Broadcast.Core;

/// <summary>
/// The one record card. Pure: every place that shows a record lifts its words from here.
/// </summary>
/// <remarks>
/// A record is a few things a person can ask about, and each has its own sentence:
///
/// <list type="bullet">
/// <item>In line             → what it waits on, or when it starts and is done</item>
/// <item>Recording now       → bar, percent, time left, then "Records in real time."</item>
/// <item>Almost done         → the bar full, then when it should be done</item>
/// <item>Ready               → runtime, when it finished, where it lives</item>
/// <item>Couldn’t finish     → why, then what to try next</item>
/// </list>
/// </remarks>
public sealed record RecordCard
{
    public enum Kind { Waiting, Starting, Recording, Finishing, Ready, Failed }

    /// <remarks>
    /// Every button that exists in this product — watchable while it records, and the handoff offer.
    /// </remarks>
    public enum Action { None, Watch, WatchLater, TryAgain, Connect }

    public required Kind State { get; init; }
    public string RecordingId   { get; init; } = "";
    public string Title         { get; init; } = "";
    public string? Aside        { get; init; }
    public double? Progress     { get; init; }
    public string? Line         { get; init; }
    public string? Detail       { get; init; }
    public Action Button        { get; init; }
    public string? ButtonLabel  { get; init; }
    public ServiceId? ConnectService { get; init; }

    public string Short { get; init; } = "";
    public double? ExpectedSeconds { get; init; }

    /// <summary>
    /// Every state except Ready and Failed counts as live.
    /// </summary>
    public bool Live => State is Kind.Waiting or Kind.Starting or Kind.Recording or Kind.Finishing;
}

public static class RecordCards
{
    public const string WatchHere = "Watch on This PC";
    public const string WatchWhenDone = "Watch When It's Done";
    public const string RealTime = "Records in real time. We'll notify you when it's done.";

    /// <summary>
    /// Seconds of capture before a recording can be watched on this PC. It sets both the Watch
    /// button and the "at" time in its label.
    /// </summary>
    public const int WatchableAfterSeconds = 42;

    /// <summary>
    ///   The card for the recording this episode has, or <c>null</c> when there isn’t one. Picks from the recordings
    ///   the caller already has: an active one first, then queued, then ready, then failed; the newest among equals.
    /// </summary>
    public static RecordCard? For(
        IEnumerable<TitleMine.Recording> mine, string episodeId, RecordQueueResponse? queue, ServiceId service,
        int? runtimeSeconds, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // Recordings for other episodes are ignored. If none match, there is no card.
        var r = Pick(mine.Where(x => x.EpisodeIdOrNull == episodeId));
        if (r is null) return null;
        // The capture's own expected length wins, then the runtime passed in. Zero or negative
        // values count as unknown. Card builds no ExpectedSeconds of its own, so this `with`
        // supplies it.
        var expected = r.Capture?.ExpectedSeconds is > 0 ? r.Capture.ExpectedSeconds : runtimeSeconds is > 0 ? runtimeSeconds : null;
        return Card(r, queue, service, runtimeSeconds, now, zone ?? TimeZoneInfo.Local) with { ExpectedSeconds = expected };
    }

    /// <summary>
    /// Statuses ranked 9 are dropped. Ties are broken newest first by comparing UpdatedAt as
    /// ordinal strings, which orders correctly only when every timestamp shares one sortable
    /// format.
    /// </summary>
    static TitleMine.Recording? Pick(IEnumerable<TitleMine.Recording> all) =>
        all.Where(x => Rank(x.Status) < 9)
           .OrderBy(x => Rank(x.Status))
           .ThenByDescending(x => x.UpdatedAt, StringComparer.Ordinal)
           .FirstOrDefault();

    static RecordCard Card(TitleMine.Recording r, RecordQueueResponse? queue, ServiceId service,
        int? runtime, DateTimeOffset now, TimeZoneInfo zone)
    {
        var expected = r.Capture?.ExpectedSeconds is > 0 ? r.Capture.ExpectedSeconds : runtime is > 0 ? runtime : null;
        string? Clock(DateTimeOffset? at) => at is { } a ? ClockWords(a, now, zone) : null;

        switch (r.Status)
        {
            case "queued":
                return Queued(r, queue, expected, now, zone, Clock);

            case "recording":
                double done = r.Capture?.CapturedSeconds ?? 0;
                // Estimates fall back in order: the capture's, then the recording's, then now plus
                // the remaining seconds. With 3600 expected and 600 captured, that is now plus 50
                // minutes.
                var estimated = Date(r.Capture?.ReadyEstimateAt) ?? Date(r.EstimatedReadyAt)
                    ?? (expected is double e ? now.AddSeconds(Math.Max(0, e - done)) : (DateTimeOffset?)null);
                var clock = Clock(estimated);
                var waits = clock is null ? null : "Done about " + clock;

                // With nothing captured yet, or the watch side still starting, the card shows
                // Starting with no progress bar.
                if (done <= 0 || r.Watch?.State == "starting")
                    return new RecordCard
                    {
                        State = RecordCard.Kind.Starting, RecordingId = r.Id,
                        Title = "Starting…", Aside = "Usually under a minute", Line = waits,
                        Detail = RealTime, Button = RecordCard.Action.WatchLater, ButtonLabel = WatchHere,
                        Short = "Starting…",
                    };

                // The fraction is clamped to 0–1, and halves round away from zero, so 0.125 shows
                // as 13%. Below 1% the title drops the percent.
                double? fraction = expected is double total ? Math.Clamp(done / total, 0, 1) : null;
                int percent = fraction is { } f ? (int)Math.Round(f * 100, MidpointRounding.AwayFromZero) : 0;
                string title = percent >= 1 ? $"Recording · {percent}%" : "Recording";
                // Time left never shows under a minute. With 3600 expected and 3590 captured, it
                // still says 1 minute.
                string? left = expected is double t ? Words.Length((int)Math.Max(60, t - done)) : null;

                bool unavailable = r.Watch?.State == "unavailable";
                // When the service says nothing about watching, it is offered once 42 seconds are
                // captured.
                bool ready = r.Watch?.State == "available" || (r.Watch is null && done >= WatchableAfterSeconds);
                // When no available time is given, it is estimated. With 30 seconds captured,
                // watching opens 12 seconds from now.
                var at = Date(r.Watch?.AvailableAt) ?? now.AddSeconds(Math.Max(0, WatchableAfterSeconds - done));

                return new RecordCard
                {
                    State = RecordCard.Kind.Recording, RecordingId = r.Id,
                    Title = title, Aside = left is null ? null : left + " left", Progress = fraction,
                    Line = waits, Detail = RealTime,
                    Button = ready ? RecordCard.Action.Watch : RecordCard.Action.WatchLater,
                    ButtonLabel = unavailable ? WatchWhenDone
                                : ready ? WatchHere
                                : "Watch on This PC at " + ExactClock(at, zone),
                    Short = title,
                };

            case "processing":
                // Processing always shows a full bar. Only the line depends on whether an estimate
                // exists.
                var finishing = Clock(Date(r.Capture?.ReadyEstimateAt) ?? Date(r.EstimatedReadyAt));
                return new RecordCard
                {
                    State = RecordCard.Kind.Finishing, RecordingId = r.Id, Title = "Almost Ready", Progress = 1,
                    Line = finishing is null ? "Finishing the recording." : "Done about " + finishing,
                    Button = RecordCard.Action.Watch, ButtonLabel = WatchHere, Short = "Almost Ready",
                };

            case "ready":
                // An unreadable UpdatedAt just leaves out the Finished line.
                string? finished = Date(r.UpdatedAt) is { } u ? "Finished " + FinishedWords(u, now, zone) : null;
                return new RecordCard
                {
                    State = RecordCard.Kind.Ready, RecordingId = r.Id, Title = "Ready to Watch",
                    Aside = Words.Length(r.DurationSeconds ?? runtime), Line = finished,
                    Detail = "In your library on the web and your phone.",
                    Button = RecordCard.Action.Watch, ButtonLabel = WatchHere, Short = "Ready",
                };

            // Only "failed" reaches here, because Pick drops every status that Rank puts at 9.
            default:
                string why = RecordingFailure.Reason(r.Error, service.Name);
                return new RecordCard
                {
                    State = RecordCard.Kind.Failed, RecordingId = r.Id, Title = "Didn't Record", Line = why,
                    Detail = RecordingFailure.NotOnService(r.Error)
                        ? "It may have left for now. Try again later, or record it from another service."
                        : "Try again: it records from the start.",
                    Button = RecordCard.Action.TryAgain, ButtonLabel = "Try Again", Short = "Didn't Record",
                };
        }
    }

    static string Label(QueueItem q) => q.Episode is { } e ? $"{q.Name} S{e.Season}, E{e.Episode}" : q.Name;

    /// <remarks>
    ///   The queued card, from the item in the viewer's account and the start they publish. Each sentence answers one
    ///   question: when, after what, what ahead of us, and what stands in the way. Where the start is unknown, the
    ///   wait is measured ahead rather than asserted: a start you cannot see is not the same as one that has passed.
    /// </remarks>
    static RecordCard Queued(TitleMine.Recording r, RecordQueueResponse? queue, double? expected,
        DateTimeOffset now, TimeZoneInfo zone, Func<DateTimeOffset?, string?> clock)
    {
        // The item now recording comes first, then the queue in order, so index 0 is the current
        // item whenever there is one.
        var all = new[] { queue?.Now }.OfType<QueueItem>().Concat(queue?.Queued ?? []).ToList();
        int idx = all.FindIndex(x => x.RecordingId == r.Id);
        var item = idx >= 0 ? all[idx] : null;
        // The item directly before this one is what it waits after. The first in the list waits
        // after nothing.
        var ahead = idx > 0 ? all[idx - 1] : null;
        string? after = ahead is null ? null : "After " + Label(ahead);

        // "slot", and reasons that Words.Waiting has no wording for, fall through to the
        // start-time checks.
        if (item?.WaitingOn is { } reason && reason != "slot" && Words.Waiting(item) is { } reasonWords)
        {
            var who = item.WaitingOnService ?? item.Service;
            // Only sign-in reasons get a Connect button. It points at the waiting service, or
            // failing that at the item's own.
            bool fixable = reason is "needs_sign_in_on_computer" or "reconnect";
            return new RecordCard
            {
                State = RecordCard.Kind.Waiting, RecordingId = r.Id, Title = reasonWords,
                Line = reason switch
                {
                    "needs_sign_in_on_computer" or "reconnect" => $"It records once you sign in to {who.Name}.",
                    "waiting_for_computer"       => "It starts when your computer is on and awake.",
                    "library_full"               => "Make room in your library and it records.",
                    "paused"                     => "Recording is paused. It starts when you resume.",
                    "connect_open"               => $"Finish signing in to {who.Name} to start.",
                    "service_blocked"            => $"It starts when {who.Name} is working again.",
                    _ => null,
                },
                Button = fixable ? RecordCard.Action.Connect : RecordCard.Action.None,
                ButtonLabel = fixable ? reasonWords : null,
                ConnectService = fixable ? who : null,
                Short = reasonWords,
            };
        }

        // A start must be more than 60 seconds away to be shown. A nearer, past or unknown start
        // falls to the Starting card.
        if (Date(item?.StartsAt) is { } starts && starts > now.AddSeconds(60))
        {
            string waits  = clock(starts) ?? "";
            string? doneAt = expected is double ex ? "Done about " + clock(starts.AddSeconds(ex)) : null;
            return new RecordCard
            {
                State = RecordCard.Kind.Waiting, RecordingId = r.Id, Title = $"Starts about {waits}", Aside = after,
                Line = doneAt, Detail = RealTime, Button = RecordCard.Action.WatchLater,
                ButtonLabel = "Watch on This PC at " + ExactClock(starts.AddSeconds(WatchableAfterSeconds), zone),
                Short = $"Starts {waits}",
            };
        }

        return new RecordCard
        {
            State = RecordCard.Kind.Starting, RecordingId = r.Id,
            Title = ahead is null ? "Starting…" : "Starts soon",
            Aside = ahead is null ? "Usually under a minute" : after,
            Line = expected is double en ? "Done about " + clock(now.AddSeconds(en)) : null,
            Detail = RealTime, Button = RecordCard.Action.WatchLater, ButtonLabel = WatchHere,
            Short = ahead is null ? "Starting…" : "Next in Line",
        };
    }

    /// <summary>
    ///   The card while the record is being set up, before there is a recording at all: nothing to track, nothing to
    ///   ask about, and a sentence that plans the evening without promising a minute.
    /// </summary>
    public static RecordCard Pending(RecordQueueResponse? queue, int? runtimeSeconds,
        DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var all = new[] { queue?.Now }.OfType<QueueItem>().Concat(queue?.Queued ?? []).ToList();
        // A finish time is given only when nothing is in line, because with a queue the start
        // can't be known.
        string? done = runtimeSeconds is > 0 && all.Count == 0
            ? "Done about " + ClockWords(now.AddSeconds(runtimeSeconds.Value), now, zone ?? TimeZoneInfo.Local)
            : null;
        return new RecordCard
        {
            State = all.Count == 0 ? RecordCard.Kind.Starting : RecordCard.Kind.Waiting,
            Title = all.Count == 0 ? "Starting…" : "In Line",
            Aside = all.Count == 0 ? "Usually under a minute" : "After " + Label(all[^1]),
            Line = done, Detail = RealTime, Button = RecordCard.Action.WatchLater, ButtonLabel = WatchHere,
            Short = all.Count == 0 ? "Starting…" : "In Line",
        };
    }

    static DateTimeOffset? Date(string? iso) => iso is null ? null : Words.ParseDate(iso);

    /// <summary>"3:40 PM" for today, "Tomorrow 9:15 AM" for tomorrow, a day name within the week, then the date.</summary>
    public static string ClockWords(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Times round to the nearest five minutes, with halves rounding up, so 3:42:30 PM shows as
        // 3:45 PM.
        static long Round(double s, double to) => (long)Math.Round(s / to, MidpointRounding.AwayFromZero) * (long)to;
        // Rounding happens on Unix seconds before converting to the zone.
        var a = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(Round(at.ToUnixTimeSeconds(), 300)), zone).DateTime;
        var n = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        string clock = a.ToString("h:mm tt", US);
        // Days count calendar dates in the zone, not 24-hour spans, so 11 PM to 1 AM is
        // "Tomorrow". Past times show only the clock.
        int days = (int)(a.Date - n.Date).TotalDays;
        return days switch
        {
            <= 0 => clock,
            1 => "Tomorrow " + clock,
            >1 and <7 => a.ToString("ddd", US) + " " + clock,
            _ => a.ToString("MMM d", US) + " " + clock,
        };
    }

    /// <summary>
    /// Unrounded, for button labels that promise a specific minute.
    /// </summary>
    static string ExactClock(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).DateTime.ToString("h:mm tt", US);

    static string FinishedWords(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        var t = TimeZoneInfo.ConvertTime(at, zone).DateTime;
        var n = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        // Counts backwards from now. Two to six days ago gives a weekday name with no time, and
        // older gives a date.
        int days = (int)(n.Date - t.Date).TotalDays;
        string clock = t.ToString("h:mm tt", US);
        return days switch
        {
            <= 0 => clock,
            1 => "yesterday " + clock,
            >1 and <7 => t.ToString("dddd", US),
            _ => t.ToString("MMM d", US),
        };
    }

    /// <summary>
    /// Fixed en-US so AM/PM and day and month names don't follow the machine's locale.
    /// </summary>
    static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");

    /// <remarks>
    ///   The order records are picked in: a current attempt beats one in line, that beats completed work, and an old
    ///   failure comes last.
    /// </remarks>
    internal static int Rank(string? status) => status switch
    {
        "recording" or "processing" => 0,
        "queued"  => 1,
        "ready"   => 2,
        "failed"  => 3,
        _         => 9,
    };
}
