using System;
using System.Collections.Generic;

namespace Broadcast.Core
{
    public sealed record RecordQueueResponse(QueueItem? Now, IReadOnlyList<QueueItem> Queued)
    {
        /// <summary>
        /// All recordings running at the same time. When this is absent,
        /// `Running` falls back to the single `Now` record.
        /// </summary>
        public IReadOnlyList<QueueItem>? Recording { get; init; }
        /// <summary>
        /// Recording wins whenever it is non-null, even when empty, so an empty Recording list
        /// gives no running items even though Now is set. Only a null Recording falls back to Now.
        /// With neither, the result is an empty array, so Running itself is never null.
        /// </summary>
        public IReadOnlyList<QueueItem> Running => Recording ?? (Now is null ? Array.Empty<QueueItem>() : [Now]);
    }

    /// <summary>One recording in the library.</summary>
    public sealed record LibraryRecording
    {
        public string Id { get; init; } = "";
        public string TitleId { get; init; } = "";
        public string Status { get; init; } = "";
        public string CreatedAt { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
        /// <summary>
        /// Required: every initializer must set Title, because it has no empty default like the
        /// string members.
        /// </summary>
        public required TitleInfo Title { get; init; }
        public EpisodeInfo? Episode { get; init; }
        public int? DurationSeconds { get; init; }
        /// <summary>How far playback got last time, if known.</summary>
        public double? PositionSeconds { get; init; }

        /// <summary>The recorded title.</summary>
        public sealed record TitleInfo
        {
            public string Id { get; init; } = "";
            public ServiceId Service { get; init; }
            public TitleType Type { get; init; }
            public string Name { get; init; } = "";
            public string? ArtworkUrl { get; init; }
            public string? PosterUrl { get; init; }
            public string? BackdropUrl { get; init; }
            public string? LogoUrl { get; init; }
            public FactsInfo? Facts { get; init; }

            public sealed record FactsInfo(int? Year);
        }

        public sealed record EpisodeInfo
        {
            public string Id { get; init; } = "";
            public int Season { get; init; }
            public int Episode { get; init; }
            public string Name { get; init; } = "";
            public string? StillUrl { get; init; }
        }
    }

    /// <summary>One page of the library; `NextCursor` is set while more pages exist.</summary>
    public sealed record RecordingsResponse(IReadOnlyList<LibraryRecording> Recordings, string? NextCursor);
}
