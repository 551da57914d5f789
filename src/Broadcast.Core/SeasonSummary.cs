namespace Broadcast.Core;

/// <summary>
/// A season rollup as TV reports it:
/// the season's episode count.
/// </summary>
public sealed record SeasonSummary(int Season, int EpisodeCount);
