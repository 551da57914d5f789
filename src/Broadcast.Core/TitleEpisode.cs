/*
 * Maps one episode of a title to JSON, placed by its season and episode numbers, with an optional
 * name, runtime and still image.
 */
using System.Text.Json.Serialization;

namespace Broadcast.Core;

public sealed record TitleEpisode
{
    /// <summary>The episode's own id on its service.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>
    /// Season and Episode are non-nullable, so JSON missing either field reads as 0.
    /// </summary>
    [JsonPropertyName("season")]
    public int Season { get; init; }

    [JsonPropertyName("episode")]
    public int Episode { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>Runtime in seconds.</summary>
    [JsonPropertyName("runtimeSeconds")]
    public int? RuntimeSeconds { get; init; }

    [JsonPropertyName("stillUrl")]
    public string? StillUrl { get; init; }
}
