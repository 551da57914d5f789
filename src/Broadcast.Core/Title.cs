/*
 * Maps one title to JSON. Unlike a collection entry, which lists several services, it is tied to a
 * single ServiceId. Id and Name default to empty strings, and the optional details stay null when
 * absent.
 */
using System.Text.Json.Serialization;

namespace Broadcast.Core;

public sealed record Title
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("service")]
    public ServiceId Service { get; init; }

    [JsonPropertyName("type")]
    public TitleType Type { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("year")]
    public int? Year { get; init; }

    [JsonPropertyName("artworkUrl")]
    public string? ArtworkUrl { get; init; }

    [JsonPropertyName("overview")]
    public string? Overview { get; init; }

    /// <summary>Runtime in seconds.</summary>
    [JsonPropertyName("runtimeSeconds")]
    public int? RuntimeSeconds { get; init; }
}
