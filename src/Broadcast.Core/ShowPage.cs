using System;
using System.Collections.Generic;
using System.Linq;

namespace Broadcast.Core;

/// <summary>
/// The whole show page, composed from the title response plus the queue peek.
/// House season: the server's episodes_season rule, else highest series with
/// specials as the 0 tab last.
/// </summary>
public sealed record ShowPage
{
    public string TitleId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Meta { get; init; } = "";
    public string? PosterUrl { get; init; }
    public IReadOnlyList<(int Number, string Label)> Seasons { get; init; } = [];
    public int? Season { get; init; }
    public IReadOnlyList<ShowPage.EpisodeRow> Episodes { get; init; } = [];
    public bool NewEpisodesOn { get; init; }
    public bool AllOn { get; init; }
    public ServiceId Service { get; init; }
    public string Facts { get; init; } = "";
    public string? Overview { get; init; }

    public sealed record EpisodeRow(
        string Id,
        string Title,
        string Meta,
        string StillUrl,
        bool Added,
        RecordCard? Status = null);

    /// <param name="chosen">a season picked in the tab row; null defers to the server pick.</param>
    /// <param name="queue">the queue peek, handed on to each episode's record card.</param>
    /// <param name="now">now, injectable for tests; handed on to <see cref="RecordCards.For"/>.</param>
    public static ShowPage From(TitleResponse page, int? chosen = null, RecordQueueResponse? queue = null, DateTimeOffset? now = null)
    {
        var mine = page.Mine?.Recordings ?? [];
        // Season 0 is kept out here, so Specials never count toward the season total in Facts.
        var series = page.Seasons.Select(s => s.Season).Where(s => s > 0).ToList();
        var hasSpecials = page.Seasons.Any(s => s.Season == 0);
        var tabs = series.Select(s => (s, $"Season {s}")).ToList();
        if (hasSpecials)
            tabs.Add((0, "Specials"));

        // Pick order is the tab row choice, then the server's season, then the last series in
        // server order, then Specials only when there is no series. With no seasons at all this is
        // null and no episode matches.
        var shown = chosen ?? page.EpisodesSeason ?? (series.Count > 0 ? series[^1] : tabs.Count > 0 ? tabs[0].Item1 : null);
        // Failed recordings don't mark an episode as added, but the record card still gets them
        // through mine.
        var added = (page.Mine?.Recordings ?? [])
            .Where(r => r.Status != "failed")
            .Select(r => r.EpisodeIdOrNull)
            .OfType<string>()
            .ToHashSet();
        var t = page.Title;
        // One injectable instant shared by every episode's record card.
        var at = now ?? DateTimeOffset.Now;

        // A library entry with RemovedAt set forces keep mode off, so both toggles read off
        // whatever KeepRecording holds.
        var pseudoRemoved = page.Mine?.Library?.RemovedAt != null;
        var keepMode = pseudoRemoved ? "off" : page.Mine?.Library?.KeepRecording;
        var seriesCount = series.Count;
        return new ShowPage
        {
            TitleId = t.Id,
            Name = t.Name,
            Meta = string.Join(" · ", new[] { "Show", t.Year?.ToString(), t.Service.Name }.OfType<string>()),
            PosterUrl = page.Extras?.KeyArtUrl ?? t.ArtworkUrl,
            Seasons = tabs,
            Season = shown,
            Episodes = page.Episodes
                .Where(e => e.Season == shown)
                .OrderByDescending(e => e.Episode)
                .Select(e => new ShowPage.EpisodeRow(
                    e.Id,
                    $"{e.Episode} · {e.Name ?? $"Episode {e.Episode}"}",
                    Words.Length(e.RuntimeSeconds) ?? "",
                    e.StillUrl,
                    added.Contains(e.Id),
                    RecordCards.For(mine, e.Id, queue, t.Service, e.RuntimeSeconds, at)))
                .ToList(),
            NewEpisodesOn = keepMode is "new" or "all",
            AllOn = keepMode == "all",
            Service = t.Service,
            Facts = string.Join(" · ", new[] { t.Year?.ToString(), seriesCount > 0 ? seriesCount == 1 ? "1 Season" : $"{seriesCount} Seasons" : null }.OfType<string>()),
            Overview = string.IsNullOrEmpty(t.Overview) ? null : t.Overview,
        };
    }
}
