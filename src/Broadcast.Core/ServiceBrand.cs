namespace Broadcast.Core;

// What a service looks like in a menu: the color badge behind its name, the logo drawn on it, and whether
// the name comes with a plus sign.
public readonly record struct ServiceBrand(uint Fill, bool WhiteLogo, bool Plus)
{
    // The mark's color: white on the badge when the logo is white, black otherwise.
    public uint Logo => WhiteLogo ? 0xFFFFFFu : 0u;

    // A service we haven't drawn reads as a dark gray badge with a white mark.
    public static ServiceBrand Of(ServiceId service) =>
        Table.TryGetValue(service.Raw ?? "", out var brand) ? brand : new ServiceBrand(0x1F1F1F, true, false);

    // How big the logo is allowed to be, in pixels of the icon. A service without a size gets 60 by 20.
    public static (double Width, double Height) LogoSize(ServiceId service) =>
        LogoSizes.TryGetValue(service.Raw ?? "", out var size) ? size : (60, 20);

    // Where the badge and the logo sit, at whatever size the tile is - every number on the 58-point tile
    // over the name. The badge gets narrower when there's a plus beside it; the logo can't be wider than
    // that same badge, which keeps a wide mark from spilling off the side.
    public static (double LogoWidth, double LogoHeight, double BadgeHeight) Tile(ServiceId service, double tileWidth)
    {
        // One point of the 58-point tile: a 116-pixel tile makes each point 2 pixels.
        var unit = tileWidth / 58;
        var (logoWidth, logoHeight) = LogoSize(service);
        // The mark is drawn at 62% of its allowed size: Netflix's 70 by 19 on a 58 tile is 43.4 by
        // 11.78.
        var logo = (logoWidth * 0.62 * unit, logoHeight * 0.62 * unit);
        // A plus beside the name leaves the badge 42 points wide instead of 50.
        var badgeWidth = (Of(service).Plus ? 42 : 50) * unit;
        // Shrinks a too-wide mark to the badge width and keeps its proportions: Crunchyroll's
        // 81.84 by 13.02 becomes 50 by about 7.95.
        if (logo.Item1 > badgeWidth) logo = (badgeWidth, logo.Item2 * badgeWidth / logo.Item1);
        // The badge height is always 13.64 points, whatever the mark's size.
        return (logo.Item1, logo.Item2, 13.64 * unit);
    }

    // The color badge behind each name, whether its mark is drawn white on it, and whether the name has a
    // plus beside it.
    private static readonly Dictionary<string, ServiceBrand> Table = new()
    {
        ["netflix"] = new(0xE50914, true, false),          ["max"] = new(0x002BE7, true, false),
        ["hulu"] = new(0x1CE783, false, false),            ["disney_plus"] = new(0x0B1E5B, true, false),
        ["prime_video"] = new(0x00A8E1, true, false),      ["peacock"] = new(0, true, false),
        ["paramount_plus"] = new(0x0064FF, true, false),   ["apple_tv"] = new(0, true, false),
        ["youtube_tv"] = new(0xFF0000, true, false),       ["pluto_tv"] = new(0xFFF200, false, false),
        ["espn_plus"] = new(0xC8102E, true, true),         ["starz"] = new(0, true, false),
        ["amc_plus"] = new(0, true, true),                 ["crunchyroll"] = new(0xF47521, true, false),
        ["tubi"] = new(0x7408FF, true, false),             ["philo"] = new(0x6A2BD4, true, false),
        ["fubo"] = new(0xFA4616, true, false),             ["sling_tv"] = new(0x0B6FDD, true, false),
        ["directv_stream"] = new(0x0C2340, true, false),   ["roku_channel"] = new(0x6F1AB1, true, false),
        ["plex"] = new(0x1F1F1F, true, false),             ["mgm_plus"] = new(0, true, false),
        ["bet_plus"] = new(0x1B0A3A, true, false),         ["discovery_plus"] = new(0x2175D9, true, false),
        ["hallmark_plus"] = new(0x4B1F68, true, true),     ["britbox"] = new(0x0D1F36, true, false),
        ["shudder"] = new(0xC8102E, true, false),
    };

    // How big each mark is allowed to be, same order as the badges - a word this wide, a roundel this tall.
    private static readonly Dictionary<string, (double Width, double Height)> LogoSizes = new()
    {
        ["netflix"] = (70, 19),        ["max"] = (101, 16),          ["hulu"] = (67, 22),
        ["disney_plus"] = (63, 34),    ["prime_video"] = (83, 26),   ["peacock"] = (88, 22),
        ["paramount_plus"] = (104, 24), ["apple_tv"] = (45, 22),     ["youtube_tv"] = (112, 20),
        ["pluto_tv"] = (46, 34),       ["espn_plus"] = (69, 17),     ["starz"] = (75, 17),
        ["amc_plus"] = (43, 24),       ["crunchyroll"] = (132, 21),  ["tubi"] = (75, 22),
        ["philo"] = (63, 26),          ["fubo"] = (61, 24),          ["sling_tv"] = (56, 32),
        ["directv_stream"] = (93, 18), ["roku_channel"] = (115, 12), ["plex"] = (52, 24),
        ["mgm_plus"] = (67, 28),       ["bet_plus"] = (69, 22),      ["discovery_plus"] = (59, 38),
        ["hallmark_plus"] = (84, 32),  ["britbox"] = (82, 20),       ["shudder"] = (95, 15),
    };
}
