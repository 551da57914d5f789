namespace Broadcast.Core;

// One row of search results.
public sealed record ResultRow
{
    // A result's main action - what a plain tap does.
    public abstract record RowAction
    {
        // The title's page.
        public sealed record OpenTitle : RowAction;

        // Ask for the episode on TV. Scheduled says one is already asked for,
        // so a tap just lets the user know.
        public sealed record Airing(string Id, bool Scheduled) : RowAction;

        // Browse a TheMovieDb collection inside the search sheet.
        public sealed record Collection(string Id) : RowAction;
    }

    /// <summary>
    /// Prefixes such as "list:", "tmdb:", "airing:" and "collection:" keep ids from different
    /// sources from colliding.
    /// </summary>
    public required string Id { get; init; }
    public TitleType Kind { get; init; }
    public required string Name { get; init; }
    public required string Meta { get; init; }
    public string? PosterUrl { get; init; }

    // A catalog title that already has its detail - what a row tap opens.
    public string? TitleId { get; init; }
    public required TitlePick Pick { get; init; }
    public bool Unavailable { get; init; }
    /// <summary>
    /// Rows that don't set an action open the title's page.
    /// </summary>
    public RowAction Action { get; init; } = new RowAction.OpenTitle();

    // Set on the first row of each group: "On TV", "Collections", or a
    // collection's name on its own page.
    public string? Section { get; init; }
}

// One API answer as rows. Pure, so dedup and the shaping of each kind are
// checked directly.
public static class SearchRows
{
    // The service a search row taps into - a streamer the title is on, yours
    // first. Null when it's off every service.
    public static ServiceId? ServiceFor(WatchAvailability? availability, IReadOnlyList<ServiceId> yours)
    {
        // The user's own services come first, in the order availability lists them. Failing that,
        // the first listed is used. With no services the result is null.
        var services = availability?.Services ?? [];
        foreach (var s in services)
        {
            if (yours.Contains(s)) return s;
        }
        return services.Count == 0 ? null : services[0];
    }

    /// <summary>
    /// Groups always come in this order: your titles, then airings, then collections. Each group's
    /// first row carries its heading.
    /// </summary>
    public static IReadOnlyList<ResultRow> Rows(SearchResponse search, IReadOnlyList<ServiceId> yours, DateTimeOffset now) =>
        [.. Titles(search, yours), .. Airings(search.OnTv, now), .. Collections(search.Collections ?? [])];

    internal static IReadOnlyList<ResultRow> Airings(SearchOnTv? onTv, DateTimeOffset now)
    {
        if (onTv is null) return [];
        var channels = new Dictionary<string, string?>();
        // TryAdd keeps the first name for a repeated channel id instead of throwing as Add would.
        foreach (var c in onTv.Channels) channels.TryAdd(c.Id, c.Name);
        return Sectioned(
            [.. onTv.Airings
                // Nothing can ask for one that can't be recorded, rented or
                // borrowed - it's only here so the line can say so.
                .Where(a => a.Recordable != false)
                .Select(a => new ResultRow
                {
                    Id = "airing:" + a.Id,
                    Kind = TitleType.Show,
                    Name = a.Title,
                    Meta = string.Join(" · ",
                        new[] { Words.Episode(a.Season, a.Episode) ?? a.EpisodeTitle, Words.Airs(a.StartsAt, a.EndsAt, now), channels.GetValueOrDefault(a.ChannelId) }
                            .OfType<string>()),
                    PosterUrl = a.TileImageUrl ?? a.ImageUrl ?? a.BackdropUrl,
                    Pick = new TitlePick.Tmdb(0, TitleType.Show, a.Via?.ServiceId),
                    Action = new ResultRow.RowAction.Airing(a.Id, a.Scheduled is { } s && Standing.Contains(s)),
                })],
            "On TV");
    }

    // The lifecycles that mean the title is already being asked for.
    private static readonly HashSet<string> Standing = ["pending", "recording", "done"];

