/*
 * Maps one collection page to and from JSON. The page has an id and a list of entries. Each entry
 * gives a TMDB id and type, a display name, the services it appears on and an optional RecordFrom
 * service.
 */
using System.Text.Json.Serialization;

namespace Broadcast.Core;

public sealed record CollectionPageResponse
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("items")]
    public IReadOnlyList<Item> Items { get; init; } = [];

    public sealed record Item
    {
        [JsonPropertyName("tmdbId")]
        public int TmdbId { get; init; }

        [JsonPropertyName("type")]
        public TitleType Type { get; init; }

        [JsonPropertyName("titleId")]
        public string? TitleId { get; init; }

        [JsonPropertyName("name")]
        public string Name { get; init; } = "";

        [JsonPropertyName("year")]
        public int? Year { get; init; }

        [JsonPropertyName("posterUrl")]
        public string? PosterUrl { get; init; }

        [JsonPropertyName("services")]
        public IReadOnlyList<ServiceId> Services { get; init; } = [];

        [JsonPropertyName("recordFrom")]
        public ServiceId? RecordFrom { get; init; }
    }
}
