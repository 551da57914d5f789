/*
 * Holds the records and enum for account, subscription and catalog data exchanged as JSON through
 * System.Text.Json. List properties on MeResponse start as empty, so a JSON object that leaves
 * them out still gives empty lists.
 */
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>
/// The converter reads and writes the JsonStringEnumMemberName names, so Movie is sent as "movie"
/// rather than as a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TitleType>))]
public enum TitleType
{
    [JsonStringEnumMemberName("movie")] Movie,
    [JsonStringEnumMemberName("show")] Show,
}

public sealed record MeResponse
{
    public required UserInfo User { get; init; }
    public IReadOnlyList<ConnectedService> ConnectedServices { get; init; } = [];
    public IReadOnlyList<ServiceId> SelectedServices { get; init; } = [];
    public IReadOnlyList<ServiceId> FreeOnDemandServices { get; init; } = [];
    /// <summary>
    /// These flags are nullable, so "not reported" stays distinct from false.
    /// </summary>
    public bool? CanRecordLive { get; init; }
    public bool? CanDownload { get; init; }
    public IReadOnlyList<ServiceId> ComputerServices { get; init; } = [];
    public IReadOnlyList<ServiceId> ReadyOnComputer { get; init; } = [];
    public SubscriptionInfo? Subscription { get; init; }

    public sealed record UserInfo(string Id, string Email, string Name);
}

public sealed record SubscriptionInfo(string Status, string? CancelAt)
{
    /// <summary>
    /// Only these three exact, case-sensitive statuses allow watching; any other value, such as
    /// "canceled", gives false.
    /// </summary>
    public bool CanWatch => Status is "trialing" or "active" or "past_due";
}

public sealed record ConnectedService(ServiceId Service, string Status);
public sealed record WatchAvailability(IReadOnlyList<ServiceId> Services);
public sealed record CatalogResult
{
    public int TmdbId { get; init; }
    public TitleType Type { get; init; }
    public string TitleId { get; init; } = "";
    public string Name { get; init; } = "";
    public int? Year { get; init; }
    public string? PosterUrl { get; init; }
    public WatchAvailability? Availability { get; init; }
}

public sealed record ServiceListItem
{
    public ServiceId Service { get; init; }
    public string ServiceTitleId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ArtworkUrl { get; init; }
    public string? PosterUrl { get; init; }
    /// <summary>
    /// Unlike CatalogResult.Type, this may be null, so an item can carry no type.
    /// </summary>
    public TitleType? Type { get; init; }
}