    internal static IReadOnlyList<ResultRow> Collections(IReadOnlyList<CollectionRef> refs) => Sectioned(
        [.. refs.Select(c => new ResultRow
        {
            Id = "collection:" + c.Id,
            Kind = TitleType.Movie,
            Name = c.Name,
            Meta = "Collection · " + c.Count + " films",
            PosterUrl = c.ArtUrl,
            Pick = new TitlePick.Tmdb(0, TitleType.Movie),
            Action = new ResultRow.RowAction.Collection(c.Id),
        })],
        "Collections");

    // A collection's own films.
    public static IReadOnlyList<ResultRow> Films(CollectionPageResponse page, string name, IReadOnlyList<ServiceId> yours) => Sectioned(
        [.. page.Items.Select(c =>
        {
            // The film's services are wrapped so that the same yours-first rule applies.
            var watchable = ServiceFor(new WatchAvailability(c.Services), yours);
            var typeName = TypeName(c.Type);
            return new ResultRow
            {
                Id = $"tmdb:{typeName}:{c.TmdbId}",
                Kind = c.Type,
                Name = c.Name,
                Meta = string.Join(" · ", new[] {
                    (c.Type == TitleType.Show ? "Show" : "Movie"),
                    c.Year?.ToString(),
                    watchable?.Name }.OfType<string>()),
                PosterUrl = c.PosterUrl,
                Pick = new TitlePick.Tmdb(c.TmdbId, c.Type, watchable),
            };
        })],
        name);

    private static string TypeName(TitleType t) => t == TitleType.Movie ? "movie" : "show";

    private static IReadOnlyList<ResultRow> Sectioned(List<ResultRow> rows, string heading)
    {
        // Only the first row gets the heading. An empty group stays empty and shows no heading.
        if (rows.Count > 0) rows[0] = rows[0] with { Section = heading };
        return rows;
    }

    internal static IReadOnlyList<ResultRow> Titles(SearchResponse search, IReadOnlyList<ServiceId> yours)
    {
        // The key is the type plus the trimmed, lowercased name. " The Office" and "the office" as
        // shows collide, but a movie and a show with the same name don't.
        static string Key(string name, TitleType kind) => TypeName(kind) + ":" + name.Trim().ToLowerInvariant();

        var rows = new List<ResultRow>();
        var seen = new HashSet<string>();
        foreach (var item in search.FromYourLists)
        {
            // Nameless list items are skipped and never enter the seen set.
            if (string.IsNullOrEmpty(item.Name)) continue;
            // Any type that isn't Movie is treated as a Show, both here and in the key.
            var kind = item.Type == TitleType.Movie ? TitleType.Movie : TitleType.Show;
            // List items are never dropped as duplicates of each other. The key only stops later
            // catalogue results.
            seen.Add(Key(item.Name, kind));
            rows.Add(new ResultRow
            {
                Id = "list:" + item.Service.Raw + ":" + item.ServiceTitleId,
                Kind = kind,
                Name = item.Name,
                Meta = (kind == TitleType.Movie ? "Movie" : "Show") + " · " + item.Service.Name,
                PosterUrl = item.PosterUrl ?? item.ArtworkUrl,
                Pick = new TitlePick.List(item.Service, item.ServiceTitleId),
            });
        }
        foreach (var item in search.Results)
        {
            // Catalogue results are also deduplicated against each other, and the first one wins.
            if (!seen.Add(Key(item.Name, item.Type))) continue; // already on your list
            var watchable = ServiceFor(item.Availability, yours);
            // Known availability that names no service at all means the
            // title can't be watched anywhere.
            var unavailable = item.Availability is not null && watchable is null;
            rows.Add(new ResultRow
            {
                Id = "tmdb:" + TypeName(item.Type) + ":" + item.TmdbId,
                Kind = item.Type,
                Name = item.Name,
                Meta = string.Join(" · ",
                    new[] { item.Type == TitleType.Movie ? "Movie" : "Show", item.Year?.ToString(),
                        watchable?.Name ?? (unavailable ? "Not on your services" : null) }
                        .OfType<string>()),
                PosterUrl = item.PosterUrl,
                TitleId = item.TitleId,
                Pick = new TitlePick.Tmdb(item.TmdbId, item.Type, watchable),
                Unavailable = unavailable,
            });
        }
        return rows;
    }
}
