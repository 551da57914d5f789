
/*
 * Holds one queued recording as an immutable record; string fields default to empty, and episode,
 * runtime, start time and waiting details are optional.
 */
namespace Broadcast.Core;

/// <summary>
/// One queued recording.
/// </summary>
public sealed record QueueItem
{
    /// <summary>
    /// Defaults to empty rather than null, so Id also reads as empty until this is set.
    /// </summary>
    public string RecordingId { get; init; } = "";

    public string TitleId { get; init; } = "";

    public string Name { get; init; } = "";

    public EpisodeInfo? Episode { get; init; }

    public ServiceId Service { get; init; }

    public int? RuntimeMinutes { get; init; }

    public string? StartsAt { get; init; }

    public string? WaitingOn { get; init; }

    public ServiceId? WaitingOnService { get; init; }

    /// <summary>Same as <see cref="RecordingId"/>.</summary>
    public string Id => RecordingId;

    public sealed record EpisodeInfo(int Season, int Episode, string Name);
}
