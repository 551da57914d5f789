namespace Broadcast.Core;

// The row lists Broadcast shows, and their prices.
public static class ServiceTable
{
    // What the app offers as recorders - the menu's own list.
    public static readonly IReadOnlyList<ServiceId> Listed =
    [
        new ServiceId("netflix"), new ServiceId("max"), new ServiceId("hulu"), new ServiceId("disney_plus"), new ServiceId("prime_video"),
        new ServiceId("peacock"), new ServiceId("paramount_plus"), new ServiceId("pluto_tv"), new ServiceId("espn_plus"),
        new ServiceId("starz"), new ServiceId("amc_plus"), new ServiceId("crunchyroll"), new ServiceId("tubi"), new ServiceId("philo"),
        new ServiceId("fubo"), new ServiceId("sling_tv"), new ServiceId("roku_channel"), new ServiceId("plex"),
    ];

    // Shown but not connectable right now.
    public static readonly IReadOnlyList<ServiceId> Paused = [new ServiceId("fubo")];

    // Connectable without an account.
    public static readonly IReadOnlyList<ServiceId> AccountOptional =
    [
        new ServiceId("pluto_tv"), new ServiceId("tubi"), new ServiceId("philo"), new ServiceId("roku_channel"), new ServiceId("plex"),
    ];

    // What each service costs a month, keyed by the service's raw id, with the days of its free trial
    // where it has one.
    public static readonly IReadOnlyDictionary<string, (string Monthly, int? TrialDays)> Prices =
        new Dictionary<string, (string Monthly, int? TrialDays)>
        {
            // Keys are raw ids. Services with no entry here, such as pluto_tv, tubi, crunchyroll,
            // roku_channel and plex, have no price. fubo keeps a price even though it is paused.
            // The amounts are display text, not numbers. A null TrialDays means no free trial.
            ["netflix"] = ("$8.99", null), ["max"] = ("$10.99", null), ["hulu"] = ("$12.49", null),
            ["disney_plus"] = ("$12.49", null), ["prime_video"] = ("$8.99", null), ["peacock"] = ("$8.99", null),
            ["paramount_plus"] = ("$8.99", null), ["espn_plus"] = ("$13.99", null), ["starz"] = ("$11.99", null),
            ["amc_plus"] = ("$7.99", 7), ["philo"] = ("$25.00", 7), ["fubo"] = ("$19.99", null), ["sling_tv"] = ("$19.99", null),
        };
}
