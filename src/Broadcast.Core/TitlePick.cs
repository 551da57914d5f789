namespace Broadcast.Core;

/// <summary>
/// Points at a title either by TMDB id or by a list service's own id.
/// </summary>
public abstract record TitlePick
{
    /// <summary>
    /// For a Tmdb pick this is null when On is not set. A List pick always has a service.
    /// </summary>
    public ServiceId? Service => this switch
    {
        Tmdb { On: var on } => on,
        List { ListService: var s } => s,
        _ => null,
    };

    /// <summary>
    /// This is the request body. Any type other than Movie is sent as "show", and service is null
    /// when On is not set.
    /// </summary>
    internal object Body() => this switch
    {
        Tmdb { Id: var i, Type: var t, On: var on } => new
        {
            tmdbId = i,
            type = t == TitleType.Movie ? "movie" : "show",
            service = on?.Raw,
        },
        List { ListService: var s, ServiceTitleId: var id } => new
        {
            listService = s.Raw,
            serviceTitleId = id,
        },
        _ => new { },
    };

    public sealed record Tmdb(int Id, TitleType Type, ServiceId? On = null) : TitlePick;

    public sealed record List(ServiceId ListService, string ServiceTitleId) : TitlePick;
}
