namespace Broadcast.Core;

public sealed record WatchRequest(
    string RecordingId,
    string Name,
    ServiceId? Service,
    double? ExpectedSeconds = null);

public sealed record WatchSession(
    WatchRequest Request,
    PlaybackLink Link,
    double StartSeconds);

/// <summary>
/// The arithmetic of watching a recording without waiting for its file to finish.
/// </summary>
public static class StreamPlayback
{
    /// <summary>Where the bar and the recorded marker stop.</summary>
    public const string WatchHere = "Watch on This PC";
    /// <summary>The fallback when local playback is refused.</summary>
    public const string WatchInBrowser = "Watch in Browser";

    public static readonly TimeSpan LiveCheck = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan PositionEvery = TimeSpan.FromSeconds(10);

    /// <summary>Far enough behind the live edge to count as watching what aired before.</summary>
    public const double JumpToLatestSeconds = 60;
    /// <summary>Enough to keep up with a capture still filling.</summary>
    public const double LatestHold = 3;
    /// <summary>A saved position inside the last half minute counts as watched to the end,
    /// so playback starts again from the beginning.</summary>
    public const double WatchedTailSeconds = 30;
    /// <summary>One arrow key, and the engine's throttle to match.</summary>
    public const double SkipSeconds = 10;

    /// <summary>
    /// Where playback starts: the live start for a live stream, otherwise the saved
    /// position, unless it is missing, not a real number, or within the watched tail.
    /// </summary>
    public static double Start(PlaybackLink link)
    {
        // A missing live start counts as 0, and a negative one is raised to 0.
        if (link.Live) return Math.Max(0, link.LiveStartSeconds ?? 0);

        // A missing, NaN, infinite, zero or negative saved position starts from the beginning.
        if (link.PositionSeconds is not { } saved ||
            !double.IsFinite(saved) || saved <= 0)
            return 0;
        // This check is skipped when the duration is unknown or not positive. For example, with
        // total 1320 and saved 1300, 1300 >= 1290, so playback restarts at 0.
        if (link.DurationSeconds is { } total && total > 0 &&
            saved >= total - WatchedTailSeconds)
            return 0;
        return saved;
    }

    /// <summary>
    /// The same moment of the same programme, in the other copy's own clock, mapped
    /// through its capture ranges.
    /// </summary>
    public static double Handoff(double captureSeconds, PlaybackLink to)
    {
        // With no capture ranges the time passes through unchanged, apart from the clamps.
        var spans = to.Markers?.CaptureRanges ?? Array.Empty<PlaybackLink.CaptureRange>();
        var time = Math.Max(0, captureSeconds);
        if (spans.Count > 0)
        {
            var editedStart = 0.0;
            double? editedSeconds = null;
            foreach (var span in spans)
            {
                // A moment that falls in a gap before this span is mapped to the start of the span
                // in the edited clock.
                if (captureSeconds < span.Start) { editedSeconds = editedStart; break; }
                if (captureSeconds <= span.End)
                {
                    // The ranges are walked in list order, and each one passed adds its length.
                    // For example, with [0,100] and [150,250], capture 180 maps to 100 + 30 = 130.
                    editedSeconds = editedStart + (captureSeconds - span.Start); break;
                }
                editedStart += span.End - span.Start;
            }
            // A moment past the last range maps to the edited total, which is the sum of all range
            // lengths.
            time = editedSeconds ?? editedStart;
        }
        // The result is kept one second short of the end. With total 1300 it is at most 1299, and
        // a total under 1 gives 0.
        if (to.DurationSeconds is { } total && total > 0)
            time = Math.Min(time, Math.Max(0, total - 1));
        return time;
    }

    /// <summary>
    /// Three parts of one track: what has been watched, what has been recorded, and
    /// the whole thing once it has aired. Before the programme ends there is no total
    /// yet, so the known length stands in for it rather than the bar dividing by zero.
    /// </summary>
    public sealed record Bar(double Played, double Recorded, double Total);

    public static Bar BarFor(double time, double recorded, double? expected)
    {
        recorded = Math.Max(0, recorded);
        // The total is never below 1, so both fractions are safe from division by zero. For
        // example, recorded 600 and expected 1800 give total 1800, Played at most 0.33 and
        // Recorded 0.33.
        var total = Math.Max(Math.Max(recorded, expected ?? 0), 1);
        // The played mark never runs past what is recorded.
        time = Math.Min(Math.Max(0, time), recorded);
        return new Bar(time / total, recorded / total, total);
    }

    /// <summary>
    /// Whether more is recorded ahead of what is being watched, which is the condition
    /// for the jump button.
    /// </summary>
    public static bool ShowsJumpToLatest(double time, double recorded) =>
        recorded - time > JumpToLatestSeconds;

    /// <summary>A position in the recording, with the hour only once there is one.</summary>
    public static string Clock(double seconds)
    {
        if (!double.IsFinite(seconds)) seconds = 0;
        // Fractions of a second are dropped, and a negative or non-finite value shows as 0:00.
        var total = Math.Max(0, (int)seconds);
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var secs = total % 60;
        // For example, 125 gives "2:05" and 3725 gives "1:02:05".
        return hours <= 0 ? $"{minutes}:{secs:00}" : $"{hours}:{minutes:00}:{secs:00}";
    }

    /// <summary>
    /// How much has been recorded. Less than a minute has no useful name, so it is
    /// nothing rather than "0 min so far".
    /// </summary>
    public static string? SoFar(double recorded) =>
        recorded >= JumpToLatestSeconds && Words.Length((int)recorded) is { } length
            ? length + " so far"
            : null;

    /// <summary>
    /// The line under the title. Only what you could say out loud about the programme:
    /// which service it is on and, while recording, when it will be over.
    /// </summary>
    public static string? Subtitle(
        ServiceId? service, bool live, double recorded, double? expected,
        DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var parts = new List<string>();
        if (service is { } channel) parts.Add(channel.Name);
        // The end time is now plus what is left. With expected 1800 and recorded 600 it is 1200
        // seconds from now. With no known length, or one already passed, the text is just
        // "Recording".
        if (live) parts.Add(expected is { } length && length > recorded
            ? "Recording, done about " + RecordCards.ClockWords(now.AddSeconds(length - recorded), now, zone ?? TimeZoneInfo.Local)
            : "Recording");
        // With no service and no live recording this returns an empty string, not null.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Puts a refusal in words someone can act on.
    /// </summary>
    public static string Failure(Exception error) => error is ApiException api
        ? api.Code switch
        {
            "no_active_plan" => "Watching your recordings needs an active plan.",
            "not_ready" =>
                "There's nothing to watch yet. It plays here once more of it has recorded.",
            _ => api.Status == 409 ? "There's nothing to watch yet. It plays here once more of it has recorded."
                : api.Status == 404 ? "That recording isn't in your library anymore."
                : "Couldn't play it on this PC. Try Watch in Browser.",
        }
        : "Couldn't play it on this PC. Try Watch in Browser.";
}
