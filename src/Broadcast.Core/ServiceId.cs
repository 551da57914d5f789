using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>
/// A streaming service, as the server names it: one string everywhere.
///
/// <para>One struct, not an enum and four dictionaries: a member added in one place can't be missing in another.
/// An unknown name still opens, the struct carries whatever string it's given.</para>
/// </summary>
[JsonConverter(typeof(ServiceIdConverter))]
public readonly record struct ServiceId(string Raw) : IComparable<ServiceId>
{
	/// <summary>
	/// These strings are the server's names and the keys in Names and PhoneOrder. Equality and
	/// hashing compare Raw ordinally, so "Netflix" would be a different service from Netflix.
	/// </summary>
	public static readonly ServiceId Netflix = new("netflix");
	public static readonly ServiceId Hulu = new("hulu");
	public static readonly ServiceId DisneyPlus = new("disney_plus");
	public static readonly ServiceId Peacock = new("peacock");
	public static readonly ServiceId Crunchyroll = new("crunchyroll");
	public static readonly ServiceId EspnPlus = new("espn_plus");
	public static readonly ServiceId PrimeVideo = new("prime_video");
	public static readonly ServiceId Max = new("max");
	public static readonly ServiceId ParamountPlus = new("paramount_plus");
	public static readonly ServiceId Tubi = new("tubi");
	public static readonly ServiceId RokuChannel = new("roku_channel");
	public static readonly ServiceId PlutoTV = new("pluto_tv");
	public static readonly ServiceId Plex = new("plex");

	// ===== The groups the picker files these under =====
	//
	// The groups live here rather than in each app so two screens can't come to hold two lists.

	/// <summary>
	/// "Record to this computer": the services Broadcast signs in to on this computer.
	/// </summary>
	public static readonly IReadOnlyList<ServiceId> HomeRecorder =
		[Hulu, DisneyPlus, Peacock, Crunchyroll, EspnPlus];

	/// <summary>
	/// The "Also on this computer" services: the ones Broadcast records here without signing
	/// in to them itself.
	/// </summary>
	public static readonly IReadOnlyList<ServiceId> AlsoOnComputer =
		[Netflix, Max, ParamountPlus, PrimeVideo];

	/// <summary>
	/// The "Also on this computer" services that are on by default on a fresh install.
	/// </summary>
	internal static readonly IReadOnlyList<ServiceId> AlsoOnComputerByDefault =
		[Netflix, Max, ParamountPlus];

	/// <summary>
	/// The services that can be recorded without an account of their own.
	/// </summary>
	public static readonly IReadOnlyList<ServiceId> NoAccount =
		[PlutoTV, Tubi, RokuChannel, Plex];

	// The names the screens show; no server name reaches the screen through Name
	// when it is listed here.
	private static readonly Dictionary<string, string> Names = new()
	{
		["netflix"] = "Netflix", ["max"] = "HBO Max", ["hulu"] = "Hulu",
		["disney_plus"] = "Disney+", ["prime_video"] = "Prime Video", ["peacock"] = "Peacock",
		["paramount_plus"] = "Paramount+", ["apple_tv"] = "Apple TV", ["youtube_tv"] = "YouTube TV",
		["pluto_tv"] = "Pluto TV", ["espn_plus"] = "ESPN+", ["starz"] = "Starz",
		["amc_plus"] = "AMC+", ["crunchyroll"] = "Crunchyroll", ["tubi"] = "Tubi", ["philo"] = "Philo",
		["fubo"] = "Fubo", ["sling_tv"] = "Sling TV", ["directv_stream"] = "DirecTV Stream",
		["roku_channel"] = "The Roku Channel", ["plex"] = "Plex",
		["mgm_plus"] = "MGM+", ["bet_plus"] = "BET+", ["discovery_plus"] = "Discovery+",
		["hallmark_plus"] = "Hallmark+", ["britbox"] = "BritBox", ["shudder"] = "Shudder",
	};

	/// <summary>The order the services are listed in; anything not here sorts after them.</summary>
	static readonly string[] PhoneOrder =
	[
		"netflix", "max", "hulu", "disney_plus", "prime_video", "peacock", "paramount_plus",
		"apple_tv", "youtube_tv", "pluto_tv", "espn_plus", "starz", "amc_plus", "crunchyroll",
		"tubi", "philo", "fubo", "sling_tv", "directv_stream", "roku_channel", "plex",
		"mgm_plus", "bet_plus", "discovery_plus", "hallmark_plus", "britbox", "shudder",
	];

	/// <summary>What the computer calls the service; a name not in the table is spelt out from its words.</summary>
	public string Name =>
		Names.TryGetValue(Raw ?? "", out var n)
			? n
			: string.Join(" ", (Raw ?? "").Split('_', StringSplitOptions.RemoveEmptyEntries)
				.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

	/// <summary>Whether this computer signs in to the service itself.</summary>
	public bool RecordsOnComputer => HomeRecorder.Contains(this);

	/// <summary>Whether this service is one the server lists.</summary>
	public bool IsListed => ServiceTable.Listed.Contains(this);

	/// <summary>Whether this service is one the server lists as paused.</summary>
	public bool IsPaused => ServiceTable.Paused.Contains(this);

	/// <summary>
	/// Whether the service can be recorded with no service account at all. The screens mark
	/// such a row free.
	/// </summary>
	public bool AccountIsOptional => ServiceTable.AccountOptional.Contains(this);

	/// <summary>
	/// The price line for the service, or <see langword="null"/> when it has no price.
	///
	/// <code>
	/// No price in the table: null
	/// Free trial:            price + "/mo · Trial Available"
	/// otherwise:             "From " + price + "/mo"
	/// </code>
	/// </summary>
	public string? PriceLine => ServiceTable.Prices.TryGetValue(Raw ?? "", out var p)
		? p.TrialDays is { }
			? p.Monthly + "/mo · Trial Available"
			: "From " + p.Monthly + "/mo"
		: null;

	/// <summary>Where the service sorts in the lists.</summary>
	internal int Order
	{
		// Array.IndexOf compares the strings ordinally. A name not in PhoneOrder, or a null Raw,
		// gets 999, which sorts after the 27 listed entries (indices 0 to 26).
		get { var i = Array.IndexOf(PhoneOrder, Raw); return i < 0 ? 999 : i; }
	}

	/// <summary>
	/// Ties only happen between names outside PhoneOrder, which all share 999. Those break
	/// ordinally on Raw, so "abc" sorts before "xyz". Equal Raw gives 0, which matches equality.
	/// </summary>
	public int CompareTo(ServiceId other) =>
		Order != other.Order
			? Order.CompareTo(other.Order)
			: string.CompareOrdinal(Raw, other.Raw);

	/// <summary>
	/// A default(ServiceId) has a null Raw, so this can return null. Name and PriceLine guard with
	/// ?? "" for the same reason.
	/// </summary>
	public override string ToString() => Raw;
}

/// <summary>
/// Reads and writes the service as the string it's named by: <c>"disney_plus"</c>, also as a
/// property name.
/// </summary>
internal sealed class ServiceIdConverter : JsonConverter<ServiceId>
{
	/// <summary>
	/// A JSON null becomes "" rather than a null Raw, so services read from JSON never carry null.
	/// </summary>
	public override ServiceId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		new(reader.GetString() ?? "");

	public override void Write(Utf8JsonWriter writer, ServiceId value, JsonSerializerOptions options) =>
		writer.WriteStringValue(value.Raw);

	/// <summary>
	/// This lets a ServiceId be a dictionary key in JSON, read from the same string Write puts out.
	/// </summary>
	public override ServiceId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		new(reader.GetString() ?? "");

	public override void WriteAsPropertyName(Utf8JsonWriter writer, ServiceId value, JsonSerializerOptions options) =>
		writer.WritePropertyName(value.Raw);
}
