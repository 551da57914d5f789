
namespace Broadcast.Core;

/// <summary>
/// One title for the detail view: the catalog entry, a default season of
/// episodes, available seasons, and artwork.
/// </summary>
public sealed record TitleResponse
{
    public required Title Title { get; init; }

    /// <summary>
    /// An absent list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<TitleEpisode> Episodes { get; init; } = Array.Empty<TitleEpisode>();

    /// <summary>
    /// The season that Episodes holds.
    /// </summary>
    public int? EpisodesSeason { get; init; }

    public IReadOnlyList<SeasonSummary> Seasons { get; init; } = Array.Empty<SeasonSummary>();

    public ArtInfo? Art { get; init; }

    public ExtrasInfo? Extras { get; init; }

    public TitleMine? Mine { get; init; }

    public sealed record ArtInfo(string? BackdropUrl, string? LogoUrl);

    public sealed record ExtrasInfo(string? KeyArtUrl);
}
