/*
 * Immutable records shaping a search response: one top-level record groups the query, list
 * matches, catalog results, an optional on-TV section and collection references, with nested
 * records describing that TV section.
 */
namespace Broadcast.Core;

public sealed record SearchResponse
{
    public string Query { get; init; } = "";
    /// <summary>
    /// Collections default to empty arrays, so an object built without setting them yields empty
    /// lists rather than null.
    /// </summary>
    public IReadOnlyList<ServiceListItem> FromYourLists { get; init; } = [];
    public IReadOnlyList<CatalogResult> Results { get; init; } = [];
    /// <summary>
    /// Only this member has no default and stays null when unset.
    /// </summary>
    public SearchOnTv? OnTv { get; init; }
    public IReadOnlyList<CollectionRef> Collections { get; init; } = [];
}

public sealed record SearchOnTv
{
    /// <summary>
    /// Each Airing carries only a ChannelId string, and nothing here checks it against Channels.
    /// </summary>
    public IReadOnlyList<Airing> Airings { get; init; } = [];
    public IReadOnlyList<Channel> Channels { get; init; } = [];

    public sealed record Channel(string Id, string Name);

    public sealed record Via(ServiceId ServiceId, string Name);

    public sealed record Airing
    {
        public string Id { get; init; } = "";
        public string ChannelId { get; init; } = "";
        /// <summary>
        /// Times stay unparsed strings.
        /// </summary>
        public string StartsAt { get; init; } = "";
        public string EndsAt { get; init; } = "";
        public string Title { get; init; } = "";
        public string? EpisodeTitle { get; init; }
        public int? Season { get; init; }
        public int? Episode { get; init; }
        public string? ImageUrl { get; init; }
        public string? TileImageUrl { get; init; }
        public string? BackdropUrl { get; init; }
        public Via? Via { get; init; }
        /// <summary>
        /// Null here is distinct from false.
        /// </summary>
        public bool? Recordable { get; init; }
        public string? Scheduled { get; init; }
    }
}

public sealed record CollectionRef(string Id, string Name, string ArtUrl, int Count)
{
}
