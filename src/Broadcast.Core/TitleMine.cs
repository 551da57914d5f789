using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>
/// TV's record for a title: its
/// recordings and the title's
/// library state.
/// </summary>
public sealed record TitleMine
{
    public IReadOnlyList<Recording>? Recordings { get; init; }

    /// <summary>
    /// Null when absent, so the "off" default of KeepRecording applies only when a library object
    /// is present.
    /// </summary>
    public LibraryState? Library { get; init; }

    /// <summary>
    /// Reference to the episode a
    /// recording stands for.
    /// </summary>
    public sealed record EpisodeRef(string? Id);

    /// <summary>
    /// Capture progress of a recording.
    /// Separate from the top-level
    /// Recording.DurationSeconds.
    /// </summary>
    public sealed record CaptureInfo
    {
        /// <summary>
        /// Seconds captured so far.
        /// </summary>
        public double CapturedSeconds { get; init; }

        /// <summary>
        /// The expected length of the
        /// recording, if known.
        /// </summary>
        public double? ExpectedSeconds { get; init; }

        /// <summary>
        /// Estimated time the recording
        /// is ready, if known.
        /// </summary>
        public string? ReadyEstimateAt { get; init; }
    }

    /// <summary>
    /// TV's watched state for one
    /// recording.
    /// </summary>
    public sealed record WatchInfo
    {
        /// <summary>
        /// The watch state; empty by default.
        /// </summary>
        public string State { get; init; } = "";

        /// <summary>
        /// Time the recording is available
        /// to watch, if known.
        /// </summary>
        public string? AvailableAt { get; init; }
    }

    /// <summary>
    /// One recording of the title.
    /// </summary>
    public sealed record Recording
    {
        /// <summary>
        /// Defaults to empty rather than null when the field is missing, as Status does.
        /// </summary>
        public string Id { get; init; } = "";
        public string Status { get; init; } = "";

        public string? EpisodeId { get; init; }

        /// <summary>
        /// Episode reference, used when
        /// EpisodeId is not set.
        /// </summary>
        public EpisodeRef? Episode { get; init; }

        /// <summary>
        /// Only a null EpisodeId falls through to Episode.Id, so an empty EpisodeId is returned as
        /// it is. The result is null when neither is set.
        /// </summary>
        public string? EpisodeIdOrNull => EpisodeId ?? Episode?.Id;

        public string? Error { get; init; }

        /// <summary>
        /// Duration of the recording, if
        /// known. Distinct from
        /// Capture.ExpectedSeconds.
        /// </summary>
        public int? DurationSeconds { get; init; }

        public string? UpdatedAt { get; init; }

        /// <summary>
        /// Kept apart from Capture.ReadyEstimateAt; nothing here reconciles the two.
        /// </summary>
        public string? EstimatedReadyAt { get; init; }

        public CaptureInfo? Capture { get; init; }

        public WatchInfo? Watch { get; init; }
    }

    /// <summary>
    /// Per-title library state: whether
    /// TV keeps this title's recordings
    /// (default off), and when it was
    /// removed.
    /// </summary>
    public sealed record LibraryState
    {
        public string KeepRecording { get; init; } = "off";
        public string? RemovedAt { get; init; }
    }
}
