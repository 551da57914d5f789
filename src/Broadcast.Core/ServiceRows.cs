using System.Linq;

namespace Broadcast.Core;

/// <summary>
/// Turns an account's services into the rows the apps show, and files them into sections.
///
/// One rule works on every screen: if it needs you, it's on top, either to turn a service on
/// or to reconnect it; if it needs nothing, it's ready; anything we don't record is coming soon.
/// One word column says how each service stands.
///
/// Kept apart from the apps and from the service that fetches the account, so the rows, the
/// words and the sections can be tested on their own.
/// </summary>
public static partial class ServiceRows
{
	// ===== This computer =====

	/// <summary>The list on the computer: the services it records, plus anything selected or signed in.</summary>
	public static IReadOnlyList<ServiceRow> OnThisPC(
		IReadOnlyList<ServiceId> selected,
		IReadOnlyDictionary<ServiceId, SignInState> states,
		IReadOnlyList<ServiceId> supported,
		IReadOnlySet<ServiceId> everSignedIn) =>
		ServiceId.HomeRecorder
			.Where(s =>
				supported.Contains(s) || selected.Contains(s)
				|| (states.TryGetValue(s, out var st) && st == SignInState.SignedIn))
			.ToList()
			.Order()
			.Select(service => new ServiceRow(
				Service: service,
				Status: !supported.Contains(service) ? ServiceRow.Kind.ComingSoon
					: states.TryGetValue(service, out var state) && state == SignInState.SignedIn
						? ServiceRow.Kind.Connected
					: everSignedIn.Contains(service)
						? ServiceRow.Kind.Reconnect
						: ServiceRow.Kind.Connect,
				SignsInHere: true))
			.ToList();

	// ===== Both =====

	public static IReadOnlyList<ServiceRow> OnEither(
		MeResponse? me,
		IReadOnlyDictionary<ServiceId, SignInState> states,
		IReadOnlyList<ServiceId> supported,
		IReadOnlySet<ServiceId> everSignedIn)
	{
		var machine = PCMay(me);
		var connected = me?.ConnectedServices ?? [];
		var chosen = me?.SelectedServices ?? [];
		var rows = new List<ServiceRow>();

		// Services that need no account are left out here. List gives them Free rows instead.
		foreach (var service in ServiceId.AlsoOnComputer.Where(s => !s.AccountIsOptional))
		{
			var datas = connected.Where(c => c.Service == service).ToList();
			// The local sign-in state counts only for services in machine. Otherwise prior stays
			// null, even when states has an entry.
			SignInState? prior = machine.Contains(service) && states.TryGetValue(service, out var st) ? st : null;
			// A service shows only if one of its entries isn't "disconnected", or it's chosen, or
			// it's signed in here. A service that isn't chosen and whose entries are all
			// disconnected is dropped.
			if (!datas.Any(c => c.Status != "disconnected") && !chosen.Contains(service) && prior != SignInState.SignedIn)
				continue;

			// Any entry at all, even a "disconnected" one, or any local state makes it Reconnect
			// rather than Connect. For example, a chosen Max with one disconnected entry is
			// Reconnect.
			var kind = datas.Any(c => c.Status == "connected") || prior == SignInState.SignedIn
				? ServiceRow.Kind.Connected
				: datas.Count > 0 || prior.HasValue || (machine.Contains(service) && everSignedIn.Contains(service))
					? ServiceRow.Kind.Reconnect
					: ServiceRow.Kind.Connect;

			rows.Add(new ServiceRow(service, kind, SignsInHere(service, me, supported)));
		}

		// The rows come out in AlsoOnComputer order, unsorted. List sorts them later.
		return rows;
	}

	/// <summary>Whether a service signs in on this computer, or only in the cloud.</summary>
	public static bool SignsInHere(ServiceId service, MeResponse? me, IReadOnlyList<ServiceId> supported) =>
		service.RecordsOnComputer
		|| (supported.Contains(service) && PCMay(me).Contains(service));

	// ===== In the cloud =====

	/// <summary>The services the account has that this computer can't record.</summary>
	public static IReadOnlyList<ServiceRow> InTheCloud(MeResponse? me)
	{
		if (me is null) return [];

		var rows = new List<ServiceRow>();
		// Seeding seen with AlsoOnComputer keeps those services out of this list, since OnEither
		// shows them.
		var seen = ServiceId.AlsoOnComputer.ToHashSet();

		foreach (var datum in me.ConnectedServices)
		{
			if (datum.Service.RecordsOnComputer || datum.Status == "disconnected") continue;
			// Only the first entry for a service that isn't disconnected makes a row. Any status
			// other than "connected" reads as Reconnect.
			if (seen.Add(datum.Service))
				rows.Add(new ServiceRow(datum.Service, datum.Status == "connected"
					? ServiceRow.Kind.Connected
					: ServiceRow.Kind.Reconnect));
		}

		foreach (var service in me.SelectedServices)
		{
			if (service.RecordsOnComputer
				|| seen.Contains(service)
				|| service.AccountIsOptional
				|| !service.IsListed)
				continue;

			seen.Add(service);
			// This counts every entry, including the "disconnected" ones skipped above. So a
			// picked service whose entries were all disconnected shows Reconnect.
			var connected = me.ConnectedServices.Any(c => c.Service == service);
			rows.Add(new ServiceRow(service, connected ? ServiceRow.Kind.Reconnect : ServiceRow.Kind.Connect));
		}

		return rows;
	}

