using System.Linq;

namespace Broadcast.Core;

/// <summary>A movie page.</summary>
/// <remarks>
///     A movie has nothing to collapse: no seasons, no episodes, no sample. It is one title
///     and one decision. So it carries only the words its page needs and the one state that
///     decision can be in.
/// </remarks>
public sealed record MoviePage
{
    public enum MovieState { None, Queued, Recording, InLibrary }

    public string TitleId { get; init; } = "";
    public string Name { get; init; } = "";
    public ServiceId Service { get; init; }
    public string Facts { get; init; } = "";
    public string? Overview { get; init; }
    public string? PosterUrl { get; init; }
    public MovieState State { get; init; }

    /// <summary>The one card the page draws, or nothing before the queue has answered.</summary>
    public RecordCard? Card { get; init; }

    /// <summary>Seconds, or no runtime at all. A movie with no length is still a movie.</summary>
    public int? RuntimeSeconds { get; init; }

    /// <param name="queue">The queue read out loud, or nothing before its first answer.</param>
    /// <param name="now">Held still in the tests, the clock anywhere else.</param>
    public static MoviePage From(TitleResponse page, RecordQueueResponse? queue = null,
        DateTimeOffset? now = null)
    {
        var title = page.Title;
        return new MoviePage
        {
            TitleId = title.Id,
            Name = title.Name,
            Service = title.Service,
            Facts = string.Join(" · ", new[] { title.Year?.ToString(), Words.Length(title.RuntimeSeconds) }
                .OfType<string>()),
            Overview = string.IsNullOrEmpty(title.Overview) ? null : title.Overview,
            PosterUrl = page.Extras?.KeyArtUrl ?? title.ArtworkUrl,
            State = StateOf((page.Mine?.Recordings ?? System.Array.Empty<TitleMine.Recording>())
                .Where(r => r.EpisodeIdOrNull is null).Select(r => r.Status)),
            RuntimeSeconds = title.RuntimeSeconds,
            Card = RecordCards.For(page.Mine?.Recordings ?? System.Array.Empty<TitleMine.Recording>(),
                episodeId: null, queue, title.Service, title.RuntimeSeconds, now ?? DateTimeOffset.Now),
        };
    }

    /// <summary>The furthest state any of the movie's recordings has reached.</summary>
    public static MovieState StateOf(IEnumerable<string> statuses)
    {
        var all = statuses.ToList();
        // The order sets precedence: "ready" beats "recording" or "processing", which beat
        // "queued". So ["queued", "ready"] gives InLibrary. Any other word, or no statuses at all,
        // gives None.
        if (all.Contains("ready")) return MovieState.InLibrary;
        if (all.Any(s => s is "recording" or "processing")) return MovieState.Recording;
        if (all.Contains("queued")) return MovieState.Queued;
        return MovieState.None;
    }

    /// <summary>The word on the button, from the four answers and nothing else.</summary>
    public string ButtonTitle => State switch
    {
        MovieState.Queued => "Queued",
        MovieState.Recording => "Recording",
        MovieState.InLibrary => "In Library",
        _ => "Record"
    };
}
