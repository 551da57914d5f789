
namespace Broadcast.Core;

/// <summary>One season fetched on demand.</summary>
public sealed record TitleSeasonResponse(
    string TitleId,
    int Season,
    IReadOnlyList<TitleEpisode> Episodes);