	// ===== Sections =====

	/// <summary>
	/// Files the rows into the list's sections: the connected and signed-out ones in the order
	/// the user picked them, the free ones, the ones to connect or coming soon, and on top the
	/// connected ones followed by the picked ones that still need turning on.
	/// </summary>
	public static ServiceList List(
		IEnumerable<ServiceRow> known,
		IReadOnlyList<ServiceId> selected,
		MeResponse? me,
		IReadOnlyList<ServiceId> supported)
	{
		var seen = new HashSet<ServiceId>();
		// The first row for a service wins, and later duplicates in known are dropped.
		var rows = known.Where(r => seen.Add(r.Service)).ToList();

		// Every listed service gets a row, so the list covers the whole server table. A paused
		// service, or a home recorder this computer doesn't support, is ComingSoon.
		foreach (var service in ServiceTable.Listed.Where(s => !seen.Contains(s)))
		{
			var status = service.AccountIsOptional ? ServiceRow.Kind.Free
				: !service.IsPaused && (!service.RecordsOnComputer || supported.Contains(service)) ? ServiceRow.Kind.Connect
				: ServiceRow.Kind.ComingSoon;
			rows.Add(new ServiceRow(service, status, SignsInHere(service, me, supported)));
		}

		// Rows from known for account-optional services turn Free only if they came in as Connect
		// or ComingSoon. Connected and Reconnect rows keep their status.
		rows = rows.Select(r =>
				r.Service.AccountIsOptional && r.Status is ServiceRow.Kind.Connect or ServiceRow.Kind.ComingSoon
					? r with { Status = ServiceRow.Kind.Free }
					: r)
			.ToList();

		// Picked rows come first in pick order. Rows that were never picked rank at int.MaxValue
		// and fall back to ServiceId order.
		var connected = rows
			.Where(r => r.Status is ServiceRow.Kind.Connected or ServiceRow.Kind.Reconnect)
			.OrderBy(r => Rank(r.Service))
			.ThenBy(r => r.Service)
			.ToList();

		var free = rows
			.Where(r => r.Status == ServiceRow.Kind.Free)
			.OrderBy(r => r.Service)
			.ToList();

		var toConnect = rows
			.Where(r => r.Status is ServiceRow.Kind.Connect or ServiceRow.Kind.ComingSoon)
			.OrderBy(r => r.Status == ServiceRow.Kind.Connect ? 0 : 1)
			.ThenBy(r => r.Service)
			.ToList();

		// turnOn is drawn from toConnect, so picked ComingSoon rows are included too. They follow
		// the order of selected.
		var turnOn = toConnect
			.Where(r => IndexOf(selected, r.Service) >= 0)
			.OrderBy(r => IndexOf(selected, r.Service))
			.ThenBy(r => r.Service)
			.ToList();

		// The fourth list repeats the connected rows, so a row can appear in two sections.
		return new ServiceList(connected, free, toConnect, [..connected, ..turnOn]);

		int Rank(ServiceId s)
		{
			var i = IndexOf(selected, s);
			return i >= 0 ? i : int.MaxValue;
		}
	}

	/// <summary>
	/// Comparison is by ServiceId equality on Raw. A duplicate in list reports its first index, and
	/// a miss returns -1.
	/// </summary>
	static int IndexOf(IReadOnlyList<ServiceId> list, ServiceId s)
	{
		for (var i = 0; i < list.Count; i++)
		{
			if (list[i] == s) return i;
		}
		return -1;
	}

	/// <summary>
	/// The line that explains how Hulu signs in, when Hulu still has to be connected or
	/// reconnected. <see langword="null"/> when the account doesn't have Hulu, or has it in a
	/// way that doesn't need the warning.
	/// </summary>
	public static string? HuluFootnote(IReadOnlyList<ServiceRow> rows)
	{
		// Only the first Hulu row is looked at.
		var hulu = rows.FirstOrDefault(r => r.Service == ServiceId.Hulu);
		return hulu is { Status: ServiceRow.Kind.Connect or ServiceRow.Kind.Reconnect }
			? "Hulu signs in with your MyDisney account."
			: null;
	}
}
